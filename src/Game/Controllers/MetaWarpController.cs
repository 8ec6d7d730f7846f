/*
 * Times one fleet warp-in or warp-out on the meta map and reports when it ends. A warp is set up
 * either from a live fleet controller or from a '/'-separated fleet info string. Both paths record
 * the source kind, then the shared InitWarp schedules a controller process, named after Id, for
 * the time still left. Pos, IsWarpAlive and WarpURL read from whichever source was recorded. On
 * completion, OnWarpComplete hands the warp back to the controller for disposal and raises
 * OnWarpFinished with the fleet id.
 */
using System;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Controllers.Meta;

namespace Game.Controllers
{
	public sealed class MetaWarpController : Disposable
	{
		public enum WarpType
		{
			In,
			Out,
		};
		
		public enum WarpControllerType
		{
			Undefined = 0,
			Controller,
			String,
		}
		
		private float mStartTime;
		private float mDuration;
		private WarpType mWarpType;
		private string mFleetInfo;
		private MetaFleetController mFleetController;
		private string mFleetId;
		private Vector2 mPosition = Vector2.zero;
		private MetaController mController;
		private int mId;
		private bool mOnCompleteFired;
		private int mMetaWarpType;
		private bool mWarpUninterruptable;

		// Cache variables.
		private MetaWarp.WarpDetails mWarpUrl;
		private bool mWarpDetailsCalculated;
		private WarpControllerType mControllerType;
		
		private static Logger log = Log.GetLoggerForClass(typeof(MetaWarpController));
		
		public MetaWarpController(int id, MetaController controller)
		{
			mId = id;
			mController = controller;
		}
		
		public int Id { get { return mId;} }
		public WarpType Type { get { return mWarpType;} }
		public float Progress { get { return (TimeManager.GetRealTimeSinceStartup() - mStartTime) / mDuration; } }
		public float Duration { get { return mDuration / 1000.0f; } }
		public Vector2 Pos 
		{ 
			get
			{
				// Returns zero when the source is gone or no source kind was set.
				if(IsWarpAlive)
				{
					switch(mControllerType)
					{
						case WarpControllerType.Controller:
							return mFleetController.Pos;
						case WarpControllerType.String:
							return mPosition;
					}
				}

				return Vector2.zero;
			}
		}

		public MetaWarp.WarpDetails WarpURL
		{
			get 
			{
				// Details come from MetaWarp for the recorded source kind; a dead source or an
				// unknown kind gives MetaWarp.DefaultWarp, and the unknown kind is also logged
				// remotely.
				if(!mWarpDetailsCalculated)
				{
					if(IsWarpAlive)
					{
						switch(mControllerType)
						{
							case WarpControllerType.Controller:
								mWarpUrl = MetaWarp.GetWarpType(mFleetController, MetaWarpType, mWarpType == WarpType.In, mWarpUninterruptable);
								break;
							case WarpControllerType.String:
								mWarpUrl = MetaWarp.GetWarpType(mFleetInfo, mWarpType == WarpType.In, mWarpUninterruptable);
								break;
							default:
								log.Remote ("ERROR.MetaWarpController.WarpURL", "Unknown Warp Controller Type: ", mControllerType);
								mWarpUrl = MetaWarp.DefaultWarp;
								break;
						}
					}
					else
					{
						mWarpUrl = MetaWarp.DefaultWarp;
					}
				}
				return mWarpUrl;
			}
		}
		public int MetaWarpType
		{
			get { return mMetaWarpType; }
		}
		public string MetaFleetId
		{
			get { return mFleetId; }
		}

		public bool IsWarpAlive 
		{ 
			get 
			{ 
				switch(mControllerType)
				{
					case WarpControllerType.String:
						return !string.IsNullOrEmpty(mFleetInfo);
					case WarpControllerType.Controller:
						return IsAlive(mFleetController);
					default:
						log.Remote ("ERROR.MetaWarpController.IsWarpAlive", "Unknown Warp Controller Type: ", mControllerType);
						return false;
				}
			} 
		}
		
		public bool WarpUninterruptable
		{
			get { return mWarpUninterruptable; }
		}
		
		public event Action<string> OnWarpFinished;
		public bool Displayed { get; set; }
		
		public void InitWarp(float progress, float duration, WarpType type, string fleetInfo, Vector2 position)
		{
			mControllerType = WarpControllerType.String;

			mFleetInfo = fleetInfo;
			mPosition = position;

			// Store a reference to the fleetId
			var fleetSplit = fleetInfo.Split ('/');
			// The first '/' segment is the fleet id, and a fifth segment, if present, gives the
			// warp type, 0 when it is not a number: "f1/a/b/c/3" gives id "f1" and type 3.
			mFleetId = fleetSplit[0];

			if(fleetSplit.Length >= 5 && !int.TryParse (fleetSplit[4], out mMetaWarpType))
			{
				mMetaWarpType = 0;
			}

			InitWarp (progress, duration, type);
		}

		public void InitWarp(float progress, float duration, WarpType type, MetaFleetController fleetController, int metaWarpType, bool warpUninterruptable)
		{
			mControllerType = WarpControllerType.Controller;

			// The handler on any previous fleet controller is removed before the new one is
			// hooked, so a reused warp does not react to the old fleet's disposal.
			UnregisterFleetController ();

			// Store a reference to the fleetController
			this.mFleetController = fleetController;
			this.mFleetController.OnDisposed += HandleOnFleetControllerDisposed;

			mFleetId = fleetController.Id;
			mMetaWarpType = metaWarpType;
			mWarpUninterruptable = warpUninterruptable;
			InitWarp (progress, duration, type);
		}
		
		void HandleOnFleetControllerDisposed ()
		{
			UnregisterFleetController();
			
			Displayed = true;
		}
		
		void InitWarp (float progress, float duration, WarpType type)
		{
			mDuration = duration;
			mWarpType = type;

			// Duration is in milliseconds and progress is a fraction: 4000 with progress 0.25
			// backdates the start by 1000 and leaves a 3-second process.
			var elapsed = duration * progress;
			mStartTime = TimeManager.GetRealTimeSinceStartup() - elapsed;

			mController.AddProcess(Id.ToString(), (mDuration - elapsed) / 1000.0f, Call.Make(OnWarpComplete));
		}
		
		void UnregisterFleetController()
		{
			if(mFleetController != null)
			{
				mFleetController.OnDisposed -= HandleOnFleetControllerDisposed;
			}
		}

		public override void Dispose ()
		{
			base.Dispose ();

			UnregisterFleetController();

			// The process is removed only if it has not completed yet, since completion is what
			// sets mOnCompleteFired.
			if(!mOnCompleteFired)
			{
				mController.RemoveProcess(Id.ToString());
			}
		}

		private void OnWarpComplete()
		{
			Displayed = true;
			// Set before DisposeWarp so that, if that call leads back to Dispose, it skips
			// removing the finished process.
			mOnCompleteFired = true;
			mController.DisposeWarp(this);;
			
			if(OnWarpFinished != null)
			{
				OnWarpFinished(MetaFleetId);
			}
		}
	}
}
