/*
 * Plays a set of tweens from an integer bound in the context. The bind string is
 * ExpandValueContext, and each update reads the value by the same path with its brackets stripped.
 * A positive value plays the tweens forward, zero plays them in reverse, and a negative value
 * returns them to the start and disables them. A missing or unreadable value changes nothing.
 */
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Script
{
    public class LetterboxAnimationController : ContextBindComponent
    {
        [SerializeField]
        private string ExpandValueContext;

        [SerializeField]
        private UITweener[] Tweens;

        private string mContextPath;

        public override string GetBindString()
        {
            return ExpandValueContext;
        }

        protected override void UpdateValue(Context context)
        {
            if (mContextPath == null)
            {
                // The stripped path is computed on the first update and reused afterwards.
                mContextPath = RemoveContextStringBrackets(ExpandValueContext);
            }

            int intVal;
            if (context.TryGetValue(mContextPath, out intVal))
            {
                if (intVal == 0)
                {
                    foreach (var tween in Tweens)
                    {
                        tween.PlayReverse();
                    }
                }
                else if(intVal < 0)
                {
                    // PlayForward followed by ResetToBeginning puts each tween back at its start,
                    // and disabling it stops it from advancing.
                    foreach (var tween in Tweens)
                    {
                        tween.PlayForward();
                        tween.ResetToBeginning();
                        tween.enabled = false;
                    }
                }
                else
                {
                    foreach (var tween in Tweens)
                    {
                        tween.PlayForward();
                    }
                }
            }
        }
    }
}
