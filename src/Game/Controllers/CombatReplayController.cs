namespace Game.Controllers
{
	using System;
	using global::Game.Comms.Combat;
	using Lib.Core.Logging;

	/// <summary>
	/// Plays a recorded battle from a replay stream instead of a live socket. The recorded states
	/// are read by index, so the replay can be paused, sped up and restarted from the start.
	/// </summary>
	public class CombatReplayController : CombatController
	{
		private static Logger log = Log.GetLoggerForClass(typeof(CombatReplayController));

		/// <summary>
		/// Asks the battle server to keep replays of battles against the environment too.
		/// </summary>
		public static bool sDebugPvEReplay = false;

		public const float FAST_FORWARD_SPEED = 4.0f;

		private BattleReplayStream mReplayStream;
		private int mNextStateIndex;
		private bool mPaused;
		private float mSpeed = 1.0f;
		private bool mFinished;

		public event Action OnRestart;
		public event Action OnFinish;

		public CombatReplayController(IBattleComms battleComms, BattleReplayStream replayStream)
			: base(battleComms, replayStream)
		{
			mReplayStream = replayStream;
		}

		public override bool IsReplay { get { return true; } }

		public override string ControllerTypeName { get { return "CombatReplayController"; } }

		public string ReplayId
		{
			get { return mReplayStream != null ? mReplayStream.ReplayId : string.Empty; }
		}

		public bool IsFinished { get { return mFinished; } }

		public override void Dispose()
		{
			mReplayStream = null;
			OnRestart = null;
			OnFinish = null;
			base.Dispose();
		}

		public void TogglePause()
		{
			mPaused = !mPaused;
		}

		/// <summary>
		/// Switches between normal and fast speed; also resumes a paused replay.
		/// </summary>
		public void FastForward()
		{
			mSpeed = mSpeed > 1.0f ? 1.0f : FAST_FORWARD_SPEED;
			mPaused = false;
		}

		/// <summary>
		/// Drops every object and plays the recorded states again from the first.
		/// </summary>
		public void Restart()
		{
			log.Info("Restarting replay ", ReplayId);
			Clear();
			mNextStateIndex = 0;
			mFinished = false;
			mPaused = false;
			mSpeed = 1.0f;
			mServerTime = 0;
			mClientTime = 0;
			mCombatRealTime = 0;
			mTimeFromStart = 0;
			mRemFrameTime = 0;
			mCurrentState = CombatState.Init;
			mHasReceivedFullState = false;
			mHasReceivedBattleEnd = false;
			mBattleOutcomeRecieved = false;
			if (OnRestart != null)
			{
				OnRestart();
			}
		}

		public override void Update(float deltaTime)
		{
			if (mPaused || mFinished)
			{
				return;
			}
			base.Update(deltaTime * mSpeed);
			if (mReplayStream != null && mNextStateIndex > 0 && mNextStateIndex >= mReplayStream.NumQueuedStates
			    && (CurrentState == CombatState.End || mClientTime >= mServerTime))
			{
				mFinished = true;
				if (OnFinish != null)
				{
					OnFinish();
				}
			}
		}

		/// <summary>
		/// Reads the recorded states in order until the frame's time is used up.
		/// </summary>
		protected override void ProcessNextBattleState(float dt, uint dtMilliSeconds)
		{
			if (mReplayStream == null)
			{
				return;
			}
			int count = mReplayStream.NumQueuedStates;
			int processedTime = 0;
			while (mNextStateIndex < count && CurrentState != CombatState.End && processedTime < dtMilliSeconds)
			{
				processedTime += ProcessBattleState(mReplayStream.GetBattleState(mNextStateIndex));
				++mNextStateIndex;
			}
			if (processedTime > 0)
			{
				mRemFrameTime = mServerFrameDT;
			}
		}
	}
}
