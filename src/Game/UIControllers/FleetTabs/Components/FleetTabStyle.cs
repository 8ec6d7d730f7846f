/*
 * One visual state of a fleet tab: Show and Hide toggle the whole object, Select toggles only its
 * selected sprite, and Hide also switches that sprite off.
 */
using UnityEngine;
using Lib.Core.Components;

namespace Game.UIControllers.FleetTabs.Components
{
    public class FleetTabStyle : TaldevexBehaviour
    {
        public string StateName;
        public UISprite SelectedSprite;

        public void Show()
        {
            NGUITools.SetActive(gameObject, true);
        }

        public void Hide()
        {
			Select(false);
			
            NGUITools.SetActive(gameObject, false);
        }
		
		public void Select(bool value)
		{
			NGUITools.SetActive(SelectedSprite.gameObject, value);
		}
    }
}
