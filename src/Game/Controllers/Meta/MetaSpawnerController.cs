/*
 * Tracks a meta object's timed fleet spawns and mirrors them into its data context. An "act"
 * message makes ResponseOnActivity wipe every slot and pass each well-formed entry to
 * OnNewActivity. OnNewActivity either fills a slot in the "nextSpawn" list and starts a countdown
 * process for it, or parks the entry in mPendingActivities when a slot with that activity id
 * already exists. When a countdown ends, OnActivityTimerComplete frees the slot, may promote one
 * overdue parked entry with the same id, and raises OnSpawn. mCurrentQueuedFleets counts slots and
 * parked entries alike, and UpdateSpawnQueue turns its moves to and from zero into the numToSpawn
 * and isSpawning values and the start and end events.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Core.Utils;

namespace Game.Controllers.Meta
{
	public class MetaSpawnerController : MetaObjectController 
	{
		/// <summary>
		/// Shared with subclasses: a context list stored under "nextSpawn" whose elements each hold
		/// activityId, activityType, fleetTemplate, level and a "timer" node driven by a controller
		/// process.
		/// </summary>
		protected ContextList mSpawnerInfoContext;
		/// <summary>
		/// Delay handed to ScheduledCall when the queue empties; zero or less makes
		/// UpdateSpawnQueue end spawning immediately instead.
		/// </summary>
		protected float mSpawnEndTime;

		private static Logger log = Log.GetLoggerForClass (typeof(MetaSpawnerController));
		private static readonly int NUM_TIMERS = 3;
		private static readonly string NO_ACTIVITY = "none";
		private static readonly string NO_ACTIVITY_PATH = ">/static.defaultActivity.theme";
		private List<ActivityInfo> mPendingActivities;
		/// <summary>
		/// Count of slots plus parked entries; mPreviousQueuedFleets holds the value
		/// UpdateSpawnQueue last acted on, so only changes cause context writes and events.
		/// </summary>
		private int mCurrentQueuedFleets = 0;
		private int mPreviousQueuedFleets = 0;
		private ScheduledCall mSpawnerEndTimer;

		public delegate void SpawnStartEvent();
		public delegate void SpawnEndEvent();
		public delegate void SpawnEvent();
		
		public event SpawnStartEvent OnSpawnStart;
		public event SpawnEndEvent OnSpawnEnd;
		public event SpawnEvent OnSpawn;

		public override void Init(MetaController controller, string contextStr)
		{
			base.Init (controller, contextStr);

			CurrentContext ["numToSpawn"] = 0;
			CurrentContext ["isSpawning"] = 0;
			InitialiseProcesses ();
		}

		public override void Dispose ()
		{
			if (Controller != null && mSpawnerInfoContext != null)
			{
				mSpawnerInfoContext.ForEachListValue (delegate(int i, object context) {
					Context timerContext = context as Context;
					if (timerContext != null)
						Controller.RemoveProcess(timerContext.Get("timer"));
				});

				mSpawnerInfoContext = null;
			}

			Scheduler.Inst.SafeUnregisterAndDispose(ref mSpawnerEndTimer);
			
			base.Dispose ();
		}

		//-------------------------------------------------------------------------------
		// Process Management
		//-------------------------------------------------------------------------------
		private void InitialiseProcesses()
		{
			mPendingActivities = new List<ActivityInfo> ();
			// Reuses a "nextSpawn" list already in the context if there is one; otherwise it
			// creates one sized for NUM_TIMERS (3) entries.
			mSpawnerInfoContext = CurrentContext.Get ("nextSpawn", () => new ContextList (NUM_TIMERS, "nextSpawn"));
		}

		private void ClearSpawnerInfo(int pos)
		{
			Context context = mSpawnerInfoContext.Get (pos.ToString ());
			context ["activityId"] = "None";
			context ["activityType"] = ">/dialog.peakPlaySectorActivityTheme.ACTIVITY_THEME_DEFAULT_BLANK";
			context ["fleetTemplate"] = ">/objects.fleetTemplate";
			context ["level"] = 0;
			MultiProgressProcess.WriteDefaultData (context.Get ("timer"), 0);
		}

		// Dispatch -------------------
		public override bool Dispatch (string[] tokens)
		{
			switch (tokens [0])
			{
				case "act":
					ResponseOnActivity(tokens[2]);
					return true;

				default:
					return base.Dispatch (tokens);
			}
		}

		private void ResponseOnActivity(string activities)
		{
			ClearActivities ();

			// Entries are separated by ';', and empty ones are dropped. Each entry must split on
			// ':' into exactly four fields: id, milliseconds, template and level. For example,
			// "mine:5000:scout:3;x:0:scout:1" queues "mine" with a 5 s countdown and skips "x"
			// because its time is not above zero; a non-numeric level makes int.Parse throw.
			var activitySplit = activities.Split (new char[]{ ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var activity in activitySplit)
			{
				var activityInfo = activity.Split (new char[]{ ':' });
				if(activityInfo.Length == 4)
				{
					float timeToSpawn;
					if(float.TryParse(activityInfo[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out timeToSpawn))
					{
						if(timeToSpawn > 0)
						{
							OnNewActivity(activityInfo[0], timeToSpawn, activityInfo[2], int.Parse(activityInfo[3]));
						}
					}
				}
			}

			UpdateSpawnQueue ();
			TriggerContextMenuStateChange ();
		}

		private void ClearActivities()
		{
			if (Controller != null && mSpawnerInfoContext != null)
			{
				mSpawnerInfoContext.ForEachListValue(delegate(int i, object context) {
					Context timerContext = context as Context;
					if (timerContext != null)
					{
						// A slot with less than 1 left on its timer, or with no timer.rem at all
						// (which reads as 0), counts as spawned, so OnSpawn fires before its
						// process is removed.
						if(timerContext.GetValueOrElse("timer.rem", 0) < 1 && OnSpawn != null)
						{
							OnSpawn();
						}
						Controller.RemoveProcess(timerContext.Get("timer"));
					}
				});
			}

			mSpawnerInfoContext.ClearData ("CLEARALL");
			mCurrentQueuedFleets = 0;
		}

		private void OnNewActivity(string activityId, float timeToSpawn, string fleetTemplateId, int level)
		{
			float hasActivity = ActivityExists(activityId);
			// -1 means no slot carries this id; any other value, including 0, marks a duplicate,
			// which is parked instead of getting a second slot.
			if (hasActivity == -1.0f) {
				//Assemble
				Context context = mSpawnerInfoContext.Get ("NEW");
				context ["activityId"] = activityId;

				if (activityId == NO_ACTIVITY) {
					context ["activityType"] = NO_ACTIVITY_PATH;
				} else {
					Context activityContext = Context.Root.Exists (@"activityThemes." + activityId) as Context;
					if (activityContext != null) {
						context ["activityType"] = ">/activityThemes." + activityId;
					} else {
						log.Info("Failed to find activity '",activityId,"' for PP Fleet Spawner on ", GetContextMenuTag());
						log.Remote("ERROR.MetaSpawnerController.OnNewActivity", "Failed to find activity '", activityId, "' for PP Fleet Spawner on ", GetContextMenuTag());
						context ["activityType"] = NO_ACTIVITY_PATH;
					}
				}
				context ["fleetTemplate"] = ">/objects." + fleetTemplateId;
				context ["level"] = level;

				// The timer node is reset before the process starts, and the millisecond delay
				// becomes seconds (5000 gives 5). The callback carries the id so completion can
				// find this slot; with no Controller the slot exists but never counts down.
				MultiProgressProcess.WriteDefaultData (context.Get ("timer"), 0);
				if (Controller != null)
					Controller.AddProcess (context.Get ("timer"), timeToSpawn * 0.001f, Call.Make<string> (OnActivityTimerComplete, activityId));
			}
			else {
				mPendingActivities.Add(new ActivityInfo() { ActivityId = activityId, TimeToSpawn = timeToSpawn, FleetTemplateId = fleetTemplateId, Level = level, CreationTime = TimeManager.GetRealTimeSinceStartup() }); 
			}

			mCurrentQueuedFleets++;
		}
		
		/// <summary>
		/// Parked copy of an entry; SpawnTime is creation time plus the delay in seconds, e.g.
		/// created at 100 with 5000 ms gives 105.
		/// </summary>
		struct ActivityInfo
		{
			public string ActivityId;
			public string FleetTemplateId;
			public float TimeToSpawn;
			public int Level;
			public float CreationTime;
			public float SpawnTime
			{
				get { return TimeToSpawn * 0.001f + CreationTime;}
			}
		}
		
		private void OnActivityTimerComplete(string activityId)
		{			
			//Disassemble
			int pos = 0;
			foreach (Context context in mSpawnerInfoContext.GetValueIterator()) {
				if (context.GetValueOrElse ("activityId", string.Empty) == activityId) {
					mSpawnerInfoContext.ClearData (pos.ToString ());
					mCurrentQueuedFleets--;

					float realTimeSinceStartUp = TimeManager.GetRealTimeSinceStartup();
					for (int i=0; i < mPendingActivities.Count; i++)
					{
						ActivityInfo pendingActivity = mPendingActivities[i];
						// Only the first parked entry with this id whose SpawnTime has passed is
						// promoted; entries not yet due stay parked. This decrement cancels the
						// increment inside OnNewActivity, so the completion lowers the count by
						// one overall.
						if(pendingActivity.ActivityId == activityId && pendingActivity.SpawnTime < realTimeSinceStartUp)
						{
							mPendingActivities.RemoveAt(i);
							mCurrentQueuedFleets--;
							// Its spawn time has passed, so it spawns at once.
							OnNewActivity(pendingActivity.ActivityId, 0f, pendingActivity.FleetTemplateId, pendingActivity.Level);
							break;
						}
					}

					UpdateSpawnQueue();
					TriggerContextMenuStateChange ();
					if(OnSpawn != null)
					{
						OnSpawn();
					}

					break;
				}
				pos++;
			}
		}

		private float ActivityExists(string activityId)
		{
			float timeRemaining = -1.0f;
			foreach(Context context in mSpawnerInfoContext.GetValueIterator())
			{
				if(context.GetValueOrElse("activityId", string.Empty) == activityId)
				{
					timeRemaining = context.GetValueOrElse("timer.rem", 0.0f);
					break;
				}
			}
			
			return timeRemaining;
		}
		
		//Update Spawning Fleet Queue Size
		private void UpdateSpawnQueue()
		{
			// Reaching zero clears numToSpawn, then either schedules EndSpawn after mSpawnEndTime
			// or ends at once. Going from zero to a positive count raises OnSpawnStart and sets
			// both flags. A move between two positive counts, such as 2 to 1, only updates
			// mPreviousQueuedFleets, so numToSpawn keeps its earlier value.
			if(mPreviousQueuedFleets != mCurrentQueuedFleets)
			{
				if(mCurrentQueuedFleets == 0)
				{
					CurrentContext["numToSpawn"] = 0;
					if(mSpawnEndTime > 0.0f)
					{
						Scheduler.Inst.SafeUnregisterAndDispose(ref mSpawnerEndTimer);
						mSpawnerEndTimer = new ScheduledCall(Call.Make(EndSpawn), mSpawnEndTime);
						Scheduler.Inst.Register(mSpawnerEndTimer);
					}
					else
					{
						CurrentContext["isSpawning"] = 0;
						if(OnSpawnEnd != null)
						{
							OnSpawnEnd();
						}
					}
				}
				else if(mCurrentQueuedFleets > 0 && mPreviousQueuedFleets == 0)
				{
					if(OnSpawnStart != null)
					{
						OnSpawnStart();
					}

					// A restart during the end delay cancels the scheduled EndSpawn, so isSpawning
					// stays 1 across back-to-back batches.
					Scheduler.Inst.SafeUnregisterAndDispose(ref mSpawnerEndTimer);
					CurrentContext["numToSpawn"] = mCurrentQueuedFleets;
					CurrentContext["isSpawning"] = 1;
				}

				mPreviousQueuedFleets = mCurrentQueuedFleets;
			}
		}

		private void EndSpawn()
		{
			mSpawnerEndTimer = null;
			CurrentContext["isSpawning"] = 0;
			if(OnSpawnEnd != null)
			{
				OnSpawnEnd();
			}
		}
	}
}
