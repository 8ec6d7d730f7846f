/*
 * Component for on-screen debug text; timed messages store an absolute expiry time rather than a
 * remaining duration.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Components;

namespace Lib.Core.Utils
{
    public class DebugText : TaldevexBehaviour
    {
        public string GameText;
        public string MoreAudioText;
        string mDebugText;
        string mDebugText2;

        GUIStyle mGUIStyleDebug;

        class Message
        {
            public string Text;
            public float ExpiryTime;
            
            public Message(string text, float duration)
            {
                Text = text;
                // Expiry is the current TimeManager time in seconds plus duration, e.g. 30 added
                // at time 100 expires at 130.
                ExpiryTime = TimeManager.GetTimeSeconds() + duration;
            }
        }

        List<Message> mMessages = new List<Message>();

        public void Add(string message, float duration)
        {
        }
    }
}
