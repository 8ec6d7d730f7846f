/*
 * Shows a current value against a max as a label and a foreground bar width, and tweens when bound
 * values change. Awake turns the min, cur and max strings into a bind string with literal
 * fallbacks. The first UpdateValue snaps into place; later changes start a tween that
 * AnimateToTarget eases over mSpeed seconds before SetFinalPositions snaps to the end. Optional
 * positive and negative sprites preview the change while it runs.
 */
using System;
using System.Text;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Progress")]
	public class ContextProgressComponent : ContextBindComponent
	{
		/// <summary>
		/// Each of these is passed through SetupOptionalBindFloat in Awake, which rewrites the
		/// field and produces the fallback float used when the context supplies no value.
		/// </summary>
		[SerializeField] protected string mDefaultMinValueContext = "0";
		[SerializeField] protected string mDefaultCurValueContext = "[cur]";
		[SerializeField] protected string mDefaultMaxValueContext = "[max]";
		[NonSerialized] private float mMinValue;
		[NonSerialized] private float mMaxValue = 1f;
		[NonSerialized] private float mCurrentValue;

		[SerializeField] protected UILabel mLabel;
		[SerializeField] protected UISprite mBarForegroundSprite;
		[SerializeField] protected UISprite mBarBackgroundSprite;
		[SerializeField] protected UISprite mNegativeSprite;
		[SerializeField] protected UISprite mPositiveSprite;

		[SerializeField] private Easing.EaseFuncType mEaseType = Easing.EaseFuncType.EaseInOutQuad;
		[SerializeField] private float mSpeed = 2f;

		private EaseFunc mEaseFunc;

		private float mLerpTimeCurrent;
		protected bool mLerping;
		protected bool mDecrease;

		private string mBindString = string.Empty;

		protected float mPreviousCurrent;
		protected float mPreviousMax;

		protected float mTweenCurTarget;
		protected float mTweenCurStart;

		private bool mInitialised = false;

		protected override void Awake()
		{ 
			base.Awake();

			// The builder is shared, so it is cleared before use and its text is copied out with
			// ToString straight after the three setups.
			StringBuilder sb = StringUtil.SharedStringBuilder;
			sb.Length = 0;
			this.SetupOptionalBindFloat( 
				sb, 
				this.mDefaultMinValueContext, 
				out this.mDefaultMinValueContext, 
				out this.mMinValue, 
				0f );
			this.SetupOptionalBindFloat( 
				sb, 
				this.mDefaultCurValueContext, 
				out this.mDefaultCurValueContext, 
				out this.mCurrentValue, 
				0f );
			this.SetupOptionalBindFloat( 
				sb, 
				this.mDefaultMaxValueContext, 
				out this.mDefaultMaxValueContext, 
				out this.mMaxValue, 
				1f );
			this.mBindString = sb.ToString();

			this.mEaseFunc = Easing.GetEaseFunc( this.mEaseType );

			this.mPreviousMax = this.mMaxValue;
			this.mPreviousCurrent = this.mCurrentValue;

			DebugUtils.Assert( this.mSpeed > 0.0f, "Speed must be greater than 0" );

			// The preview sprites are moved onto the foreground bar's world position and hidden
			// until a change is animated.
			if( this.mBarForegroundSprite != null )
			{
				if( this.mNegativeSprite != null )
				{
					this.mNegativeSprite.transform.position = this.mBarForegroundSprite.transform.position;
					NGUITools.SetActive( this.mNegativeSprite.gameObject, false );
				}

				if( this.mPositiveSprite != null )
				{
					this.mPositiveSprite.transform.position = this.mBarForegroundSprite.transform.position;
					NGUITools.SetActive( this.mPositiveSprite.gameObject, false );
				}
			}
		}

		public override string GetBindString()
		{
			return this.mBindString;
		}

		protected override void UpdateValue( Context context )
		{
			float max = this.GetOptionalBindFloat( context, this.mDefaultMaxValueContext, this.mMaxValue );
			float current = this.GetOptionalBindFloat( context, this.mDefaultCurValueContext, this.mCurrentValue );

			// After the first update, any change in current or max starts a tween from the
			// previous current to the new one. Max is updated at once, so the tween uses the new
			// scale. For example 30/100 becoming 50/100 tweens 30 to 50 with mDecrease false.
			if( this.mInitialised && ( this.mPreviousCurrent != current ||
				 this.mPreviousMax != max ) )
			{
				this.mTweenCurStart = this.mPreviousCurrent;
				this.mTweenCurTarget = current;

				this.mDecrease = current < this.mPreviousCurrent;
				
				this.mPreviousCurrent = current;
				this.mPreviousMax = max;

				this.InitBarPosition();

				this.mLerpTimeCurrent = 0f;
				this.mLerping = true;
				this.enabled = true;
			}
			else if( !this.mInitialised )
			{
				this.mPreviousCurrent = current;
				this.mPreviousMax = max;

				this.SetFinalPositions();

				this.mInitialised = true;
			}
		}

		void Update()
		{
			if( this.mLerping )
			{
				this.AnimateToTarget( Time.deltaTime );
			}
		}

		private void AnimateToTarget( float dt )
		{
			float t = 0f;

			this.mLerpTimeCurrent += dt;
			if( this.mLerpTimeCurrent >= this.mSpeed ||
			    this.mSpeed <= 0f )
			{
				this.mLerping = false;

				this.SetFinalPositions();

				this.enabled = false;
			}
			else if( this.mEaseFunc != null )
			{
				t = this.mEaseFunc( this.mLerpTimeCurrent, 0f, 1f, this.mSpeed );

				float val = Mathf.Lerp( this.mTweenCurStart, this.mTweenCurTarget, t );

				this.SetDisplayText( val );
				this.SetBarPosition( val );
			}
		}

		protected virtual void SetFinalPositions()
		{
			this.SetDisplayText( this.mPreviousCurrent );

			// Width is current / max * background width, truncated: 25 / 100 * 240 gives 60. Both
			// bar sprites must be set here.
			this.mBarForegroundSprite.width = (int)( ( this.mPreviousCurrent / this.mPreviousMax ) *
			                                        this.mBarBackgroundSprite.width );

			if( this.mPositiveSprite != null )
			{
				NGUITools.SetActive( this.mPositiveSprite.gameObject, false );
			}
			if( this.mNegativeSprite != null )
			{
				NGUITools.SetActive( this.mNegativeSprite.gameObject, false );
			}
		}

		protected virtual void SetDisplayText( float value )
		{
			if( this.mLabel != null )
			{
				this.mLabel.text = StringUtil.FormatNumberPlacesStr( value.ToString() );
			}
		}

		protected virtual void InitBarPosition()
		{
			// Both preview sprites are required; with either missing nothing happens here, and on
			// a decrease the foreground only changes at the end.
			if( this.mPositiveSprite != null &&
			   this.mNegativeSprite != null )
			{
				// Use the negative sprite if we are decreasing
				// the value
				if( this.mDecrease )
				{
					NGUITools.SetActive( this.mNegativeSprite.gameObject, true );
					NGUITools.SetActive( this.mPositiveSprite.gameObject, false );

					// On a decrease, the negative sprite keeps the old width and the foreground
					// drops to the target at once: going 80 to 50 of 100 on a 200-wide background
					// gives 160 and 100.
					this.mNegativeSprite.width = Mathf.FloorToInt( this.mTweenCurStart / this.mPreviousMax *
					                                               this.mBarBackgroundSprite.width );
				}
				else
				{
					NGUITools.SetActive( this.mPositiveSprite.gameObject, true );
					NGUITools.SetActive( this.mNegativeSprite.gameObject, false );

					// On an increase, the positive sprite shows the target width ahead of the
					// foreground, which grows toward it in SetBarPosition.
					this.mPositiveSprite.width = Mathf.FloorToInt( this.mTweenCurTarget / this.mPreviousMax *
					                                               this.mBarBackgroundSprite.width );
				}

				if( this.mBarForegroundSprite != null )
				{
					if( this.mDecrease )
					{
						this.mBarForegroundSprite.width =
							Mathf.FloorToInt( this.mTweenCurTarget / this.mPreviousMax * this.mBarBackgroundSprite.width );
					}

					this.CheckMinimumSpriteWidth( this.mBarForegroundSprite );
				}
			}
		}

		protected virtual void SetBarPosition( float value )
		{
			// The foreground follows the tween only on an increase; on a decrease it already sits
			// at the target from InitBarPosition.
			if( !this.mDecrease &&
			   this.mBarForegroundSprite != null )
			{
				this.mBarForegroundSprite.width = Mathf.FloorToInt( value / this.mPreviousMax * this.mBarBackgroundSprite.width );

				this.CheckMinimumSpriteWidth( this.mBarForegroundSprite );
			}

			if( this.mPositiveSprite != null &&
			   this.mNegativeSprite != null )
			{
				if( this.mDecrease )
				{
					// While value moves from start down to target, target plus the gap equals
					// value, so the negative sprite shrinks: start 80, target 50, value 65 gives
					// 65.
					float diff = Mathf.Abs( this.mTweenCurTarget - value );

					this.mNegativeSprite.width = Mathf.FloorToInt( ( this.mTweenCurTarget + diff ) / this.mPreviousMax *
					                                               this.mBarBackgroundSprite.width );

					this.CheckMinimumSpriteWidth( this.mNegativeSprite );
				}
				else
				{
					this.CheckMinimumSpriteWidth( this.mPositiveSprite );
				}
			}
		}

		protected void CheckMinimumSpriteWidth( UISprite sprite )
		{
			if( sprite.width <= sprite.minWidth )
			{
				sprite.alpha = 0.0f;
			}
			else if( sprite.alpha <= 0.0f )
			{
				sprite.alpha = 1.0f;
			}
		}
	}
}
