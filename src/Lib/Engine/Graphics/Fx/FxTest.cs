/*
 * Spawns and steers test effects described by a parameter prefab that reloads at runtime. Each
 * test entry keeps a list of effect slots. OnUpdate empties slots whose FxObject has gone, tops
 * the list up to the test's Count, creates objects for empty slots at the prefab position plus the
 * offset with random targets, and retargets them whenever RetargetTime elapses. A slot id of 0
 * means no object; both Clean and expiry set it, so the next update recreates the object.
 */
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Params;
using System.Collections.Generic;
using UnityEngine;

namespace  Lib.Engine.Graphics.Fx
{
	public class FxTest : Disposable
	{
		RealtimeParameters<FxTestParams> mFxTestParams;
		List<TestInstance> mTestInstances = new List<TestInstance>();

		static Logger log = Log.GetLoggerForClass(typeof(FxTest));

		public FxTest(string prefabName)
		{
			mFxTestParams = new RealtimeParameters<FxTestParams>(prefabName);
			// Frequent reloads let edits take effect while the game runs, and each reload calls
			// Init again.
			mFxTestParams.Data.Reload = ParamsBase.ReloadStyle.Often;
			mFxTestParams.OnReloaded += OnParamsReloaded;
			Init();
		}

		public override void Dispose()
		{
			mFxTestParams.OnReloaded -= OnParamsReloaded;
			Clean();
			SafeDispose(ref mFxTestParams);
			base.Dispose();
		}

		void OnParamsReloaded(RealtimeParameters<FxTestParams> j)
		{
			Init();
		}

		void Init()
		{
			// The instance list is rebuilt only when the number of tests changes; otherwise the
			// existing objects are kept and only their params are reassigned by index.
			if (mTestInstances.Count != mFxTestParams.Data.Tests.Count)
			{
				Clean();
				mTestInstances = new List<TestInstance>();
				for (int i = 0; i < mFxTestParams.Data.Tests.Count; ++i)
				{
					mTestInstances.Add(new TestInstance());
				}
			}

			for (int i = 0; i < mFxTestParams.Data.Tests.Count; ++i)
			{
				mTestInstances[i].Params = mFxTestParams.Data.Tests[i];
			}
		}

		void Clean()
		{
			// Disposes the objects but keeps the slot entries, so OnUpdate refills them while the
			// tests stay enabled.
			for (int i = 0; i < mTestInstances.Count; ++i)
			{
				var testInstance = mTestInstances[i];
				for (int j = 0; j < testInstance.FxInstances.Count; ++j)
				{
					if (testInstance.FxInstances[j].FxId > 0)
					{
						Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(testInstance.FxInstances[j].FxId);
						testInstance.FxInstances[j].FxId = 0;
					}
				}
			}
		}

		Vector2 DirectionMultiplier(FxTestParams.DirectionType dt)
		{
			switch (dt)
			{
				case FxTestParams.DirectionType.Left: return new Vector2(-1, 0);
				case FxTestParams.DirectionType.Right: return new Vector2(1, 0);
				// Up maps to negative y.
				case FxTestParams.DirectionType.Up: return new Vector2(0, -1);
				case FxTestParams.DirectionType.Down: return new Vector2(0, 1);
				// None reaches this default, but CreateTarget never calls this method for None.
				default: return new Vector2(1, 1);
			}
		}

		Vector2 CreateTarget(TestInstance test, Vector3 pos)
		{
			var randomDir = Random.insideUnitCircle.normalized;
			// The distance is at least 0.01.
			float distance = Mathf.Max(0.01f, test.Params.TargetRadius + Random.value * test.Params.TargetRadiusRange);
			if (test.Params.Direction != FxTestParams.DirectionType.None)
			{
				var dirMul = DirectionMultiplier(test.Params.Direction);
				// Each axis takes the sign of its multiplier, and a zero multiplier removes that
				// axis; e.g. direction (0.6, -0.8) with Left becomes (-0.6, 0), so at distance 10
				// the target lies 6 units to the left.
				randomDir.x = Mathf.Abs(randomDir.x) * dirMul.x;
				randomDir.y = Mathf.Abs(randomDir.y) * dirMul.y;
			}

			return new Vector2(pos.x + test.Params.Offset.x + distance * randomDir.x, pos.y + test.Params.Offset.y + distance * randomDir.y);
		}

		public void OnUpdate(float dt)
		{
			// Nothing runs until the FxManager reports that it is loaded.
			if (Singleton<Gfx>.Inst.FxManager.HackIsLoaded())
			{
				var parameters = mFxTestParams.Data;
				if (parameters == null || !parameters.Enabled)
				{
					// Disabling the params disposes every test object; the objects are recreated
					// once the params are enabled again.
					Clean();
					return;
				}

				Vector3 pos = parameters.gameObject.transform.position;

				for (int i = 0; i < mTestInstances.Count; ++i)
				{
					var testInstance = mTestInstances[i];

					for (int j = 0; j < testInstance.FxInstances.Count; ++j)
					{
						var fxInfo = testInstance.FxInstances[j];
						var fxInstance = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId(fxInfo.FxId);
						if (fxInstance == null)
						{
							// The object has expired, so the slot is emptied and then refilled
							// further down in this same update.
							fxInfo.FxId = 0;
							continue;
						}

						fxInstance.Intensity = testInstance.Params.Intensity;

						if (testInstance.Params.RetargetTime > 0)
						{
							fxInfo.TimeTillRetarget += dt;

							if (fxInfo.TimeTillRetarget >= testInstance.Params.RetargetTime)
							{
								fxInfo.TimeTillRetarget = 0;
								// TimeToLive holds RetargetTime only across the SetTarget call and
								// is then set back to TotalLiveTime.
								fxInstance.TimeToLive = testInstance.Params.RetargetTime;
								var newPos = CreateTarget(testInstance, pos);
								fxInstance.SetTarget(newPos.x, newPos.y);
								fxInstance.TimeToLive = fxInstance.TotalLiveTime;
							}
						}
					}
					// Slots are only ever added, never removed, so lowering Count leaves the extra
					// objects running.
					while (testInstance.FxInstances.Count < testInstance.Params.Count)
					{
						testInstance.FxInstances.Add(new FxInstance());
					}

					for (int j = 0; j < testInstance.FxInstances.Count; ++j)
					{
						if (testInstance.FxInstances[j].FxId == 0)
						{
							testInstance.FxInstances[j].FxId = Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal(
									testInstance.Params.FxObjectName,
									pos.x + testInstance.Params.Offset.x,
									pos.y + testInstance.Params.Offset.y,
									Lib.Engine.Graphics.Fx.FxObject.Flag.None
								);

							var fxInstance = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId(testInstance.FxInstances[j].FxId);
							if (fxInstance != null)
							{
								// The lifetime is LifeTime plus a random share of LifeTimeRange.
								fxInstance.TotalLiveTime = testInstance.Params.LifeTime + Random.value * testInstance.Params.LifeTimeRange;
								fxInstance.TimeToLive = testInstance.Params.RetargetTime > 0 ? testInstance.Params.RetargetTime : fxInstance.TotalLiveTime;
								var newPos = CreateTarget(testInstance, pos);
								fxInstance.SetTarget(newPos.x, newPos.y);
								fxInstance.TimeToLive = fxInstance.TotalLiveTime;
							}
						}
					}
				}
			}
		}

		public class TestInstance
		{
			public FxTestParams.Test Params;
			public List<FxInstance> FxInstances = new List<FxInstance>();
		}

		public class FxInstance
		{
			/// <summary>
			/// 0 marks an empty slot.
			/// </summary>
			public uint FxId;
			public float TimeTillRetarget;

			public FxInstance() { }
		}

	}
}
