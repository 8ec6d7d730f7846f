/*
 * Forwards an animation-end reason to the handler assigned to onAnimationEnd through
 * OnAnimatedDialogEnd, doing nothing when none is set. RootAnimator is only held as a field here.
 */
using UnityEngine;

namespace Game.UIControllers.Script
{
    public class AnimatedDialogController : ScriptedDialogController
    {
        public enum AnimationEvent
        {
            OnAnimationComplete,
            OnAnimatorStateComplete
        }

        public delegate void OnAnimationEnd(AnimationEvent reason);
        
        public AnimatedDialogController.OnAnimationEnd onAnimationEnd;

        public Animator RootAnimator;

        void Start()
        {
        }

        void TestThisEvent()
        {
        }

        public void OnAnimatedDialogEnd(AnimationEvent reason)
        {
            if (onAnimationEnd != null)
            {
                onAnimationEnd(reason);
            }
        }
    }
}
