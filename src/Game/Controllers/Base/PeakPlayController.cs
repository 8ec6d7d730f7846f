/*
 * Manages the base's timed peak play activities. Backend events reach DispatchEvent as string
 * tokens. They create or remove PeakPlayActivityController children keyed by id, or feed them
 * targets, timer data, fleet templates and loot; timed encounters can also become event activities
 * through CreateActivityForTimedEncounter. A child sits in mActivities from creation and joins the
 * ordered ready list only on its ready event. Each child then steps through hidden, inactive,
 * active, query-delay, store and concluded states on scheduler timers. It calls back into the
 * parent to unlink on dispose, to request its own removal and to refresh the unread count.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using System.Text;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers;
using Game.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Game.Controllers.Base
{
    /// <summary>
    /// Its context holds the act subtree of children, the unread count, the last target link and
    /// the HUD countdown data that the methods below write.
    /// </summary>
    public class PeakPlayController : BaseObjectController, IErrorOnRecreate
    {
        /// <summary>
        /// Passed as the modifier type to CostModifier and written as modType on every mod entry an
        /// activity normalizes, so both sides use one string.
        /// </summary>
        public const string COST_MODIFIER_TYPE = "PeakSpend";

        // Context Strings
        public const string CONTEXT_ACTIVITIES = "act";
        /// <summary>
        /// Prefix that OnBasePropertySet matches, so property names shaped
        /// act.&lt;id&gt;.&lt;field&gt; are forwarded to the child with that id.
        /// </summary>
        public const string CONTEXT_ACTIVITIES_DOT = "act.";

        //event param constants

        //event params - incomming
        //new activity
        private const string EVENT_NEW_PEAK_PLAY_ACTIVITY = "ppa";

        //activity removed
        private const string EVENT_DELETE_PEAK_PLAY_ACTIVITY = "ppd";

        //activity ready
        private const string EVENT_ACTIVITY_READY = "end";

        //activity target list updated
        private const string EVENT_ACTIVITY_TARGETS = "ppt";

        //timers for individual activities
        private const string EVENT_ACTIVITY_TIMER_DATA = "tm";

        /// <summary>
        /// Event code whose tokens[3] is parsed as an int and handed to the fleet template manager;
        /// int.Parse throws if it is not a whole number.
        /// </summary>
        private const string EVENT_FLEET_TEMPLATE_RESPONSE = "gft";

        /// <summary>
        /// Event code carrying a fleet id in tokens[3] and the base template it should inherit from
        /// in tokens[4].
        /// </summary>
        private const string EVENT_FLEET_TEMPL = "fpp";

        /// <summary>
        /// Event code carrying a fleet id and one semicolon-separated string of id:highlight loot
        /// entries.
        /// </summary>
        private const string EVENT_FLEET_TEMPL_LOOT = "flpp";

        /// <summary>
        /// Event code carrying a fleet id, an icon theme name and a display theme name, in that
        /// order.
        /// </summary>
        private const string EVENT_FLEET_TEMPL_THEME = "ftm";

        //responses / events coming from the backend
        public event Action<PeakPlayActivityController> OnNewPeakPlayController;

        /// <summary>
        /// Also used by the nested activity controller, which logs through this same static field.
        /// </summary>
        private static readonly Logger log = Log.GetLoggerForClass(typeof(PeakPlayController));

        #region Peak Play Controller

        public PeakPlayController()
        {
        }

        /// <summary>
        /// Returns the live ready list itself, so callers see later adds, removals and sorts; it is
        /// null once ClearActivities has run.
        /// </summary>
        public List<PeakPlayActivityController> Activities
        {
            get
            {
                return mActiveActivities;
            }
        }

        /// <summary>
        /// Every child created so far, keyed by activity id, including those still waiting for
        /// their ready event; set to null in ClearActivities, and the null checks elsewhere treat
        /// that as the disposed marker.
        /// </summary>
        private Dictionary<string, PeakPlayActivityController> mActivities = new Dictionary<string, PeakPlayActivityController>();
        /// <summary>
        /// Children whose ready event has arrived, in the order SortActivities leaves them; only
        /// these count toward unread activities and can back the HUD target timer.
        /// </summary>
        private List<PeakPlayActivityController> mActiveActivities = new List<PeakPlayActivityController>();

        /// <summary>
        /// Path of the target chosen through SetLastTarget, empty after ClearLastTarget.
        /// </summary>
        private string mLastTarget = string.Empty;
        public string LastTarget
        {
            get { return mLastTarget; }
            private set
            {
                mLastTarget = value;
            }
        }

        /// <summary>
        /// FullContextStr plus ".act", set in Init; each child's context path is this plus '.' and
        /// its id.
        /// </summary>
        private string mFullPathToSubControllers = string.Empty;

        /// <summary>
        /// Id of the activity that owns the last target, taken from the final segment of the
        /// context passed to SetLastTarget; a child disposing with this id resets the target.
        /// </summary>
        private string mLastTargetParentActivity = string.Empty;
        public string LastTargetParentActivity
        {
            get
            {
                return mLastTargetParentActivity;
            }
            private set
            {
                mLastTargetParentActivity = value;
            }
        }


        /// <summary>
        /// Countdown for the last target's activity, writing into nextEventCountdown; replaced in
        /// UpdateTargetTimer and released by ClearHUDTimer.
        /// </summary>
        private Lib.Engine.Event.ProgressProcess mHUDTimer;
        private Lib.Engine.Event.ProgressProcess mNextActivityCountdown;

        /// <summary>
        /// Order matters: base.Init supplies CurrentContext and FullContextStr, which the unread
        /// count, the last-target reset, the sub-controller path and the dialog link all depend on.
        /// </summary>
        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
            // No children exist yet, so this writes an unread count of 0.
            UpdateUnreadContext();
            ClearLastTarget();

            mFullPathToSubControllers = FullContextStr + '.' + CONTEXT_ACTIVITIES;

            // Makes sure the act node is present before the sector dialog's activities entry is
            // pointed at its path.
            CurrentContext.Get(CONTEXT_ACTIVITIES);
            Context.Root["dialogs.sectordialog.activities"] = ">/" + mFullPathToSubControllers;

            // Prepares the HUD countdown node so it has default data before UpdateTargetTimer
            // starts a timer on it.
            ProgressProcess.WriteDefaultData(CurrentContext.Get("nextEventCountdown"));
        }

        /// <summary>
        /// ClearActivities runs before base.Dispose, so children and timers are torn down while
        /// this controller is not yet disposed.
        /// </summary>
        public override void Dispose()
        {
            ClearActivities();
            base.Dispose();
        }

        /// <summary>
        /// Invoked when a new subcontroller is being disposed
        /// (from within that controller)
        /// </summary>
        /// <param name="controller">Controller.</param>
        private void OnSubControllerDisposed(PeakPlayActivityController controller)
        {
            //if this ctrl's gone, then so are all it's subs
            if (mActivities == null) return;
            // Removing by key and by reference does nothing when the parent already removed the
            // child, as ResponseOnActivityRemoved does before it calls Dispose.
            mActivities.Remove(controller.Id);
            mActiveActivities.Remove(controller);
            // A disposed activity can no longer back the last target, so the target link and HUD
            // timer are reset.
            if (LastTargetParentActivity == controller.Id)
            {
                // This is the one we were looking at
                ClearLastTarget();
            }
        }

        /// <summary>
        /// Detaches mActivities before disposing children: each child's Dispose calls
        /// OnSubControllerDisposed, which returns at once on a null map, so the dictionary is never
        /// changed while this loop enumerates its values.
        /// </summary>
        private void ClearActivities()
        {            
            if (mActivities == null) return;
            var cachedActivities = mActivities;
            mActivities = null;
            // Must run before mActiveActivities is nulled, because it walks that list to cancel
            // each ready child's timer.
            RemoveAllTimers();
            foreach (var c in cachedActivities.Values)
            {
                // Children already disposed elsewhere are skipped so their Dispose does not run
                // twice.
                if (c.IsDisposed == false)
                    c.Dispose();
            }
            mActiveActivities = null;
            this.SafeUnRegisterProcess(ref mHUDTimer);
        }

        /// <summary>
        /// Cancels each ready child's current timer, but only when the act node exists under
        /// instances.base.PeakPlay, then the next-activity countdown and the HUD timer; each
        /// process is unregistered from the scheduler before it is disposed.
        /// </summary>
        public void RemoveAllTimers()
        {
            var actPath = "instances.base.PeakPlay.act";

            var actContext = Lib.Engine.GameData.Context.Root.Exists(actPath) as Lib.Engine.GameData.Context;
            if (actContext != null)
            {
                foreach (var act in mActiveActivities)
                {
                    // Children not yet ready are not in mActiveActivities, so their timers are
                    // left to their own Dispose.
                    var timerContext = act.CurrentTimer;
                    if (timerContext != null && timerContext.IsDisposed == false)
                    {
                        Lib.Core.Utils.Singleton<Lib.Engine.Event.Scheduler>.Inst.Unregister(timerContext);
                        timerContext.Dispose();
                        timerContext = null;
                    }
                }
            }      
            if (mNextActivityCountdown != null && !mNextActivityCountdown.IsDisposed)
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Event.Scheduler>.Inst.Unregister(mNextActivityCountdown);
                mNextActivityCountdown.Dispose();
                mNextActivityCountdown = null;
            }

            if (mHUDTimer != null && !mHUDTimer.IsDisposed)
            {
                Lib.Core.Utils.Singleton<Lib.Engine.Event.Scheduler>.Inst.Unregister(mHUDTimer);
                mHUDTimer.Dispose();
                mHUDTimer = null;
            }
        }

        /// <summary>
        /// Sort order: pinned before unpinned, then higher ActiveState values first, then among
        /// equal states the timer with less Remaining time. Example: two pinned STATE_ACTIVE (1)
        /// activities with 40 and 90 left sort 40 then 90, and both come after a pinned STATE_STORE
        /// (2) one.
        /// </summary>
        public void SortActivities()
        {
            mActiveActivities.Sort((PeakPlayActivityController x, PeakPlayActivityController y) =>
            {
                //sort by pinned first
                if (x.IsPin == y.IsPin)
                {
                    //then sort by state
                    if (x.ActiveState == y.ActiveState)
                    {
                        //if only one has a timer it means it's a timed sale that is never done.
                        //we want it below the other activities since they are more imminent
                        if (y.CurrentTimer == null) return -1;
                        if (x.CurrentTimer == null) return 1;
                        //then timer
                        return x.CurrentTimer.Remaining.CompareTo(y.CurrentTimer.Remaining);
                    }

                    // Arguments are reversed to give descending state, e.g. STATE_CONCLUDED (3)
                    // before STATE_INACTIVE (0).
                    return y.ActiveState.CompareTo(x.ActiveState);
                }

                // Reached only when the IsPin values differ, so the pinned side sorts first.
                if (x.IsPin) return -1;
                if (y.IsPin) return 1;
                return 0;
            });
        }

        /// <summary>
        /// tokens[2] is the event code and tokens[3] onward are its arguments; each case reads
        /// fixed indices, so an array shorter than that case needs throws. Unknown codes fall
        /// through, and base.DispatchEvent always runs afterwards and supplies the return value.
        /// </summary>
        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case EVENT_NEW_PEAK_PLAY_ACTIVITY:
                    {
                        ResponseOnActivity(tokens[3]);
                    }
                    break;
                case EVENT_DELETE_PEAK_PLAY_ACTIVITY:
                    {
                        ResponseOnActivityRemoved(tokens[3]);
                    }
                    break;
                case EVENT_ACTIVITY_READY:
                    {
                        ResponseOnActivityReady(tokens[3]);
                    }
                    break;
                case EVENT_ACTIVITY_TARGETS:
                    {
                        // Targets arrive as one semicolon-separated string; empty pieces are
                        // dropped, so an empty string clears the child's targets.
                        ResponseOnActivityTargets(tokens[3], tokens[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                        // The raw string is also stored as act.<id>.targetList, the child's own
                        // targetList that OnActivityReady reads; this write happens even when no
                        // child with the id exists.
                        CurrentContext[new StringBuilder(CONTEXT_ACTIVITIES_DOT).Append(tokens[3]).Append(".targetList").ToString()] = tokens[4];
                    }
                    break;
                case EVENT_ACTIVITY_TIMER_DATA:
                    {
                        // The timer fields are parsed with the invariant culture's float format and
                        // throw on malformed input.
                        ResponseOnActivityTimerData(tokens[3], float.Parse(tokens[4], CultureInfo.InvariantCulture), float.Parse(tokens[5], CultureInfo.InvariantCulture), float.Parse(tokens[6], CultureInfo.InvariantCulture), float.Parse(tokens[7], CultureInfo.InvariantCulture));
                    }
                    break;
                case EVENT_FLEET_TEMPL:
                    {
                        ResponseOnFleetTemplate(tokens[3], tokens[4]);
                    }
                    break;
                case EVENT_FLEET_TEMPL_LOOT:
                    {
                        // An empty tokens[4] yields an empty array, which removes the fleet's loot
                        // fields.
                        ResponseOnFleetTemplateLoot(tokens[3], tokens[4].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    break;
                case EVENT_FLEET_TEMPL_THEME:
                    {
                        ResponseOnFleetTemplateTheme(tokens[3], tokens[4], tokens[5]);
                    }
                    break;
                case EVENT_FLEET_TEMPLATE_RESPONSE:
                    {
                            FleetManager.Inst.TemplateManager.OnRequestResponse(int.Parse(tokens[3]));
                    }
                    break;
            }
            return base.DispatchEvent(tokens);
        }

        /// <summary>
        /// The base handler runs first, then any act.&lt;id&gt;.&lt;field&gt; name is forwarded to
        /// that child.
        /// </summary>
        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);
            //do subcontroller properties first
            if (name.StartsWith(CONTEXT_ACTIVITIES_DOT))
            {
                ResponseOnActivityPropertySet(name, value);
            }
        }

        #endregion Peak Play Controller

        #region 'handlers' responses / events

        /// <summary>
        /// Makes objects.&lt;id&gt; inherit from objects.&lt;baseTemplate&gt; only when the base
        /// exists and is tagged FleetTemplate; in every other case the fleet's inheritance is left
        /// as it was and a critical remote log is sent.
        /// </summary>
        private void ResponseOnFleetTemplate(string id, string baseTemplate)
        {
            var fleetContext = Context.Root.Get("objects." + id);

            var baseContext = Context.Root.Exists("objects." + baseTemplate) as Context;

            if (baseContext != null)
            {
                var tag = baseContext.GetValueOrElse("tag", string.Empty);
                if (tag == "FleetTemplate")
                {
                    // type is set to the fleet's own id, not to the base template's.
                    fleetContext["_inherits"] = ">!/objects." + baseTemplate;
                    fleetContext["type"] = id;
                }
                else
                {
                    log.Info("Peak play fleet ", id, " is trying to inherit off something other than a FleetTemplate: ", baseTemplate, ". Expected 'FleetTemplate', got '", tag, "'");
                    log.Remote("CRITICAL.PeakPlayController.ResponseOnFleetTemplate", "Peak play fleet is trying to inherit off something other than a FleetTemplate: ", baseTemplate, ". Expected 'FleetTemplate', got '", tag, "'");
                }
            }
            else
            {
                log.Info("Peak play fleet ", id, " is trying to inherit off invalid template ", baseTemplate, ".");
                log.Remote("CRITICAL.PeakPlayController.ResponseOnFleetTemplate", "Peak Play fleet is trying to inherit off invalid FleetTemplate: ", baseTemplate);
            }
        }
        
        /// <summary>
        /// Rebuilds a fleet's loot table from entries shaped id:highlight. Each id is looked up
        /// first under objects (category dynamic), then under lootTables (category loottable);
        /// unknown ids are logged and skipped. Example: fleet pp1Fleet1 with entries boxA:1 and
        /// tableB:0 gets lootTables.pp1Fleet1_loot holding boxA and tableB.
        /// </summary>
        private void ResponseOnFleetTemplateLoot(string id, string[] allLootData)
        {
            var lootTableID = id + "_loot";
            var objectsContext = Context.Root.Get("objects");
            var fleetContext = objectsContext.Exists(id) as Context;
            Context lootContext = null;
            // An empty list means the fleet has no loot, so both fields are removed rather than
            // blanked.
            if (fleetContext != null && allLootData.Length == 0)
            {
                fleetContext.ClearData("generalLoot");
                fleetContext.ClearData("loot");
                return;
            }

            if (fleetContext != null)
            {
                // Both fields are blanked first and filled only by CreateLootTable, so if no entry
                // resolves the fleet keeps empty loot fields and no table is made.
                fleetContext["loot"] = string.Empty;
                fleetContext["generalLoot"] = string.Empty;
                foreach (var lootData in allLootData)
                {
                    // Every entry needs a ':'; without one lootDataSplit[1] is out of range and
                    // throws.
                    var lootDataSplit = lootData.Split(':');
                    var lootObject = objectsContext.Exists(lootDataSplit[0]) as Context;
                    if (lootObject != null)
                    {
                        // The table is created on the first resolvable entry, and CreateLootTable
                        // clears any old table with the same id, so entries from a previous list
                        // do not survive.
                        if (lootContext == null)
                        {
                            lootContext = CreateLootTable(fleetContext, lootTableID);
                        }

                        var newLootEntry = lootContext.Get(lootDataSplit[0]);
                        newLootEntry["type"] = ">!/objects." + lootDataSplit[0];
                        float highLightValue;
                        // A highlight that is not a float in invariant format becomes 0.
                        if (!float.TryParse(lootDataSplit[1], NumberStyles.Float, CultureInfo.InvariantCulture, out highLightValue))
                        {
                            highLightValue = 0f;
                        }

                        newLootEntry["highlighted"] = highLightValue;
                        newLootEntry["minVersion"] = 0;
                        newLootEntry["category"] = "dynamic";
                    }
                    else
                    {
                        var lootTable = Context.Root.Exists("lootTables." + lootDataSplit[0]) as Context;
                        if (lootTable != null)
                        {
                            if (lootContext == null)
                            {
                                lootContext = CreateLootTable(fleetContext, lootTableID);
                            }

                            var newLootEntry = lootContext.Get(lootDataSplit[0]);
                            // Points at the loot table instead of an object; the highlight,
                            // version and category handling mirrors the objects branch.
                            newLootEntry["type"] = ">!/lootTables." + lootDataSplit[0];
                            float highLightValue;
                            if (!float.TryParse(lootDataSplit[1], NumberStyles.Float, CultureInfo.InvariantCulture, out highLightValue))
                            {
                                highLightValue = 0f;
                            }

                            newLootEntry["highlighted"] = highLightValue;
                            newLootEntry["minVersion"] = 0;
                            newLootEntry["category"] = "loottable";
                        }
                        else
                        {
                            log.Error("Unable to find loot table item: ", lootDataSplit[0]);
                        }
                    }
                }
            }
            else
            {
                log.Remote("CRITICAL.PeakPlayController.ResponseOnFleetTemplateLoot", "Unable to find fleet template with id: ", id);
            }

        }

        /// <summary>
        /// Applies a theme link and picks an icon for fleet id; a missing or default theme leaves
        /// the current theme, and a missing or default icon theme leaves iconType and fleetType
        /// untouched.
        /// </summary>
        private void ResponseOnFleetTemplateTheme(string id, string icon, string theme)
        {
            var fleetContext = Context.Root.Exists("objects." + id) as Context;
            if (fleetContext != null)
            {
                //reset theme
                var themeContext = GetFleetThemeContext(theme);
                if (themeContext != null)
                {
                    fleetContext["theme"] = ">!/fleetThemes." + theme;
                }

                //reset icon
                var iconContext = GetFleetThemeContext(icon);
                if (iconContext != null)
                {
                    // Fleet rank, 0 when unset, limits which icons may be used.
                    var rank = fleetContext.GetValueOrElse("rank", 0);

                    //find the highest level icon we are authorized to use
                    var allIconsContext = iconContext.Exists("iconList") as Lib.Engine.GameData.IContextList;
                    if (allIconsContext != null)
                    {
                        // Walks the icon list from its end and takes the first entry whose
                        // minFleetLevel is at or below rank. Example: with levels 0, 5, 10 in list
                        // order and rank 7, the 10 entry is skipped and the 5 entry is used.
                        foreach (var iconObj in allIconsContext.GetValueIterator().Reverse())
                        {
                            var iconItem = iconObj as Context;
                            var iconType = iconItem.GetValueOrElse("type", string.Empty);
                            if (iconItem != null && iconItem.GetValueOrElse("minFleetLevel", 0) <= rank)
                            {
                                fleetContext["iconType"] = iconType;
                                fleetContext["fleetType"] = ">!/objects." + iconType;
                                // Returning here skips the error logs below once an icon is
                                // chosen.
                                return;
                            }
                        }

                        //we didn't find any in our list, should only happen if we're missing intel in context
                        log.Error("Unable to find a level ", rank, " icon for fleet type: ", icon);
                        log.Remote("ERROR.PeakPlayController.RepsonseOnFleetTemplateTheme", "Unable to find a level icon for fleet type: ", icon);
                    }
                    else
                    {
                        log.Remote("ERROR.PeakPlayController.RepsonseOnFleetTemplateTheme", icon, " is missing iconList Context");
                    }
                }
            }
            else
            {
                log.Remote("ERROR.PeakPlayController.RepsonseOnFleetTemplateTheme", "Unable to find fleet template with id: ", id);
            }

        }

        /// <summary>
        /// Returns the fleetThemes entry only when it exists and its isDefault is 0 or unset;
        /// callers treat null as keeping the current value.
        /// </summary>
        private Context GetFleetThemeContext(string themeType)
        {
            //only use non-default fleet types since the default has carryover info
            var themeContext = Context.Root.Exists("fleetThemes." + themeType) as Context;
            if (themeContext != null && themeContext.GetValueOrElse("isDefault", 0) == 0)
            {
                return themeContext;
            }

            return null;
        }

        /// <summary>
        /// Points the fleet's generalLoot at lootTableID and generalLootRedirect at
        /// lootTables.&lt;lootTableID&gt;, then returns that table after clearing whatever it held.
        /// </summary>
        private Context CreateLootTable(Context fleetTemplateContext, string lootTableID)
        {
            fleetTemplateContext["generalLoot"] = lootTableID;
            fleetTemplateContext["generalLootRedirect"] = ">/lootTables." + lootTableID;
            var lootTables = Context.Root.Get("lootTables");
            lootTables.ClearData(lootTableID);
            return lootTables.Get(lootTableID);
        }

        /// <summary>
        /// Creates a child on the ppa event; a repeated id is logged and ignored, so the first
        /// controller is kept. The child stays out of the ready list until ResponseOnActivityReady
        /// adds it.
        /// </summary>
        private void ResponseOnActivity(string activityId)
        {
            PeakPlayActivityController controller = null;

            if (mActivities.TryGetValue(activityId, out controller))
            {
                log.Info("Activity already exists: ", activityId);
                return;
            }

            controller = new PeakPlayActivityController(activityId, this);
            // Init runs before the map entry is added, since property and timer events routed to
            // the child write into the context that Init sets up.
            controller.Init(Controller, mFullPathToSubControllers + '.' + activityId);
            mActivities[activityId] = controller;
        }

        /// <summary>
        /// Same as ResponseOnActivity but flags the child as an event; IsEvent is set after Init
        /// because its setter writes to the context.
        /// </summary>
        private void ResponseOnEvent(string activityId)
        {
            PeakPlayActivityController controller = null;

            if (mActivities.TryGetValue(activityId, out controller))
            {
                log.Info("Event already exists: ", activityId);
                return;
            }

            controller = new PeakPlayActivityController(activityId, this);
            controller.Init(Controller, mFullPathToSubControllers + '.' + activityId);
            controller.IsEvent = true;
            mActivities[activityId] = controller;
        }

        /// <summary>
        /// Targets for ids with no child are dropped without a log.
        /// </summary>
        private void ResponseOnActivityTargets(string activityId, string[] targets)
        {
            PeakPlayActivityController controller = null;
            if (mActivities.TryGetValue(activityId, out controller))
            {
                controller.ResponseOnActivityTargets(targets);
            }
        }

        private void ResponseOnActivityTimerData(string activityId, float toStart, float toEnd, float dispOffset, float notifOffset)
        {
            PeakPlayActivityController controller = null;
            if (mActivities.TryGetValue(activityId, out controller))
            {
                controller.ResponseOnActivityTimerData(toStart, toEnd, dispOffset, notifOffset);
            }

        }
        /// <summary>
        /// The argument order changes: this takes toEnd before toStore, while the child's method
        /// takes toStore second and toEnd fourth, so values are passed by meaning, not position.
        /// </summary>
        private void ResponseOnEventTimerData(string activityId, float toStart, float toEnd, float dispOffset, float toStore, float notifOffset, float finalQueryDelay)
        {
            PeakPlayActivityController controller = null;
            if (mActivities.TryGetValue(activityId, out controller))
            {
                controller.ResponseOnEventTimerData(toStart, toStore, dispOffset, toEnd, notifOffset, finalQueryDelay);
            }
        }

        /// <summary>
        /// OnActivityReady loads isRead and pinned from the context, then the child is added to the
        /// ready list once; a repeated ready event re-reads those values but neither re-adds the
        /// child nor raises OnNewPeakPlayController again.
        /// </summary>
        private void ResponseOnActivityReady(string activityId)
        {
            PeakPlayActivityController controller;

            if (mActivities.TryGetValue(activityId, out controller))
            {
                controller.OnActivityReady();

                //active has fininshed initializing & we have all our data
                if (!mActiveActivities.Contains(controller))
                {
                    mActiveActivities.Add(controller);
                    UpdateUnreadContext();
                    if (OnNewPeakPlayController != null)
                    {
                        OnNewPeakPlayController(controller);
                    }
                }
            }
            else
            {
                log.Error("Activity ready but no controller present: ", activityId);
                log.Remote("ERROR.PeakPlayController.ResponseOnActivityReady", "Activity ready but no controller present");
            }
        }

        /// <summary>
        /// Removes a child, or defers when a matching activity dialog or any peak play dialog is
        /// open. Deferring flags the child, sets STATE_CONCLUDED and lets SetTimer's default branch
        /// cancel its timers; DeleteFlaggedControllers retries later. Unknown ids are ignored.
        /// </summary>
        private void ResponseOnActivityRemoved(string activityId)
        {
            PeakPlayActivityController controller;

            if (mActivities.TryGetValue(activityId, out controller))
            {
                //we have an event open, seamlessly cut this activity off once that resolves
                if (GameEventManager.Inst.IsPeakPlayActivityDialogOpenForId(activityId, controller.IsEvent) ||
                    GameEventManager.Inst.IsPeakPlayDialogOpen())
                {
                    controller.MarkControllerForDispose = true;
                    controller.SetActiveState(PeakPlayActivityController.STATE_CONCLUDED);
                    controller.SetTimer();
                }
                else
                {
                    // Lists are cleared before Dispose, so the OnSubControllerDisposed call that
                    // Dispose makes finds nothing left to remove.
                    mActiveActivities.Remove(controller);
                    mActivities.Remove(activityId);
                    controller.Dispose();
                }
            }
        }

        /// <summary>
        /// Extracts the id between the first and second dots. Example: act.pp1.rawTheme gives start
        /// 3, end 7 and id pp1. The name needs a second dot; without one the computed length is
        /// negative and Substring throws.
        /// </summary>
        private void ResponseOnActivityPropertySet(string name, object value)
        {
            int startOfActivityId = name.IndexOf('.');
            int endOfActivityId = name.IndexOf('.', startOfActivityId + 1);

            string activityId = name.Substring(startOfActivityId + 1, endOfActivityId - startOfActivityId - 1);

            log.Trace("Adding property for activity: ", activityId, " from string ", name);

            PeakPlayActivityController controller;
            if (mActivities.TryGetValue(activityId, out controller))
            {
                // The full name is passed on, so the child matches on its suffix.
                controller.OnBasePropertySet(name, value);
            }
            else
            {
                log.Error("Activity property set but no activity exists: ", activityId);
            }
        }

        //peakplay controller for time encounters
        public void DeleteActivityForTimedEncounter(TimedEncounter controller)
        {
            // Uses the same deferral rules as a backend delete, keyed by the encounter's Id.
            ResponseOnActivityRemoved(controller.Id);
        }

        //peakplay controller for time encounters
        public void CreateActivityForTimedEncounter(TimedEncounter controller, string theme)
        {

            // Requires a live encounter with a context path; otherwise only a warning is logged
            // and nothing is created.
            if (controller != null && !controller.IsDisposed  && !string.IsNullOrEmpty(controller.FullContextStr))
            {
                log.Info("Creating Peak Play controller for Timed Encounter with context: ", controller.FullContextStr);
            }
            else
            {
                log.Warn("Failed to create Peak Play activity from Timed Encounter controller");
                return;
            }
            
            string id = controller.Id;

            if (string.IsNullOrEmpty(id))
            {
                log.Info("Event id is null or empty - aborting.");
                return;
            }

            // The act.<id>. prefix lets rawTheme below go through the same routing as backend
            // property events.
            string activityContext = CONTEXT_ACTIVITIES + '.' + id + '.';

            log.Trace("Adding items to path: ", activityContext);


            PeakPlayActivityController activityController = null;

            //Do not recreate or overwrite
            if (mActivities.TryGetValue(id, out activityController))
            {
                // Ids already present, from the backend or an earlier call, are left untouched.
                log.Info("Event already exists: ", id);
                return;
            };

            // Every duration defaults to 0 when missing; a 0 start timer with a positive event
            // timer makes the activity active at once, since ResponseOnEventTimerData tests
            // toStart <= 0 first.
            float startingCountdownTimer = controller.CurrentContext.GetValueOrElse("eventStartTimer.duration", 0f);
            float eventCountdownTimer = controller.CurrentContext.GetValueOrElse("eventTimer.duration", 0f);
            float activityAnnounceCountdownTimer = controller.CurrentContext.GetValueOrElse("eventAnnounceTimer.duration", 0f);
            float shopCloseCountdownTimer = controller.CurrentContext.GetValueOrElse("shopCloseTimer.duration", 0f);
            float notifOffsetValue = controller.CurrentContext.GetValueOrElse("notifOffset", 0f);
            float finalQueryDelay = controller.CurrentContext.GetValueOrElse("finalQueryDelay", 0f);

            // Created as an event, so its active phase ends in query delay or store rather than
            // immediate removal (see OnTimerComplete).
            activityController = new PeakPlayActivityController(id, this);
            activityController.Init(Controller, mFullPathToSubControllers + '.' + id);
            activityController.IsEvent = true;
            mActivities[id] = activityController;

            //Get Activity data from CW Time Encounter

            //is it read?
            bool isRead = controller.CurrentContext.GetValueOrElse("read", 0) == 1;
            // A missing read value counts as unread, and a missing pinned value counts as pinned.
            bool isPinned = controller.CurrentContext.GetValueOrElse("pinned", 1) == 1;

            // Civil war encounters pass a theme name routed as an act.<id>.rawTheme property;
            // other encounters link to Event.ppthemes.<id> and register that path for both ids in
            // activityThemes.
            if (controller is CivilWarController)
            {
                ResponseOnActivityPropertySet((activityContext + "rawTheme"), theme);
            }
            else
            {
                activityController.CurrentContext["theme"] = ">!/Event.ppthemes." + controller.Id;

                SetEventActivityTheme(controller.Id, controller.ActivityId);
            }

            PeakPlayActivityController newController;
            // These context values are written before ResponseOnActivityReady, whose
            // OnActivityReady reloads mIsRead and mPin from isRead and pinned; writing them
            // afterwards would leave the fields out of step.
            if (mActivities.TryGetValue(id, out newController))
            {
                newController.CurrentContext["isRead"] = isRead ? 1 : 0;
                newController.CurrentContext["pinned"] = isPinned ? 1 : 0;
                newController.IsPin = isPinned;
                newController.CurrentContext["parentEvent"] = ">!/instances.base." + controller.Id;
                newController.CurrentContext["type"] = controller.CurrentContext.GetRawValue("type");
            }


            // The display offset is start minus announce duration, so the activity stays hidden
            // until the announce window opens. Example: start 600 and announce 300 give offset
            // 300, the child computes toDisplay 600 - 300 = 300, and the activity is hidden for
            // 300 then inactive for 300.
            ResponseOnEventTimerData(id, startingCountdownTimer, eventCountdownTimer, 
                startingCountdownTimer - activityAnnounceCountdownTimer, shopCloseCountdownTimer, notifOffsetValue, finalQueryDelay);
            // adds the new controller to the active list and notifies listeners
            ResponseOnActivityReady(id);
        }

        /// <summary>
        /// Stores the same Event.ppthemes.&lt;id&gt; link under both the encounter id and its
        /// ActivityId in activityThemes, so either key finds the theme.
        /// </summary>
        public void SetEventActivityTheme(string id, string activityId)
        {
            string path = ">!/Event.ppthemes." + id;

            var themeLoc = Context.Root.Get("activityThemes");
            themeLoc[id] = path;
            themeLoc[activityId] = path;
        }

        /// <summary>
        /// Recomputes a timed encounter's event timers with the same formulas as
        /// CreateActivityForTimedEncounter; the empty if branch only lets valid encounters continue
        /// to the update.
        /// </summary>
        public void OnTimedEncounterTimersChanged(TimedEncounter controller)
        {
            if (controller != null && !controller.IsDisposed && !string.IsNullOrEmpty(controller.FullContextStr))
            {

            }
            else
            {
                log.Warn("Failed to update Peak Play controller as TimedEncounter or it's context is null or disposed.");
                return;
            }

            PeakPlayActivityController activeActivity;
            if (!mActivities.TryGetValue(controller.Id, out activeActivity))
            {
                log.Warn("Attempted to update timers on Peak Play activity[", controller.Id, "] but activity does not exist in controllers list.");
                return;
            }

            Context controllerContext = controller.CurrentContext;
            // The pending notification is cleared before the new timers go in;
            // ResponseOnEventTimerData creates a fresh one when the new state calls for it.
            GameEventManager.Inst.ClearNotificationForActivity(activeActivity.CurrentContext);

            float startingCountdownTimer = controllerContext.GetValueOrElse("eventStartTimer.duration", 0f);
            float eventCountdownTimer = controllerContext.GetValueOrElse("eventTimer.duration", 0f);
            float activityAnnounceCountdownTimer = controllerContext.GetValueOrElse("eventAnnounceTimer.duration", 0f);
            float shopCloseCountdownTimer = controllerContext.GetValueOrElse("shopCloseTimer.duration", 0f);
            float notifOffsetValue = controllerContext.GetValueOrElse("notifOffset", 0f);
            float finalQueryDelay = controllerContext.GetValueOrElse("finalQueryDelay", 0f);

            ResponseOnEventTimerData(controller.Id, startingCountdownTimer, eventCountdownTimer, 
                startingCountdownTimer - activityAnnounceCountdownTimer, shopCloseCountdownTimer, notifOffsetValue, finalQueryDelay);
        }

        /// <summary>
        /// Collects flagged ids first and removes them afterwards, since ResponseOnActivityRemoved
        /// changes mActivities and changing a Dictionary while enumerating its Keys throws. A child
        /// still under an open dialog is just flagged again.
        /// </summary>
        public void DeleteFlaggedControllers()
        {
            List<string> cleanupList = null;

            foreach (var key in mActivities.Keys)
            {
                var activity = mActivities[key];
                if (activity.MarkControllerForDispose)
                {
                    if (cleanupList == null)
                        cleanupList = new List<string>();
                    cleanupList.Add(key);
                }
            }

            if (cleanupList != null)
            {
                foreach (var id in cleanupList)
                {
                    ResponseOnActivityRemoved(id);
                }
            }
        }

        /// <summary>
        /// Only active, non-event ready activities are asked; each child further limits itself to a
        /// single request.
        /// </summary>
        public void RequestActiveActivityMysteryItems()
        {
            foreach (var activity in Activities)
            {
                if (activity.ActiveState == PeakPlayActivityController.STATE_ACTIVE && !activity.IsEvent)
                {
                    activity.RequestMysteryItems();
                }
            }
        }

        #endregion 'handlers' responses / events

        public float GetTime()
        {
            return TimeManager.GetRealTimeSinceStartup();
        }

        /// <summary>
        /// Counts ready activities that are unread, not STATE_HIDDEN and not hidden by hideInSad,
        /// and writes that number to unreadActivities; a null list, after Dispose, counts as 0.
        /// </summary>
        public void UpdateUnreadContext()
        {
            var unreadCount = 0;
            if (mActiveActivities != null)
            {
                foreach (var a in mActiveActivities)
                {
                    if (!a.IsRead && a.ActiveState != PeakPlayActivityController.STATE_HIDDEN && a.CurrentContext.GetValueOrElse("hideInSad", 0) == 0)
                    {
                        unreadCount++;
                    }
                }
            }
            CurrentContext["unreadActivities"] = unreadCount;
        }

        /// <summary>
        /// Strips the key to its last dotted segment, finds the ready activity with that id and
        /// restarts the HUD countdown from its timer's Remaining time. If several ready entries
        /// share the id, the last one wins. No match, a disposed match or one without a timer
        /// leaves the current HUD timer running.
        /// </summary>
        public void UpdateTargetTimer(string key)
        {
            var parentIndex = key.LastIndexOf('.');
            if (parentIndex != -1)
            {
                key = key.Substring(parentIndex + 1);
            }

            PeakPlayActivityController peak = null;
            foreach (var p in mActiveActivities)
            {
                if (p.Id == key)
                {
                    peak = p;
                }
            }

            if (peak == null || peak.IsDisposed || peak.CurrentTimer == null) return;

            // The old HUD process is released before the new one is registered, so only one writes
            // to nextEventCountdown.
            ClearHUDTimer();

            var hudData = this.CurrentContext.Get("nextEventCountdown");


            var newTimer = new ProgressProcess();
            // Completion calls ClearHUDTimer, so the field is reset when the countdown ends.
            newTimer.Init(Call.Make(ClearHUDTimer), peak.CurrentTimer.Remaining, 0, hudData);
            Scheduler.Inst.Register(newTimer);
            mHUDTimer = newTimer;
        }

        /// <summary>
        /// Order: the target fields are set, then the HUD timer is restarted from activityContext,
        /// then the parent id is derived from the same string. Example: x.act.pp1 gives parent pp1,
        /// and a string with no dot is used whole.
        /// </summary>
        public void SetLastTarget(string target, string activityContext)
        {
            LastTarget = target;
            CurrentContext["lastTarget"] = ">!" + target;

            UpdateTargetTimer(activityContext);

            // We shouldn't be indexing into strings we don't know are there
            int activityContextIdx = activityContext.LastIndexOf('.');
            LastTargetParentActivity = activityContextIdx == -1 ? activityContext : activityContext.Substring(activityContextIdx + 1);
        }

        /// <summary>
        /// Points lastTarget at objects.emptyTarget rather than leaving it empty, clears both names
        /// and stops the HUD countdown.
        /// </summary>
        public void ClearLastTarget()
        {
            CurrentContext["lastTarget"] = ">/objects.emptyTarget";
            LastTargetParentActivity = string.Empty;
            LastTarget = string.Empty;

            ClearHUDTimer();
        }

        /// <summary>
        /// Does nothing when there is no live HUD timer, so repeated calls are harmless.
        /// </summary>
        private void ClearHUDTimer()
        {
            if (mHUDTimer != null && mHUDTimer.IsDisposed == false)
            {
                Scheduler.Inst.Unregister(mHUDTimer);
                mHUDTimer.Dispose();
                mHUDTimer = null;
            }
        }

        /// <summary>
        /// Marks every ready, non-hidden activity read, and for event activities also marks the
        /// parent TimedEncounter found through the Id on their parentEvent link; then calls
        /// Comms.ReadAll with this controller's Id and recounts unread.
        /// </summary>
        public void OnSectorActivityRead()
        {
            foreach (var a in mActiveActivities)
            {
                if (a.ActiveState != PeakPlayActivityController.STATE_HIDDEN) //don't mark hidden activities as read
                {
                    a.CurrentContext["isRead"] = 1;
                    a.IsRead = true;
                    if (a.IsEvent)
                    {
                        var parentEventLink = a.CurrentContext.Get("parentEvent");
                        // Encounters that cannot be found by that Id are skipped.
                        var parentEvent = RootView.Inst.BaseControl.FindObj<TimedEncounter>(parentEventLink.GetValueOrElse("Id", string.Empty));

                        if (parentEvent != null)
                        {
                            parentEvent.MarkRead();
                        }
                    }
                }
            }

            this.Comms.ReadAll(Id);

            UpdateUnreadContext();
        }

        //ensures the activities have all required notifications registered
        public void UpdateNotifications()
        {
            // After Dispose the map is null and nothing is done.
            if (mActivities == null) return;

            foreach (string key in mActivities.Keys)
            {
                var activity = mActivities[key];
                // Hidden, concluded, query-delay and unknown activities get no notification here.
                if (activity.ActiveState == PeakPlayActivityController.STATE_ACTIVE 
                    || activity.ActiveState == PeakPlayActivityController.STATE_INACTIVE 
                    || activity.ActiveState == PeakPlayActivityController.STATE_STORE)
                {
                    activity.CreateNotifIfRequired();
                }
            }
        }

        #region PeakPlay
        /// <summary>
        /// One backend activity, with its context at the parent's act.&lt;id&gt;. Its state moves
        /// through the STATE_ values: SetTimer starts a timer for the current state and
        /// OnTimerComplete picks the next one. Entering or leaving STATE_ACTIVE updates cost
        /// modifiers and the activity links on fleet templates and loot items.
        /// </summary>
        public class PeakPlayActivityController : BaseObjectController
        {
            /// <summary>
            /// Stored in context as isActive; SetTimer switches on that stored value, so a value
            /// without a case starts no timer.
            /// </summary>
            public const int STATE_UNKNOWN = -2;
            public const int STATE_HIDDEN = -1;
            public const int STATE_INACTIVE = 0;
            public const int STATE_ACTIVE = 1;
            public const int STATE_STORE = 2;
            public const int STATE_CONCLUDED = 3;
            public const int STATE_QUERY_DELAY = 4;

            /// <summary>
            /// Receives unread refreshes, removal requests and the dispose callback.
            /// </summary>
            private PeakPlayController mParent;

            /// <summary>
            /// Starts pinned until OnActivityReady reads pinned from the context.
            /// </summary>
            private bool mPin = true;
            private ProgressProcess mCurrentTimer;
                        
            /// <summary>
            /// STATE_UNKNOWN until the first SetActiveState.
            /// </summary>
            private int mActiveState = STATE_UNKNOWN;
            /// <summary>
            /// -1 means modifier descriptions have not run yet, so the first run ends no trailing
            /// mods.
            /// </summary>
            private int mPreviousModifierCount = -1;

            /// <summary>
            /// Set by RequestMysteryItems and never reset, so mystery box contents are requested at
            /// most once per controller.
            /// </summary>
            private bool mHaveRequestedMysteryItems;
            
            //list of target lookup[activityID:fleetTemplateType] -> mystery boxes names[peak1Fleet1_loot] queried from backend
            private Dictionary<string, List<string>> mPendingQueryBoxToFleetLookup;

            private bool mIsRead;
            private bool mIsPinnedByUser;

            private FleetTemplate mFleetTemplate;
            /// <summary>
            /// Scheduled call that raises the imminent-start notification; null when none is
            /// pending, which UpdateNotif checks before notifying directly.
            /// </summary>
            private ScheduledCall mLoadImminentActivityNotification;
            /// <summary>
            /// How long before start the imminent notification appears, taken from the latest timer
            /// data.
            /// </summary>
            public float mImminentNotificationOffset;

            /// <summary>
            /// Id and Kind both take the activity id; the context only exists after Init.
            /// </summary>
            public PeakPlayActivityController(string name, PeakPlayController parent)
            {
                DebugUtils.Assert(!string.IsNullOrEmpty(name), "'name' is null or empty");
                DebugUtils.Assert(parent != null, "Parent is null");

                log.Info("New Peak Play Activity: ", name);

                Id = name;
                Kind = name;
                mParent = parent;
                
            }

            /// <summary>
            /// Before Init the setter does nothing, not even storing the field, because
            /// CurrentContext is null.
            /// </summary>
            public bool IsRead
            {
                get
                {
                    return mIsRead;
                }
                set
                {
                    if (CurrentContext != null)
                    {
                        mIsRead = value;
                        CurrentContext["isRead"] = value ? 1 : 0;
                    }
                }
            }

            public bool IsPin
            {
                get
                {
                    return mPin;
                }
                set
                {
                    mPin = value;
                }
            }

            public bool IsPinnedByUser
            {
                get
                {
                    return mIsPinnedByUser;
                }
                set
                {
                    mIsPinnedByUser = value;
                }
            }

            public FleetTemplate FleetTemplate
            {
                get
                {
                    return mFleetTemplate;
                }
            }

            public ProgressProcess CurrentTimer
            {
                get
                {
                    return mCurrentTimer;
                }
            }

            /// <summary>
            /// Changed only through SetActiveState, which also writes isActive to the context.
            /// </summary>
            public int ActiveState
            {
                get
                {
                    return mActiveState;
                }
            }

            public bool IsTimedOut
            {
                get
                {
                    return mActiveState == STATE_CONCLUDED;
                }
            }

            //MarkControllerForDispose
            private bool mMarkControllerForDispose = false;
            /// <summary>
            /// Set when removal is deferred under an open dialog; DeleteFlaggedControllers picks
            /// these up.
            /// </summary>
            public bool MarkControllerForDispose
            {
                get
                {
                    return mMarkControllerForDispose;
                }
                set
                {
                    mMarkControllerForDispose = value;
                }
            }

            private bool mIsEvent = false;
            /// <summary>
            /// The setter writes isEvent into the context, so it needs Init to have run first, as
            /// both creating paths ensure.
            /// </summary>
            public bool IsEvent
            {
                get
                {
                    return mIsEvent;
                }
                set
                {
                    mIsEvent = value;
                    CurrentContext["isEvent"] = mIsEvent ? 1 : 0;
                }
            }

            /// <summary>
            /// Always false, so CreateActivityNotification is gated only by theme.showNotification.
            /// </summary>
            public bool IsHiddenBehindFlag
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// Non-placement overload that also resets video and writes the current isEvent flag
            /// into the fresh context.
            /// </summary>
            public void Init(BaseController controller, string context)
            {
                base.Init(controller, context, false);
                CurrentContext["video"] = string.Empty;
                CurrentContext["isEvent"] = mIsEvent ? 1 : 0;
            }

            /// <summary>
            /// Order: notification cleared and parent unlinked while the context is intact, then
            /// state forced to STATE_HIDDEN so the link and modifier updates remove this activity,
            /// then both timers released before base.Dispose.
            /// </summary>
            public override void Dispose()
            {
                if (this.CurrentContext != null)
                {
                    GameEventManager.Inst.ClearNotificationForActivity(this.CurrentContext);
                }
       
                if (mParent != null)
                {
                    //we do this here so we cover cases where we're disposed from a different thread
                    //and PP ctrl would still contain reference to us...
                    mParent.OnSubControllerDisposed(this);
                }

                mActiveState = PeakPlayActivityController.STATE_HIDDEN;
                // With mActiveState already hidden, UpdateFleetActivityLink removes this id from
                // every target's link lists.
                UpdateItemAvailability(PeakPlayActivityController.STATE_HIDDEN);
                // STATE_HIDDEN ends every modifier this activity registered.
                UpdateModifiers(mActiveState);
                if (mCurrentTimer != null)
                    this.SafeUnRegisterProcess(ref mCurrentTimer);

                if (mLoadImminentActivityNotification != null)
                    this.SafeUnRegisterProcess(ref mLoadImminentActivityNotification);

                mCurrentTimer = null;
                mLoadImminentActivityNotification = null;            

                base.Dispose();
            }

            /// <summary>
            /// Starts the timer for the state stored in isActive, reading the remaining time the
            /// timer-data handlers wrote for it (toDisplay, toStart, toEnd, toStore or
            /// toQueryDelay). It does not release an existing timer itself; OnTimerComplete and the
            /// timer-data handlers do that before calling it.
            /// </summary>
            public void SetTimer()
            {
                log.Trace("SetTimer: ", CurrentContext.GetValueOrElse("isActive", 0));
                switch (CurrentContext.GetValueOrElse("isActive", 0))
                {
                    case STATE_HIDDEN:
                        float toDisplay = CurrentContext.GetValueOrElse("toDisplay", 0f);
                        SetActivityTimer(toDisplay, STATE_HIDDEN);
                        break;
                    case STATE_INACTIVE:
                        float toStart = CurrentContext.GetValueOrElse("toStart", 0f);
                        SetActivityTimer(toStart, STATE_INACTIVE);
                        //we are in the window to display an imminent notification
                        if (CurrentContext.GetValueOrElse("theme.showNotification", 1) == 1)
                        {
                            // Example: toStart 120 and offset 30 schedule the notification 90
                            // later, while toStart 20 shows it now.
                            if (toStart > mImminentNotificationOffset)
                            {
                                mLoadImminentActivityNotification = new ScheduledCall(Call.Make(OnImminentNotifTimer), ((toStart - mImminentNotificationOffset) * 1f));
                                Scheduler.Inst.Register(mLoadImminentActivityNotification);
                            }
                            else
                            {
                                CreateActivityNotification();
                            }
                        }
                        break;
                    case STATE_ACTIVE:
                        float toEnd = CurrentContext.GetValueOrElse("toEnd", 0f);
                        SetActivityTimer(toEnd, STATE_ACTIVE);
                        break;
                    case STATE_STORE:
                        float toStore = CurrentContext.GetValueOrElse("toStore", 0f);
                        SetActivityTimer(toStore, STATE_STORE);
                        break;
                    case STATE_QUERY_DELAY:
                        float toQueryDelay = CurrentContext.GetValueOrElse("toQueryDelay", 0f);
                        // A non-positive delay moves straight to the store phase and recurses once
                        // with the new state.
                        if (toQueryDelay > 0)
                        {
                            SetActivityTimer(toQueryDelay, STATE_QUERY_DELAY);
                        } else
                        {
                            SetActiveState(PeakPlayActivityController.STATE_STORE);
                            SetTimer();
                        }
                        break;
                    // Unknown and concluded states only cancel pending timers.
                    default:
                        if (mCurrentTimer != null)
                            this.SafeUnRegisterProcess(ref mCurrentTimer);
                        if (mLoadImminentActivityNotification != null)
                            this.SafeUnRegisterProcess(ref mLoadImminentActivityNotification);
                        break;
                }
            }

            //seperted so we can dynamically arrive at the correct duration for the activity storefront
            //if all of its targets are in sale we wnat to show more time than a partial duration would dictate
            private void SetActivityTimer(float duration, int state)
            {
                // The progress process writes into this activity's timer node and, when done,
                // calls OnTimerComplete with the state captured here, not whatever state is
                // current at that time.
                var progBar = CurrentContext.Get("timer");
                log.Trace("SetActivityTimer: ", state);
                var newTimer = new ProgressProcess();
                newTimer.Init(Call.Make(OnTimerComplete, state), duration, 0, progBar);
                Scheduler.Inst.Register(newTimer);
                mCurrentTimer = newTimer;

                // Start audio plays each time an active timer is started, including after fresh
                // timer data, unless hideInSad is set or no audio is configured.
                if (state == STATE_ACTIVE)
                {
                    string activityAudio = CurrentContext.GetValueOrElse("theme.audioPlayOnStart", string.Empty);
                    if (CurrentContext.GetValueOrElse("hideInSad", 0) == 0 && activityAudio != string.Empty)
                    {
                        GameEventManager.Inst.PlayPeakPlayAudio(activityAudio);
                    }
                }

                // The parent recounts each time, since a new phase can change whether this
                // activity counts as hidden.
                mParent.UpdateUnreadContext();
            }

            /// <summary>
            /// Rewrites each of the modCount entries under mods into time and coins fields, then
            /// registers it with CostModifier for STATE_ACTIVE or ends it for STATE_CONCLUDED or
            /// STATE_HIDDEN; other states only rewrite. Each modifier is keyed by
            /// FullContextStr.mods.&lt;index&gt;, the same key used to end it.
            /// </summary>
            private void UpdateModifiers(int state)
            {
                var modificatorCount = CurrentContext.GetValueOrElse("modCount", 0);
                if (modificatorCount == 0)
                    return;

                var mods = CurrentContext.Get("mods");
                for (int index = 0; index < modificatorCount; index++)
                {
                    var modItem = mods.Get(index.ToString());

                    string modCategory = modItem.GetValueOrElse("cat", string.Empty);
                    string modSubCategory = modItem.GetValueOrElse("subCat", string.Empty);

                    string currency = modItem.GetValueOrElse("currency", string.Empty);
                    float multiplier = modItem.GetValueOrElse("multiplier", 1f);

                    //fix the context modifiers because they are sloppy and weird, we need to fix the backend to make this not needed
                    if (currency == "time")
                    {
                        // Example: currency time with multiplier 0.5 gives time 0.5 and coins 0;
                        // any other currency puts the multiplier in coins. A missing multiplier
                        // counts as 1 here.
                        modItem["time"] = multiplier;
                        modItem["coins"] = 0f;
                    }
                    else
                    {
                        modItem["time"] = 0f;
                        modItem["coins"] = multiplier;
                    }

                    modItem["modType"] = COST_MODIFIER_TYPE;

                    if (state == PeakPlayActivityController.STATE_ACTIVE)
                    {
                        log.Trace("Applying modifier type: ", COST_MODIFIER_TYPE, " category: ", modCategory, "multiplier: ", multiplier);

                        CostModifier.Inst.AddActivityModifier(Id, modCategory, modSubCategory, currency, multiplier, FullContextStr + ".mods." + index, COST_MODIFIER_TYPE);
                    }
                    else if (state == PeakPlayActivityController.STATE_CONCLUDED || state == PeakPlayActivityController.STATE_HIDDEN)
                    {
                        CostModifier.Inst.OnModifierEnd(modCategory, modSubCategory, FullContextStr + ".mods." + index, "time");
                    }

                }
            }

            /// <summary>
            /// Runs on each modCount property. Entries beyond a smaller new count are ended and
            /// cleared; example: previous 3, now 1 ends and clears indices 1 and 2. Each remaining
            /// entry gets a desc key such as [/s.psdesc_build_coins], or
            /// [/s.psdesc_build_coins_increased] when the multiplier is above 1.
            /// </summary>
            private void UpdateModifierDescriptions()
            {

                var modificatorCount = CurrentContext.GetValueOrElse("modCount", 0);
                var mods = CurrentContext.Get("mods");
                if (mPreviousModifierCount != -1 && modificatorCount < mPreviousModifierCount)
                {
                    //clear all entries that no longer exist
                    for (int index = modificatorCount; index < mPreviousModifierCount; index++)
                    {
                        var modItem = mods.Get(index.ToString());
                        string modCategory = modItem.GetValueOrElse("cat", string.Empty);
                        string modSubCategory = modItem.GetValueOrElse("subCat", string.Empty);
                        CostModifier.Inst.OnModifierEnd(modCategory, modSubCategory, FullContextStr + ".mods." + index, "time");
                        mods.ClearData(index.ToString());
                    }
                }

                for (int index = 0; index < modificatorCount; index++)
                {
                    var modItem = mods.Get(index.ToString());
                    string modCategory = modItem.GetValueOrElse("cat", string.Empty);

                    string currency = modItem.GetValueOrElse("currency", string.Empty);
                    float multiplier = modItem.GetValueOrElse("multiplier", 0f);

                    // A missing multiplier reads as 0 here and is reported, though the desc key is
                    // still written.
                    if (multiplier == 0)
                    {
                        log.Error("Modifier set with 0 for time and coins value in PP Act ", Id);
                        log.Remote("ERROR.PeakPlayActivityController.UpdateModifierDescriptions", "Modifier set with 0 for time and coins value in PP Act ", Id);
                    }

                    var modDescKey = new StringBuilder("[/s.psdesc_").Append(modCategory).Append('_').Append(currency).Append(multiplier > 1.0f ? "_increased]" : "]").ToString();
                    modItem["desc"] = modDescKey;

                }

                // Remembered so the next call can tell which trailing entries disappeared.
                mPreviousModifierCount = modificatorCount;
            }

            /// <summary>
            /// Releases the finished timer, advances the state and restarts timing. Hidden goes to
            /// active or inactive, and inactive goes to active. Active leads to concluded and
            /// removal for plain activities, or to query delay or store for events. Query delay
            /// goes to store, and store leads to concluded and removal.
            /// </summary>
            private void OnTimerComplete(int state)
            {
                // The finished process is disposed before the state changes so the next SetTimer
                // registers a fresh one for the new phase.
                ProgressProcess curProc = mCurrentTimer;
                if (curProc != null && curProc.IsDisposed == false)
                {
                    Scheduler.Inst.Unregister(curProc);
                    curProc.Dispose();
                    curProc = null;
                }
                log.Trace("OnTimerComplete: ", state);
                switch (state)
                {
                    case STATE_HIDDEN:
                        {
                            var toStart = CurrentContext.GetValueOrElse("toStart", 0f);
                            // toStart here is what remains after the hidden phase, so 0 or less
                            // means the start time has already passed.
                            if (toStart <= 0f)
                            {
                                SetActiveState(STATE_ACTIVE);
                                if (CurrentContext.GetValueOrElse("theme.showNotification", 1) == 1)
                                {
                                    CreateActivityNotification();
                                }
                            }
                            else
                            {
                                SetActiveState(STATE_INACTIVE);
                            }

                            // The activity is registered with GameEventManager only here, when it
                            // leaves the hidden phase.
                            GameEventManager.Inst.AddPeakPlayActivityWithKey(Id, FullContextStr);
                            SetTimer();
                        }
                        break;
                    case STATE_INACTIVE:
                        {
                            SetActiveState(STATE_ACTIVE);
                            SetTimer();
                        }
                        break;
                    case STATE_ACTIVE:
                        {
                            string activityAudio = CurrentContext.GetValueOrElse("theme.audioPlayOnEnd", string.Empty);
                            if (CurrentContext.GetValueOrElse("hideInSad", 0) == 0 && activityAudio != string.Empty)
                            {
                                GameEventManager.Inst.PlayPeakPlayAudio(activityAudio);
                            }

                            if (!IsEvent) // just close for normal activities, events can have a shop close window
                            {
                                SetActiveState(STATE_CONCLUDED);
                                if (CurrentContext.GetValueOrElse("theme.showNotification", 1) == 1)
                                {
                                    GameEventManager.Inst.ClearNotificationForActivity(CurrentContext);
                                }
                                // Goes through the parent so an open dialog can still defer
                                // disposal.
                                mParent.ResponseOnActivityRemoved(Id);
                            }
                            else // for events we transition to the next forever until it gets removed from our list
                            {
                                // Events with a positive query delay wait in STATE_QUERY_DELAY
                                // before the store phase.
                                var toQueryDelay = CurrentContext.GetValueOrElse("toQueryDelay", 0f);
                                if (toQueryDelay > 0)
                                {
                                    SetActiveState(STATE_QUERY_DELAY);
                                } else
                                {
                                    SetActiveState(STATE_STORE);
                                }
                                SetTimer();
                            }
                           
                        }
                        break;
                    case STATE_STORE:
                        {
                            SetActiveState(STATE_CONCLUDED);
                            mParent.ResponseOnActivityRemoved(Id);
                        }
                        break;
                    case STATE_QUERY_DELAY:
                        {
                            SetActiveState(STATE_STORE);
                            SetTimer();
                        }
                        break;
                    // Any other state, such as STATE_CONCLUDED or STATE_UNKNOWN, disposes this
                    // controller, which also unlinks it from the parent.
                    default:
                        log.Error("Unknown activity state detected: ", state, " - Closing");
                        log.Remote("ERROR.PeakPlayActivityController.OnTimerCompleted", "Unknown activity state detected: ", state, " - Closing activity");
                        Dispose();
                        break;
                }

                mParent.UpdateUnreadContext();
            }

            /// <summary>
            /// Fires at toStart minus the notification offset; the call is released afterwards so
            /// UpdateNotif sees none pending.
            /// </summary>
            public void OnImminentNotifTimer()
            {
                CreateActivityNotification();
                if (mLoadImminentActivityNotification != null) this.SafeUnRegisterProcess(ref mLoadImminentActivityNotification);
                mLoadImminentActivityNotification = null;
            }

            /// <summary>
            /// Returns early when theme.showNotification is 0; an unset value counts as 1.
            /// </summary>
            private void CreateActivityNotification()
            {
                if (IsHiddenBehindFlag || CurrentContext.GetValueOrElse("theme.showNotification", 1) == 0)
                    return;

                GameEventManager.Inst.CreateNotificationForActivity(Id, CurrentContext);
            }

            private void ClearNotificationForActivity()
            {
                GameEventManager.Inst.ClearNotificationForActivity(CurrentContext);
            }

            /// <summary>
            /// Notifies now only when showNotification allows it and no imminent call is pending,
            /// so a scheduled notification is not duplicated.
            /// </summary>
            public void UpdateNotif()
            {
                //catches us in the race to set the toStart time from backend time data requests
                if (CurrentContext.GetValueOrElse("theme.showNotification", 1) == 1 && mLoadImminentActivityNotification == null)
                {
                    CreateActivityNotification();
                }
            }

            //======
            // Events
            //======

            public void SetActiveState(int state)
            {
                // Writes isActive before the field, then updates target links and modifiers only
                // when entering or leaving STATE_ACTIVE. Example: inactive to active registers
                // links and applies modifiers, active to concluded removes links and ends
                // modifiers, and hidden to inactive changes neither.
                var prevState = mActiveState;
                CurrentContext["isActive"] = state;
                mActiveState = state;

                if (prevState == PeakPlayActivityController.STATE_ACTIVE || state == PeakPlayActivityController.STATE_ACTIVE)
                {
                    // UpdateItemAvailability reads ActiveState, so mActiveState must already hold
                    // the new value.
                    UpdateItemAvailability(state);
                }

                if (prevState == PeakPlayActivityController.STATE_ACTIVE || state == PeakPlayActivityController.STATE_ACTIVE)
                {
                    UpdateModifiers(state);
                }
            }

            /// <summary>
            /// Turns raw backend values into links by suffix: lootDesc, rawTheme and lootTypeRaw
            /// become dialog paths, and modCount rebuilds the modifier descriptions. Other names
            /// only reach the base handler.
            /// </summary>
            public override void OnBasePropertySet(string name, object value)
            {
                base.OnBasePropertySet(name, value);
                log.Trace("OnBasePropertySet[", name, "]: ", value);

                //these are only sent if applicable by the facade
                if (name.EndsWith(".lootDesc"))
                {
                    CurrentContext["lootDescription"] = new StringBuilder(">!/dialog.peakPlayLootDescription.").Append(value).ToString();

                }
                else if (name.EndsWith(".rawTheme"))
                {
                    string theme = new StringBuilder(">!/dialog.peakPlaySectorActivityTheme.").Append(value).ToString();
                    CurrentContext["theme"] = theme;

                    var themeLoc = Context.Root.Get("activityThemes");
                    // The theme is also indexed by Id in activityThemes, as SetEventActivityTheme
                    // does for encounter events.
                    themeLoc[Id] = theme;

                }
                else if (name.EndsWith(".lootTypeRaw"))
                {
                    CurrentContext["lootType"] = new StringBuilder(">!/dialog.peakPlayLootType.").Append(value).ToString();
                }
                else if (name.EndsWith(".modCount")) // sent every mod, needs to update some desc
                {
                    UpdateModifierDescriptions();
                }
            }

            /// <summary>
            /// Replaces the target list: gets or creates it, clears all entries, appends a link for
            /// each id present under objects, and sorts by rank ascending, with missing rank as 0.
            /// It then refreshes fleet and loot links. Ids not under objects are logged and
            /// skipped.
            /// </summary>
            public void ResponseOnActivityTargets(string[] targets)
            {   
                var targetContexts = CurrentContext.Get("targets", () =>
                {
                    return new ContextList(targets.Length, "targets");
                });

                targetContexts.ClearData("CLEARALL");

                var objectsContext = Context.Root.Get("objects");
                foreach (var targetId in targets)
                {
                    if (objectsContext.Exists(targetId) != null)
                    {
                        targetContexts["NEW"] = new StringBuilder(">!/objects.").Append(targetId).ToString();
                    }
                    else
                    {
                        log.Error("Unable to find fleet template in object context: ", targetId);
                        log.Remote("ERROR.PeakPlayActivityController.ResponseOnActivityTargets", "Fleet template does not exist in object context");
                    }
                }
                targetContexts.Sort((a, b) =>
                {
                    Context contextItemA = a as Context;
                    Context contextItemB = b as Context;
                    return contextItemA.GetValueOrElse("rank", 0).CompareTo(contextItemB.GetValueOrElse("rank", 0));
                });
                // While the activity is not active this removes its id from each target's lists
                // instead of adding it.
                UpdateFleetActivityLink();
            }

            /// <summary>
            /// Cancels pending timers, derives toDisplay = toStart - dispOffset and stores duration
            /// as toEnd - toStart. It then picks a state: active when start has passed and end has
            /// not, inactive when only display has passed, concluded when end has passed, otherwise
            /// hidden. Example: toStart -10 and toEnd 50 store toEnd 50 and go active.
            /// </summary>
            public void ResponseOnActivityTimerData(float toStart, float toEnd, float dispOffset, float notifOffset)
            {
                if (mCurrentTimer != null)
                    this.SafeUnRegisterProcess(ref mCurrentTimer);
                if (mLoadImminentActivityNotification != null)
                    this.SafeUnRegisterProcess(ref mLoadImminentActivityNotification);
                mCurrentTimer = null;
                mLoadImminentActivityNotification = null;

                log.Trace(Id, ": Activity Timer Data: ToStart: ", toStart, ", ToEnd: ", toEnd, ", DispOffset: ", dispOffset, ", NotifOffset: ", notifOffset);
                var toDisplay = toStart - dispOffset;

                CurrentContext["duration"] = toEnd - toStart;
                mImminentNotificationOffset = notifOffset;

                if (toStart <= 0f && toEnd > 0f)
                {
                    CurrentContext["toEnd"] = toEnd;
                    CurrentContext["toStart"] = toStart;
                    CurrentContext["toDisplay"] = toDisplay;
                    SetActiveState(STATE_ACTIVE);
                    CreateActivityNotification();
                }
                else if (toDisplay <= 0f && toStart > 0f)
                {
                    // Stored as the active length. Example: toStart 20, toEnd 80 and dispOffset 30
                    // give toDisplay -10, so toEnd is stored as 60 and the activity waits inactive
                    // for 20.
                    CurrentContext["toEnd"] = toEnd - toStart;
                    CurrentContext["toStart"] = toStart;
                    CurrentContext["toDisplay"] = toDisplay;
                    SetActiveState(STATE_INACTIVE);
                    ClearNotificationForActivity();
                }
                else if (toEnd <= 0f)
                {
                    CurrentContext["toEnd"] = toEnd;
                    CurrentContext["toStart"] = toStart;
                    CurrentContext["toDisplay"] = toDisplay;
                    SetActiveState(STATE_CONCLUDED);
                    ClearNotificationForActivity();
                }
                else
                {
                    // Hidden branch: the stored start countdown is relative to the moment the activity
                    // is shown, not to now. Example: toStart 100, toEnd 400, dispOffset 30 gives
                    // toDisplay 70, so "toStart" becomes 30 and "toEnd" becomes 400 - 100 =
                    // 300.
                    CurrentContext["toEnd"] = toEnd - toStart;
                    CurrentContext["toStart"] = toStart - toDisplay;
                    CurrentContext["toDisplay"] = toDisplay;
                    SetActiveState(STATE_HIDDEN);
                    ClearNotificationForActivity();
                }

                // Read back only for the trace log.
                var toEndDbg = CurrentContext.GetValueOrElse("toEnd", 0f);
                var toStartDbg = CurrentContext.GetValueOrElse("toStart", 0f);
                var toDisplayDbg = CurrentContext.GetValueOrElse("toDisplay", 0f);
                var duration = CurrentContext.GetValueOrElse("duration", 0f);
                log.Trace("Times: toDisplay = ", toDisplayDbg, " : toNotif = ", toStartDbg - mImminentNotificationOffset, " : toStart = ", toStartDbg, " : toEnd = ", toEndDbg, " : duration = ", duration);

                // SetTimer then starts the countdown for whichever state was chosen.
                SetTimer();
            }

            /// <summary>
            /// Like ResponseOnActivityTimerData but with two more phases after active, a query
            /// delay and a store window, each stored relative to the start of its own phase.
            /// Example: toStart 100, toEnd 400, finalQueryDelay 450 and toStore 600 store toEnd
            /// 300, toQueryDelay 50 and toStore 150.
            /// </summary>
            public void ResponseOnEventTimerData(float toStart, float toStore, float dispOffset, float toEnd, float notifOffset, float finalQueryDelay)
            {
                if (mCurrentTimer != null)
                    this.SafeUnRegisterProcess(ref mCurrentTimer);
                if (mLoadImminentActivityNotification != null)
                    this.SafeUnRegisterProcess(ref mLoadImminentActivityNotification);
                mCurrentTimer = null;
                mLoadImminentActivityNotification = null;

                log.Trace(Id, ": Activity Timer Data: ToStart: ", toStart, ", toStore: ", toStore, ", ToEnd: ", toEnd, ", DispOffset: ", dispOffset, ", FinalQueryDelay: ", finalQueryDelay);
                var toDisplay = toStart - dispOffset;

                CurrentContext["duration"] = toEnd - toStart;
                CurrentContext["toQueryDelay"] = finalQueryDelay - toEnd;
                // Without a query delay the store window counts from the end instead; with
                // finalQueryDelay 0 the same example stores toStore 600 - 400 = 200.
                CurrentContext["toStore"] = toStore - (finalQueryDelay > 0 ? finalQueryDelay : toEnd);
                CurrentContext["toEnd"] = toEnd - toStart;
                // The hidden phase consumes toDisplay, so the start countdown stored here is only
                // what remains after display. When toDisplay is zero or below the event is
                // already shown, so the full time still left to start is stored.
                CurrentContext["toStart"] = toDisplay > 0f ? toStart - toDisplay : toStart;
                CurrentContext["toDisplay"] = toDisplay;
                mImminentNotificationOffset = notifOffset;

                // Branch order matters: a passed end with a positive query delay goes to
                // STATE_QUERY_DELAY before toStore is checked, and toStore in these tests is the
                // raw argument, not the stored value.
                if (toStart <= 0f && toEnd > 0f)
                {
                    SetActiveState(STATE_ACTIVE);
                    CreateActivityNotification();
                }
                else if (toDisplay <= 0f && toStart > 0f)
                {
                    SetActiveState(STATE_INACTIVE);
                    // The notification window has already opened, so the notification is made now
                    // rather than scheduled.
                    if (toStart - notifOffset <= 0)
                        CreateActivityNotification();
                }
                else if (toEnd <= 0f && finalQueryDelay > 0f)
                {
                    SetActiveState(STATE_QUERY_DELAY);
                }
                else if (toStore <= 0f)
                {
                    SetActiveState(STATE_CONCLUDED);
                }
                else if (toEnd <= 0f && toStore > 0f)
                {
                    SetActiveState(STATE_STORE);
                    CreateActivityNotification();
                }
                else
                {
                    // Remaining case: the display time has not arrived yet.
                    SetActiveState(STATE_HIDDEN);
                }

                var toEndDbg = CurrentContext.GetValueOrElse("toEnd", 0f);
                var toStartDbg = CurrentContext.GetValueOrElse("toStart", 0f);
                var toDisplayDbg = CurrentContext.GetValueOrElse("toDisplay", 0f);
                var duration = CurrentContext.GetValueOrElse("duration", 0f);
                var toStoreDbg = CurrentContext.GetValueOrElse("toStore", 0f);
                var toQueryDelay = CurrentContext.GetValueOrElse("toQueryDelay", 0f);
                log.Trace("Times: toDisplay = ", toDisplayDbg, " : toNotif = ", toStartDbg - mImminentNotificationOffset, " : toStart = ", toStartDbg, " : toStore = ", toStoreDbg, " : toEnd = ", toEndDbg, " : duration = ", duration, " : toQuery = ", toQueryDelay, " : STATE = ", mActiveState);
                SetTimer();
            }

            //[targetStatus]/objects.#FleetTemplate.targetStatus === some active activity is using this template
            private string FleetTemplateContextToTargetLookupString(Context fleetTemplateContext)
            {
                // Builds <Id>:<type>, e.g. pp1:fleetA for fleet type fleetA, the key stored in
                // item link lists.
                return new StringBuilder(Id).Append(':').Append(fleetTemplateContext.GetValueOrElse("type", string.Empty)).ToString();
            }

            /// <summary>
            /// Inverse of the lookup string: returns the text after the first ':', or the whole
            /// string when there is none. Example: pp1:fleetA gives fleetA.
            /// </summary>
            public static string GetFleetTemplateFromTargetLookup(string targetLookup)
            {
                var clipFromIdx = targetLookup.IndexOf(':');
                if (clipFromIdx >= 0)
                {
                    var fleetTemplate = targetLookup.Substring(clipFromIdx + 1);
                    return fleetTemplate;
                }

                return targetLookup;
            }

            /// <summary>
            /// Adds or removes targetLookupString on an item that has inPeakPlayCount, depending on
            /// whether this activity is active, and stores the list size as the new count; items
            /// without that field are left alone. Mystery boxes are then walked into their
            /// contents, which can recurse through nested boxes.
            /// </summary>
            private void UpdateItemActivityLink(Lib.Engine.GameData.Context itemTypeContext, string targetLookupString)
            {
                //any item types that are in our path AND are configured to count towards peak play we'll register onto, FleetTypes are not configured to count to peakplay
                if (itemTypeContext != null && itemTypeContext.GetValueOrElse("inPeakPlayCount", -1) != -1)
                {
                    var activityTargetLinkList = itemTypeContext.Get("inPeakPlayList", () =>
                        {
                            return new ContextStaticStringList();
                        });

                    if (activityTargetLinkList != null)
                    {
                        if (ActiveState == PeakPlayActivityController.STATE_ACTIVE)
                        {
                            activityTargetLinkList["NEW_DISTINCT"] = targetLookupString;
                        }
                        else
                        {
                            activityTargetLinkList.RemoveValue(targetLookupString);
                        }

                        //no need to clamp since we're only adding from what is effectively a fixed number of controllers
                        itemTypeContext["inPeakPlayCount"] = activityTargetLinkList.GetListCount();
                    }
                }

                if (itemTypeContext != null) 
                {
                    //mystery box item or ANY of it's sub items
                    if (itemTypeContext.GetValueOrElse("tag", string.Empty) == "MysteryBox")
                    {
                        UpdateMysteryBoxActivityLink(itemTypeContext, targetLookupString);
                    }
                }
            }

            /// <summary>
            /// Skipped for hideInSad activities; otherwise links each context found in the box's
            /// contents list.
            /// </summary>
            private void UpdateMysteryBoxActivityLink(Context mysteryBoxContext, string targetLookupString)
            {
                if (CurrentContext.GetValueOrElse("hideInSad", 0) == 1) return;

                var objectsContext = mysteryBoxContext.Exists("contents") as ContextList;
                if (objectsContext != null)
                {
                    objectsContext.ForEachListValue((k, v) =>
                    {
                        var curObj = v as Context;
                        if (curObj != null)
                        {
                            UpdateItemActivityLink(curObj, targetLookupString);
                        }
                    });
                }
            }

            /// <summary>
            /// For each target fleet template, adds or removes this Id in ppActivityList and
            /// updates ppActivityCount, then links each loot item reached through
            /// generalLootRedirect under the Id:type lookup. Nothing happens for hideInSad
            /// activities or when there is no target list.
            /// </summary>
            private void UpdateFleetActivityLink()
            {
                if (CurrentContext.GetValueOrElse("hideInSad", 0) == 1) return;

                var targets = CurrentContext.Exists("targets") as ContextList;
                if (targets == null) return;

                targets.ForEachListValue((index, obj) =>
                    {
                        var fleetTemplate = obj as Context;
                        if (fleetTemplate != null)
                        {
                            //update list
                            var activityTargetLinkList = fleetTemplate.Get("ppActivityList", () =>
                                {
                                    return new ContextStaticStringList();
                                });

                            if (activityTargetLinkList != null)
                            {
                                if (ActiveState == PeakPlayActivityController.STATE_ACTIVE)
                                {
                                    activityTargetLinkList["NEW_DISTINCT"] = Id;
                                }
                                else
                                {
                                    activityTargetLinkList.RemoveValue(Id);
                                }

                                //no need to clamp since we're only adding from what is effectively a fixed number of controllers
                                fleetTemplate["ppActivityCount"] = activityTargetLinkList.GetListCount();
                            }

                            //register any item types that are in our linkup path and are also configured to count towards peak play
                            var fleetLootContext = fleetTemplate.Exists("generalLootRedirect") as Context;
                            if (fleetLootContext != null)
                            {
                                var targetLookupString = FleetTemplateContextToTargetLookupString(fleetTemplate);
                                foreach (var lootKey in fleetLootContext.Keys)
                                {
                                    // Entries without a type context pass null, which
                                    // UpdateItemActivityLink ignores.
                                    var itemType = fleetLootContext.Exists(lootKey + ".type") as Context;
                                    UpdateItemActivityLink(itemType, targetLookupString);
                                }//for each fleet loot item
                            }//fleetLoot context exists                            
                        }
                    }
                );                
            }

            /// <summary>
            /// Callback for a box content request: relinks the box for each fleet lookup queued
            /// under that id, then drops the entry, so a later response for the same box does
            /// nothing.
            /// </summary>
            private void ResponseOnMysteryBoxContentsLoaded(string boxId)
            {
                log.Info("Requested mystery box contents loaded: ", boxId);
                List<string> fleetLookups;
                if (mPendingQueryBoxToFleetLookup != null && mPendingQueryBoxToFleetLookup.TryGetValue(boxId, out fleetLookups))
                {
                    var mysteryBoxContext = Context.Root.Exists("objects." + boxId) as Context;
                    if (mysteryBoxContext != null)
                    {
                        foreach (var fleetLookup in fleetLookups)
                        {
                            UpdateMysteryBoxActivityLink(mysteryBoxContext, fleetLookup);
                        }
                    }

                    mPendingQueryBoxToFleetLookup.Remove(boxId);
                }
            }

            /// <summary>
            /// Runs once, and only while active. It finds admin-panel mystery boxes (adminPanelBox
            /// 1) in each target's loot and requests each box id once. It queues each target's
            /// lookup string under the box so the response can link it. The flag is set before the
            /// targets check, so a call with no targets still uses up the single request.
            /// </summary>
            public void RequestMysteryItems()
            {
                if (mHaveRequestedMysteryItems || ActiveState != PeakPlayActivityController.STATE_ACTIVE) return;
                mHaveRequestedMysteryItems = true;

                var targetsToRequest = new List<string>();
                mPendingQueryBoxToFleetLookup = new Dictionary<string, List<string>>();

                var targetsContext = CurrentContext.Exists("targets") as IContextList;
                if (targetsContext == null) return;

                targetsContext.ForEachListValue((k, v) =>
                    {
                        var fleetTemplate = v as Context;
                        if (fleetTemplate != null)
                        {
                            var fleetLootContext = fleetTemplate.Exists("generalLootRedirect") as Context;
                            if (fleetLootContext != null)
                            {
                                var targetLookupString = FleetTemplateContextToTargetLookupString(fleetTemplate);
                                foreach (var itemKey in fleetLootContext.Keys)
                                {
                                    var itemType = fleetLootContext.Exists(itemKey + ".type") as Context;
                                    if (itemType != null && itemType.GetValueOrElse("tag", string.Empty) == "MysteryBox")
                                    {
                                            var mysteryBoxId = itemType.GetValueOrElse("type", string.Empty);

                                            var isDefault = itemType.GetValueOrElse("adminPanelBox", 0);
                                            if (isDefault == 1 && !string.IsNullOrEmpty(mysteryBoxId))
                                            {
                                                if (!targetsToRequest.Contains(mysteryBoxId))
                                                    targetsToRequest.Add(mysteryBoxId);

                                                List<string> pendingIds;// List of fleets that we need to update when we get a response from the query for box contents
                                                if (!mPendingQueryBoxToFleetLookup.TryGetValue(mysteryBoxId, out pendingIds))
                                                {
                                                    pendingIds = new List<string>();
                                                    mPendingQueryBoxToFleetLookup[mysteryBoxId] = pendingIds;
                                                }
                                                pendingIds.Add(targetLookupString);
                                            }
                                    }
                                }//for each fleet loot item
                            }//fleetLoot context exists
                        }
                    }
                );

                if (targetsToRequest.Count > 0)
                {
                    // One callback instance serves every request and receives the box id it was
                    // loaded for.
                    Lib.Core.Process.Call<string> onLoadedProc = Call<string>.Make(ResponseOnMysteryBoxContentsLoaded);
                    foreach (var requestedTarget in targetsToRequest)
                    {
                        Controller.RequestMysteryBoxStaticContentUpdate(requestedTarget, onLoadedProc);
                    }
                }
            }

            /// <summary>
            /// newState is not used; the link update reads ActiveState instead.
            /// </summary>
            public void UpdateItemAvailability(int newState)
            {
                UpdateFleetActivityLink();//register all binding data 
            }

            /// <summary>
            /// Loads isRead and pinned from the context, with unset meaning false, and sets
            /// isSoloPeakSpend when there are modifiers but targetList is missing or empty.
            /// </summary>
            public void OnActivityReady()
            {
                mIsRead = CurrentContext.GetValueOrElse("isRead", 0) != 0;
                mPin = CurrentContext.GetValueOrElse("pinned", 0) != 0;

                //this can force the backend context with no targets to be a new valkyrie style event
                CurrentContext["isSoloPeakSpend"] = (CurrentContext.GetValueOrElse("modCount", 0) > 0 && (string.IsNullOrEmpty(CurrentContext.GetValueOrElse("targetList", string.Empty))))? 1 : 0;
            }

            public void OnTimersUpdate()
            {
            }

            /// <summary>
            /// Recreates whatever notification the current state needs: inactive schedules or shows
            /// the imminent notice, active shows it and plays start audio, and store shows it. An
            /// earlier scheduled call is released before a new one is made, so repeated calls do
            /// not stack.
            /// </summary>
            public void CreateNotifIfRequired()
            {
                if (CurrentContext.GetValueOrElse("theme.showNotification", 1) == 1)
                {
                    var toStart = CurrentContext.GetValueOrElse("toStart", 0f);
                    if (ActiveState == PeakPlayActivityController.STATE_INACTIVE)
                    {
                        //we are in the window to display an imminent notification
                        if (toStart > mImminentNotificationOffset)
                        {
                            this.SafeUnRegisterProcess(ref mLoadImminentActivityNotification);
                            mLoadImminentActivityNotification = new ScheduledCall(Call.Make(OnImminentNotifTimer), ((toStart - mImminentNotificationOffset) * 1f));
                            Scheduler.Inst.Register(mLoadImminentActivityNotification);
                        }
                        //we are past the imminent notification window, create it right now
                        else
                        {
                            CreateActivityNotification();
                        }
                    }
                    else if (ActiveState == PeakPlayActivityController.STATE_ACTIVE)
                    {
                        //we're active
                        CreateActivityNotification();

                        string activityAudio = CurrentContext.GetValueOrElse("theme.audioPlayOnStart", string.Empty);
                        if (CurrentContext.GetValueOrElse("hideInSad", 0) == 0 && activityAudio != string.Empty)
                        {
                            GameEventManager.Inst.PlayPeakPlayAudio(activityAudio);
                        }
                    }
                    else if (ActiveState == PeakPlayActivityController.STATE_STORE)
                    {
                        CreateActivityNotification();
                    }
                }
            }
            #endregion PeakPlay
        }
    }
}
