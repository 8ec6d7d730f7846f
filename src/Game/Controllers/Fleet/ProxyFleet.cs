/*
 * Combines a home-base fleet controller and, while the fleet is out on the map, a meta fleet
 * controller into one proxy context that context-menu, audio and binding code read. Init seeds the
 * shared keys with defaults and subscribes to base fleet events. RegisterMetaFleet binds the meta
 * fleet's events and points the timer, cooldown and activity entries at its context.
 * UnRegisterMetaFleet undoes this and writes the static defaults back. Activity changes drive the
 * combat flag, battle timestamps and a peace state that can switch at once or after a scheduled
 * delay. Launch requests are throttled, and a command that cannot be sent yet is held until the
 * next base docking or meta fleet registration.
 */
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Controllers.Meta;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Entity.Meta;
using Game.UIControllers;
using Game.Utils;
using Game.Workers.ViewSwitch;
using Game.Workers.ViewSwitch.Meta;
using Game.Workers.ViewSwitch.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using System.Text;

namespace Game.Controllers.Fleet
{
    /// <summary>
    /// Most state lives in CurrentContext rather than in fields; the fields hold the two
    /// controllers, timers, modifiers and launch bookkeeping.
    /// </summary>
    public class ProxyFleet : ObjectController
    {
        /// <summary>
        /// Peace state is tracked apart from FleetInCombat: it can change with a delay through
        /// SetFleetPeaceState, and each actual change is reported to FleetManager.
        /// </summary>
        public enum PeaceState
        {
            Peace,
            Combat,
        }

        /// <summary>
        /// Tracks one timed modifier of one type under the owning fleet's context. It registers
        /// itself in that context's modifiers map and raises OnDurationEnd when its countdown
        /// finishes, so the owner can drop it.
        /// </summary>
        public class ModifierInstance
        {
            public enum Owner
            {
                Meta,
                Fleet
            }

            /// <summary>
            /// Length given to the progress process; -1 means no process is created at all.
            /// </summary>
            private int mDuration;

            private Owner mOwner;

            /// <summary>
            /// Scheduler-registered countdown; set to null when it completes and disposed by Stop.
            /// </summary>
            private ProgressProcess mProccess;

            private string mType = string.Empty;

            /// <summary>
            /// Per-type context at contextPath plus "." plus the type, which holds the process
            /// data.
            /// </summary>
            private Context CurrentContext;

            public event Action<ModifierInstance> OnDurationEnd;

            /// <summary>
            /// Needs the contextPath.modifiers entry to exist as a ContextMapWithDefault, as Init
            /// creates it, because it is cast and indexed directly. The map entry for the type is a
            /// reference string to the per-type context, so a second modifier of the same type
            /// overwrites the first one's entry.
            /// </summary>
            public ModifierInstance(string type, int duration, Owner owner, string contextPath)
            {
                mType = type;
                mDuration = duration;
                mOwner = Owner.Meta;
                // The modifier map and the per-type context both live under the owning context
                // path contextPath, so one fleet keeps one entry per modifier type.
                ContextMapWithDefault currentModifiers = (ContextMapWithDefault)Context.Root.Get(StringUtil.EmptyStringBuilder.Append(contextPath).Append(".modifiers").ToString());
                CurrentContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append(contextPath).Append(".").Append(mType).ToString());
                // Default process data is written before any process exists, so the per-type
                // context holds values even for a modifier without a timer.
                ProgressProcess.WriteDefaultData(CurrentContext);
                currentModifiers[mType] = StringUtil.EmptyStringBuilder.Append(">!/").Append(contextPath).Append(".").Append(mType).ToString();
                if (mProccess != null)
                {
                    Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mProccess);
                }
                // A duration of -1 marks a modifier with no end: no process runs and OnDurationEnd
                // never fires.
                if (mDuration != -1)
                {
                    mProccess = new ProgressProcess();
                    mProccess.Init(Call.Make(OnComplete), mDuration, 0f, CurrentContext);
                    Singleton<Scheduler>.Inst.Register(mProccess);
                }
                else
                {
                    // rem is written directly because no process will update it.
                    CurrentContext["rem"] = 10f;
                }
            }

            public string Type
            {
                get { return mType; }
            }

            public Owner OwnerClass
            {
                get { return mOwner; }
            }

            /// <summary>
            /// Runs when the progress process finishes; the field is nulled so a later Stop has
            /// nothing left to unregister.
            /// </summary>
            private void OnComplete()
            {
                mProccess = null;
                if (OnDurationEnd != null)
                {
                    OnDurationEnd(this);
                }
            }

            /// <summary>
            /// Cancels the countdown without raising OnDurationEnd; CheckMetaModifiers calls it
            /// when a newer modifier of the same type arrives.
            /// </summary>
            public void Stop()
            {
                Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mProccess);
            }
        }

        public const string STATIC_ABILITY_COMP_PATH = ">/static.fleetAbilityComp";

        /// <summary>
        /// Minimum time in seconds in between commands that cause fleet to launch.
        /// This is necessary due to server timeouts on keep things in a consistent state, where we may get multiple commands before
        /// 1 is finished.
        /// </summary>
        private const float MIN_TIME_BETWEEN_LAUNCH_COMMANDS = 1.0f;
        /// <summary>
        /// Voice actor index given to fleets with an alliance flagship, outside the 1 to 6 range
        /// that the rotating counter hands out.
        /// </summary>
        private const int FLAGSHIP_VOICE_ACTOR_INDEX = 14;

        private static readonly Logger log = Log.GetLoggerForClass(typeof(ProxyFleet));

        // Shared variables between meta and base fleets, we need to cache them
        // and update them as they come in.
        private static readonly Dictionary<string, System.Object> SHARED_PROPERTIES = new Dictionary<string, System.Object>()
        {
            {"health", 1f},
            {"blackMarketDock", 0},
            {"blackMarketId", string.Empty},
            {"blackMarketType", string.Empty},
            {"cargo", 0},
            {"activity.type", "idle"},
            {"activity.rem", 0f},
            {"timer", ">/static.emptyProcess"},
            {"state", "ready"},
            {"battle.state", "none"},
            {"warpcooldown", ">/static.emptyProcess"},
            {"jumpcooldown", ">/static.emptyProcess"},
            {"guardBase", "0"},
            {"activeProcess", ">/instances.base.RepairYard.repairfleet"},
            {"forcedRecall", 0},
            {"metaFleet", ">/static.emptyMetaFleet"},
        };

        /// <summary>
        /// Time of the last launch request, from TimeManager.GetTimeSeconds. -1 means none since
        /// the last meta fleet registration, which lets the next launch through at once.
        /// </summary>
        private float mLastLaunchCommandTime = -1f;
        private BaseFleetController mBaseFleet;
        private MetaFleetController mMetaFleet;
        /// <summary>
        /// Modifiers received from the meta fleet. There is at most one per type, because
        /// CheckMetaModifiers removes an older instance before each new one is added.
        /// </summary>
        private List<ModifierInstance> mModifiers = new List<ModifierInstance>();
        /// <summary>
        /// Last miid value from the base fleet. "0:0" together with a docked base fleet is what
        /// ProxyFleetDocked treats as docked.
        /// </summary>
        private string mCurrentMetaId = "0:0";
        /// <summary>
        /// Static, so the 1 to 6 rotation is shared by all proxy fleets. Each non-flagship fleet
        /// takes the current value and advances it; for example 6 becomes (6 % 6) + 1 = 1.
        /// </summary>
        private static int mVoiceActorCounter = 1;
        private int mVoiceActorIndex;
        private bool mFleetInCombat;
        private long mLastBattleStartTimestamp = 0;
        private long mLastBattleEndTimestamp = 0;
        /// <summary>
        /// Command to run after launching. It is set while a launch cannot be sent yet, and cleared
        /// when it is sent or when a plain launch is sent or refused.
        /// </summary>
        private string mPendingPostLaunchCommand;
        private bool mFollowing = false;
        private PeaceState mPeaceState = PeaceState.Peace;
        /// <summary>
        /// Pending delayed peace change. Each SetFleetPeaceState call replaces it, and it is
        /// cancelled whenever FleetPeaceState actually changes.
        /// </summary>
        private ScheduledCall mPeaceChangeScheduledCall;

        /// <summary>
        /// Raised after FleetManager is told that a ship was equipped on or removed from the base
        /// fleet.
        /// </summary>
        public event Action OnFleetLayoutChange;

        /// <summary>
        /// Occurs when meta bindings update (not a whole object).
        /// </summary>
        public event Action OnRedirectBindsUpdated;

        /// <summary>
        /// Called when FleetInCombat changes
        /// </summary>
        public event Action<bool> OnFleetInCombatChanged;

        public BaseFleetController BaseFleet
        {
            get { return mBaseFleet; }
        }

        public MetaFleetController MetaFleet
        {
            get { return mMetaFleet; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Game.Controllers.Fleet.ProxyFleet"/>
        /// wants to have its info followed on the next view transition.
        /// </summary>
        /// <value><c>true</c> if following; otherwise, <c>false</c>.</value>
        public bool Following
        {
            get { return mFollowing; }
            set { mFollowing = value; }
        }

        /// <summary>
        /// The setter raises OnFleetInCombatChanged only on an actual change, so assigning the same
        /// value again stays silent.
        /// </summary>
        public bool FleetInCombat
        {
            get
            {
                return mFleetInCombat;
            }
            private set
            {
                if (mFleetInCombat == value)
                    return;
                mFleetInCombat = value;
                if (OnFleetInCombatChanged != null)
                {
                    OnFleetInCombatChanged(mFleetInCombat);
                }
            }
        }

        /// <summary>
        /// Setting a different value first cancels any pending delayed change, so an older
        /// scheduled switch cannot overwrite it later; old and new state then go to FleetManager.
        /// Setting the same value does nothing and leaves a pending change in place.
        /// </summary>
        public PeaceState FleetPeaceState
        {
            get { return mPeaceState; }
            set
            {
                if (mPeaceState != value)
                {
                    Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mPeaceChangeScheduledCall);

                    var oldState = mPeaceState;
                    mPeaceState = value;

                    Singleton<FleetManager>.Inst.OnFleetPeaceStateChanged(this, oldState, mPeaceState);
                }
            }
        }

        /// <summary>
        /// UTC milliseconds of the last battle end seen by OnFleetActivityChanged; 0 until the
        /// first one.
        /// </summary>
        public long LastBattleEndTimestamp
        {
            get { return mLastBattleEndTimestamp;}
        }

        /// <summary>
        /// UTC milliseconds of the last battle start seen by OnFleetActivityChanged; 0 until the
        /// first one.
        /// </summary>
        public long LasBattleStartTimestamp
        {
            get { return mLastBattleStartTimestamp; }
        }

        /// <summary>
        /// Prefers the meta fleet's map while that controller is alive, then falls back to the base
        /// fleet's MetaId, and returns 0 when neither is usable.
        /// </summary>
        public int MapID { 
            get { 
                 if(MetaFleet != null && !MetaFleet.IsDisposed)
                    return MetaFleet.MapId;
                 if(BaseFleet != null && !BaseFleet.IsDisposed)
                    return BaseFleet.MetaId;
                return 0;
            } 
        }
        /// <summary>
        /// Reads the base fleet directly, so it needs the BaseFleet set by Init.
        /// </summary>
        public int Level { get { return BaseFleet.Level; } }


        /// <summary>
        /// Defaults to empty. OnMetaDockedToBlackMarket copies the value from the meta fleet, and
        /// UnRegisterMetaFleet clears it.
        /// </summary>
        public string CurrentDockedMarketType
        {
            get { return CurrentContext.GetValueOrElse("blackMarketType", string.Empty); }
        }

        /// <summary>
        /// Determines whether this instance has alliance flagship.
        /// </summary>
        /// <returns><c>true</c> if this instance has alliance flagship; otherwise, <c>false</c>.</returns>
        public bool HasAllianceFlagship
        {
            // Reads the flag through the base fleet's flagshipTypeRedirect entry, not the
            // hasAllianceFlagship key that Init and GetSizeCategory read.
            get { return BaseFleet.CurrentContext.GetValueOrElse("flagshipTypeRedirect.isAllianceFlagship", 0) != 0; }
        }

        /// <summary>
        /// Returns 0 when no escort.state entry is set.
        /// </summary>
        public int EscortState()
        {
            return this.CurrentContext.GetValueOrElse("escort.state", 0);
        }

        /// <summary>
        /// Must run once, before any member that reads CurrentContext or BaseFleet. SetContext
        /// comes first because every later step writes into the context it creates.
        /// </summary>
        public void Init(BaseFleetController baseFleet, string contextStr)
        {
            SetContext(contextStr);

            // Setup all shared variables with default values, to make sudden changes to them not result in invalid refs
            foreach (var pair in SHARED_PROPERTIES)
            {
                CurrentContext[pair.Key] = pair.Value;
            }

            // Points the _inherits entry at the base fleet's context path.
            CurrentContext["_inherits"] = ">/" + baseFleet.FullContextStr;
            // Creates the modifiers map if absent. ModifierInstance casts this entry and adds one
            // reference per modifier type; the _default entry points at the empty modifier.
            var modifiers = CurrentContext.Get("modifiers", () => new ContextMapWithDefault());
            modifiers["_default"] = ">!/static.emptyModifier";

            // The proxy shares the base fleet's Id; HandleOnMetaInstanceId later parses it as an
            // integer.
            Id = baseFleet.Id;

            Singleton<FleetManager>.Inst.EscortManager.SetProxyFleetEscortInfo(this);

            // Base fleet events feed property, map, equipment and modifier changes into this
            // proxy.
            mBaseFleet = baseFleet;
            mBaseFleet.OnMetaId += OnBaseMetaId;
            mBaseFleet.OnMetaInstanceId += HandleOnMetaInstanceId;
            mBaseFleet.OnBaseProperty += OnBaseFleetProperty;
            mBaseFleet.OnEquip += OnShipAddedOrRemoved;
            mBaseFleet.OnModifiersRecieved += OnBaseModifierRecieved;

            // Assign a voice actor index
            if (BaseFleet.CurrentContext.GetValueOrElse("hasAllianceFlagship", 0) == 1)
            {
                mVoiceActorIndex = FLAGSHIP_VOICE_ACTOR_INDEX;
            }
            else
            {
                // For example, with the counter at 3 this fleet gets 3 and the next non-flagship
                // fleet gets 4.
                mVoiceActorIndex = mVoiceActorCounter;

                // Assume 6 actors, so loop after 6
                mVoiceActorCounter = (mVoiceActorCounter % 6) + 1;
            }
        }

        /// <summary>
        /// Reports a meta fleet to FleetManager only when a planet or sector view is active and the
        /// instance id changes from none ("0:0" or empty) to a real id. Other changes, such as one
        /// real id to another, are ignored.
        /// </summary>
        private void HandleOnMetaInstanceId(string newValue, string oldValue)
        {
            if (Singleton<RootView>.Inst.CurrentController == null)
                return;

            if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Planet && Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Sector)
                return;

            if (newValue == "0:0")
                return;

            if (oldValue != "0:0" && !string.IsNullOrEmpty(oldValue))
                return;

            var metaFleetController = (MetaFleetController)Singleton<RootView>.Inst.CurrentController.FindObj(newValue);
            if (metaFleetController != null)
                Singleton<FleetManager>.Inst.OnMetaFleetCreated(metaFleetController, Int32.Parse(Id));
        }

        /// <summary>
        /// A fleet disposed during combat first clears FleetInCombat, so subscribers see it leave
        /// combat. Forcing Peace afterwards also cancels a pending delayed change and notifies
        /// FleetManager.
        /// </summary>
        public override void Dispose()
        {
            if(FleetInCombat)
            {
                FleetInCombat = false;

                // This will force a peace state change event
                FleetPeaceState = PeaceState.Peace;
            }

            // Disposed even outside combat, since a delayed peace change may still be pending.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mPeaceChangeScheduledCall);

            // Drops the meta event handlers and writes the context defaults back before the base
            // dispose runs.
            UnRegisterMetaFleet();

            base.Dispose();
        }

        /// <summary>
        /// Resyncs once meta map data arrives. If the proxy's state is empty or differs from the
        /// meta fleet's activity state, the change is replayed with the proxy state as old and the
        /// meta state as new, so combat tracking catches up.
        /// </summary>
        public void OnMetaMapDataLoaded()
        {
            if(mMetaFleet == null)
            {
                return;
            }

            var newState = CurrentContext.GetValueOrElse("state", string.Empty);
            // If the fleet is out of date, fire change state as if it just happened
            if (string.IsNullOrEmpty(newState) || mMetaFleet.ActivityState != newState)
            {
                log.Info("Meta map fleet (",
                    mMetaFleet.Id, ") activity state differs from proxy fleet (",
                    Id, ") activity state. Meta: ",
                    mMetaFleet.ActivityState, ", Proxy: ",
                    newState);
                OnFleetActivityChanged(newState, mMetaFleet.ActivityState);
            }
        }

        /// <summary>
        /// Resets the launch throttle first. A pending command is sent through the new fleet's
        /// comms before any previous meta fleet is unregistered, and only after that are the new
        /// fleet's events bound.
        /// </summary>
        public void RegisterMetaFleet(MetaFleetController metaFleet)
        {
            mLastLaunchCommandTime = -1f;
            if (!string.IsNullOrEmpty(mPendingPostLaunchCommand))
            {
                metaFleet.Comms.SendCommand(metaFleet.MapId, metaFleet.Id, mPendingPostLaunchCommand);
                mPendingPostLaunchCommand = null;
            }
            // Unregistering first keeps handlers from being attached twice, even when the same
            // fleet is registered again. It also writes the defaults back before the new
            // references go in.
            UnRegisterMetaFleet();
            mMetaFleet = metaFleet;
            mMetaFleet.OnDisposing += OnMetaFleetDisposing;
            mMetaFleet.OnHealthChanged += OnMetaHealthChanged;
            mMetaFleet.OnCargoCapacityChanged += OnMetaCargoCapacityChanged;
            mMetaFleet.OnFleetStatusUpdate += OnFleetStatusUpdate;
            mMetaFleet.OnActivityStateChanged += OnFleetActivityChanged;
            mMetaFleet.OnGuardBase += OnGuardBase;
            mMetaFleet.OnEscortStateChange += OnEscortStateChange;
            mMetaFleet.OnBattleStateChange += HandleOnBattleStateChange;
            mMetaFleet.OnDockedToBlackMarket += OnMetaDockedToBlackMarket;
            mMetaFleet.OnFlagshipFleetForceRecall += OnFlagshipFleetForceRecall;
            mMetaFleet.OnPeaceStateChange += HandleOnPeaceStateChange;
            mMetaFleet.OnModifiersRecieved += OnMetaModifierRecieved;
            mMetaFleet.VoiceActorInt = mVoiceActorIndex;

            // Entries are written as ">/" plus the meta fleet's context path, pointing at its
            // cooldown, activity and timer entries. Without a context path they get the same
            // static defaults that UnRegisterMetaFleet writes.
            CurrentContext.ClearData("activity");
            if (!string.IsNullOrEmpty(mMetaFleet.FullContextStr))
            {
                CurrentContext["warpcooldown"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".warpcooldown").ToString();
                CurrentContext["jumpcooldown"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".jumpcooldown").ToString();
                CurrentContext["activity"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".activity").ToString();
                CurrentContext["timer"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".timer").ToString();
                CurrentContext["metaFleet"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).ToString();
            }
            else
            {
                CurrentContext["jumpcooldown"] = ">/static.emptyProcess";
                CurrentContext["warpcooldown"] = ">/static.emptyProcess";
                CurrentContext["activity.type"] = "idle";
                CurrentContext["activity.rem"] = 0f;
                CurrentContext["timer"] = ">/static.emptyProcess";
                CurrentContext["metaFleet"] = ">/static.emptyMetaFleet";
            }
            // battle.state is copied as a value, not referenced; HandleOnBattleStateChange keeps
            // it current afterwards.
            CurrentContext["battle.state"] = mMetaFleet.CurrentContext["battle.state"];

            // If the selected fleet is this one, then update the location context
            if (Singleton<FleetManager>.Inst.CurrentSelectedFleet == this)
            {
                Singleton<FleetManager>.Inst.UpdateFleetLocationContext();
            }

            // Current health, cargo and forced recall go through the same handlers used for later
            // events, so the context matches the meta fleet now rather than after its next change.
            OnMetaHealthChanged(mMetaFleet.Health);
            OnMetaCargoCapacityChanged(mMetaFleet.Cargo, mMetaFleet.Capacity);
            OnFlagshipFleetForceRecall(mMetaFleet.ForcedRecall);

            TriggerContextMenuStateChange();

            if (OnRedirectBindsUpdated != null)
            {
                OnRedirectBindsUpdated();
            }

            // If we are following, move the camera around with the fleet
            if (Following && Singleton<RootView>.Inst.CurrentView is MetaView)
            {
                MetaView metaMap = Singleton<RootView>.Inst.CurrentView as MetaView;

                // A fleet on another map switches the view to that map with a follow worker and a
                // timeout of 5. On the same map, the camera follows the fleet's map entity if
                // there is one.
                if (metaMap.MapId != mMetaFleet.MapId)
                {
                    Singleton<RootView>.Inst.RequestMetaView(mMetaFleet.MapId, ViewSwitchWorkerUtils.CreateDefaultTimeoutOrFail(new FollowPlayerFleetWorker(), 5f));
                }
                else
                {
                    var mapFleet = metaMap.GetEntityFromController(mMetaFleet) as MetaFleet;
                    if (mapFleet != null)
                    {
                        mapFleet.FollowObject(0.8f);
                    }
                }
            }

            // If we are ready, then trigger this now
            if (mMetaFleet == metaFleet)
            {
                // Handlers raised above run code outside this class, so the meta fleet is checked
                // to still be the registered one before its values are loaded.
                OnMetaConstVarsLoaded(metaFleet);
            }
        }

        /// <summary>
        /// Returns at once when no meta fleet is registered. Otherwise it removes the same handlers
        /// RegisterMetaFleet binds and writes static defaults to the meta-backed keys; health,
        /// state and activeProcess keep their values.
        /// </summary>
        public void UnRegisterMetaFleet()
        {
            if (mMetaFleet == null)
            {
                return;
            }

            mMetaFleet.OnDisposing -= OnMetaFleetDisposing;
            mMetaFleet.OnHealthChanged -= OnMetaHealthChanged;
            mMetaFleet.OnCargoCapacityChanged -= OnMetaCargoCapacityChanged;
            mMetaFleet.OnFleetStatusUpdate -= OnFleetStatusUpdate;
            mMetaFleet.OnActivityStateChanged -= OnFleetActivityChanged;
            mMetaFleet.OnGuardBase -= OnGuardBase;
            mMetaFleet.OnEscortStateChange -= OnEscortStateChange;
            mMetaFleet.OnBattleStateChange -= HandleOnBattleStateChange;
            mMetaFleet.OnDockedToBlackMarket -= OnMetaDockedToBlackMarket;
            mMetaFleet.OnFlagshipFleetForceRecall -= OnFlagshipFleetForceRecall;
            mMetaFleet.OnPeaceStateChange -= HandleOnPeaceStateChange;
            mMetaFleet.OnModifiersRecieved -= OnMetaModifierRecieved;

            CurrentContext.ClearData("activity");
            CurrentContext["jumpcooldown"] = ">/static.emptyProcess";
            CurrentContext["warpcooldown"] = ">/static.emptyProcess";
            CurrentContext["activity.type"] = "idle";
            CurrentContext["activity.rem"] = 0f;
            CurrentContext["timer"] = ">/static.emptyProcess";
            CurrentContext["guardBase"] = "0";
            CurrentContext["forcedRecall"] = 0;
            CurrentContext["blackMarketDock"] = 0;
            CurrentContext["blackMarketId"] = string.Empty;
            CurrentContext["blackMarketType"] = string.Empty;
            CurrentContext["metaFleet"] = ">/static.emptyMetaFleet";
            CurrentContext["battle.state"] = "none";

            // Cargo is zeroed only when the base fleet reports docked; otherwise the last meta
            // value stays.
            if (BaseFleet != null && BaseFleet.IsDocked())
            {
                CurrentContext["cargo"] = 0;
            }

            // Remove all modifiers that are meta owned
            mModifiers.RemoveAll(item => item.OwnerClass == ProxyFleet.ModifierInstance.Owner.Meta);

            // Cleared before OnRedirectBindsUpdated fires, so subscribers already see no meta
            // fleet.
            mMetaFleet = null;

            if (OnRedirectBindsUpdated != null)
            {
                OnRedirectBindsUpdated();
            }

        }

        private void OnBaseModifierRecieved(string modifiers)
        {
        }

        /// <summary>
        /// Only names in SHARED_PROPERTIES are written into the proxy context. flagshipType, miid
        /// and flagshipComponent are acted on without being copied.
        /// </summary>
        private void OnBaseFleetProperty(string name, object value)
        {
            // Pass shared properties over to proxy fleet context to avoid refactoring.
            if (SHARED_PROPERTIES.ContainsKey(name))
            {
                CurrentContext[name] = value;
                if (name == "state")
                {
                    // A base fleet turning deployed while a live meta fleet is registered reloads
                    // values from that meta fleet, which also refreshes the menu state. Any other
                    // state only refreshes the menu state.
                    if(value.ToString() == "deployed" && !Disposable.IsNullOrDisposed(mMetaFleet))
                    {
                        OnMetaConstVarsLoaded(mMetaFleet);
                    }
                    else
                    {
                        TriggerContextMenuStateChange();
                    }
                }
            }

            // Prioritize alliance flagship voice actor setup
            if (name == "flagshipType")
            {
                // Flagship type might be cleared on re-connect. Always prioritize alliance flagship
                if (!string.IsNullOrEmpty(value.ToString()))
                {
                    // The flagship type names an object context under /objects. A type without
                    // isAllianceFlagship set to 1 leaves the current voice actor unchanged.
                    var objectContextId = StringUtil.EmptyStringBuilder.Append("/objects.").Append(value.ToString()).ToString();
                    var context = Context.Root.Get(objectContextId);
                    if (context.GetValueOrElse("isAllianceFlagship", 0) == 1)
                    {
                        mVoiceActorIndex = FLAGSHIP_VOICE_ACTOR_INDEX;
                    }
                }
                else {
                    // An empty flagship type takes the next rotating index, even if this fleet
                    // already had one.
                    mVoiceActorIndex = mVoiceActorCounter;
                    mVoiceActorCounter = (mVoiceActorCounter % 6) + 1;
                }
            }

            // miid is what ProxyFleetDocked compares against "0:0".
            if (name == "miid")
            {
                mCurrentMetaId = value.ToString();
            }
            else if (name == "flagshipComponent" && Singleton<FleetManager>.Inst.CurrentSelectedFleet == this)
            {
                // If our flagship component changed, then this may also
                // update how our ability looks, so refresh it
                Singleton<FleetManager>.Inst.UpdateSelectedFleetAbility();
            }
        }

        /// <summary>
        /// Map id 0 is treated as the home base: the fleet leaves any escort. A stored command is
        /// then launched directly from the base, and the throttle timestamp is renewed. A meta
        /// connection update is requested for every map id.
        /// </summary>
        private void OnBaseMetaId(int mapId)
        {
            if (mapId == 0)
            {
                Singleton<FleetManager>.Inst.EscortManager.RemoveProxyFleetFromEscort(this);

                // So we ended up in the home base, and we tried to do an action,
                // let's do that now.
                if (!string.IsNullOrEmpty(mPendingPostLaunchCommand))
                {
                    log.Info("Docked to base, launching pending launch: ", mPendingPostLaunchCommand);
                    mLastLaunchCommandTime = TimeManager.GetTimeSeconds();
                    Singleton<RootView>.Inst.BaseComms.LaunchWithCommand(mBaseFleet.Id, mPendingPostLaunchCommand);
                    mPendingPostLaunchCommand = null;
                }
            }

            Singleton<FleetManager>.Inst.RequestMetaConnectionUpdate();
        }

        private void OnShipAddedOrRemoved(EquipedComponent component)
        {
            Singleton<FleetManager>.Inst.ProxyFleetLayoutChange(this);

            if (OnFleetLayoutChange != null)
            {
                OnFleetLayoutChange();
            }
        }

        #region Modifiers
        /// <summary>
        /// Expects entries separated by ';', each split on '|' with the type at index 1 and an
        /// integer duration at index 2. For example "x|shield|30" replaces any existing shield
        /// modifier with a new one of duration 30. An empty string is ignored.
        /// </summary>
        private void OnMetaModifierRecieved(string modifiers)
        {
            if (modifiers == string.Empty) { return; }
            string[] mods = modifiers.Split(new char[] { ';' });
            for (int i = 0; i < mods.Length; i++)
            {
                string[] modParams = mods[i].Split(new char[] { '|' }); //provides type and duration to let you know what just happened
                CheckMetaModifiers(modParams[1]);
                ModifierInstance newMod = new ModifierInstance(modParams[1], int.Parse(modParams[2]), ModifierInstance.Owner.Meta, FullContextStr);
                newMod.OnDurationEnd += OnMetaModifierDurationCompleted;
                mModifiers.Add(newMod);
            }
        }

        /// <summary>
        /// Stops and removes only the first instance of the given type. That is enough because
        /// every add goes through this check.
        /// </summary>
        private void CheckMetaModifiers(string type)
        {
            for (int i = 0; i < mModifiers.Count; i++)
            {
                if (mModifiers[i].Type == type)
                {
                    mModifiers[i].Stop();
                    mModifiers.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Removes the finished instance, so the list holds only running modifiers; instances with
        /// duration -1 never get here.
        /// </summary>
        public void OnMetaModifierDurationCompleted(ModifierInstance i)
        {
            mModifiers.Remove(i);
        }
        #endregion

        /// <summary>
        /// Disposal of any controller other than the registered meta fleet is ignored.
        /// </summary>
        private void OnMetaFleetDisposing(ObjectController obj)
        {
            if (mMetaFleet == obj)
            {
                UnRegisterMetaFleet();
            }
        }

        /// <summary>
        /// Meta cargo is written only while the proxy is not docked.
        /// </summary>
        private void OnMetaCargoCapacityChanged(int cargo, int capacity)
        {
            if (!ProxyFleetDocked())
            {
                CurrentContext["cargo"] = cargo;
            }
        }

        private void HandleOnBattleStateChange(string state)
        {
            CurrentContext["battle.state"] = state;
        }

        /// <summary>
        /// Copies the three black market entries from the meta fleet's context and refreshes the
        /// menu state. It does nothing while the meta fleet or its context is missing.
        /// </summary>
        private void OnMetaDockedToBlackMarket(bool docked)
        {
            if (mMetaFleet != null && mMetaFleet.CurrentContext != null)
            {
                CurrentContext["blackMarketDock"] = mMetaFleet.CurrentContext["blackMarketDock"];
                CurrentContext["blackMarketId"] = mMetaFleet.CurrentContext["blackMarketId"];
                CurrentContext["blackMarketType"] = mMetaFleet.CurrentContext["blackMarketType"];
                TriggerContextMenuStateChange();
            }
        }

        private void OnMetaHealthChanged(float health)
        {
            CurrentContext["health"] = health;
            TriggerContextMenuStateChange();
        }

        /// <summary>
        /// Docked means both no meta instance ("0:0" from the miid property) and the base fleet
        /// reporting docked.
        /// </summary>
        private bool ProxyFleetDocked()
        {
            return mCurrentMetaId == "0:0" && BaseFleet.IsDocked();
        }

        /// <summary>
        /// Combat entry and exit are tracked only while not docked, keyed on the "battle" state.
        /// Entering battle out of combat sets Combat and FleetInCombat, raises BattleInitiated and
        /// stamps the start time. Leaving battle while in combat reverses this and stamps the end
        /// time. state is written and the menu refreshed in every case.
        /// </summary>
        private void OnFleetActivityChanged(string oldState, string newState)
        {
            if (!ProxyFleetDocked())
            {
                if (oldState == "battle" || newState == "battle" || this.FleetInCombat)
                {
                    log.Info("Fleet to combat context str: ", FullContextStr);
                    // New battle
                    log.Info("Fleet Battle Activity changed: ", oldState, " -> ", newState, " | fleetInCombat = ", FleetInCombat);
                }

                if (!FleetInCombat && newState == "battle")
                {
                    // The under-attack notice is sent only from Peace, so a fleet whose peace
                    // state is still Combat does not trigger it again.
                    if (FleetPeaceState == PeaceState.Peace)
                        Singleton<RootView>.Inst.FleetUnderAttack(MetaFleet);
                    // Peace state is set before FleetInCombat, so FleetManager's peace handler
                    // runs before OnFleetInCombatChanged subscribers. Setting Combat also cancels
                    // a pending delayed switch.
                    FleetPeaceState = PeaceState.Combat;
                    FleetInCombat = true;
                    Singleton<FleetManager>.Inst.OnFleetBattleStateChanged(true);
                    string name = "";
                    mMetaFleet.CurrentContext.TryGetValue("name", out name);
                    Singleton<GameEventManager>.Inst.BattleInitiated(name,mMetaFleet.FleetId.ToString());
                    mLastBattleStartTimestamp = OSTime.GetUTCTimeMilli();
                }
                // End
                else if (FleetInCombat && newState != "battle")
                {
                    
                    Singleton<GameEventManager>.Inst.BattleEnd(mMetaFleet.FleetId.ToString());
                    // Peace is applied at once here, which also discards any pending delayed
                    // change.
                    FleetPeaceState = PeaceState.Peace;
                    FleetInCombat = false;
                    Singleton<FleetManager>.Inst.OnFleetBattleStateChanged(false);
                    mLastBattleEndTimestamp = OSTime.GetUTCTimeMilli();
                }
            }

            CurrentContext["state"] = newState;

            TriggerContextMenuStateChange();
        }

        private void OnGuardBase(string targetId)
        {
            CurrentContext["guardBase"] = targetId;
            TriggerContextMenuStateChange();
        }

        private void OnFlagshipFleetForceRecall(bool forcedRecall)
        {
            // Stored as 1 or 0, matching the integer default in SHARED_PROPERTIES.
            CurrentContext["forcedRecall"] = forcedRecall ? 1 : 0;
            TriggerContextMenuStateChange();
        }

        /// <summary>
        /// A positive delay schedules the change through SetFleetPeaceState; a zero or negative
        /// delay applies it now.
        /// </summary>
        private void HandleOnPeaceStateChange(PeaceState newState, float delay)
        {
            if (delay > 0f)
            {
                SetFleetPeaceState(newState, delay);
            }
            else
            {
                FleetPeaceState = newState;
            }
        }

        /// <summary>
        /// Copies every shared key that is non-null in the meta fleet's context, except state.
        /// state is never copied directly; when the meta value differs, the change is replayed
        /// through OnFleetActivityChanged so combat tracking runs. It needs a registered meta
        /// fleet.
        /// </summary>
        private void OnMetaConstVarsLoaded(MetaObjectController obj)
        {
            // We need to remap pointer locations
            if(!string.IsNullOrEmpty(mMetaFleet.FullContextStr))
            {
                CurrentContext["warpcooldown"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".warpcooldown").ToString();
                CurrentContext["jumpcooldown"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".jumpcooldown").ToString();
            }

            foreach(var pair in SHARED_PROPERTIES)
            {
                if (MetaFleet.CurrentContext[pair.Key] != null)
                {
                    if (pair.Key == "state")
                    {
                        var baseState = CurrentContext.GetValueOrElse("state", string.Empty);
                        var metaState = MetaFleet.CurrentContext.GetValueOrElse("state", baseState);
                        if (MetaFleet.CurrentContext.GetValueOrElse("state", baseState) != baseState)
                        {
                            OnFleetActivityChanged(baseState, metaState);
                        }
                    }
                    else
                    {
                        CurrentContext[pair.Key] = MetaFleet.CurrentContext[pair.Key];
                    }

                    // Tracks activity state changes
                    if (pair.Key == "activity.type")
                    {
                        // Compares the proxy's state with the activity.type just copied. For
                        // example, state "idle" and activity.type "battle" fires a change from
                        // "idle" to "battle".
                        var baseState = CurrentContext.GetValueOrElse("state", string.Empty);
                        var metaState = MetaFleet.CurrentContext.GetValueOrElse(pair.Key, baseState);
                        if (baseState != metaState)
                        {
                            OnFleetActivityChanged(baseState, metaState);
                        }
                    }
                }
            }

            if(!string.IsNullOrEmpty(mMetaFleet.FullContextStr))
            {
                // The loop copied activity and timer values; they are cleared here and replaced by
                // references to the meta fleet's entries.
                CurrentContext.ClearData("activity");
                CurrentContext["activity"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".activity").ToString();
                CurrentContext["timer"] = StringUtil.EmptyStringBuilder.Append(">/").Append(mMetaFleet.FullContextStr).Append(".timer").ToString();
            }
            TriggerContextMenuStateChange();

            if (OnRedirectBindsUpdated != null)
            {
                OnRedirectBindsUpdated();
            }
        }

        /// <summary>
        /// Refreshes the menu state and binding listeners; the escort value itself is read later
        /// from escort.state.
        /// </summary>
        public void OnEscortStateChange(int state)
        {
            TriggerContextMenuStateChange();

            if (OnRedirectBindsUpdated != null)
            {
                OnRedirectBindsUpdated();
            }
        }

        /// <summary>
        /// True when the meta fleet accepts interaction or FleetManager would allow this fleet to
        /// launch.
        /// </summary>
        public bool IsAvailableForInteraction()
        {
            if (MetaFleet != null && MetaFleet.IsAvailableForInteraction())
            {
                return true;
            }
            if (Singleton<FleetManager>.Inst.CanLaunchFleet(Id))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces any pending delayed change with one that applies newState after delay. If the
        /// current state already equals newState, it returns without cancelling an older pending
        /// change. For example, in Combat, SetFleetPeaceState(Peace, 3) and then
        /// SetFleetPeaceState(Combat, 1) returns early, so Peace still lands after 3.
        /// </summary>
        public void SetFleetPeaceState(PeaceState newState, float delay)
        {
            if (FleetPeaceState == newState)
                return;

            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mPeaceChangeScheduledCall);

            mPeaceChangeScheduledCall = new ScheduledCall(Call.Make(OnPeaceStateTimerComplete, newState), delay);
            Singleton<Scheduler>.Inst.Register(mPeaceChangeScheduledCall);
        }

        private void OnPeaceStateTimerComplete(PeaceState targetState)
        {
            // Cleared first because this call has already run, so the FleetPeaceState setter finds
            // nothing to cancel.
            mPeaceChangeScheduledCall = null;

            FleetPeaceState = targetState;
        }

        #region ContextMenuAndAudio
        public override string GetContextMenuTag()
        {
            return "PlayerFleet";
        }

        /// <summary>
        /// Coarser than GetCurrentContextMenuState. Without a meta fleet: unavailable while the
        /// base is in combat, then empty or repairing, then dockedanddestroyed for health below 1,
        /// else docked. With one: battle, then destroyed for health below 1, then normal. A
        /// deployed fleet at health 0.6 and not in battle reports destroyed.
        /// </summary>
        public string GetSimpleState()
        {
            if(CurrentContext == null)
            {
                return "unavailable";
            }

            float health;
            CurrentContext.TryGetValue("health", out health);

            // If this is null, it means the fleet is docked to our station or the
            // fleet was removed from a sector transition because it is docked to
            // black market.
            if (mMetaFleet == null)
            {
                if (Singleton<RootView>.Inst.BaseInCombat)
                {
                    return "unavailable";
                }
                string state;
                if (CurrentContext.TryGetValue("state", out state))
                {
                    if (state == "empty")
                    {
                        return "empty";
                    }

                    if (state == "repairing")
                    {
                        return "repairing";
                    }
                }
                if (health < 1f)
                {
                    return "dockedanddestroyed";
                }
                return "docked";
            }

            if (MetaFleet.ActivityState == "battle")
            {
                return "battle";
            }

            if (health < 1f)
            {
                return "destroyed";
            }

            return "normal";
        }

        /// <summary>
        /// The first matching check wins. The fleet counts as docked when no meta fleet is
        /// registered or the base MetaId is 0. On the map the order is destroyed, forced recall,
        /// battle, warp, black market type, then normal with sector and escort variants. Health
        /// 0.5, idle, sector map and escort.state 2 gives normal_sector_escort.
        /// </summary>
        public override string GetCurrentContextMenuState()
        {
            float health;
            CurrentContext.TryGetValue("health", out health);

            int escortState;
            CurrentContext.TryGetValue("escort.state", out escortState);

            // If this is null, it means the fleet is docked to our station or the
            // fleet was removed from a sector transition because it is docked to
            // black market.
            if (mMetaFleet == null || BaseFleet.MetaId == 0)
            {
                string state;
                if (CurrentContext.TryGetValue("state", out state))
                {
                    if (state == "empty")
                    {
                        return "empty";
                    }

                    if (state == "repairing")
                    {
                        return "repairing";
                    }
                }
                if (health < 1f)
                {
                    return "dockedanddamaged";
                }
                return "docked";
            }

            // Only health of zero or below counts as destroyed here, so the checks below still apply to
            // damaged fleets.
            if (health <= 0f)
            {
                return "destroyed";
            }

            if (MetaFleet.ForcedRecall)
            {
                return "forcedRecallFlag";
            }

            if (MetaFleet.ActivityState == "battle")
            {
                return "battle";
            }

            if (MetaFleet.ActivityState == "warp")
            {
                return "warping";
            }

            // This has to happen after warping and combat, as if a black market opens while the fleet ship is in transit,
            // they will get stuck in a warp, and the selection icon will say they are docked (but really they are in warp).
            if (MetaFleet.IsDockedToBlackMarket && !string.IsNullOrEmpty(MetaFleet.DockedMarketType))
            {
                return MetaFleet.DockedMarketType;
            }

            // IsSectorMap picks the sector variant; escortState 0 picks the variant without the
            // escort suffix.
            if (BaseFleet.MetaId.IsSectorMap())
            {
                if (escortState == 0)
                {
                    return "normal_sector";
                }
                return "normal_sector_escort";
            }

            if (escortState == 0)
            {
                return "normal";
            }
            return "normal_escort";
        }

        private void OnFleetStatusUpdate()
        {
            TriggerContextMenuStateChange();
        }
        #endregion

        /// <summary>
        /// Launches only when no meta fleet is registered, base comms exist and the base fleet's
        /// launch entry is 1. It sends at most once per MIN_TIME_BETWEEN_LAUNCH_COMMANDS: after a
        /// launch at 10.0, a call at 10.5 is dropped and one at 11.2 is sent. When launch is not 1,
        /// any pending command is discarded.
        /// </summary>
        public void Launch()
        {
            if (mBaseFleet == null || mMetaFleet != null || Singleton<RootView>.Inst.BaseComms == null)
            {
                return;
            }

            int canLaunch;
            if (mMetaFleet == null && mBaseFleet.CurrentContext.TryGetValue("launch", out canLaunch) && canLaunch == 1)
            {
                if (mLastLaunchCommandTime < 0 || mLastLaunchCommandTime + MIN_TIME_BETWEEN_LAUNCH_COMMANDS < TimeManager.GetTimeSeconds())
                {
                    mPendingPostLaunchCommand = null;
                    mLastLaunchCommandTime = TimeManager.GetTimeSeconds();
                    Singleton<RootView>.Inst.BaseComms.Launch(mBaseFleet.Id);
                }
            }
            else
            {
                mPendingPostLaunchCommand = null;
            }
        }

        /// <summary>
        /// After the guard, a fleet away from home (base MetaId not 0) stores the command for
        /// later. A fleet at home launches with the command unless the throttle blocks it, in which
        /// case the command is stored too. An empty command falls back to a plain Launch.
        /// </summary>
        public void LaunchWithCommand(string command)
        {
            if (mBaseFleet == null || mMetaFleet != null || Singleton<RootView>.Inst.BaseComms == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(command))
            {
                log.Warn("LaunchWithCommand was called is a null or empty string");
                Launch();
                return;
            }

            // Determine if the base fleet is at our station or not.
            if (mMetaFleet != null)
            {
                // Send the command
                mMetaFleet.Comms.SendCommand(mMetaFleet.MapId, mMetaFleet.Id, command);
                mPendingPostLaunchCommand = null;
            }
            else if (mBaseFleet.MetaId != 0)
            {
                // Perform the action after arriving
                mPendingPostLaunchCommand = command;
            }
            else if (mLastLaunchCommandTime < 0 || mLastLaunchCommandTime + MIN_TIME_BETWEEN_LAUNCH_COMMANDS < TimeManager.GetTimeSeconds())
            {
                mPendingPostLaunchCommand = null;
                mLastLaunchCommandTime = TimeManager.GetTimeSeconds();
                Singleton<RootView>.Inst.BaseComms.LaunchWithCommand(mBaseFleet.Id, command);
            }
            else
            {
                // Kept until OnBaseMetaId with map 0 or RegisterMetaFleet sends it; a plain Launch
                // that is sent or refused clears it.
                mPendingPostLaunchCommand = command;
            }
        }

        public int VoiceActor
        {
            get { return mVoiceActorIndex; }
        }

        /// <summary>
        /// voiceactor matches the index as a decimal string, so index 3 matches "3". sizeCategory
        /// matches GetSizeCategory, and other keys go to the base class.
        /// </summary>
        public override bool HasAudioProperty(string key, string value)
        {
            switch(key)
            {
                case "voiceactor":
                {
                    return mVoiceActorIndex.ToString() == value;
                }
                case "sizeCategory":
                {
                    return GetSizeCategory() == value;
                }
                default:
                {
                    return base.HasAudioProperty(key, value);
                }
            }
        }

        /// <summary>
        /// Fleets with hasAllianceFlagship set to 1 count as flagship at any level. Otherwise:
        /// below 15 is small, 15 to 24 medium, 25 to 34 large, 35 and up huge. For example, level
        /// 24 is medium and 25 is large.
        /// </summary>
        public string GetSizeCategory()
        {
            if (BaseFleet.CurrentContext.GetValueOrElse("hasAllianceFlagship", 0) == 1)
            {
                return "flagship";
            }

            var level = BaseFleet.Level;
            if (level < 15)
                return "small";
            if (level < 25)
                return "medium";
            if (level < 35)
                return "large";
            return "huge";
        }

        /// <summary>
        /// Appends the base info and the proxy context, then the base fleet context and the meta
        /// fleet's own info, each of these two only when present.
        /// </summary>
        public override void GetInfo(StringBuilder stringBuilder)
        {
            base.GetInfo(stringBuilder);
            stringBuilder.Append("Proxy Fleet").AppendLine();

            CurrentContext.GetDebugString(stringBuilder, "\t", string.Empty, null).Replace("\t", "   ");

            if (mBaseFleet != null)
            {
                stringBuilder.Append("Base Fleet Info:").AppendLine();
                mBaseFleet.CurrentContext.GetDebugString(stringBuilder, "\t", string.Empty, null).Replace("\t", "   ");
            }

            if (mMetaFleet != null)
            {
                stringBuilder.Append("Meta Fleet Info:").AppendLine();
                mMetaFleet.GetInfo(stringBuilder);
            }
        }
    }
}
