/*
 * Keeps one proxy per player base fleet and routes selection, camera following, launch commands,
 * escort requests and combat joins through those proxies. Proxies are created when the base
 * controller reports a new fleet object, which needs Init to run first. They are kept sorted by
 * numeric id and are removed when their base fleet disposes. The current selection is held in one
 * field and mirrored into root context keys and into the meta fleet's IsSelected flag, and
 * listeners hear of changes through events. Meta map connections are reconciled lazily:
 * RequestMetaConnectionUpdate only sets a flag, and the next UpdateMetaConnections call does the
 * work.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;

using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Meta;
using Game.Entity;
using Game.Entity.Meta;
using Game.UIControllers;
using Game.UIControllers.ContextMenu;

using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.Controllers.Managers
{
    /// <summary>
    /// Reached elsewhere in this class through FleetManager.Inst or
    /// Singleton&lt;FleetManager&gt;.Inst, so the escort checks read the same instance's selection.
    /// </summary>
    public class FleetManager : Singleton<FleetManager>
    {
        public const string CONTEXT_PATH = "instances.fleet";
        /// <summary>
        /// Joined with a fleet id to form each proxy's context path; for example, id "3" gives
        /// "instances.fleet.3". UpdateSelectedFleetAbility builds HUD redirect paths from the same
        /// prefix.
        /// </summary>
        public const string CONTEXT_PATH_DOT = "instances.fleet.";

        /// <summary>
        /// Raised from OnNewBaseObject after the new proxy has been added and the list re-sorted,
        /// so handlers see the proxy in its final position.
        /// </summary>
        public event Action<ProxyFleet> OnNewProxyFleet;
        /// <summary>
        /// Raised by TriggerOnFleetSelect with the current selection, which may be null when
        /// nothing is selected.
        /// </summary>
        public event Action<ProxyFleet> OnFleetSelected;
        /// <summary>
        /// Carries true only when the new state is Peace; the fleet and the previous state are not
        /// passed on to listeners.
        /// </summary>
        public event Action<bool> OnPeaceStateChanged;
        /// <summary>
        /// Raised only when the proxy reporting a layout change is the one currently selected.
        /// </summary>
        public event Action<ProxyFleet>OnSelectedFleetLayoutChange;

        private static Logger log = Log.GetLoggerForClass(typeof(FleetManager));

        /// <summary>
        /// Re-read from the client setting every time TriggerOnFleetSelect runs, so it follows the
        /// setting only after a selection notification.
        /// </summary>
        private bool mShowValidFleetTargets = false;
        /// <summary>
        /// When true, JoinCombat returns at once and no view switch is requested.
        /// </summary>
        public bool DisableJoinButtonAction { get { return mDisableJoinButtonAction; } set { mDisableJoinButtonAction = value; } }
        /// <summary>
        /// Filled by UpdateMetaConnections with at most one handle per meta map id that some fleet
        /// is on. Entries are disposed when no fleet remains on that map, and all are disposed in
        /// Dispose.
        /// </summary>
        private List<MetaConnectionHandle> mMetaConnections = new List<MetaConnectionHandle>();

        private bool mDisableJoinButtonAction = false;

        private BaseController mBase;
        /// <summary>
        /// Dirty flag. RequestMetaConnectionUpdate sets it, and it is cleared only after both
        /// reconcile passes in UpdateMetaConnections finish.
        /// </summary>
        private bool mMetaConnectionUpdateRequested = false;

        public BaseController BaseControl
        {
            get { return mBase; }
        }


        private ProxyFleet mCurrentSelectedFleet;
        public ProxyFleet CurrentSelectedFleet 
        { 
            get { return mCurrentSelectedFleet; } 
        }
        
        private FleetEscortManager mEscortManager;
        public FleetEscortManager EscortManager { get { return mEscortManager; } }

        /// <summary>
        /// Id of a fleet deselected because the base entered combat, kept so BaseInCombat can
        /// reselect it later. An empty string or null means there is nothing to restore.
        /// </summary>
        private string mSelectedFleetBeforeBaseCombatId;

        public bool AnyFleetsInCombat
        {
            get
            {
                // Derived from the counter that OnFleetBattleStateChanged keeps, so it is only
                // correct if every battle begin is matched by one end.
                return mNumFleetsInCombat > 0;
            }
        }

        /// <summary>
        /// Set when the manager is constructed, so before any combat has ended TimeSinceLastCombat
        /// measures from creation.
        /// </summary>
        private float mTimeStampOnLastCombatEnd = TimeManager.GetTimeSeconds();
        public float TimeSinceLastCombat
        {
            get 
            { 
                // Reports zero while any fleet fights instead of a stale elapsed time since an
                // earlier combat.
                if(AnyFleetsInCombat) return 0; 
                return TimeManager.GetTimeSeconds() - mTimeStampOnLastCombatEnd;
            }
        }

        /// <summary>
        /// Incremented on each battle begin and decremented on each end. For example, two begins
        /// then one end leaves 1, so combat is still reported.
        /// </summary>
        private int mNumFleetsInCombat;

        /// <summary>
        /// Returns true if valid fleet targets action mode is active
        /// </summary>
        public bool ShowValidFleetTargets { get { return mShowValidFleetTargets; } }

        /// <summary>
        /// Kept in ascending order of the integer value of each base fleet id. GetFleetFromIndex
        /// and the fallback search in EnsureNonEmptyFleetSelected depend on this order.
        /// </summary>
        private List<ProxyFleet> mFleets = new List<ProxyFleet>();

        public List<ProxyFleet> ProxyFleets
        {
            // Returns the field itself, so callers see and can alter the live list. After Dispose,
            // a reference taken earlier still points at the old list of disposed proxies.
            get { return mFleets; }
        }

        #region Following

        /// <summary>
        /// Fleet to follow when possible
        /// </summary>
        private ProxyFleet mFollowFleet;

        #endregion


        /// <summary>
        /// Hud context has pending escort, ie HUD notification is active and 
        /// should be dismissed when player does something else.
        /// </summary>
        protected bool mPendingEscort;
        /// <summary>
        /// The setter writes the HUD context flag as 1 or 0 before storing the field, so bindings
        /// on "hud.hasPendingEscort" and the property agree.
        /// </summary>
        public bool HasPendingEscort
        {
            get { return mPendingEscort; }
            set
            {
                Context.Root["hud.hasPendingEscort"] = value ? 1 : 0;
                mPendingEscort = value;
            }
        }

        /// <summary>
        /// Created in Init and released in Dispose; it is null before Init runs.
        /// </summary>
        private FleetTemplateManager mFleetTemplateManager;
        public FleetTemplateManager TemplateManager { get { return mFleetTemplateManager; } }

        #region Init and Updating

        /// <summary>
        /// Subscribes to base object creation. Only fleets reported through OnNewBaseObject after
        /// this subscription get proxies. The template and escort managers are created fresh on
        /// each call.
        /// </summary>
        public void Init(BaseController controller)
        {
            mBase = controller;
            mBase.OnNewBaseObject += OnNewBaseObject;
            mFleetTemplateManager = new FleetTemplateManager();
            mEscortManager = new FleetEscortManager();
            
            // Resets the HUD flag directly without changing mPendingEscort, so the two start out
            // consistent only while the field still has its default of false.
            Context.Root["hud.hasPendingEscort"] = 0;            

            ClientSettingsManager.Inst.OnValueChanged += OnClientSettingsValueChanged;
        }

        /// <summary>
        /// Changing the highlight setting re-runs TriggerOnFleetSelect. That re-reads the setting
        /// into mShowValidFleetTargets and re-notifies selection listeners so they can redraw the
        /// valid targets.
        /// </summary>
        void OnClientSettingsValueChanged(string key)
        {
            if (key == "meta.highlightvalidfleets")
            {
                TriggerOnFleetSelect();
            }
        }

        /// <summary>
        /// Tears down in order: helper managers, the base subscription, the settings subscription,
        /// the proxies, then the meta connections. The fleet list is replaced and the selection
        /// cleared last.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            Disposable.SafeDispose(ref mFleetTemplateManager);
            Disposable.SafeDispose(ref mEscortManager);

            if (mBase != null)
            {
                mBase.OnNewBaseObject -= OnNewBaseObject;
                mBase = null;
            }

            ClientSettingsManager.Inst.OnValueChanged -= OnClientSettingsValueChanged;

            // Each proxy's disposing handler is detached before the proxy is disposed, so a later
            // base fleet disposal does not call back into this manager and edit mFleets during or
            // after teardown.
            for (int i = 0; i < mFleets.Count; i++)
            {
                if (mFleets[i].BaseFleet != null)
                {
                    mFleets[i].BaseFleet.OnDisposing -= OnBaseFleetDisposing;
                }
                mFleets[i].Dispose();
            }

            if (mMetaConnections != null)
            {
                foreach (MetaConnectionHandle handle in mMetaConnections)
                {
                    if (handle != null && handle.Controller != null)
                    {
                        handle.Controller.OnMetaInitialDataLoaded -= OnMetaInitialDataLoaded;
                    }
                    // A foreach iteration variable cannot be passed by ref, so it is copied to a
                    // local for SafeDispose.
                    MetaConnectionHandle disposeHandle = handle;
                    Disposable.SafeDispose(ref disposeHandle);
                }
                mMetaConnections.Clear();
            }

            // The list is replaced rather than cleared, so the disposed proxies stay only in lists
            // that callers took earlier from ProxyFleets.
            mFleets = new List<ProxyFleet>();

            if (mCurrentSelectedFleet != null)
            {
                mCurrentSelectedFleet = null;
            }
        }

        /// <summary>
        /// Cheap to call many times in a frame; the connection work is deferred to the next
        /// UpdateMetaConnections call.
        /// </summary>
        public void RequestMetaConnectionUpdate()
        {
            mMetaConnectionUpdateRequested = true;
        }

        /// <summary>
        /// Returns at once unless an update was requested. The first pass opens a connection for
        /// each meta map a fleet is on. The second pass closes connections whose map no fleet is on
        /// any more.
        /// </summary>
        public void UpdateMetaConnections()
        {
            if (!mMetaConnectionUpdateRequested)
            {
                return;
            }

            int numFleets = mFleets.Count;
            int numMetaConnections = mMetaConnections.Count;

            // Make sure we have connections to all meta fleets
            for (int i = 0; i < numFleets; i++)
            {
                // A meta id of 0 or less means the fleet is not on a meta map (LocateFleet treats
                // 0 as docked), so no connection is opened for it.
                int metaId = mFleets[i].BaseFleet.MetaId;
                if (metaId > 0)
                {
                    bool alreadyConnected = false;
                    for (int j = 0; j < numMetaConnections; j++)
                    {
                        if (mMetaConnections[j].Controller.MapId == metaId)
                        {
                            alreadyConnected = true;
                            break;
                        }
                    }

                    // No connections are opened while the tutorial is active. Because the request
                    // flag is cleared at the end, skipped maps are retried only after another
                    // RequestMetaConnectionUpdate.
                    if (!alreadyConnected && RootView.Inst.TutorialState != RootView.TutorialStateType.Active)
                    {
                        MetaConnectionHandle handle = RootView.Inst.ConnectMeta(metaId, MetaConnectionType.Fleet);                        
                        mMetaConnections.Add(handle);
                        // Refreshing the count makes later fleets on the same map find this new
                        // handle and not open a second connection to it.
                        numMetaConnections = mMetaConnections.Count;

                        // Removing before adding leaves exactly one subscription even if this
                        // controller was already subscribed through an earlier handle.
                        handle.Controller.OnMetaInitialDataLoaded -= OnMetaInitialDataLoaded;
                        handle.Controller.OnMetaInitialDataLoaded += OnMetaInitialDataLoaded;
                        // When the map data is already there, the handler is called directly so
                        // the matching proxies refresh without waiting for the event.
                        if (handle.Controller.InitialDataLoaded)
                        {
                            OnMetaInitialDataLoaded(metaId);
                        }
                    }
                }
            }

            // Destroy connections to meta fleets we are no longer following
            for (int i = 0; i < numMetaConnections; i++)
            {
                // For each connection, searches all fleets for one still on its map; the cost
                // grows with connections times fleets.
                int connectionMetaId = mMetaConnections[i].Controller.MapId;
                bool stillFollowing = false;
                for(int j = 0; j < numFleets; j++)
                {
                    if (mFleets[j].BaseFleet.MetaId == connectionMetaId)
                    {
                        stillFollowing = true;
                        break;
                    }
                }

                if (!stillFollowing)
                {
                    if (mMetaConnections[i].Controller != null)
                    {
                        mMetaConnections[i].Controller.OnMetaInitialDataLoaded -= OnMetaInitialDataLoaded;    
                    }                    
                    mMetaConnections[i].Dispose();
                    // Removal shifts later entries down, so both the index and the count are
                    // stepped back. For example, with connections A, B, C and B removed at index
                    // 1, C moves to index 1, i drops to 0, and the loop examines index 1 again.
                    mMetaConnections.RemoveAt(i);
                    numMetaConnections--;
                    i--;
                }
            }

            // Cleared only after both passes, so an update requested during this call by an event
            // handler is not kept.
            mMetaConnectionUpdateRequested = false;
        }

        /// <summary>
        /// Runs once per loaded map id and refreshes only proxies whose base fleet currently
        /// reports that map id.
        /// </summary>
        private void OnMetaInitialDataLoaded(int updatedMapId)
        {
            log.Trace("Meta data loaded, refreshing proxy fleets. MapID: ", updatedMapId);
            // The count is cached in i and j is the index, so proxies added by a handler during
            // the loop are not visited.
            for (int i = mFleets.Count, j = 0; j < i; ++j)
            {
                var fleetController = mFleets[j];
                if (fleetController.BaseFleet != null &&
                    fleetController.BaseFleet.MetaId == updatedMapId)
                {
                    fleetController.OnMetaMapDataLoaded();
                }
            }
        }

        /// <summary>
        /// Attaches the market to each player meta fleet that already reports this same market as
        /// its attached market; every other proxy is left alone.
        /// </summary>
        public void OnNewBlackMarket(MetaMarketController blackMarket)
        {
            foreach (ProxyFleet proxy in mFleets)
            {
                if (proxy != null && proxy.MetaFleet != null 
                    && proxy.MetaFleet.GetAttachedBlackedMarket() == blackMarket)
                {
                    blackMarket.AttachPlayerFleet(proxy.MetaFleet);
                }
            }
        }

        #endregion

        #region Eventing

        /// <summary>
        /// Ignores objects that are not base fleets and fleets already wrapped, matched by
        /// reference. This keeps a repeated report from creating a second proxy.
        /// </summary>
        private void OnNewBaseObject(BaseObjectController obj)
        {
            if (obj is BaseFleetController)
            {
                for (int i = mFleets.Count, j = 0; j < i; ++j)
                {
                    if (mFleets[j].BaseFleet == (obj as BaseFleetController))
                    {
                        // already added
                        return;
                    }
                }

                ProxyFleet proxyFleet = new ProxyFleet();
                proxyFleet.Init(obj as BaseFleetController, CONTEXT_PATH_DOT + obj.Id);
                mFleets.Add(proxyFleet);
                // Re-sorting after every add keeps numeric order; for example, ids "10", "2", "3"
                // sort as 2, 3, 10 rather than by text. int.Parse throws FormatException, so every
                // base fleet id must be an integer string.
                mFleets.Sort(delegate(ProxyFleet p1, ProxyFleet p2)
                {
                    int i1 = int.Parse(p1.BaseFleet.Id);
                    int i2 = int.Parse(p2.BaseFleet.Id);
                    return i1.CompareTo(i2);
                });

                // Hooks disposal only for newly wrapped fleets, so each base fleet has one handler
                // that removes its proxy.
                obj.OnDisposing += OnBaseFleetDisposing;

                if (OnNewProxyFleet != null)
                {
                    OnNewProxyFleet(proxyFleet);
                }
            }
        }

        /// <summary>
        /// Detaches itself first, then finds the proxy by base id and removes it. A selected proxy
        /// is deselected before it is disposed, so the selection never points at a disposed proxy.
        /// </summary>
        private void OnBaseFleetDisposing(ObjectController obj)
        {
            obj.OnDisposing -= OnBaseFleetDisposing;
            BaseFleetController basefleet = obj as BaseFleetController;
            ProxyFleet proxy = GetFleetFromBaseId(basefleet.Id);
            mFleets.Remove(proxy);
            if(mCurrentSelectedFleet == proxy)
            {
                DeselectFleet(mCurrentSelectedFleet.Id);
            }
            proxy.Dispose();
        }

        /// <summary>
        /// Matches the proxy whose base id equals fleetId as text (7 becomes "7") and registers the
        /// meta fleet on the first match only.
        /// </summary>
        public void OnMetaFleetCreated(MetaFleetController fleet, int fleetId)
        {
            int count = mFleets.Count;
            string fleetIdString = fleetId.ToString();
            for (int i = 0; i < count; i++)
            {
                if (mFleets[i].BaseFleet.Id == fleetIdString)
                {
                    mFleets[i].RegisterMetaFleet(fleet);

                    // If this proxy fleet was already selected, set the selection
                    // state on the meta fleet.
                    if (CurrentSelectedFleet != null && mFleets[i] == CurrentSelectedFleet)
                    {
                        fleet.IsSelected = true;
                    }
                    break;
                }
            }
        }


        #endregion

        #region Util
        /// <summary>
        /// Returns the id of the first fleet matching the mapID or empty string if not found
        /// </summary>
        /// <param name="mapID"></param>
        /// <returns></returns>
        public string GetFleetOnMap(int mapID)
        {
            // The selected fleet wins when several fleets share the map; otherwise the first fleet
            // in id order on that map is returned.
            if (CurrentSelectedFleet != null &&
                CurrentSelectedFleet.BaseFleet != null &&
                CurrentSelectedFleet.BaseFleet.MetaId == mapID)
            {
                return CurrentSelectedFleet.BaseFleet.Id;
            }
            for(int i = mFleets.Count, j = 0; j < i; j++ )
            {
                if(mFleets[j].BaseFleet != null && mFleets[j].BaseFleet.MetaId == mapID)
                {
                    return mFleets[j].BaseFleet.Id;
                }
            }
            // An empty string, not null, is returned when no fleet is on the map.
            return string.Empty;
        }

        public ProxyFleet GetFleetFromBaseId(string id)
        {
            // A null or empty id returns null without a search; otherwise the first proxy whose
            // base fleet id matches exactly is returned.
            if(string.IsNullOrEmpty(id))
            {
                return null;
            }
            for (int i = mFleets.Count, j = 0; j < i; j++)
            {
                if (mFleets[j].BaseFleet.Id == id)
                {
                    return mFleets[j];
                }
            }
            return null;
        }

        /// <summary>
        /// Probably super inefficient
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ProxyFleet GetFleetFromMetaId(string id)
        {
            // Compares against meta fleet ids, skipping proxies that have no meta fleet, so fleets
            // still at the base can never match.
            for (int i = mFleets.Count, j = 0; j < i; ++j)
            {
                if (mFleets[j].MetaFleet != null &&
                    mFleets[j].MetaFleet.Id == id)
                {
                    return mFleets[j];
                }
            }
            return null;
        }

        public ProxyFleet GetFleetFromIndex(int index)
        {
            // Accepts 1 to Count in sorted order: index 1 returns mFleets[0], and index Count
            // returns the last fleet.
            if (index == 0 || index > mFleets.Count) //fleet index starts from 1 so index == 0 is not valid, and should not be greater than fleet count
            {
                return null;
            }
            return mFleets[index - 1];
        }

        public string[] GetPlayerFleetContexts()
        {            
            int count = mFleets.Count;
            // Returns one base fleet context string per proxy, in list order, so an empty list
            // gives an empty array.
            string[] contexts = new string[count];
            for (int i = 0; i < count; i++)
            {
                contexts[i] = mFleets[i].BaseFleet.FullContextStr;
            }

            return contexts;
        }

        public string ProcessFleetName(string nameValue)
        {
            // Only names exactly six characters long that start with "Fleet" are localised.
            // "Fleet3" writes "3" into the scratch slot s0, then runs the default fleet name
            // template, which reads it. "Fleet12" has seven characters and is returned unchanged.
            // The slot must be written before Process runs.
            if (nameValue.StartsWith("Fleet") && nameValue.Length == 6)
            {
                Context.Scratch["s0"] = nameValue.Substring(nameValue.Length - 1, 1);
                return Context.Scratch.Process("[/s.default_fleet_name]");
            }
            return nameValue;
        }

        /// <summary>
        /// Keeps the current selection unless it is missing, disposed, without a context, or in
        /// state "empty". In those cases it selects the first fleet in id order whose state is
        /// neither empty nor "empty". If no fleet qualifies, the selection is left as it was.
        /// </summary>
        public void EnsureNonEmptyFleetSelected()
        {
            if (mFleets == null || mFleets.Count == 0)
                return;

            // A missing "state" key counts as "empty" through the default value passed to
            // GetValueOrElse.
            if (CurrentSelectedFleet == null || CurrentSelectedFleet.IsDisposed || CurrentSelectedFleet.CurrentContext == null || CurrentSelectedFleet.CurrentContext.GetValueOrElse("state", "empty") == "empty")
            {
                foreach (var fleet in mFleets)
                {
                    if (fleet != null && !fleet.IsDisposed 
                        && fleet.CurrentContext != null)
                    {
                        string state = fleet.CurrentContext.GetValueOrElse("state", "empty");
                        if (!string.IsNullOrEmpty(state) && state != "empty")
                        {
                            SelectFleet(fleet.Id);
                            return;
                        }
                    }
                }
            }
        }
        #endregion

        #region Selection

        /// <summary>
        /// When combat starts with a selection, a fleet that is not deployed is deselected and its
        /// id remembered, while a deployed fleet stays selected and nothing is remembered. Any call
        /// made with no selection and a remembered id reselects that fleet once. Any other call
        /// forgets the remembered id, so a manual selection during combat cancels the restore.
        /// </summary>
        public void BaseInCombat(bool isInCombat)
        {
            if (isInCombat && mCurrentSelectedFleet != null)
            {
                if (mCurrentSelectedFleet.BaseFleet.GetState() !=
                    BaseFleetController.STATE_DEPLOYED)
                {
                    if( mCurrentSelectedFleet.MetaFleet != null)
                    {
                        // Clears the meta flag before DeselectFleet runs, which would clear the
                        // same flag again.
                        mCurrentSelectedFleet.MetaFleet.IsSelected = false;
                    }
                    mSelectedFleetBeforeBaseCombatId = mCurrentSelectedFleet.Id;
                    DeselectFleet(mCurrentSelectedFleet.Id);
                }
                else
                {
                    mSelectedFleetBeforeBaseCombatId = string.Empty;
                }
            }
            else if (mCurrentSelectedFleet == null &&
                !string.IsNullOrEmpty(mSelectedFleetBeforeBaseCombatId))
            {
                SelectFleet(mSelectedFleetBeforeBaseCombatId);
                mSelectedFleetBeforeBaseCombatId = string.Empty;
            }
            else
            {
                mSelectedFleetBeforeBaseCombatId = string.Empty;
            }
        }

        /// <summary>
        /// Clears the selection only when the id matches the selected fleet; a different id or no
        /// selection does nothing. Unlike SelectFleet, it raises no OnFleetSelected event and does
        /// not update the HUD context.
        /// </summary>
        public void DeselectFleet(string id)
        {
            if (mCurrentSelectedFleet != null)
            {
                if (mCurrentSelectedFleet.BaseFleet.Id != id)
                {
                    return;
                }
                if (mCurrentSelectedFleet.MetaFleet != null)
                {
                    mCurrentSelectedFleet.MetaFleet.IsSelected = false;
                }
                mCurrentSelectedFleet = null;
            }
        }

        /// <summary>
        /// Selecting the id already selected does nothing. Otherwise the old meta fleet loses its
        /// flag, and the new proxy is looked up and written to the HUD. It then gets its meta flag
        /// and select sound, or the meta view is told no meta fleet is selected. Finally the
        /// location context is updated and listeners are notified.
        /// </summary>
        public void SelectFleet(string id)
        {
            if (mCurrentSelectedFleet != null)
            {
                if (mCurrentSelectedFleet.BaseFleet.Id == id)
                {
                    return;
                }
                if (mCurrentSelectedFleet.MetaFleet != null)
                {
                    mCurrentSelectedFleet.MetaFleet.IsSelected = false;
                }
                mCurrentSelectedFleet = null;
            }
            // GetFleetFromBaseId returns null for an unknown id, and the next lines read members
            // of the result, so callers must pass the id of an existing fleet.
            mCurrentSelectedFleet = GetFleetFromBaseId(id);

            // Must follow the assignment above, because it builds the HUD paths from the new
            // selection's Id.
            UpdateSelectedFleetAbility();
            
            if (mCurrentSelectedFleet.MetaFleet != null)
            {
                mCurrentSelectedFleet.MetaFleet.IsSelected = true;
                mCurrentSelectedFleet.MetaFleet.PlayFleetSelectSound();
            }
            else if(RootView.Inst.CurrentView is MetaView)
            {
                (RootView.Inst.CurrentView as MetaView).OnFleetSelected(null);
            }

            // Runs before TriggerOnFleetSelect so listeners see the updated "selectedFleetOnMap"
            // value.
            UpdateFleetLocationContext();
            TriggerOnFleetSelect();
        }

        public void ProxyFleetLayoutChange(ProxyFleet p)
        {
            // Proxies report every layout change here; only the selected one is forwarded to
            // listeners.
            if (p == mCurrentSelectedFleet)
            {
                if(OnSelectedFleetLayoutChange != null)
                {
                    OnSelectedFleetLayoutChange(mCurrentSelectedFleet);
                }
            }
        }

        /// <summary>
        /// Update the abilities 
        /// </summary>
        public void UpdateSelectedFleetAbility()
        {
            // Builds ">/instances.fleet.<id>"; for id "4" that is ">/instances.fleet.4". The first
            // value is taken with ToString before ".abilityCompRedirect.abilities" is appended to
            // the same builder for the second key, so the order of these lines matters.
            StringBuilder builder = StringUtil.EmptyStringBuilder.Append(">/").Append(FleetManager.CONTEXT_PATH_DOT)
                .Append(mCurrentSelectedFleet.Id);
            Context.Root["hud.currentSelectedFleet"] = builder.ToString();
            Context.Root["hud.selectedFleetAbilities"] = builder.Append(".abilityCompRedirect.abilities").ToString();
        }

        /// <summary>
        /// Sets "selectedFleetOnMap" to 1 when the selected fleet is on the map shown in the meta
        /// view. A fleet with no meta fleet counts as present only when the view shows the home
        /// planet's map. Every other case, including no selection or another view, writes 0.
        /// </summary>
        public void UpdateFleetLocationContext()
        {
            if (RootView.Inst.CurrentView is MetaView && mCurrentSelectedFleet != null)
            {
                if (mCurrentSelectedFleet.MetaFleet == null)
                {
                    if ((RootView.Inst.CurrentView as MetaView).GetMetaController.MapId == RootView.Inst.HomePlanet)
                    {
                        Context.Root["meta.contextMenu.selectedFleetOnMap"] = 1;
                    }
                    else
                    {
                        Context.Root["meta.contextMenu.selectedFleetOnMap"] = 0;
                    }
                }
                else if (mCurrentSelectedFleet.MetaFleet != null &&
                    (RootView.Inst.CurrentView is MetaView) &&
                    mCurrentSelectedFleet.MetaFleet.MapId == (RootView.Inst.CurrentView as MetaView).GetMetaController.MapId)
                {
                    Context.Root["meta.contextMenu.selectedFleetOnMap"] = 1;
                }
                else
                {
                    Context.Root["meta.contextMenu.selectedFleetOnMap"] = 0;
                }
            }
            else
            {
                Context.Root["meta.contextMenu.selectedFleetOnMap"] = 0;
            }
        }

        /// <summary>
        /// Notify's listeners that they need to update their fleet selected UI
        /// </summary>
        public void TriggerOnFleetSelect()
        {
            // The setting is read again on each notification, so listeners always see the current
            // highlight preference in ShowValidFleetTargets.
            ClientSettingsManager.Inst.TryGetSetting<bool>("meta.highlightvalidfleets", out mShowValidFleetTargets);
            // Reset to 0 on every selection notification, before listeners are called.
            Context.Root["meta.contextMenu.canJump"] = 0;
            if (OnFleetSelected != null)
            {
                OnFleetSelected(mCurrentSelectedFleet);
            }
        }

        #endregion        

        #region Counting

        public int SelectedFleetLevel()
        {
            // Returns 0 when nothing is selected, so callers cannot tell that case apart from a
            // level-0 fleet.
            if (CurrentSelectedFleet != null)
            {
                return CurrentSelectedFleet.Level;
            }
            return 0;
        }
        #endregion

        #region Following

        /// <summary>
        /// Takes care of turning the camera view to the meta fleet.
        /// </summary>
        /// <param name="id"></param>
        public void LocateFleet(string id)
        {
            // Does nothing while the tutorial is active, logs and ignores unknown ids, and treats
            // a meta id of 0 as docked.
            if (Singleton<RootView>.Inst.TutorialState == RootView.TutorialStateType.Active)
            {
                log.Info("Unable to locate fleet ", id, " as tutorial is active");
                return;
            }

            ProxyFleet proxy = GetFleetFromBaseId(id);

            if (proxy == null || proxy.BaseFleet == null)
            {
                log.Warn("Unable to find proxy fleet for fleet id: ", id);
                return;
            }

            if (proxy.BaseFleet.MetaId == 0)
            {
                log.Info("Unable to locate fleet as fleet is docked.");

                // ShowWarningForFleetAction shows its own dialog when it returns true, so the
                // repair yard view opens only when no warning was shown.
                if (!ShowWarningForFleetAction())
                {
                    Singleton<GameEventManager>.Inst.SpawnRepairYardAtFleet(proxy.Id);
                }

                return;
            }
            // Fleets on a meta map are handed to FollowFleet, which moves the camera or switches
            // the view.
            FollowFleet(proxy);
        }

        #endregion

        #region Launching

        /// <summary>
        /// Takes action on specified type of context menu button
        /// </summary>
        /// <param name="targetFleet"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool OnContextMenuClick(ProxyFleet targetFleet, ContextMenuController.ContextButton type)
        {
            // Returns true for every handled button. It returns false for View or Join on a fleet
            // with no meta fleet and for any button not listed.
            switch (type)
            {
                // Escort colony in meta view, this is exclusive to MetaView because
                // we don't want to escort sector dwellers from the sector view
                case ContextMenuController.ContextButton.Escort:
                    // Clicking escort on the selected fleet itself marks an escort as pending so a
                    // target can be picked next. Clicking another fleet checks the escort at once
                    // against its meta fleet, and a null meta fleet goes to the first error dialog
                    // in ProcessPendingEscort. With nothing selected the click is consumed
                    // silently.
                    if (CurrentSelectedFleet != null)
                    {
                        if (CurrentSelectedFleet.Id == targetFleet.Id)
                        {
                            HasPendingEscort = true;
                            return true;
                        }
                        ProcessPendingEscort(targetFleet.MetaFleet);
                    }                    
                    return true;

                // Disband escort from standin
                case ContextMenuController.ContextButton.Disband_Escort:
                    mEscortManager.DisbandEscort(targetFleet);
                    return true;

                case ContextMenuController.ContextButton.Launch:
                    // The sound plays before Launch, whatever the fleet's state.
                    PlayFleetLaunchedSound();
                    targetFleet.Launch();
                    return true;

                case ContextMenuController.ContextButton.Recall:
                    // Recall is only possible for fleets on a meta map, since the request needs
                    // the map id and meta fleet id.
                    if(targetFleet.MetaFleet != null)
                    {
                        RootView.Inst.SectorComms.Recall(targetFleet.MetaFleet.Controller.MapId, targetFleet.MetaFleet.Id);
                        VoiceActor.Inst.Play(targetFleet.VoiceActor, "vofleetreturntobase", targetFleet);
                        VoiceActor.Inst.LockVO(targetFleet.VoiceActor);
                    }
                    return true;

                case ContextMenuController.ContextButton.Leave_Planet:
                    if (targetFleet.MetaFleet != null)
                    {
                        RootView.Inst.SectorComms.WarpOut(targetFleet.MetaFleet.Controller.MapId, targetFleet.MetaFleet.Id);
                        VoiceActor.Inst.Play(targetFleet.VoiceActor, "vofleetplanetleave", targetFleet);
                    }
                    return true;
                case ContextMenuController.ContextButton.Repair:
                    // Compares each main resource cost with the base's current amount. If any
                    // single cost exceeds what is stored (for example, cost 500 against 300
                    // stored), resources are bought first; otherwise the repair is sent. Resources
                    // with missing contexts or values are skipped, not counted as unaffordable.
                    Context repairContext = targetFleet.BaseFleet.CurrentContext.Exists("repair.cost") as Context;
                    if(repairContext != null)
                    {
                        Context baseContext = Context.Root.Get("instances.base");
                        bool cantAfford = false;

                        foreach (string key in BaseController.RESOURCE_TYPES_MAIN)
                        {
                            Context costContext = repairContext.Exists(key) as Context;
                            Context storageContext = baseContext.Exists(key) as Context;
                            int cost, amt;

                            // The conditions short-circuit in order, so TryGetValue is only called
                            // on contexts that exist.
                            if (costContext != null && storageContext != null && costContext.TryGetValue("cost", out cost) && storageContext.TryGetValue("cur", out amt) && cost > amt)
                            {
                                cantAfford = true;
                                break;
                            }
                        }

                        if (cantAfford)
                        {
                            RootView.Inst.BaseComms.PurchaseRepairResources(RootView.Inst.BaseControl.GetMainBaseObject("RepairYard").Id, targetFleet.BaseFleet.Id);
                        }
                        else
                        {
                            RootView.Inst.BaseComms.Repair(RootView.Inst.BaseControl.GetMainBaseObject("RepairYard").Id, targetFleet.BaseFleet.Id, 0);
                        }
                    }
                    return true;
                case ContextMenuController.ContextButton.Instant:
                    ModuleController repairYard = RootView.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;

                    if (repairYard != null)
                    {
                        // Reads "/buildqueues.repair.build.instCost", defaulting to 0 when the key
                        // is absent.
                        int instantCost = Context.Root.GetValueOrElse((StringUtil.EmptyStringBuilder).Append("/buildqueues.").Append("repair").Append(".build.instCost").ToString(), 0);

                        // A positive cost asks for spend confirmation first, with the yard bound
                        // into the callback. A cost of zero or less accelerates the repair
                        // immediately.
                        if (instantCost > 0)
                        {
                            var controllerParent = UIManager.Inst.GetDialogPackageWithTag("ContextMenu").DialogObj;
                            UIManager.Inst.QueueDialog(new UIControllers.SpendConfirmation.InitData.SpendConfirmInitData(instantCost, Call.Make<ModuleController>(OnContextMenuInstantSpendConfirmation, repairYard), controllerParent, repairYard.GetCurrentStateTag() + "_contextmenu"));
                        }
                        else
                        {
                            RootView.Inst.BaseComms.AccelProcess(repairYard.Id, "repairfleet");
                        }
                    }

                    return true;
                case ContextMenuController.ContextButton.Cancel:
                    ModuleController repairYard2 = RootView.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;

                    if (repairYard2 != null)
                    {
                        RootView.Inst.OnCancelProcess(repairYard2, "repairfleet");
                    }

                    return true;
                case ContextMenuController.ContextButton.View:
                // View and Join both enter the fleet's battle, and both need a meta fleet.
                case ContextMenuController.ContextButton.Join:
                    if (targetFleet.MetaFleet == null)
                    {
                        return false;
                    }

                    JoinCombat(targetFleet);

                    return true;
                case ContextMenuController.ContextButton.Manage_Docked_Fleet:
                    // Docked fleets are managed through the repair yard, which is opened focused
                    // on this fleet.
                    Singleton<GameEventManager>.Inst.SpawnRepairYardAtFleet(targetFleet.Id);
                    return true;
            }

            return false;
        }

        private void OnContextMenuInstantSpendConfirmation(ModuleController m)
        {
            // The yard bound when the dialog opened is used; a null module is ignored.
            if (m != null)
            {
                RootView.Inst.BaseComms.AccelProcess(m.Id, "repairfleet");
            }
           
        }

        public bool CanLaunchFleet()
        {
            // With nothing selected there is nothing to launch, so false is returned without
            // running the repair yard checks.
            if (CurrentSelectedFleet != null)
            {
                return CanLaunchFleet(CurrentSelectedFleet.Id);
            }

            return false;
        }

        public bool CanLaunchFleet(string fleetId)
        {
            // Unknown and empty fleets never launch. Fleets still at the base, meaning no meta
            // fleet, are also refused while repairing, overweight, or blocked by the base fleet's
            // own CanLaunch check. Fleets already on a map skip those three checks.
            ProxyFleet fleet = GetFleetFromBaseId(fleetId);

            if (fleet == null || fleet.GetSimpleState() == "empty")
            {
                return false;
            }

            if (fleet != null && 
                fleet.MetaFleet == null && 
                fleet.BaseFleet != null)
            {
                if (fleet.BaseFleet.IsReparing() ||
                    fleet.BaseFleet.IsOverweight() ||
                    !fleet.BaseFleet.CanLaunch())
                {
                    return false;
                }
            }
            
            // This check can open a dialog, so calling CanLaunchFleet may show UI even when the
            // caller only wanted an answer.
            if (ShowWarningForFleetAction())
            {
                return false;
            }

            return true;
        }

        public bool ShowWarningForFleetAction()
        {
            // With no repair yard there is no warning. An unpowered yard shows its dialog, and a
            // yard below full health raises a denied action unless the feature flag waives damage.
            // True means a message was shown and the action should stop.
            ModuleController repairyard = RootView.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;

            if (repairyard == null)
            {
                return false;
            }

            if (!repairyard.IsPowered)
            {
                RootView.Inst.SpawnModuleUnpoweredDialog(repairyard.FullContextStr);
                return true;
            }
            float health;
            repairyard.CurrentContext.TryGetValue("health", out health);

            // Health is a fraction, so any value under 1.0, such as 0.99, counts as damaged.
            if (!Singleton<RootView>.Inst.IsFeatureEnabled("ignore_ry_damage") && health < 1.0)
            {
                RootView.Inst.HandleActionDeniedEvent("bb", repairyard.Id);
                return true;
            }

            return false;
        }

        public void JoinCombat(ProxyFleet pFleet)
        {
            // Only fleets with a meta fleet and a non-empty battle server id can be joined; all
            // other calls do nothing.
            if (DisableJoinButtonAction)
            {
                return;
            }
            if (pFleet.MetaFleet != null && !string.IsNullOrEmpty(pFleet.MetaFleet.BattleServerID))
            {
                // Following stops before the view switch, so the camera does not try to track the
                // fleet on the meta map during combat.
                FollowFleet(null);

                Singleton<GameEventManager>.Inst.BattleEnd(pFleet.MetaFleet.FleetId.ToString());

                // The map id and fleet id are stored on RootView before the combat view is
                // requested. The fallback worker searches for the fleet's position, with a 5
                // second limit.
                MetaInitParams metaParams = new MetaInitParams();
                metaParams.MapId = pFleet.MetaFleet.MapId;
                metaParams.ViewFleetId = pFleet.Id;

                RootView.Inst.MetaInitParams = metaParams;

                RootView.Inst.RequestCombatView(pFleet.MetaFleet.BattleServerID, pFleet.MetaFleet.ChatCoordinateString, false, pFleet.MetaFleet.IsBaseBattle == 1, false, false, false, Workers.ViewSwitch.Utils.ViewSwitchWorkerUtils.CreateDefaultFallback(new Workers.ViewSwitch.Meta.FindTargetPositionWorker(pFleet.MetaFleet.Pos, false), 5f), 0);
            }
        }


        public void JoinCombat(MetaObjectController controller)
        {
            // Finds the proxy by meta object id; controllers that are not player fleets are
            // ignored.
            ProxyFleet proxy = GetFleetFromMetaId(controller.Id);
            if (proxy != null)
            {
                JoinCombat(proxy);
            }
        }

        public void LaunchFleet(string fleetId)
        {
            // Unknown ids are ignored. The launch sound is skipped for "dockedanddestroyed"
            // fleets, but the launch still happens.
            ProxyFleet proxyFleet = GetFleetFromBaseId(fleetId);

            if (proxyFleet != null)
            {
                CheckPlayFleetLaunchedSound(fleetId);
                proxyFleet.Launch();
            }
        }

        /// <summary>
        /// Reads health and launch from the base fleet context. Every path sends the same command
        /// through LaunchWithCommand and returns true, so callers see true whenever CanLaunchFleet
        /// allowed the attempt.
        /// </summary>
        private bool AttemptLaunchCommand(ProxyFleet proxyFleet, string command)
        {
            float health;
            proxyFleet.BaseFleet.CurrentContext.TryGetValue("health", out health);

            int launch;
            proxyFleet.BaseFleet.CurrentContext.TryGetValue("launch", out launch);

            if (health < 1.0)
            {
                if (launch == 1)
                {
                    LaunchWithCommand(proxyFleet.Id, command);
                    return true;
                }
                else
                {
                    LaunchWithCommand(proxyFleet.Id, command);
                    return true;
                }
            }
            LaunchWithCommand(proxyFleet.Id, command);
            return true;
        }

        public void LaunchWithCommand(string fleetId, string command)
        {
            // Looks up the proxy again by id; an unknown id sends nothing and plays no sound.
            ProxyFleet proxyFleet = GetFleetFromBaseId(fleetId);

            if (proxyFleet != null)
            {
                CheckPlayFleetLaunchedSound(fleetId);
                proxyFleet.LaunchWithCommand(command);
            }
        }


        public void LaunchAndWarpFleet(Vector2 pos)
        {
            // Builds "w,x,y" from the truncated coordinates. For example, pos (12.7, -3.9) gives
            // "w,12,-3", because the int cast rounds toward zero.
            if (CanLaunchFleet())
            {
                // The shared builder is reset by setting Length to 0, and the string is taken
                // before any other code can reuse it.
                StringBuilder builder = StringUtil.SharedStringBuilder;
                builder.Length = 0;
                string commandString = builder.Append("w,").Append(((int)pos.x).ToString()).Append(",").Append(((int)pos.y).ToString()).ToString();
                AttemptLaunchCommand(CurrentSelectedFleet, commandString);
            }
        }

        public void LaunchAndMoveFleet(Vector2 pos)
        {
            if (CanLaunchFleet())
            {
                StringBuilder builder = StringUtil.SharedStringBuilder;
                builder.Length = 0;
                // Builds "m,x,y,mapId", for example "m,40,15,7". The current view is cast directly
                // to MetaView, so this may only be called while a meta view is shown, or the cast
                // throws.
                string commandString = builder.Append("m,").Append(((int)pos.x).ToString()).Append(",").Append(((int)pos.y).ToString()).Append(",").Append(((MetaView)RootView.Inst.CurrentView).MapId).ToString();
                AttemptLaunchCommand(CurrentSelectedFleet, commandString);
            }
        }

        public bool LaunchAndAttack(string targetID, string targetType)
        {
            if (CanLaunchFleet())
            {
                StringBuilder builder = StringUtil.SharedStringBuilder;
                builder.Length = 0;
                // The type is appended only when it is not empty. Target "55" with type "colony"
                // gives "a,55,colony", and with an empty type gives "a,55".
                string commandString = builder.Append("a,").Append(targetID).Append(targetType != string.Empty ? "," + targetType : string.Empty).ToString();
                // Returns false without sending anything when CanLaunchFleet refuses.
                return AttemptLaunchCommand(CurrentSelectedFleet, commandString);
            }
            return false;
        }

        public void LaunchAndGuard(string targetId)
        {
            if (CanLaunchFleet())
            {
                StringBuilder builder = StringUtil.SharedStringBuilder;
                builder.Length = 0;
                // Sends "g," followed by the target id, for example "g,12".
                string commandString = builder.Append("g,").Append(targetId).ToString();
                AttemptLaunchCommand(CurrentSelectedFleet, commandString);
            }
        }

        public void LaunchAndWarpOut()
        {
            if (CanLaunchFleet())
            {
                // A fixed command with no arguments.
                string commandString = "ps";
                AttemptLaunchCommand(CurrentSelectedFleet, commandString);
            }
        }

        public void LaunchAndEscort(string targetId)
        {
            if (CanLaunchFleet())
            {
                // Sends "e," followed by the target id. PerformEscortRequest uses this for fleets
                // still at the base.
                string commandString = "e," + targetId;
                AttemptLaunchCommand(CurrentSelectedFleet, commandString);
            }
        }

        public void LaunchAndAssist(string targetId)
        {
            if (CanLaunchFleet())
            {
                // Sends "as," followed by the target id.
                string commandString = "as," + targetId;
                AttemptLaunchCommand(CurrentSelectedFleet, commandString);
            }
        }
        #endregion        
      

        #region Fleet State
        
        public void OnFleetPeaceStateChanged(ProxyFleet fleet, ProxyFleet.PeaceState prevState, ProxyFleet.PeaceState newState)
        {
            // Only the new state matters to listeners; any state other than Peace is reported as
            // false.
            bool peaceState = newState == ProxyFleet.PeaceState.Peace;

            if (OnPeaceStateChanged != null)
            {
                OnPeaceStateChanged(peaceState);
            }
        }

        public void OnFleetBattleStateChanged(bool begin)
        {
            // A begin raises the counter and plays the combat alert every time. An end stamps the
            // time before lowering the counter, so TimeSinceLastCombat starts from zero once the
            // count reaches 0. Each begin must be paired with exactly one end.
            if (begin)
            {
                mNumFleetsInCombat++;
                Singleton<AudioStateMixer>.Inst.TriggerCombatAlertSound();
            }
            else
            {
                mTimeStampOnLastCombatEnd = TimeManager.GetTimeSeconds();
                mNumFleetsInCombat--;
            }

            log.Info("OnFleetBattleStateChanged. Begin: ", begin, " | numfleetsincombat: ", mNumFleetsInCombat, "\n");
        }

        /// <summary>
        /// Checks if a player fleet is targeting a fleet type. 
        /// This can be used to check if a player is trying to 
        /// attack types of fleets (ie colony, warpmoving)
        /// </summary>
        /// <param name="fleetType"></param>
        /// <returns></returns>
        public bool IsCurrentCombatTarget(string fleetType)
        {
            // Returns true as soon as any player meta fleet either shares a battle with a
            // non-player fleet of this type or directly targets a fleet of this type. The target
            // check does not look at ownership.
            for (int i = 0; i < mFleets.Count; i++)
            {
                if (mFleets[i].MetaFleet != null)
                {
                    MetaFleetController fleet = mFleets[i].MetaFleet;

                    if (!string.IsNullOrEmpty(fleet.BattleId))
                    {
                        // Participants may be null when the map has no record of the battle, and
                        // that case is skipped.
                        List<MetaObjectController> participants = fleet.Controller.GetBattleParticipants(fleet.BattleId);
                        // Check battle participants
                        if (participants != null)
                        {
                            for (int j = 0; j < participants.Count; j++)
                            {
                                MetaFleetController battleFleet = participants[j] as MetaFleetController;
                                if (battleFleet != null &&
                                    !battleFleet.IsOwnedByLocalPlayer &&
                                    battleFleet.FleetType == fleetType)
                                {
                                    return true;
                                }
                            }
                        }
                    }

                    // Check attack target
                    if (fleet.Target != null && fleet.Target is MetaFleetController)
                    {
                        MetaFleetController target = fleet.Target as MetaFleetController;
                        if (target.FleetType == fleetType)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #region Escorting

        public void ResponseOnMetaEscort(string[] tokens)
        {
            // Server escort responses are handled entirely by the escort manager.
            mEscortManager.ResponseOnMetaEscort(tokens);
        }
        
        public void ProcessPendingEscort(ObjectController controller)
        {
            // A null target shows an error dialog and, like every other path, clears the pending
            // flag at the end. This branch reads CurrentSelectedFleet, so a selection must exist.
            if (controller == null)
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog("fedoe", "/dialog.messagebox.fedoe", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr);
            }
            else 
            {
                // Checks run in a fixed order: flagship, ownership or alliance, ally
                // escortability, level, self, map, selected already escorted, then the target's
                // escort state. The first failing check shows its dialog and stops, and only a
                // full pass sends the request.
                if (FleetManager.Inst.CurrentSelectedFleet != null)
                {
                    if (controller is MetaFleetController)
                    {
                        MetaFleetController fleet = controller as MetaFleetController;

                        if (FleetManager.Inst.CurrentSelectedFleet.HasAllianceFlagship)
                        {
                            Singleton<GameEventManager>.Inst.AddPopupDialog("fenf", "/dialog.messagebox.fenf", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Custom fleet cant escort
                        }
                        else if (fleet.IsOwnedByLocalPlayer || fleet.IsAlliedWithLocalPlayer)
                        {
                            // Level check
                            int result = MetaController.CanFleetEscortFleet(FleetManager.Inst.CurrentSelectedFleet.Level, fleet.Level);

                            //NOTE: We skip the level restriction if the Colony has a Min-Escort-Level Setting greater than 0
                            //      and the current fleet's level meets or exceeds that requirement.
                            if (Singleton<RootView>.Inst.IsFeatureEnabled("new_flagship_escort_gating_rules") &&
                                fleet.MinEscortLevel > 0 &&
                                FleetManager.Inst.CurrentSelectedFleet.Level >= fleet.MinEscortLevel)
                            {
                                // For example, with a minimum escort level of 5 and a selected
                                // level of 7, the result is forced to 0, so a "too low" or "too
                                // high" level result no longer blocks the escort.
                                result = 0;
                            }

                            // An ally that does not accept escorts is refused before the level
                            // result is looked at.
                            if (fleet.IsAlliedWithLocalPlayer && !fleet.IsEscortable)
                            {
                                Singleton<GameEventManager>.Inst.AddPopupDialog("feit", "/dialog.messagebox.feit", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Ally cannot escort
                            }
                            else if (result == -1)
                            {
                                Singleton<GameEventManager>.Inst.AddPopupDialog("fetl", "/dialog.messagebox.fetl", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr);    // Too Low
                            }
                            else if (result == 1)
                            {
                                Singleton<GameEventManager>.Inst.AddPopupDialog("feth", "/dialog.messagebox.feth", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Too High
                            }
                            // Self Check
                            else if (fleet.IsOwnedByLocalPlayer && 
                                int.Parse(FleetManager.Inst.CurrentSelectedFleet.Id) == fleet.FleetId)
                            {
                                Singleton<GameEventManager>.Inst.AddPopupDialog("fes", "/dialog.messagebox.fes", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Cant escort self
                            }
                            // Dist Check
                            else if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null && 
                                FleetManager.Inst.CurrentSelectedFleet.MetaFleet.MapId != fleet.MapId)
                            {
                                Singleton<GameEventManager>.Inst.AddPopupDialog("fedm", "/dialog.messagebox.fedm", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Too far
                            }
                            // Self Check
                            else if (FleetManager.Inst.CurrentSelectedFleet.MetaFleet != null &&
                                FleetManager.Inst.CurrentSelectedFleet.MetaFleet.IsEscortTarget())
                            {
                                Singleton<GameEventManager>.Inst.AddPopupDialog("febe", "/dialog.messagebox.febe", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Cant escort self
                            }
                            // Check to see if fleet supports multiple escorts.
                            else if (fleet.EscortState() == (int)MetaFleetController.EscortStates.Escortable)
                            {
                                // Dont add multiple escorts to a queen city - already in clans_ui_test_14 > 5-27-14
                                if (fleet.IsEscortTarget())
                                {
                                    if (fleet.SupportsMultipleEscorts)
                                    {
                                        // Do we have space for another escort target?
                                        if(fleet.CurrentContext.GetValueOrElse("escortRemaining", 0) <= 0)
                                        {
                                            // If not show popup.
                                            Singleton<GameEventManager>.Inst.AddPopupDialog("feef", "/dialog.messagebox.feef", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Cant escort another flagship in this sector
                                        }
                                        else
                                        {
                                            // Otherwise perform the escort.
                                            PerformEscortRequest(FleetManager.Inst.CurrentSelectedFleet, fleet.Id);
                                        }
                                    }
                                    else
                                    {
                                        Singleton<GameEventManager>.Inst.AddPopupDialog("feae", "/dialog.messagebox.feae", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Already escorting
                                    }
                                }
                                // This is a free flagship should show the regular error message - clans_ui_test_14 > 5-21-14                                
                                else
                                {
                                    Singleton<GameEventManager>.Inst.AddPopupDialog("fece", "/dialog.messagebox.fece", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Colony escorting
                                }                                
                            }
                            else
                            {
                                PerformEscortRequest(FleetManager.Inst.CurrentSelectedFleet, fleet.Id);
                            }
                        }
                        else
                        {
                            Singleton<GameEventManager>.Inst.AddPopupDialog("feit", "/dialog.messagebox.feit", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Ally cannot escort
                        }
                    }
                    else
                    {
                        Singleton<GameEventManager>.Inst.AddPopupDialog("feit", "/dialog.messagebox.feit", Call<GameObject>.Make(OnCloseEscortDialog), FleetManager.Inst.CurrentSelectedFleet.FullContextStr); // Only player fleet can be escorted
                    }
                }
            }
            // Cleared on every path, including when nothing is selected, so the HUD notification
            // goes away after any escort attempt.
            HasPendingEscort = false;
        }

        /// <summary>
        /// AddPopupDialog needs a close callback; closing an escort dialog needs no further action.
        /// </summary>
        private void OnCloseEscortDialog(GameObject obj) 
        {
            // dummy
        }

        /// <summary>
        /// Plays the escort voice line, then sends a sector escort request for a fleet on a map. A
        /// fleet at the base is launched with an escort command instead, which goes through the
        /// CanLaunchFleet checks for the selected fleet.
        /// </summary>
        private void PerformEscortRequest(ProxyFleet selectedFleet, string targetMetaId)
        {
            VoiceActor.Inst.Play(selectedFleet.VoiceActor, "vofleetescort", selectedFleet);
            VoiceActor.Inst.LockVO(selectedFleet.VoiceActor);

            if (selectedFleet.MetaFleet != null)
            {
                RootView.Inst.SectorComms.Escort(selectedFleet.MetaFleet.Controller.MapId, selectedFleet.MetaFleet.Id, targetMetaId);
            }
            else
            {
                // We are going to use the old method for targeting an id to escort 
                // since you can't attack setting a colony with fleet xp
                Singleton<FleetManager>.Inst.LaunchAndEscort(targetMetaId);
            }
        }

        

        #endregion

        #region Following
        /// <summary>
        /// Follow a proxy fleet - assuming a meta fleet exists this will jump the map
        /// view to the fleet.
        /// </summary>
        /// <param name="p"></param>
        public void FollowFleet(ProxyFleet p)
        {
            // The previous fleet's Following flag is cleared first, so at most one proxy is marked
            // as followed.
            if(mFollowFleet != null)
            {
                mFollowFleet.Following = false;
            }

            mFollowFleet = p;

            // Passing null simply stops following; JoinCombat uses this before switching views.
            if (mFollowFleet == null)
            {
                log.Info("Unable to follow null fleet.");
                return;
            }

            p.Following = true;
            // On the map shown, the camera follows the fleet's attached black market entity if
            // there is one, otherwise the fleet entity, both with 0.8. On another map or view, a
            // meta view switch is requested with a follow worker and a 5 second limit.
            if (p.MetaFleet != null)
            {
                if (Singleton<RootView>.Inst.CurrentView is MetaView)
                {
                    MetaView view = Singleton<RootView>.Inst.CurrentView as MetaView;
                    if (view.MapId == p.MetaFleet.MapId)
                    {
                        MetaMarketController controller = p.MetaFleet.GetAttachedBlackedMarket();
                        PlanetBlackMarket market = (controller == null)
                            ? null
                            : view.GetEntityFromController(controller) as PlanetBlackMarket;

                        if (market != null)
                        {
                            market.FollowObject(0.8f);
                        }
                        else
                        {
                            MetaFleet fleet = view.GetEntityFromController(p.MetaFleet) as MetaFleet;
                            if (fleet != null)
                            {
                                log.Info("Following meta fleet on current map: ", fleet.Id);
                                fleet.FollowObject(0.8f);
                                mFollowFleet = p;
                                p.Following = true;
                            }
                        }
                        // Returns even when neither entity was found, leaving the fleet marked as
                        // followed.
                        return;

                    }
                }
                log.Info("Requesting switch to meta view ", p.MetaFleet.MapId, ", to follow fleet. MetaId: ", p.MetaFleet.Id, ", ProxyID: ", p.Id);
                Singleton<RootView>.Inst.RequestMetaView(p.MetaFleet.MapId, Workers.ViewSwitch.Utils.ViewSwitchWorkerUtils.CreateDefaultTimeoutOrFail(new Workers.ViewSwitch.Meta.FollowPlayerFleetWorker(), 5f));
            }
            else
            {
                // A fleet with no meta fleet cannot be shown, so following is cancelled and its
                // flag cleared.
                log.Info("Unable to follow fleet as fleet has no meta fleet: ", p.Id);
                mFollowFleet = null;
                p.Following = false;
            }
        }

        public bool IsFollowFleet(MetaFleetController controller)
        {
            // Returns false whenever the controller's context has a non-zero "blackMarketDock",
            // even for the followed fleet; IsFollowBlackMarket covers that case instead.
            if (mFollowFleet == null ||
                controller.CurrentContext == null ||
               controller.CurrentContext.GetValueOrElse("blackMarketDock", 0) != 0)
            {
                return false;
            }

            if (mFollowFleet.MetaFleet != null &&
                mFollowFleet.MetaFleet == controller)
            {
                return true;
            }

            return false;
        }

        public bool IsFollowBlackMarket(MetaMarketController controller)
        {
            if (mFollowFleet == null ||
                mFollowFleet.MetaFleet == null || 
                mFollowFleet.MetaFleet.CurrentContext == null)
            {
                return false;
            }

            string id;
            // Matches when the followed meta fleet's "blackMarketId" context value is non-empty
            // and equals the market's id.
            if(mFollowFleet.MetaFleet.CurrentContext.TryGetValue("blackMarketId", out id) && 
                !string.IsNullOrEmpty(id) && controller.Id == id)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// If non null it will follow fleets when new meta fleets appear.
        /// If you want the camera to stop following set this to null.
        /// </summary>
        public ProxyFleet HasFollowFleet()
        {
            // Returns the proxy rather than a bool; null means nothing is followed, and
            // FollowFleet(null) clears it.
            return mFollowFleet;
        }

        #endregion

        //audio

        public void PlayFleetLaunchedSound()
        {
            // Places a 3D sound at the player base in planet view or at the home planet in sector
            // view. When neither object is found, or another view is shown, the 2D sound is used
            // instead.
            SoundInitParams soundParams = null;

            if (RootView.Inst.CurrentView is PlanetView)  // if the view is planet play alert on player object location
            {
                PlanetView planetView = RootView.Inst.CurrentView as PlanetView;
                MetaObject homePlanet = planetView.GetPlayerBase();

                if(homePlanet != null)
                {
                    if(soundParams == null)
                    {
                        soundParams = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uifleetlaunch3d", null);
                    }

                    // The sound is placed at the object's render position converted to a Vector3.
                    soundParams.SetPos(homePlanet.RenderPos.ToVector3());
                } 
            }
            else if(RootView.Inst.CurrentView is SectorView)  // play alert on home planet in sectorview
            {
                SectorView sectorView = RootView.Inst.CurrentView as SectorView;
                MetaObject homePlanet = sectorView.GetHomePlanet();

                if(homePlanet != null)
                {
                    if(soundParams == null)
                    {
                        soundParams = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uifleetlaunch3d", null);
                    }

                    soundParams.SetPos(homePlanet.RenderPos.ToVector3());
                }
            }
             
            // Reached in any view other than planet or sector, and also when those views return no
            // home object.
            if (soundParams == null)
            {
                soundParams = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uifleetlaunch");   //play 2d sound
            }

            Singleton<AudioEngine>.Inst.Play(soundParams);
        }

        private void CheckPlayFleetLaunchedSound(string fleetId)
        {
            ProxyFleet proxyFleet = GetFleetFromBaseId(fleetId);
            // Unknown fleets and fleets in state "dockedanddestroyed" launch silently; the launch
            // itself is not blocked here.
            if (proxyFleet != null && proxyFleet.GetSimpleState() != "dockedanddestroyed")
            {
                PlayFleetLaunchedSound();
            }
        }
    }

    
}
