/*
 * Shows an Animator's object, plays a clip and hides the object again through a scheduled call.
 * Awake starts the object hidden. A non-null mAnimationSchedule marks playback in progress, so
 * later Play calls do nothing until DisableAnimation clears it. StopAnimation cancels the pending
 * call and hides the object at once, and destroy unregisters any pending call.
 */
using UnityEngine;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Core.Components;

namespace Game.UIControllers.Common.Animation
{
	public class UIAnimationManager : TaldevexBehaviour
	{
		[SerializeField]
		private Animator m_Animation;

		[SerializeField]
		private string m_DefaultClipName = "animation_name";

		[SerializeField]
		private float m_DefaultLength = 2f;

		private ScheduledCall mAnimationSchedule;
		private string mClipName;
		private float mLength;

		private void Awake()
		{
			if (m_Animation != null)
			{
				m_Animation.gameObject.SetActive(false);
				m_Animation.enabled = false;
			}

			mLength = m_DefaultLength;
			mClipName = m_DefaultClipName;
		}

		protected override void OnTaldevexDestroy ()
		{
			base.OnTaldevexDestroy();

			// Unregisters a pending call so it cannot run after this object is gone.
			Scheduler.Inst.SafeUnregisterAndDispose( ref mAnimationSchedule);
		}

		public void Play()
		{
			PlayAnimation( mClipName, mLength);
		}

		public void PlayAnimation( string name, float time)
		{
			// Set it to invisible by default.
			if (m_Animation != null &&
				mAnimationSchedule == null)
			{
                m_Animation.gameObject.SetActive(true);
                m_Animation.enabled = true;
				// Starts layer 0 at normalised time 0, so the clip always plays from its
				// beginning.
				m_Animation.Play(mClipName, 0, 0.0f);

				Scheduler.Inst.SafeUnregisterAndDispose( ref mAnimationSchedule);
				// Schedules DisableAnimation after mLength, which Awake sets to m_DefaultLength (2
				// by default).
				mAnimationSchedule = new ScheduledCall( Call.Make( DisableAnimation), mLength);
				Scheduler.Inst.Register( mAnimationSchedule);	
			}
		}

		public void StopAnimation()
		{
			Scheduler.Inst.SafeUnregisterAndDispose( ref mAnimationSchedule);
			DisableAnimation();
		}

		void DisableAnimation()
		{
			// Clearing the schedule allows the next PlayAnimation call. StopAnimation unregisters
			// the pending call first, so it cannot fire later.
			mAnimationSchedule = null;
			if (m_Animation != null)
			{
                m_Animation.gameObject.SetActive(false);
                m_Animation.enabled = false;
            }
		}
	}
}
