/*
 * Applies the cost and time modifiers of the player's current VIP level and prepares VIP level
 * data for the interface. Server messages arrive through Dispatch and DispatchEvent. An "egl"
 * event builds a stale-checked map from rank to level path and reward description paths, sorts it
 * and raises OnReceiveVIPIncentivesInfo. "nr", "mod" and changes to "current" reload the active
 * modifiers into the CostModifier singleton. A progress timer started by the "a" message bounds
 * the incentive; when it completes, or VIP turns off, the modifiers and VIP notifications are
 * removed. The controller also queues the level-up and commerce module toasts and tells the chat
 * controller once VIP data first arrives.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Lib.Engine;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game;
using Game.Entity;
using Game.UIControllers;

using Game.Controllers.Base;
using Game.Controllers.Interfaces;

using Game.Utils;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;
using VIPLevelToast = Game.UIControllers.Toasts.VIPLevelToast;

namespace Game.Controllers.Base {
    public class VIPIncentivesController : BaseObjectController {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(VIPIncentivesController));
        
        
        /// <summary>
        /// Raised from the "egl" event with the next rank and the rank-to-level map. Each value
        /// pairs a level's context path with the context paths of its reward descriptions.
        /// </summary>
        public event Action<int, System.Collections.Generic.Dictionary<int, KeyValuePair<string, List<string>>>> OnReceiveVIPIncentivesInfo;
        public const string COST_MODIFIER_TYPE = "VIPIncentives";
        public const string DEFAULT_VIP_RANK = ">!/static.defaultVIPRank";
        /// <summary>
        /// Modifiers currently registered with CostModifier, keyed by their index under
        /// current.modGroups.mods. ClearOldModifiers ends each one and empties the map before new
        /// ones are added, so keys never repeat.
        /// </summary>
        private Dictionary<string, CostModifier.CurrentModifier> mIncentives = new Dictionary<string, CostModifier.CurrentModifier>();
        /// <summary>
        /// Maps rank to (level context path, description paths). It is rebuilt by
        /// ProcessVIPLevelsData and reordered by SortModifiers.
        /// </summary>
        private Dictionary<int, KeyValuePair<string, List<string>>> mVIPData = new Dictionary<int, KeyValuePair<string, List<string>>>();
        
        private ProgressProcess mCurrentTimer;
        
        /// <summary>
        /// Set after the first handled "egl" event, so the chat refresh runs once.
        /// </summary>
        private bool mVIPInfoInitialised = false;
        
        private bool mVIPEnabled = false;
        
        /// <summary>
        /// Cleared whenever the level table, the active list or the modifiers change, so the next
        /// "egl" event rebuilds mVIPData.
        /// </summary>
        private bool mVIPDataLoaded = false;
        
        /// <summary>
        /// Set by "nr". The level-up toast is queued on a later "egl" event when no tutorial is
        /// active.
        /// </summary>
        private bool mWaitingToSpawnVIPToast = false;
        
        /// <summary>
        /// Set by "vipc" and consumed when the level-up toast closes.
        /// </summary>
        private bool mSpawnCommerceModuleToast = false;
        
        /// <summary>
        /// True once chat may show VIP icons: right away when VIP is disabled at Init, otherwise
        /// after the first handled "egl" event.
        /// </summary>
        private bool mVIPDataForChatSystemReady = false;
        
        public bool VIPEnabled {
            get { return mVIPEnabled; }
        }
        
        public bool VIPDataForChatSystemReady {
            get { return mVIPDataForChatSystemReady; }
        }
        
        private VIPLevelToast.VIPLevelUpToast mCurrentLevelUpToast;
        
        public override void Init(BaseController controller, string context, bool isPlacement) {
            base.Init(controller, context, isPlacement);
            // Defaults keep lookups such as "current.rank" working before real VIP data is
            // present.
            CurrentContext["commerceModuleRank"] = -1;
            CurrentContext["current"] = DEFAULT_VIP_RANK;
            CurrentContext["next"] = DEFAULT_VIP_RANK;
            GameFeatureController features = Singleton<RootView>.Inst.GameFeatures;
            
            // If no feature controller exists, VIP stays disabled and no flag changes are
            // received.
            if(features != null) {
                features.OnFlagChanged += HandleOnFlagChanged;
                mVIPEnabled = features.IsEnabled("vip");
                // We don't need to wait until the vip data is completely loaded in if it's disabled.
                mVIPDataForChatSystemReady = !mVIPEnabled;
            }
            

            Comms.RequestVIPIncentivesShortList(Id);
        }
        
        private void OnVIPLevelUpToastLoaded(GameObject obj) {
            mCurrentLevelUpToast = obj.GetComponent<VIPLevelToast.VIPLevelUpToast>();
            string prevLevel = CurrentContext.GetValueOrElse("prev", string.Empty);
            // The toast gets the current rank, the previous level from "prev" (empty if missing)
            // and the full level map.
            mCurrentLevelUpToast.Init(GetCurrentRank(), prevLevel, mVIPData);
            // Removing before adding keeps the close handler attached only once.
            mCurrentLevelUpToast.OnLevelUpToastClosed -= HandleOnLevelUpToastClosed;
            mCurrentLevelUpToast.OnLevelUpToastClosed += HandleOnLevelUpToastClosed;
        }
        
        public static string GetVIPLevelPath(string vipLevel) {
            return GetVIPLevelPath(vipLevel, true);
        }

        /// <summary>
        /// Example: "3" gives "&gt;/instances.base.VIP.table.3" as a redirect path and
        /// "/instances.base.VIP.table.3" without. Null or empty gives DEFAULT_VIP_RANK.
        /// </summary>
        public static string GetVIPLevelPath(string vipLevel, bool getRedirectPath) {
            if(string.IsNullOrEmpty(vipLevel)) {
                return DEFAULT_VIP_RANK;
            } else {
                return StringUtil.EmptyStringBuilder.Append(getRedirectPath ? ">/" : "/").Append("instances.base.VIP.table.").Append(vipLevel).ToString();
            }
        }
        
        /// <summary>
        /// Reads "table.&lt;level&gt;.rank" under this controller's context. 0 stands for an
        /// unknown level, including a null or empty name.
        /// </summary>
        public int GetVIPLevelRank(string vipLevel) {
            const int InvalidRank = 0;
            int rank = InvalidRank;
            
            if(!string.IsNullOrEmpty(vipLevel)) {
                rank = CurrentContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("table.").Append(vipLevel).Append(".rank").ToString(), rank);
            }
            
            return rank;
        }
        
        public int GetCurrentRank() {
            return CurrentContext.GetValueOrElse("current.rank", 0);
        }
        
        public int GetNextRank() {
            return CurrentContext.GetValueOrElse("next.rank", 0);
        }
        
        private void HandleOnLevelUpToastClosed() {
            if(mSpawnCommerceModuleToast) {
                mSpawnCommerceModuleToast = false;
                var newModuleToastGO = "CommerceModuleToast";
                // Queued only when a "vipc" event came before the level-up toast closed; the flag
                // is reset first so it shows once.
                Singleton<UIManager>.Inst.QueueSimpleToast(newModuleToastGO, "UIAssets/Prefabs/Toasts/ToastAnimations/CommerceModuleToast", 10, null, true, 0.1f);
            }
        }
        
        /// <summary>
        /// Any flag change re-applies the VIP state, but only "vip" changes mVIPEnabled; its value
        /// is read as a boxed int, with 1 meaning on. When disabled, the timer, modifiers and
        /// notifications are removed; when enabled, the short list is requested again.
        /// </summary>
        private void HandleOnFlagChanged(string name, object value) {
            if(name == "vip") {
                mVIPEnabled = (int)value == 1 ? true : false;
            }
            
            if(!mVIPEnabled) {
                OnTimerComplete(false);
                ClearOldModifiers();
            } else {
                Singleton<RootView>.Inst.BaseComms.RequestVIPIncentivesShortList(Id);
            }
        }
        
        /// <summary>
        /// completed is a fraction of duration. A value in [0, 1), such as 0.25 of 3600, starts the
        /// timer and notification. A value of 1 or more, a negative value or disabled VIP ends the
        /// incentive at once.
        /// </summary>
        private void AddNotification(float completed, float duration) {
            if(mVIPEnabled && 0f <= completed && completed < 1f) {
                SetActivityTimer(completed, duration);
                Singleton<GameEventManager>.Inst.CreateVIPIncentivesNotification(COST_MODIFIER_TYPE, FullContextStr);
            } else {
                OnTimerComplete(false);
            }
        }
        
        /// <summary>
        /// Walks each mod group and processes its mods for the side effect of writing "time",
        /// "cost", "modType" and "desc" into the context; the returned modifiers are not kept.
        /// Within a group, iteration stops at the first key that is not a number below the group's
        /// modCount.
        /// </summary>
        private void ProcessVIPModifiersData() {
            Context modGroupsContext = (CurrentContext.Exists("modGroups") as Context);
            if(modGroupsContext != null) {
                foreach(string modGroups in modGroupsContext.Keys) {
                    Context modsContext = (modGroupsContext.Exists(modGroups + ".mods") as Context);
                    int modsCount = modGroupsContext.GetValueOrElse(modGroups + ".modCount", 0);
                    if(modsContext != null) {
                        foreach(string key in modsContext.Keys) {
                            int result = 0;
                            if(int.TryParse(key, out result) && result < modsCount ) {
                                ProcessEachVIPModifierData(modsContext.Exists(key) as Context);
                            } else {
                                break;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Reads one modifier and writes display fields back into its context: a "time" currency
        /// puts the multiplier in "time", any other in "cost". For example, "build", "time",
        /// multiplier 0.9 gives "[/s.vipdesc_build_time_reduced]". "max_storage", "stone",
        /// multiplier 1, increment 500 gives "[/s.vipdesc_max_storage_stone_increased_inc]".
        /// Returns null for a null context.
        /// </summary>
        private CostModifier.CurrentModifier ProcessEachVIPModifierData(Context modfierContext) {
            CostModifier.CurrentModifier modifier = new CostModifier.CurrentModifier();
            if(modfierContext != null) {
                modifier.currency = modfierContext.GetValueOrElse("currency", string.Empty);
                modifier.category = modfierContext.GetValueOrElse("cat", string.Empty);
                modifier.multiplier = modfierContext.GetValueOrElse("multiplier", 1.0f);
                modifier.subCategory = modfierContext.GetValueOrElse("subCat", string.Empty);
                modifier.increment = modfierContext.GetValueOrElse("inc", 0);
                modifier.source = COST_MODIFIER_TYPE;
                
                if(modifier.currency == "time") {
                    modfierContext["time"] = modifier.multiplier;
                    modfierContext["cost"] = 0f;
                } else {
                    modfierContext["time"] = 0f;
                    modfierContext["cost"] = modifier.multiplier;
                }
                modfierContext["modType"] = modifier.source;
                
                string maxStorageStr = string.Empty;
                if(modifier.category == "max_storage") {
                    // A multiplier more than 0.0001 away from 1 marks multiplicative storage;
                    // otherwise the increment form is used.
                    if(Math.Abs(modifier.multiplier - 1f) > 0.0001f) {
                        maxStorageStr = "_mul]";
                    } else {
                        maxStorageStr = "_inc]";
                    }
                }
                // Multiplier 1 with increment 0 counts as reduced, as does any multiplier below 1
                // with no positive increment.
                bool increasedEffect = (modifier.multiplier > 1.0d || modifier.increment > 0);
                modfierContext["desc"] = StringUtil.EmptyStringBuilder.Append("[/s.vipdesc_").Append(modifier.category).Append( '_').Append(modifier.currency).Append(increasedEffect ? "_increased" : "_reduced").Append(!string.IsNullOrEmpty(maxStorageStr) ? maxStorageStr : "]").ToString();
                return modifier;
            }
            
            return null;
        }
        
        /// <summary>
        /// Only levels named in the semicolon-separated "active" value are read; "1;2;3" gives
        /// paths ending in ".table.1", ".table.2" and ".table.3".
        /// </summary>
        private void ProcessVIPLevelsData() {
            mVIPData.Clear();
            Context table = (CurrentContext.Exists("table") as Context);
            if(table != null) {
                string activeList = CurrentContext.GetValueOrElse("active", string.Empty);
                string[] vipKeys = activeList.Split(';');
                foreach(string key in vipKeys) {
                    string eachLevelContextPath = FullContextStr + ".table." + key;
                    ProcessEachVIPLevelData(eachLevelContextPath);
                }
            }
        }
        
        /// <summary>
        /// A level without a rank is skipped. Description paths come first from mods, in key order
        /// until the first key that is not a number below modCount. Item drops follow when hasItems
        /// is positive. A level with no paths is left out of mVIPData, and a later level with the
        /// same rank replaces an earlier one.
        /// </summary>
        private void ProcessEachVIPLevelData(string eachLevelPath) {
            int rank = 0;
            if(Context.Root.TryGetValue(eachLevelPath + ".rank", out rank)) {
                string modGroupsPath = eachLevelPath + ".modGroups";
                Context levelModGroupsContext = Context.Root.Exists(modGroupsPath) as Context;
                int levelModsCount = levelModGroupsContext != null ? levelModGroupsContext.GetValueOrElse("modCount", 0) : 0;
                string modsPath = modGroupsPath + ".mods";
                Context levelModsContext = (Context.Root.Exists(modsPath) as Context);
                List<string> allModifierContextPaths = new List<string>();
                if(levelModsContext != null) {
                    foreach(string levelKey in levelModsContext.Keys) {
                        int iResult = 0;
                        if(int.TryParse(levelKey, out iResult) && iResult < levelModsCount ) {
                            //read description for this level
                            allModifierContextPaths.Add(ConstructDescriptionContextpath(modsPath, levelKey));
                        } else {
                            break;
                        }
                    }
                }
                
                //has_items
                int hasItems = Context.Root.GetValueOrElse(eachLevelPath + ".hasItems", 0);
                if(hasItems > 0) {
                    string itemDropsPath = eachLevelPath + ".itemDrops";
                    Context itemDropsContext = (Context.Root.Exists(itemDropsPath) as Context);
                    if(itemDropsContext != null) {
                        foreach(string itemKey in itemDropsContext.Keys) {
                            //it will always only contain next commerce module.
                            Context itemData = itemDropsContext.Get(itemKey);
                            // Each item drop is given the commerce module unlock description
                            // before its path is recorded.
                            itemData["desc"] = "[/s.vip_unlock_commerce_module]";
                            allModifierContextPaths.Add(ConstructDescriptionContextpath(itemDropsPath, itemKey));
                        }
                    }
                }
                
                if(allModifierContextPaths.Count > 0) {
                    mVIPData[rank] = new KeyValuePair<string, List<string>>(eachLevelPath, allModifierContextPaths);
                }
            }
        }
        
        /// <summary>
        /// Example: modsPath "a.mods" and key "0" give "/a.mods.0".
        /// </summary>
        private string ConstructDescriptionContextpath(string modsPath, string key) {
            return StringUtil.EmptyStringBuilder.Append("/").Append(modsPath).Append(".").Append(key).ToString();
        }
        
        /// <summary>
        /// A change under "table." or "active" marks the level map stale for the next "egl". A
        /// "table." change reloads the modifiers only when it touches the current level's
        /// modGroups, hasItems or itemDrops. Any "current" change always reloads them.
        /// </summary>
        public override void OnBasePropertySet(string name, object value) {
            base.OnBasePropertySet(name, value);
            bool currentVIPDataChanged = false;
            if(name.StartsWith("table.")) {
                mVIPDataLoaded = false;
                string currentContextPath = Context.Root.GetRawValue("/instances.base.VIP.current") as string;
                if(!string.IsNullOrEmpty(currentContextPath)) {
                    int lastDotIndex = currentContextPath.LastIndexOf('.');
                    if(lastDotIndex != -1) {
                        // The global current path "/instances.base.VIP.table.3" keeps ".3" after
                        // its last dot and becomes "table.3".
                        string currentLocalPath = "table" + currentContextPath.Substring(lastDotIndex);
                        if(!string.IsNullOrEmpty(currentLocalPath)) {
                            currentVIPDataChanged = name.StartsWith(currentLocalPath + ".modGroups") || name.StartsWith(currentLocalPath + ".hasItems") || name.StartsWith(currentLocalPath + ".itemDrops");

                        }
                    }
                }
            }
            if(name.StartsWith("active")) {
                mVIPDataLoaded = false;
            }
            
            if(name.StartsWith("current") || currentVIPDataChanged) {
                LoadCurrentModifierInfo();
            }
        }
        
        /// <summary>
        /// Rebuilds mVIPData inserting levels by ascending rank. Each level's path list is
        /// reordered by SortModifiersBasedOnPreviousLevels, given the keys of levels already
        /// handled, e.g. "1;2;" when sorting level 3. Levels whose stored rank is not positive are
        /// dropped, and the old map is kept if none remain.
        /// </summary>
        private void SortModifiers() {
            if(mVIPData.Count > 0) {
                List<int> ranks = new List<int>(mVIPData.Keys);
                ranks.Sort();
                string cachedModifier = string.Empty;
                Dictionary<int, KeyValuePair<string, List<string>>> sortedVIPData = new Dictionary<int, KeyValuePair<string, List<string>>>();
                foreach(int rank in ranks) {
                    KeyValuePair<string, List<string>> currentLevelData = mVIPData[rank];
                    string contextPath = currentLevelData.Key;
                    int newRank = Context.Root.GetValueOrElse(contextPath + ".rank", 0);
                    if(newRank > 0) {
                        List<VIPLevelToast.VIPLevelUpToast.VIPRewardData> result = VIPLevelToast.VIPLevelUpToast.SortModifiersBasedOnPreviousLevels(newRank, cachedModifier, mVIPData);
                        List<string> dataList = new List<string>();
                        foreach(var vipData in result) {
                            dataList.Add(vipData.ContextPath);
                        }
                        sortedVIPData.Add(rank, new KeyValuePair<string, List<string>>(contextPath, dataList));
                        // Appends the level key, the last segment of the path, followed by ';'.
                        cachedModifier = StringUtil.EmptyStringBuilder.Append(cachedModifier).Append(contextPath.Substring(contextPath.LastIndexOf('.') + 1)).Append(';').ToString();//cache the processed level keys
                    }
                }
                if(sortedVIPData.Count > 0) {
                    mVIPData = sortedVIPData;
                }
            }
        }
        
        /// <summary>
        /// Event tokens are read at index 2 only while VIP is enabled; otherwise, or for any other
        /// token, the base class handles them.
        /// </summary>
        public override bool DispatchEvent(string[] tokens) {
            if(mVIPEnabled) {
                switch(tokens[2]) {
                case "egl":
                    // Rebuilds only when marked stale, so repeated "egl" events reuse the existing
                    // map.
                    if(!mVIPDataLoaded) {
                        ProcessVIPModifiersData();
                        ProcessVIPLevelsData();
                        mVIPDataLoaded = true;
                        SortModifiers();
                    }
                    if(mVIPData.Count > 0 && OnReceiveVIPIncentivesInfo != null) {
                        OnReceiveVIPIncentivesInfo(GetNextRank(), mVIPData);
                    }
                    // During an active tutorial the toast stays pending for a later "egl".
                    if(mWaitingToSpawnVIPToast && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active) {
                        Singleton<UIManager>.Inst.QueueDialog("VIPLevelUpToast", "UIAssets/Prefabs/Toasts/VIPLevelUpToast/VIPLevelUpToast.prefab", Call<GameObject>.Make(OnVIPLevelUpToastLoaded), 1, 0);
                        mWaitingToSpawnVIPToast = false;
                    }
                    if(!mVIPInfoInitialised) {
                        //refresh chat messages as soon as the vip data received from server as it doesn't include vip info initially. We need to have the loaded the VIP data before being able to show VIP icon next to a player
                        if(Singleton<RootView>.Inst.ChatController != null) {
                            Singleton<RootView>.Inst.ChatController.RefreshCurrentTab();
                        }
                        mVIPInfoInitialised = true;
                        
                        if(!mVIPDataForChatSystemReady) {
                            mVIPDataForChatSystemReady = true;
                            
                            if(Singleton<RootView>.Inst.ChatController != null) {
                                Singleton<RootView>.Inst.ChatController.LoadPendingChatMessages();
                            }
                        }
                    }
                    return true;
                case "nr":
                    // "nr" reads the new current level path, refreshes its map entry, reapplies
                    // modifiers, and requests the full list. It marks the level-up toast to be
                    // queued on the next "egl".
                    string currentContextPath = Context.Root.GetRawValue(FullContextStr + ".current") as string;
                    ProcessEachVIPLevelData(currentContextPath);
                    LoadCurrentModifierInfo();
                    mWaitingToSpawnVIPToast = true;
                    Singleton<RootView>.Inst.BaseComms.RequestVIPIncentivesList(Id);
                    return true;
                case "vipc":
                    mSpawnCommerceModuleToast = true;
                    return true;
                case "mod":
                    // "mod" marks the level map stale and reapplies the current level's modifiers.
                    mVIPDataLoaded = false;
                    LoadCurrentModifierInfo();
                    return true;
                }
            }
            return base.DispatchEvent(tokens);
        }
        
        public override bool Dispatch(string[] tokens) {
            switch(tokens[0]) {
                case "a":
                    // For "a", tokens[3] is the completed fraction and tokens[4] the duration,
                    // parsed with the invariant culture so '.' is the decimal point under any
                    // locale.
                    AddNotification(float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture));
                    return true;
                default:
                    return base.Dispatch(tokens);
            }
        }
        
        public override void OnInitialBaseDataLoaded() {
            LoadCurrentModifierInfo();
        }
        
        /// <summary>
        /// Ends all active VIP modifiers, then registers one for each index from 0 to modCount-1 of
        /// current.modGroups.mods. Each gets a contextPath under instances.base.VIP.current, which
        /// ClearOldModifiers later passes to OnModifierEnd.
        /// </summary>
        private void LoadCurrentModifierInfo() {
            ClearOldModifiers();
            //add new modifiers
            Context currentContext = (CurrentContext.Exists("current.modGroups") as Context);
            if(currentContext != null) {
                int modCount = currentContext.GetValueOrElse("modCount", 0);
                Context modsContext = (currentContext.Exists("mods") as Context);
                for(int i = 0; i < modCount; ++i) {
                    string modeKey = i.ToString();
                    Context modifierContext = modsContext.Get(modeKey);
                    CostModifier.CurrentModifier modifier = ProcessEachVIPModifierData(modifierContext);
                    
                    if(modifier != null) {
                        log.Trace("Applying modifier type: ", COST_MODIFIER_TYPE, " category: ", modifier.category, " currency: ", modifier.currency, "multiplier: ", modifier.multiplier);
                        modifier.contextPath = StringUtil.EmptyStringBuilder.Append("instances.base.VIP.current.modGroups.mods.").Append(modeKey).ToString();
                        Singleton<CostModifier>.Inst.AddActivityModifier(Id, modifier);
                        mIncentives.Add(modeKey, modifier);
                    }
                }
            }
        }
        
        public override void Dispose() {
            // Passing true ends the timer and notifications but leaves the modifiers to the base
            // disposal.
            OnTimerComplete(true);
            base.Dispose();
            GameFeatureController features = Singleton<RootView>.Inst.GameFeatures;
            if(features != null) {
                features.OnFlagChanged -= HandleOnFlagChanged;
            }
            if(mCurrentLevelUpToast != null) {
                mCurrentLevelUpToast.OnLevelUpToastClosed -= HandleOnLevelUpToastClosed;
            }
        }
        
        private void ClearOldModifiers() {
            if(mIncentives != null) {
                foreach(var modifier in mIncentives.Values) {
                    Singleton<CostModifier>.Inst.OnModifierEnd(modifier.category, modifier.subCategory, modifier.contextPath, modifier.currency);
                }
                mIncentives.Clear();
            }
        }
        
        /// <summary>
        /// Any running timer is disposed first so only one exists. The new one starts at the
        /// completed fraction, uses the "timer" context and calls OnTimerComplete(false) when done.
        /// </summary>
        private void SetActivityTimer(float completed, float duration) {
            Context eventTimer = CurrentContext.Get("timer");
            SafeUnRegisterProcess(ref mCurrentTimer);
            
            ProgressProcess currentTimer = new ProgressProcess();
            currentTimer.Init(
                Call.Make<bool>(OnTimerComplete, /*disposingClient*/ false),
                duration,
                completed,
                eventTimer
            );
            Singleton<Scheduler>.Inst.Register(currentTimer);
            mCurrentTimer = currentTimer;
        }
        
        /// <summary>
        /// With disposingClient true (from Dispose) the modifiers are left in place; with false
        /// they are ended. In both cases the timer is unregistered and disposed if still live, and
        /// all VIP notifications are removed.
        /// </summary>
        private void OnTimerComplete(bool disposingClient) {
            if(!disposingClient) {
                ClearOldModifiers();
            }
            
            var currentTimer = mCurrentTimer;
            
            if(currentTimer != null && !currentTimer.IsDisposed) {
                Singleton<Scheduler>.Inst.Unregister(currentTimer);
                currentTimer.Dispose();
                currentTimer = null;
            }
            
            mCurrentTimer = null;
            Singleton<GameEventManager>.Inst.RemoveAllNotificationsByType(COST_MODIFIER_TYPE);
        }
    }
}
