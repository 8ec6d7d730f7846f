/*
 * Exposes, read-only, the widget, ship sprite, flag sprite and slot label of one ship slot, so
 * FormationPositionMap can size, restyle, flag and number it.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.FleetFormation.Components
{
	public class FormationIcon : TaldevexBehaviour
	{
		[SerializeField] private UIWidget	mIconWidget		= null;
		[SerializeField] private UISprite	mIconSprite		= null;
		[SerializeField] private UISprite   mFlagSprite		= null;
		[SerializeField] private UILabel    mSlotLabel		= null;
		
		public UIWidget IconWidget
		{
			get { return mIconWidget; }
		}
		
		public UISprite IconSprite
		{
			get { return mIconSprite; }
		}
		
		public UISprite FlagSprite
		{
			get { return mFlagSprite; }
		}
		
		public UILabel SlotLabel
		{
			get { return mSlotLabel; }
		}
	}
}
