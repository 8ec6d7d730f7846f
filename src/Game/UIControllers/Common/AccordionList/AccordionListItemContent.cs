/*
 * Fades the item's content widget in or out depending on its current alpha. Fade fetches the
 * widget itself because it can run before Start. An alpha of exactly 0 fades in over 0.3 seconds,
 * and any other alpha reverses almost at once, over 0.01 seconds.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.Common.AccordionList {
	
	public class AccordionListItemContent : TaldevexBehaviour
    {
        public TweenAlpha mAlphaTween;
        private UIWidget mWidget;
		
		void Start()
        {
            if (mWidget == null)
            {
                mWidget = GetComponent<UIWidget>();
            }

            mAlphaTween.from = 0;
            mAlphaTween.to = 1;
		}

        public void Fade()
        {
            if (mWidget == null)
            {
                mWidget = GetComponent<UIWidget>();
            }
        
            if (mWidget.alpha == 0)
            {
                mAlphaTween.duration = 0.3f;
                mAlphaTween.from = 0;
                mAlphaTween.to = 1;
                mAlphaTween.PlayForward();
            }
            else
            {
                mAlphaTween.duration = 0.01f;
                mAlphaTween.PlayReverse();
            }
        }
	}
}
