/*
 * Animates a row of resource bars laid end to end, each easing from a start amount to an end
 * amount read from a context, with a tally sound, a total label and celebration labels.
 * ResetAnimation resolves the context from PathComponent and calls CalculateBarPositions. That
 * method reads the cargo fractions and capacity, fills mBarValues, lays the bars out at their
 * start values and turns on lerping if the fractions differ. Update waits out the start delay,
 * plays the tally once, then AnimateToTarget eases the bars over mSpeed seconds. At the end,
 * SetFinalPositions snaps to the end values, completion sounds play, OnFinished fires and a
 * celebration or negative-bar animation may start.
 */
using System;
using System.Collections.Generic;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
	[AddComponentMenu( "Context/Context Multi Bar" )]
	public class ContextMultiResourceBar : TaldevexBehaviour
	{
		/// <summary>
		/// Raised when the animation completes, or straight from CalculateBarPositions when the
		/// start and end cargo fractions are equal and nothing animates.
		/// </summary>
		public event Action OnFinished;

		public enum Resource
		{
			Void,
			Rads,
			Ore
		};

		[Serializable]
		public struct ResourceBar
		{
			public Resource resourceType;
			public UISprite barSprite;
		}

		[SerializeField] private UISprite FullBackingBar;
		[SerializeField] private GameObject NegativeBarContainer;
		[SerializeField] private UISprite NegativeBar;
		[SerializeField] private UILabel ResourceLabel;

		/// <summary>
		/// Array order is the left-to-right layout order; each bar starts where the previous bar's
		/// visible width ends. Repeating a resource type here would make the Add in
		/// CalculateBarStartAndEnd throw.
		/// </summary>
		[SerializeField] private ResourceBar[] ResourceBars;

		[SerializeField] ContextPathComponent PathComponent;

		[SerializeField] UILabel PercentOneHundredLabel;
		[SerializeField] Animator PercentOneHundredLabel2;
		[SerializeField] UILabel PercentFiveHundredLabel;
		[SerializeField] Animator PercentFiveHundredLabel2;

		/// <summary>
		/// Rebuilt on every CalculateBarStartAndEnd with one entry per type in ResourceBars, so the
		/// layout loops can index it directly.
		/// </summary>
		Dictionary<Resource, BarTarget> mBarValues;

		[SerializeField] private Easing.EaseFuncType mEaseType = Easing.EaseFuncType.EaseInOutQuad;
		/// <summary>
		/// A duration in seconds, not a rate: AnimateToTarget finishes once the elapsed time
		/// reaches this value.
		/// </summary>
		[SerializeField] private float mSpeed = 2f;

		[SerializeField] private float m_StartDelay = 0.5f;

		struct BarTarget
		{
			public int startVal;
			public int endVal;
		}

		EaseFunc mEaseFunc;

		float mLerpTimeCurrent;
		bool mLerping;

		/// <summary>
		/// Cargo fill as fractions of capacity; AnimateToTarget treats an end of exactly 1 as full
		/// and 5 as super-full.
		/// </summary>
		float mCargoStart;
		float mCargoEnd;

		Context mCurrentContext;

		/// <summary>
		/// The scale for bar widths: resCap multiplied by cargo.cargo.max. For example resCap 200
		/// and max 5 give 1000, so a bar of 200 fills a fifth of the backing width.
		/// </summary>
		int mPreviousMax;
		int mFinalAmount;
		bool mIncrease;
		int mCargoCapacity;
		int mCargoMax;

		bool mCelebrationOne;
		bool mCelebrationTwo;

		SoundObject mSoundTally;
		SoundInitParams mSoundInitParams_Tally;
		bool mTallyPlayed;

		float mDelayTime;

		public void Awake()
		{
			DebugUtils.Assert( this.mSpeed > 0.0f, "Speed must be greater than 0" );
			this.mEaseFunc = Easing.GetEaseFunc( this.mEaseType );

			NegativeBarContainer.gameObject.SetActive( false );
		}

		[ContextMenu( "Reset Animation" )]
		public void ResetAnimation()
		{
			// Without a path component the reset does nothing and the bars keep their current
			// state.
			if( this.PathComponent == null )
			{
				return;
			}

			// Restores the start delay and lets the tally sound play again on the next animation.
			mDelayTime  = m_StartDelay;
			mTallyPlayed = false;

			this.mCurrentContext = Context.Root.Get( this.PathComponent.FullContextPath );

			CalculateBarPositions();
		}

		private void CalculateBarPositions()
		{
			Context resourcesContext = mCurrentContext.Get( "resources" );
			resourcesContext.TryGetValue( "cargo.cargoEnd", out mCargoEnd );
			resourcesContext.TryGetValue( "cargo.cargoStart", out mCargoStart );

			PercentOneHundredLabel.gameObject.SetActive( false );
			PercentFiveHundredLabel.gameObject.SetActive( false );

			// Capacity is read before CalculateBarStartAndEnd. mFinalAmount is then computed from
			// the unscaled capacity, before mPreviousMax is multiplied by cargo max: cargoEnd 0.75
			// with resCap 200 shows 150.
			resourcesContext.TryGetValue( "resCap", out mCargoCapacity );
			mPreviousMax = mCargoCapacity;

			CalculateBarStartAndEnd();

			resourcesContext.TryGetValue( "cargo.cargo.max", out mCargoMax );
			mFinalAmount = (int)( mCargoEnd * mPreviousMax );
			mPreviousMax *= mCargoMax;

			// Equal fractions count as an increase, which selects the positive sounds and skips
			// the negative bar.
			mIncrease = mCargoEnd >= mCargoStart;

			InitBarPosition();
			PositionPercentLabels();

			// Exact float comparison: only identical fractions skip the animation. Otherwise the
			// component is enabled so Update runs.
			if( mCargoStart != mCargoEnd )
			{
				mLerping = true;
				this.enabled = true;
				this.mLerpTimeCurrent = 0;
			}
			else if( OnFinished != null )
			{
				OnFinished();
			}
		}

		void PositionPercentLabels()
		{
			// With a cargo max of 1 only the 100% label shows. Otherwise both labels show, and the
			// 100% label moves one fifth of the backing width along from the bar's x.
			if( mCargoMax == 1 )
			{
				PercentOneHundredLabel.gameObject.SetActive( true );
				PercentFiveHundredLabel.gameObject.SetActive( false );
			}
			else
			{
				PercentOneHundredLabel.gameObject.SetActive( true );
				PercentFiveHundredLabel.gameObject.SetActive( true );

				Vector3 pos = PercentOneHundredLabel.transform.localPosition;
				pos.x = FullBackingBar.transform.localPosition.x + ( FullBackingBar.width / 5 );

				PercentOneHundredLabel.transform.localPosition = pos;
			}
		}

		private void CalculateBarStartAndEnd()
		{
			Context resourcesContext = mCurrentContext.Get( "resources" );
			
			mBarValues = new Dictionary<Resource, BarTarget>();
			for( int i = 0; i < ResourceBars.Length; ++i )
			{
				// A resource type missing from the context gets an empty entry in mBarValues, so
				// its bar stays at zero width.
				Context resource = resourcesContext.Exists( ResourceBars[ i ].resourceType.ToString() ) as Context;
				
				if( resource != null )
				{
					int start = 0;
					int amount = 0;
					
					// Both keys must be present; the target runs from start to start plus amount,
					// so start 40 and amount 25 animate 40 to 65, and a negative amount shrinks
					// the bar.
					if( resource.TryGetValue( "start", out start ) && resource.TryGetValue( "amount", out amount ) )
					{
						mBarValues.Add( ResourceBars[ i ].resourceType, new BarTarget { startVal = start, endVal = start + amount } );
					}
					else
					{
						Debug.Log( "couldn't find resource context for " + ResourceBars[ i ].resourceType );
					}
				}

				// Also covers a context entry that lacks start or amount, giving a zero start and
				// end.
				if( !mBarValues.ContainsKey( ResourceBars[ i ].resourceType ) )
				{
					mBarValues.Add( ResourceBars[ i ].resourceType, new BarTarget() );
				}
			}
		}

		private float BackingBarWidth()
		{
			return FullBackingBar.width;
		}

		private void InitBarPosition()
		{
			float barVal = 0;
			// GetBarWidth treats a bar at or under its minimum width as zero, so hidden bars take
			// no space in the chain.
			float xOrigin = FullBackingBar.transform.localPosition.x;

			for( int i = 0; i < ResourceBars.Length; ++i )
			{
				SetBarPosition( ResourceBars[ i ].barSprite, xOrigin, mBarValues[ ResourceBars[ i ].resourceType ].startVal );
				
				xOrigin += GetBarWidth(ResourceBars[i].barSprite);
				barVal += mBarValues[ ResourceBars[ i ].resourceType ].startVal;

				CheckMinimumSpriteWidth( ResourceBars[ i ].barSprite );
			}

			// On a decrease, the negative bar spans from the backing bar's x to the end of the
			// start layout. It is placed at the last bar's end, pulled back by half its own width.
			if( !mIncrease )
			{
				UISprite first = ResourceBars[ ResourceBars.Length - 1 ].barSprite;
				if( first != null )
				{
					NegativeBarContainer.gameObject.SetActive( true );
					NegativeBar.width = (int)( xOrigin - FullBackingBar.transform.localPosition.x );
					Vector3 pos = first.transform.localPosition;
					pos.x += GetBarWidth( first ) - ( NegativeBar.width / 2 );
					NegativeBarContainer.transform.localPosition = pos;
				}
			}

			// Built only on the first layout, so the tally sound chosen then, negative or
			// positive, is reused by later resets.
			if( mSoundInitParams_Tally == null )
			{
				if( !mIncrease )
				{
					mSoundInitParams_Tally = AudioEngine.Inst.GetSoundFromBankName( "uitallynegative", null );
				}
				else
				{
					mSoundInitParams_Tally = AudioEngine.Inst.GetSoundFromBankName( "uitally", null );
				}

				// These callbacks record the playing SoundObject so it can be stopped when the
				// animation ends or the component is destroyed.
				mSoundInitParams_Tally.OnPlay.Add( OnTallyPlayed );
				mSoundInitParams_Tally.OnDispose.Add( OnTallyDisposed );
			}

			SetDisplayText( barVal );
		}

		private void SetBarPosition( UISprite barSprite, float xPosition, float value )
		{
			// Width is floor(value / mPreviousMax * backing width); for example 150 / 1000 * 400
			// gives 60.
			barSprite.width = Mathf.FloorToInt( ( value / mPreviousMax ) * BackingBarWidth() );
			Vector3 loc = barSprite.transform.localPosition;
			loc.x = xPosition;
			barSprite.transform.localPosition = loc;

			CheckMinimumSpriteWidth(barSprite);

			barSprite.UpdateAnchors();
		}

		private void Update()
		{	
			if( mLerping )
			{
				// The start delay counts down first, and the tally sound plays on the first frame
				// after it runs out.
				if( mDelayTime > 0.0f )
				{
					mDelayTime -= Time.deltaTime;
				}
				else
				{
					if( !mTallyPlayed )
					{
						mTallyPlayed = true;
						AudioEngine.Inst.Play( mSoundInitParams_Tally );
					}

					AnimateToTarget( Time.deltaTime );
				}
			}
		}

		private void AnimateToTarget( float dt )
		{
			float t = 0.0f;

			mLerpTimeCurrent += dt;
			// The mSpeed check also ends the animation at once if the duration is not positive.
			if( mLerpTimeCurrent >= mSpeed || 
			    mSpeed <= 0.0f )
			{
				mLerping = false;

				SetFinalPositions();

				this.enabled = false;

				if( mSoundTally != null )
				{
					mSoundTally.Stop();
				}

				if( !mIncrease )
				{
					AudioEngine.Inst.Play( AudioEngine.Inst.GetSoundFromBankName( "uitallycompletenegative" ) );
				}
				else
				{
					AudioEngine.Inst.Play( AudioEngine.Inst.GetSoundFromBankName( "uitallycomplete" ) );
				}

				// OnFinished is raised before the negative-bar animator or a celebration starts.
				if( OnFinished != null )
				{
					OnFinished();
				}

				if( !mIncrease )
				{
					Animator animator = NegativeBarContainer.GetComponent<Animator>();
					if( animator != null )
					{
						animator.enabled = true;
					}
				}
				else if( mCargoEnd == 5.0f && mCargoStart != 5.0f )
				{
					TriggerSuperFullCelebration();
				}
				else if( mCargoEnd == 1.0f && mCargoStart != 1.0f )
				{
					TriggerFullCelebration();
				}
			}
			else if( mEaseFunc != null )
			{
				// t runs from 0 to 1 along the eased curve over mSpeed seconds, and every bar is
				// interpolated with the same t.
				t = mEaseFunc( mLerpTimeCurrent, 0.0f, 1.0f, mSpeed );

				float barVal = 0;
				float xOrigin = FullBackingBar.transform.localPosition.x;
				for( int i = 0; i < ResourceBars.Length; ++i )
				{
					BarTarget target = mBarValues[ ResourceBars[ i ].resourceType ];
					float lerpAmount = Mathf.Lerp( target.startVal, target.endVal, t);
					barVal += lerpAmount;

					SetBarPosition( ResourceBars[ i ].barSprite, xOrigin, lerpAmount );
					xOrigin += GetBarWidth( ResourceBars[ i ].barSprite );

					CheckMinimumSpriteWidth(ResourceBars[i].barSprite);
				}

				// Crossing capacity mid-animation fires the 100% celebration once: resCap 200 and
				// a summed amount of 210 give 1.05.
				float percent = barVal / mCargoCapacity;
				if( percent > 1.0f && !mCelebrationOne )
				{
					TriggerFullCelebration();
				}

				SetDisplayText( barVal );
			}
		}

		private void SetFinalPositions()
		{
			float xOrigin = FullBackingBar.transform.localPosition.x;
			for( int i = 0; i < ResourceBars.Length; ++i )
			{
				SetBarPosition( ResourceBars[ i ].barSprite, xOrigin, mBarValues[ ResourceBars[ i ].resourceType ].endVal );
				xOrigin += GetBarWidth(ResourceBars[i].barSprite);
				
				CheckMinimumSpriteWidth(ResourceBars[i].barSprite);
			}

			SetDisplayText( mFinalAmount );
		}

		/// <summary>
		/// Matches CheckMinimumSpriteWidth, so a bar hidden for being too narrow also contributes
		/// no width to the chain.
		/// </summary>
		private int GetBarWidth( UISprite sprite )
		{
			if( sprite.width <= sprite.minWidth )
			{
				return 0;
			}

			return sprite.width;
		}

		/// <summary>
		/// Hides a sprite at or under its minimum width. It restores alpha 1 only when the sprite
		/// was fully hidden, so a partial alpha set elsewhere is left alone.
		/// </summary>
		private void CheckMinimumSpriteWidth( UISprite sprite )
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

		void SetDisplayText( float value )
		{
			if( ResourceLabel != null )
			{
				// The value is floored before formatting, so a lerped 149.9 shows as 149.
				ResourceLabel.text = StringUtil.FormatNumberPlacesStr( Mathf.FloorToInt( value ).ToString() );
			}
		}

		/// <summary>
		/// Guarded by mCelebrationOne, which nothing in this class resets, so the pulse plays at
		/// most once per component.
		/// </summary>
		void TriggerFullCelebration()
		{
			if( mCelebrationOne )
			{
				return;
			}

			mCelebrationOne = true;

			PercentOneHundredLabel2.gameObject.SetActive( true );
			PercentOneHundredLabel2.enabled = true;
			PercentOneHundredLabel2.Play( "TextPulse", 0, 0.0f );
		}

		void TriggerSuperFullCelebration()
		{
			if( mCelebrationTwo )
			{
				return;
			}

			mCelebrationTwo = true;

			PercentFiveHundredLabel2.gameObject.SetActive( true );
			PercentFiveHundredLabel2.enabled = true;
			PercentFiveHundredLabel2.Play( "TextPulse", 0, 0.0f );
		}

		void OnTallyPlayed( SoundObject so )
		{
			mSoundTally = so;
		}

		void OnTallyDisposed( SoundObject so )
		{
			// Clears the reference only when the disposed sound is the current one, so an older
			// sound's disposal does not drop a newer one.
			if( mSoundTally == so )
			{
				mSoundTally = null;
			}
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();

			// Stops a tally that is still playing when the component is destroyed.
			if( mSoundTally != null )
			{
				mSoundTally.Stop();
			}
		}
	}
}
