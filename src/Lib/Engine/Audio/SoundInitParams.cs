/*
 * Bundle describing one sound request: which bank and event to play, delay and volume adjustments,
 * position and identifier, plus callback lists that SoundObject.Init copies. The managers call
 * AudioEngine.Play only when IsValid is true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Lib.Core.Data;
using Lib.Engine.Params;

namespace Lib.Engine.Audio
{
    public class SoundInitParams : Lib.Core.SyviTia
    {
        public delegate void SoundObjectCallback( SoundObject so );
        public AudioBankParams BankObject;
        public AudioEventParams EventObject;
        /// <summary>
        /// When true, SoundObject.Init uses zero delay instead of the event's delay.
        /// </summary>
        public bool IgnoreDelay = false;
        public int DelayIncrease = 0;
        public bool IsValid = false;
        public bool CanRepeat = false;

        public List<SoundObjectCallback> OnPlay = new List<SoundObjectCallback>();
        public List<SoundObjectCallback> OnDispose = new List<SoundObjectCallback>();

        public string BankName = string.Empty;
        public string EventName = string.Empty;

        public string URL = String.Empty;

        private Vector3 mPos;
        public bool HasPositionBeenSet = false;

        public string Id;

        public float VolumeModifier = 1f;

        public Vector3 Pos { get { return mPos; } }
        /// <summary>
        /// Both overloads mark the position as set.
        /// </summary>
        public void SetPos(Vector3 pos)     { mPos = pos; HasPositionBeenSet = true; }
        public void SetPos(float x, float y, float z = 0) { mPos = new Vector3(x, y, z); HasPositionBeenSet = true; }

    }
}
