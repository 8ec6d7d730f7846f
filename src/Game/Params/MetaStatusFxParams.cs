/*
 * Unity component that maps effect names to an animation time and to a completion state name
 * through two serialized arrays, each searched linearly.
 */
using UnityEngine;
using System;

namespace Game.Params
{
    public class MetaStatusFxParams : MonoBehaviour
    {

        [Serializable]
        public struct ProgressFx
        {
            public string	FxName;
            public float	AnimationTime;
            
        }

        [Serializable]
        public struct OnCompleteState 
        {
            public string FxName;
            public string OnCompleteStateName;

        }


        [SerializeField]
        ProgressFx[]		m_ProgressFxTimes;
        [SerializeField]
        OnCompleteState[]   m_OnCompleteState;

        /// <summary>
        /// Returns the time of the first entry whose FxName equals name exactly, or -1 when none
        /// does, so callers can treat -1 as "not listed".
        /// </summary>
        public float GetAnimationTime(string name)
        {
            for (int i = 0; i < m_ProgressFxTimes.Length; i++ )
            {
                ProgressFx fx = m_ProgressFxTimes[i];
                if (fx.FxName == name)
                {
                    return fx.AnimationTime;
                }
            }
            return -1;

        }
        /// <summary>
        /// Returns the completion state of the first entry matching name, or an empty string when
        /// none does.
        /// </summary>
        public string GetOnComplete(string name)
        {
            for (int i = 0; i < m_OnCompleteState.Length; i++)
            {
                OnCompleteState fx = m_OnCompleteState[i];
                if (fx.FxName == name)
                {
                    return fx.OnCompleteStateName;
                }
            }
            return string.Empty;

        }
    }


}
