/*
 * Builds and maintains the handheld construct dialog's scrolling list of buildable modules from
 * the shared Context data tree. On Awake it closes at once if the base is in combat. Otherwise it
 * fires the "CM1" script trigger when no "build" module is current, fills the card list, and
 * subscribes to the root view's combat-state event and the base controller's new-object event;
 * OnTaldevexDestroy undoes these. While a module sits in the build queue, its controller is
 * tracked, and that module's upgrade or build/upgrade activity events rebuild the list. The card
 * prefab for each entry is picked by its tag from a serialized table, falling back to the base
 * class.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Logging;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;

namespace Game.UIControllers.Construct.Components.Handheld
{
    public class HandheldConstructDialogController : ScrollingCardDialogController
    {
        /// <summary>
        /// Pairs an object tag with the card prefab used for entries carrying that tag; filled in
        /// the inspector through ObjectTagToCardPrefab.
        /// </summary>
        [Serializable]
        private struct TagToCard
        {
            public string Tag;
            public GameObject Card;
        }

        /// <summary>
        /// Assigned to mDialogKeyRef on every (re)initialisation of the module section.
        /// </summary>
        private const string CONSTRUCT_KEY = "const";

        [SerializeField]
        private TagToCard[] ObjectTagToCardPrefab;

        /// <summary>
        /// Entries of the form "objects.&lt;key&gt;" handed to InitialiseCardsFromStrings;
        /// recreated on each InitialiseModuleSection call, so its order reflects only the latest
        /// pass.
        /// </summary>
        private List<string> mModuleList;
        /// <summary>
        /// Controller of the module named by the build queue, when it is found;
        /// DestroyCurrentController drops both its event subscriptions and this reference.
        /// </summary>
        private ModuleController mCurrentModuleController;
        /// <summary>
        /// Keeps the "CM1" trigger to at most one firing per dialog instance.
        /// </summary>
        private bool mHasTriggeredScript;
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(HandheldConstructDialogController));

        protected override void Awake()
        {
            base.Awake();

            // When the base is already in combat, the dialog closes before building the list or
            // subscribing to anything.
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                CloseAll();
                return;
            }

            // Fires only when a base controller with a script trigger system exists and it reports
            // no current module for "build".
            if (!mHasTriggeredScript && Singleton<RootView>.Inst.BaseControl != null && Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem != null &&
                Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("build") == null)
            {
                mHasTriggeredScript = true;
                Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem.Trigger("CM1");
            }

            InitialiseModuleSection();
            RegisterToRootView();
            RegisterToBaseController();
        }

        protected override void OnTaldevexDestroy()
        {
            // Dropping the tracked module controller removes its handlers, so the module stops
            // calling back into this dialog after destruction.
            base.OnTaldevexDestroy();
            DestroyCurrentController();
            UnregisterFromRootView();
            UnregisterFromBaseController();
        }

        private void RegisterToBaseController()
        {
            BaseController baseController = Singleton<RootView>.Inst.BaseControl;
            if (baseController == null)
            {
                return;
            }

            // Removing before adding means a repeated registration still leaves a single
            // subscription.
            UnregisterFromBaseController();
            baseController.OnNewBaseObject += OnNewBaseObject;
        }

        private void UnregisterFromBaseController()
        {
            BaseController baseController = Singleton<RootView>.Inst.BaseControl;
            if (baseController == null)
            {
                return;
            }

            baseController.OnNewBaseObject -= OnNewBaseObject;
        }

        /// <summary>
        /// Only a newly created GoldMineController closes this dialog; other new base objects are
        /// ignored.
        /// </summary>
        private void OnNewBaseObject(BaseObjectController obj)
        {
            if (obj is GoldMineController)
            {
                Close();
            }
        }

        private void RegisterToRootView()
        {
            // Same remove-then-add pattern, so the combat handler is never attached twice.
            UnregisterFromRootView();
            Singleton<RootView>.Inst.OnBaseCombatStateChanged += ResolveOnBaseCombatStateChanged;
        }

        private void UnregisterFromRootView()
        {
            Singleton<RootView>.Inst.OnBaseCombatStateChanged -= ResolveOnBaseCombatStateChanged;
        }

        /// <summary>
        /// Only entering combat acts, closing every dialog; leaving combat changes nothing.
        /// </summary>
        private void ResolveOnBaseCombatStateChanged(bool baseInCombat)
        {
            if (baseInCombat)
            {
                CloseAll();
            }
        }

        /// <summary>
        /// Reads "&lt;contextStr&gt;.tag" from the root context and returns the first table entry
        /// with that Tag and a non-null Card; for example an entry tagged "GoldMine" gets the
        /// GoldMine prefab. A missing table, a missing or empty tag, or no match falls back to the
        /// base class prefab.
        /// </summary>
        protected override GameObject GetScrollingCardPrefabFromContextStr(string contextStr)
        {
            string objectTag;
            if (ObjectTagToCardPrefab != null && Context.Root.TryGetValue(contextStr + ".tag", out objectTag) && !String.IsNullOrEmpty(objectTag))
            {
                foreach (TagToCard tagToCard in ObjectTagToCardPrefab)
                {
                    if (tagToCard.Tag == objectTag && tagToCard.Card != null)
                    {
                        return tagToCard.Card;
                    }
                }
            }
            return base.GetScrollingCardPrefabFromContextStr(contextStr);
        }

        /// <summary>
        /// stateChanged is true on rebuilds triggered by the tracked module; it makes Production,
        /// Module and Minefield entries list even when their name matches the tracked module.
        /// </summary>
        private void InitialiseModuleSection(bool stateChanged = false)
        {
            mDialogKeyRef = CONSTRUCT_KEY;
            mModuleList = new List<string>();
            // Maps each processed module name to the first capacity found under "max" plus the
            // base level.
            Dictionary<string, int> capacityInfo = new Dictionary<string, int>();

            Context root = Context.Root;
            Context objects = root.Get("objects");
            Context buildQueues = root.Get("buildqueues");
            int currentBaseLevel = 0;
            // The outpost's type level selects which capacity key is read below; for example level
            // 3 reads "max3".
            root.TryGetValue("instances.base.Outpost.type.level", out currentBaseLevel);

            string [] mModuleKeys = Singleton<RootView>.Inst.ModuleList();
            // First pass: finds the module whose key equals the build queue's "build.type".
            // Because the list is still empty, that module is added before the second pass adds
            // anything.
            foreach (string modKey in mModuleKeys)
            {
                Context obj = objects.Get(modKey);
                string tag;
                if (obj.TryGetValue("tag", out tag) && BaseController.IsModuleTag(tag))
                {
                    string buildType;
                    if (buildQueues.TryGetValue("build.type", out buildType) && (buildType == modKey))
                    {
                        // On a rebuild the controller is still tracked, so this branch only clears
                        // it and skips the add. The second pass then runs with no tracked
                        // controller and lists entries on the no-controller conditions.
                        if (mCurrentModuleController != null)
                        {
                            DestroyCurrentController();
                        }
                        else
                        {
                            mModuleList.Add("objects." + modKey);

                            string buildingId;
                            if (buildQueues.TryGetValue("build.buildingId", out buildingId))
                            {
                                mCurrentModuleController = Singleton<RootView>.Inst.BaseControl.FindObj(buildingId) as ModuleController;
                                if (mCurrentModuleController != null)
                                {
                                    // Removing before adding keeps the same controller from
                                    // holding duplicate handlers.
                                    mCurrentModuleController.OnUpgraded -= HandleOnUpgraded;
                                    mCurrentModuleController.OnActivityStateChange -= HandleOnActivityStateChange;
                                    mCurrentModuleController.OnUpgraded += HandleOnUpgraded;
                                    mCurrentModuleController.OnActivityStateChange += HandleOnActivityStateChange;
                                }
                                else
                                {
                                    // A building id that matches no object is logged locally and
                                    // remotely; its entry stays listed without a tracked
                                    // controller.
                                    log.Info("Could not find buildingId: ", buildingId);
                                    log.Remote("ERROR.HandheldConstructDialogController.InitialiseModuleSection", "Could not find buildingId");
                                }
                            }
                        }
                    }
                }
            }

            // Second pass: considers only level-1 module entries whose race is not "federation".
            // Each tag group below decides separately whether to add the entry.
            foreach (string modKey in mModuleKeys)
            {
                Context obj = objects.Get(modKey);
                string tag;
                if (obj.TryGetValue("tag", out tag) && BaseController.IsModuleTag(tag) && ((int)obj["level"] == 1) &&
                    obj.GetValueOrElse("race", string.Empty) != "federation")
                {
                    string requiredGameFlag;
                    // Entries whose required game flag is disabled are skipped. The exception is a
                    // GoldMine entry, which is kept when "goldmine_hidden" is off and the
                    // "goldmine_unpurchasable_state" version is nonzero.
                    if (obj.TryGetValue("requiresGameFlag", out requiredGameFlag) && !String.IsNullOrEmpty(requiredGameFlag) && !Singleton<RootView>.Inst.IsFeatureEnabled(requiredGameFlag))
                    {
                        if (tag != "GoldMine" || Singleton<RootView>.Inst.IsFeatureEnabled("goldmine_hidden") ||
                            Singleton<RootView>.Inst.GetFeatureVersion("goldmine_unpurchasable_state") == 0)
                        {
                            continue;
                        }
                    }

                    string unprocessedName;
                    obj.TryGetValue("name", out unprocessedName);
                    // The processed name is the comparison key against the tracked module and the
                    // key for capacityInfo.
                    string processedName = obj.Process(unprocessedName);
                    if (tag == "Production" || tag == "Module" || tag == "Minefield")
                    {
                        string modType;
                        // Entries whose "produces" value is "Zyn" are never listed by this branch.
                        if(!(obj.TryGetValue("produces", out modType) && modType == "Zyn"))
                        {
                            string currentModName;
                            // With a tracked controller and stateChanged false, the entry is
                            // listed only if the controller's "type.name" exists and processes to
                            // a different name. An entry named like the module being built is
                            // therefore not listed twice, and a missing "type.name" lists nothing.
                            if (stateChanged || mCurrentModuleController == null || ((mCurrentModuleController.CurrentContext.TryGetValue("type.name", out currentModName)
                                && obj.Process(currentModName) != processedName)))
                            {
                                mModuleList.Add("objects." + modKey);
                            }
                        }
                    }

                    if (tag == "GoldMine" || tag == "Research" || tag == "ShipFactory" || tag == "RepairYard" || tag == "Outpost")
                    {
                        int count;
                        // Only entries whose "cb" value is exactly 1 are considered.
                        if (obj.TryGetValue("cb", out count) && (count == 1))
                        {
                            // Stays empty when no controller or context is tracked; in that case
                            // the controller null check already lets the entry through.
                            string currentProcessedName = string.Empty;
                            if (mCurrentModuleController != null && mCurrentModuleController.CurrentContext != null)
                            {
                                currentProcessedName = Context.Root.Process(mCurrentModuleController.CurrentContext.GetValueOrElse("type.name", string.Empty));
                            }

                            if (mCurrentModuleController == null || currentProcessedName != processedName)
                            {
                                if (tag == "GoldMine")
                                {
                                    // GoldMine goes to index 0, ahead of everything, including the
                                    // in-progress module added in the first pass.
                                    mModuleList.Insert(0, "objects." + modKey);
                                }
                                else
                                {
                                    mModuleList.Add("objects." + modKey);
                                }
                            }
                        }
                    }

                    if (tag == "Workshop")
                    {
                        // A Workshop is listed when "cur" is missing or below 1, since the default
                        // is 0.
                        int curWorkshopId = obj.GetValueOrElse("cur", 0);
                        if (curWorkshopId < 1)
                        {
                            mModuleList.Add("objects." + modKey);
                        }
                    }

                    int capacity;
                    // Only the first entry per processed name records a capacity; later entries
                    // with the same name are ignored.
                    if (!capacityInfo.ContainsKey(processedName) && obj.TryGetValue("max" + currentBaseLevel, out capacity))
                    {
                        capacityInfo.Add(processedName, capacity);
                    }
                }
            }

            // Cards are created in list order.
            InitialiseCardsFromStrings(mModuleList);
        }

        /// <summary>
        /// Does nothing when no controller is tracked.
        /// </summary>
        private void DestroyCurrentController()
        {
            if (mCurrentModuleController != null)
            {
                mCurrentModuleController.OnUpgraded -= HandleOnUpgraded;
                mCurrentModuleController.OnActivityStateChange -= HandleOnActivityStateChange;
                mCurrentModuleController = null;
            }
        }

        private void HandleOnUpgraded()
        {
            // The old cards are destroyed and the scroll view reset before the list is recomputed
            // and new cards are created.
            DestroyCardList();
            mScrollView.ResetPosition();
            InitialiseModuleSection(true);
        }

        private void HandleOnActivityStateChange(string obj)
        {
            // Only "build" and "upgrade" activity changes react. An open "ConstructPopup" dialog
            // is closed first, then the list is rebuilt as in HandleOnUpgraded.
            if (obj == "build" || obj == "upgrade")
            {
                DialogPackage constructPopup = Singleton<UIManager>.Inst.GetDialogPackageWithTag("ConstructPopup");
                if (constructPopup != null && constructPopup.IsOpen)
                {
                    HandheldConstructPopupDialog popupDialog = (HandheldConstructPopupDialog)constructPopup.Dialog;
                    if (popupDialog != null)
                    {
                        popupDialog.Close();
                    }
                }

                DestroyCardList();
                mScrollView.ResetPosition();
                InitialiseModuleSection(true);
            }
        }
    }
}
