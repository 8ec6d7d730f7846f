/*
 * Keeps a running weight total against a maximum. Every segment turns red while the total is over
 * the maximum and goes back to its default colour otherwise, and the fill is animated only when
 * exactly one segment is configured.
 */
using Lib.Core.Components;
using Game.UIControllers.TBar.Components;
using UnityEngine;

namespace Game.UIControllers.Common
{
	public class WeightBar : TaldevexBehaviour
	{
		
		public WeightBarSegment[] mBars;
		
		private float mCurrentWeight=0;
		private float mMaxWeight;
		
		public float MaxWeight
		{
			set
			{
				mMaxWeight=value;
			}
		}
		
		public void updateBar(float weightChange)
		{
			
			mCurrentWeight+=weightChange;
			
			// For a maximum of 100, a total of 80 plus 30 gives 1.1: the bar is overweight and
			// fills to 1. The stored percentage stays 1.1, so the next tween starts from 1.1.
			float percentage=mCurrentWeight/mMaxWeight;
						
		 
			Overweight(percentage > 1.0f);
			
			if(mBars.Length == 1)
			{
			
				TweenBar(mBars[0], mBars[0].CurrentPercentage, percentage > 1.0f? 1 : percentage);
                mBars[0].CurrentPercentage=percentage;
				
			}
			
		} 
		
		/// <summary>
		/// Prefers the x-axis scale tween; without one, a Filled sprite has its fill set directly,
		/// and any other sprite is left unchanged.
		/// </summary>
		private void TweenBar(WeightBarSegment tween, float fromV, float toV)
		{
			if(tween.mTween!=null)
			{			
				tween.mTween.from = new Vector3(fromV,1,1);
				tween.mTween.to = new Vector3(toV,1,1);
				tween.mTween.PlayForward();
			}
			else if(tween.mSprite.type == UISprite.Type.Filled)
			{
				tween.mSprite.fillAmount=toV;				
			}
				
		}
		
		private void Overweight(bool overweight)
		{
	
            for (int i = 0; i < mBars.Length; i++)
            {
                WeightBarSegment ss = mBars[i];

                if (ss != null)
				{
					if(overweight)
					{
						ss.mBarWidget.color=new Color(1.0f,0.0f,0.0f);
					}
					else
					{
						ss.mBarWidget.color = ss.mDefaultColor;

                    }
                }
            }
		}
		
		
	}
}
