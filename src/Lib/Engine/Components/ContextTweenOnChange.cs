/*
 * Replays a set of NGUI tweens from their start whenever the processed bind string produces
 * different text from the previous update.
 */
using UnityEngine;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
    /// <summary>
    /// Allows you to play a tween when a context changes.
    /// </summary>
    public class ContextTweenOnChange : ContextBindComponent
    {
        #region Private Variables

        [SerializeField]
        private string m_BindString;

        [SerializeField]
        private UITweener[] m_Tweens;
        
        /// <summary>
        /// Starts as null, so the first non-null result counts as a change. Repeating the same text
        /// plays nothing.
        /// </summary>
        private string mLastValue;
        #endregion
        #region Public Overrides
        public override string GetBindString()
        {
            return m_BindString;
        }

        protected override void UpdateValue(Context context)
        {
            var bind = context.Process(m_BindString);
            if (bind != mLastValue)
            {
                mLastValue = bind;
                
                // Tween on.
                foreach (var tween in m_Tweens)
                {
                    if (tween != null)
                    {
                        // Reset the tweens and start playing again.
                        tween.ResetToBeginning();
                        // Resetting first makes a tween that is mid-play or finished restart from
                        // its beginning instead of carrying on.
                        tween.PlayForward();
                    }
                }
            }
        }
        #endregion
    }
}
