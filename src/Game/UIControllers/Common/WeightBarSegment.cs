/*
 * Per-segment data for WeightBar: the widget to tint, the sprite or scale tween that shows the
 * fill, the colour used when not overweight, and the last fill fraction.
 */
using Lib.Core.Components;
using Game.UIControllers.TBar.Components;
using UnityEngine;

namespace Game.UIControllers.Common
{
	public class WeightBarSegment : TaldevexBehaviour
	{
		
		public TBarHelper.SLOT_TYPE mSlotType;
		public UIWidget mBarWidget;
		public UISprite mSprite;
		public TweenScale mTween; //THIS IS ONLY FOR BAR GRAPH VERSION
		public Color mDefaultColor;
		
		private float mCurrentPercentage=0.0f;
		
		
		/// <summary>
		/// Can exceed 1, because WeightBar stores the fraction without clamping it.
		/// </summary>
		public float CurrentPercentage
		{
			get
			{
				return mCurrentPercentage;
			}
			set
			{
				mCurrentPercentage=value;
			}
		}
	}
}
