/*
 * Runs the handheld blueprint browser in two modes sharing one scrolling card list. The category
 * view has one card per blueprint loot table plus an optional event card; the item view lists the
 * blueprints of one table or of the event set. Init caches the base controller, the loot version
 * and the known blueprint controllers, subscribes to new-blueprint and completion events, then
 * opens a table directly when given its id or the category view otherwise. Selecting a card
 * switches to the item view, and the back button returns to categories or closes. Scroll position
 * and the last viewed category persist through client settings.
 */
using System;
using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using UnityEngine;
using GameData = Lib.Engine.GameData;

namespace Game.UIControllers.Blueprints.Components.Handheld {
    public class HandheldBlueprintsDialogController : ScrollingCardDialogController {
        /// <summary>
        /// Stored in mDialogKeyRef while the category view is shown; ITEM_KEY takes its place in
        /// the item view.
        /// </summary>
        private const string CATEGORY_KEY = "bp.cat";
        private const string ITEM_KEY = "bp.item";

        /// <summary>
        /// Used to replace loading cards in the item view; the category view leaves card creation
        /// to the base class.
        /// </summary>
        [SerializeField] private GameObject mBlueprintCardPrefab;

        private BaseController mBaseController;

        /// <summary>
        /// Filled in Init and grown by HandleOnNewBlueprint. Unsubscribing, card setup and unlock
        /// counts search only here, so a controller missing from it counts as undiscovered.
        /// </summary>
        private List<BlueprintController> mBlueprintControllers;

        // specify if we're viewing a category or list of items
        private bool mIsCategorySection;

        /// <summary>
        /// Path of the open item view, such as "lootTables.crate_a" or "event". It is read by
        /// LootVersionAvailable and saved as the last category when the list is destroyed.
        /// </summary>
        private string mCategoryContextString;

        // to store scroll pos
        private string mCurrentCategory;

        // allow us to close dialog from lobby menu
        private bool mInitFromMenu;

        // version check for loot table items
        private int mCurrentLootVersion;

        protected override void Awake() {
            base.Awake();
        }

        /// <summary>
        /// Reads mBaseController, so it needs Init to have assigned it. Subscribes to completion on
        /// every blueprint controller the base controller holds at that moment.
        /// </summary>
        protected override void RegisterControllerEvents() {
            base.RegisterControllerEvents();

            if (Singleton<RootView>.Inst.BaseControl != null) {
                Singleton<RootView>.Inst.BaseControl.OnNewBlueprint += HandleOnNewBlueprint;
            }

            foreach (var b in mBaseController.FindAllObjectsOf<BlueprintController>()) {
                b.OnBlueprintComplete += HandleOnBlueprintComplete;
            }
        }

        /// <summary>
        /// Unsubscribes through the cached list, which also holds controllers added after Init.
        /// </summary>
        protected override void UnregisterControllerEvents() {
            base.UnregisterControllerEvents();

            if (Singleton<RootView>.Inst.BaseControl != null) {
                Singleton<RootView>.Inst.BaseControl.OnNewBlueprint -= HandleOnNewBlueprint;
            }

            foreach (var b in mBlueprintControllers) {
                b.OnBlueprintComplete -= HandleOnBlueprintComplete;
            }
        }

        /// <summary>
        /// The base controller, loot version and list are set before RegisterControllerEvents
        /// because it and its counterpart read them. A non-empty id opens, for example,
        /// "lootTables.crate_a" at once and sets mInitFromMenu, so back closes the dialog.
        /// </summary>
        public void Init(string lootTableId) {
            mBaseController = Singleton<RootView>.Inst.BaseControl;
            mCurrentLootVersion = Singleton<RootView>.Inst.BaseControl.GameFeatures.GetVersion("loot");
            mBlueprintControllers = new List<BlueprintController>();
            foreach (var b in mBaseController.FindAllObjectsOf<BlueprintController>()) {
                mBlueprintControllers.Add(b);
            }

            RegisterControllerEvents();

            if (!string.IsNullOrEmpty(lootTableId)) {
                mInitFromMenu = true;
                InitialiseItemSection(StringUtil.EmptyStringBuilder
                    .Append("lootTables.").Append(lootTableId).ToString());
            }
            else {
                InitialiseCategorySection();
            }
        }

        private void InitialiseCategorySection() {
            mDialogKeyRef = CATEGORY_KEY;
            mIsCategorySection = true;

            if (mHeaderContextLabel != null) {
                mHeaderContextLabel.SetText("[/s.dialog_blueprints_visual_title_value]");
            }

            // Each table id becomes a card path such as "lootTables.crate_a".
            var lootTables = Singleton<RootView>.Inst.BlueprintLootTables();
            var cardsList = new List<string>();
            foreach (var table in lootTables) {
                cardsList.Add(StringUtil.EmptyStringBuilder.Append("lootTables.").Append(table).ToString());
            }

            var eventBlueprints = Singleton<RootView>.Inst.EventBlueprints();

            // At most one "event" card is added: the loop stops at the first event blueprint with
            // a collected piece, and none is added if none has any.
            foreach (var bp in eventBlueprints) {
                var eventCtxPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(bp).ToString();
                var itemContext = GameData.Context.Root.Get(eventCtxPath);

                if (itemContext
                    .TryGetValue("instance.curPieces", out int blueprintCurPieces)) {
                    if (blueprintCurPieces > 0) {
                        cardsList.Add("event");
                        break;
                    }
                }
            }

            InitialiseCardsFromStrings(cardsList);
        }

        private void InitialiseItemSection(string contextPath) {
            mDialogKeyRef = ITEM_KEY;
            mIsCategorySection = false;

            mCategoryContextString = contextPath;
            mCurrentCategory = contextPath;

            // Removes every "lootTables." to form the title key. "lootTables.crate_a" gives
            // "[/s.blueprints_loot_table_title_crate_a]" and "event" gives
            // "[/s.blueprints_loot_table_title_event]".
            var categoryPath = StringUtil.EmptyStringBuilder
                .Append(contextPath)
                .Replace("lootTables.", string.Empty).ToString();
            if (mHeaderContextLabel != null) {
                mHeaderContextLabel.SetText(StringUtil.EmptyStringBuilder
                    .Append("[/s.blueprints_loot_table_title_").Append(categoryPath).Append("]").ToString());
            }

            var cardsList = new List<string>();
            // The event view lists, as "objects.<id>" paths, only event blueprints with at least
            // one piece collected.
            if (contextPath == "event") {
                var eventBlueprints = Singleton<RootView>.Inst.EventBlueprints();

                foreach (var bp in eventBlueprints) {
                    var eventCtxPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(bp).ToString();
                    var itemContext = GameData.Context.Root.Get(eventCtxPath);

                    if (itemContext
                        .TryGetValue("instance.curPieces", out int blueprintCurPieces)) {
                        if (blueprintCurPieces > 0) {
                            cardsList.Add(StringUtil.EmptyStringBuilder.Append("objects.").Append(bp).ToString());
                        }
                    }
                }
            }
            else {
                var lootTableGlobalCtx = GameData.Context.Root.Get(contextPath);
                // Children that are not contexts are skipped; each context child inside the loot
                // version window becomes "objects.<key>".
                foreach (var key in lootTableGlobalCtx.Keys) {
                    var itemContext = lootTableGlobalCtx.Exists(key) as GameData.Context;
                    if (itemContext != null) {
                        var minVersion = itemContext.GetValueOrElse("minVersion", 0);
                        var maxVersion = itemContext.GetValueOrElse("maxVersion", int.MaxValue);
                        // The window is inclusive, with defaults 0 and int.MaxValue. At version 5
                        // an item with minVersion 3 and maxVersion 5 is listed, while maxVersion 4
                        // or minVersion 6 drops it.
                        if (minVersion > mCurrentLootVersion || maxVersion < mCurrentLootVersion) {
                            continue;
                        }

                        cardsList.Add(StringUtil.EmptyStringBuilder.Append("objects.").Append(key).ToString());
                    }
                }
            }

            InitialiseCardsFromStrings(cardsList);
        }

        protected override void AddLoadingCard(string instance, int index) {
            // Category cards always load; item cards load only when LootVersionAvailable allows
            // their instance.
            if (mIsCategorySection || LootVersionAvailable(instance)) {
                base.AddLoadingCard(instance, index);
            }
        }

        /// <summary>
        /// Resets the scroll view, then rebuilds the list as the item view for the selected card's
        /// context path.
        /// </summary>
        protected override void HandleOnCardSelected(ScrollingCardController obj) {
            base.HandleOnCardSelected(obj);

            mScrollView.ResetPosition();
            InitialiseItemSection(obj.ContextPath);
        }

        /// <summary>
        /// In the item view, a card still loading is swapped for a blueprint card at the same
        /// position and loading index, faded in with zero duration. Any other card passed here is
        /// destroyed as a loading card.
        /// </summary>
        protected override void HandleOnCardFadedIn(ScrollingCardController obj) {
            if (mIsCategorySection) {
                base.HandleOnCardFadedIn(obj);
            }
            else {
                if (obj.IsLoading) {
                    var firstCard = AddCard(obj.InstanceString, mBlueprintCardPrefab);
                    firstCard.transform.localPosition = obj.gameObject.transform.localPosition;
                    firstCard.LoadingCardIndex = obj.LoadingCardIndex;
                    firstCard.FadeIn(0f);
                }
                else {
                    DestroyLoadingCard(obj);
                }
            }
        }

        protected override void ReplaceLoadingCard(LoadingCardController loadingCard) {
            if (mIsCategorySection) {
                base.ReplaceLoadingCard(loadingCard);
            }
            else {
                // Removing the ready handler first keeps OnLoadingCardReady from firing for this
                // loading card after it is replaced.
                loadingCard.OnLoadReady -= OnLoadingCardReady;
                var firstCard = AddCard(loadingCard.InstanceString, mBlueprintCardPrefab);
                firstCard.transform.localPosition = loadingCard.gameObject.transform.localPosition;
                firstCard.LoadingCardIndex = loadingCard.LoadingCardIndex;
                firstCard.FadeIn(0f);
            }
        }

        /// <summary>
        /// Looks the instance up under the open category and reads the loot version afresh, not the
        /// value cached in Init. An instance with no context child there counts as available.
        /// </summary>
        private bool LootVersionAvailable(string contextStr) {
            var categoryCtx = GameData.Context.Root.Get(mCategoryContextString);
            var currentVersion = Singleton<RootView>.Inst.BaseControl.GameFeatures.GetVersion("loot");
            var itemContext = categoryCtx.Exists(contextStr) as GameData.Context;
            if (itemContext != null) {
                var minVersion = itemContext.GetValueOrElse("minVersion", 0);
                var maxVersion = itemContext.GetValueOrElse("maxVersion", int.MaxValue);
                if (minVersion > currentVersion || maxVersion < currentVersion) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only blueprint cards are touched. A card is finished when its context has "cur" above 0,
        /// and discovered only when a matching controller is already in the cached list.
        /// </summary>
        protected override void SetupCardData(ScrollingCardController c, string contextStr) {
            var bpCard = c as HandheldBlueprintItemCard;

            if (bpCard != null) {
                // check if the bp is marked as complete
                var cardContext = GameData.Context.Root.Get(c.CardId);
                if (cardContext.TryGetValue("cur", out int value) && value > 0) {
                    bpCard.BlueprintFinished = true;
                }

                var bp = FindExistingBlueprintController(bpCard.CardId);

                if (bp != null) {
                    DiscoveredBlueprint(bpCard, bp);
                }
            }
        }

        private void DiscoveredBlueprint(HandheldBlueprintItemCard bc, BlueprintController bp) {
            bc.Controller = bp;
            bc.BlueprintDiscovered = true;
        }

        /// <summary>
        /// The controller is found by a base controller scan because it is not cached yet. Adding
        /// it lets later card setup, counts and unsubscribing see it, and a card already shown for
        /// it is marked discovered at once.
        /// </summary>
        private void HandleOnNewBlueprint(string name) {
            var itemCard = FindBlueprintItemCard(name);
            var bp = FindBlueprintController(name);

            if (bp != null) {
                bp.OnBlueprintComplete += HandleOnBlueprintComplete;
                mBlueprintControllers.Add(bp);

                if (itemCard != null) {
                    DiscoveredBlueprint(itemCard, bp);
                }
            }
        }

        /// <summary>
        /// Only the card whose id equals the name is marked finished and has its sprite faded in;
        /// no card, no effect.
        /// </summary>
        private void HandleOnBlueprintComplete(string name) {
            var itemCard = FindBlueprintItemCard(name);
            if (itemCard != null) {
                itemCard.BlueprintFinished = true;
                itemCard.FadeSpriteIn();
            }
        }

        /// <summary>
        /// Returns the first card with a matching id, or null when none matches or that card is not
        /// a blueprint card.
        /// </summary>
        private HandheldBlueprintItemCard FindBlueprintItemCard(string name) {
            for (var i = 0; i < mCardList.Count; i++) {
                if (mCardList[i].CardId == name) {
                    return mCardList[i] as HandheldBlueprintItemCard;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every object on the base controller, unlike FindExistingBlueprintController, which
        /// searches only the cached list.
        /// </summary>
        private BlueprintController FindBlueprintController(string id) {
            foreach (var bpCtrl in mBaseController.FindAllObjectsOf<BlueprintController>()) {
                if (bpCtrl.TypeId == id) {
                    return bpCtrl;
                }
            }

            return null;
        }

        private BlueprintController FindExistingBlueprintController(string id) {
            foreach (var bpCtrl in mBlueprintControllers) {
                if (bpCtrl.TypeId == id) {
                    return bpCtrl;
                }
            }

            return null;
        }

        /// <summary>
        /// For "event", only event blueprints with cur above 0 are counted, and the bare number is
        /// returned, such as "2". For a loot table the result is "unlocked/total", such as "3/10".
        /// The total counts each context child in the version window, and an item is unlocked only
        /// if a cached controller reports type.cur exactly 1.
        /// </summary>
        public string GetNumberUnlockedString(string category) {
            var cratesUnlocked = 0;
            var cratesTotal = 0;

            if (category == "event") {
                var eventBlueprints = Singleton<RootView>.Inst.EventBlueprints();

                foreach (var bp in eventBlueprints) {
                    var eventCtxPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(bp).ToString();
                    var itemContext = GameData.Context.Root.Get(eventCtxPath);

                    if (itemContext.TryGetValue("cur", out int value)) {
                        if (value > 0) {
                            cratesUnlocked++;
                        }
                    }
                }

                return cratesUnlocked.ToString();
            }

            var categoryGlobalCtx = GameData.Context.Root.Get(category);
            foreach (var key in categoryGlobalCtx.Keys) {
                var itemContext = categoryGlobalCtx.Exists(key) as GameData.Context;
                if (itemContext != null) {
                    var minVersion = itemContext.GetValueOrElse("minVersion", 0);
                    var maxVersion = itemContext.GetValueOrElse("maxVersion", int.MaxValue);
                    if (minVersion > mCurrentLootVersion || maxVersion < mCurrentLootVersion) {
                        continue;
                    }

                    var bpCont = FindExistingBlueprintController(key);
                    if (bpCont != null && bpCont.CurrentContext.TryGetValue("type.cur", out int value) && value == 1) {
                        cratesUnlocked++;
                    }

                    cratesTotal++;
                }
            }

            return StringUtil.EmptyStringBuilder.Append(cratesUnlocked.ToString())
                .Append("/").Append(cratesTotal.ToString()).ToString();
        }

        /// <summary>
        /// Counts the same way as the loot table branch of GetNumberUnlockedString.
        /// </summary>
        public float GetProgressBarFillAmount(string category) {
            var loadTableCtx = GameData.Context.Root.Get(category);

            var cratesUnlocked = 0;
            var cratesTotal = 0;


            foreach (var key in loadTableCtx.Keys) {
                var itemContext = loadTableCtx.Exists(key) as GameData.Context;
                if (itemContext != null) {
                    var minVersion = itemContext.GetValueOrElse("minVersion", 0);
                    var maxVersion = itemContext.GetValueOrElse("maxVersion", int.MaxValue);
                    if (minVersion > mCurrentLootVersion || maxVersion < mCurrentLootVersion) {
                        continue;
                    }

                    var bpCont = FindExistingBlueprintController(key);
                    if (bpCont != null && bpCont.CurrentContext.TryGetValue("type.cur", out int value) && value == 1) {
                        cratesUnlocked += 1;
                    }

                    cratesTotal += 1;
                }
            }

            // An empty or fully out-of-window table gives 0 instead of dividing by zero; 3 of 12
            // gives 0.25.
            return cratesTotal > 0 ? cratesUnlocked / (float) cratesTotal : 0;
        }

        /// <summary>
        /// Same test as the event card check in InitialiseCategorySection: true as soon as one
        /// event blueprint has a collected piece.
        /// </summary>
        public bool EventBlueprintAvailable() {
            var eventBlueprints = Singleton<RootView>.Inst.EventBlueprints();

            foreach (var bp in eventBlueprints) {
                var eventCtxPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(bp).ToString();
                var itemContext = GameData.Context.Root.Get(eventCtxPath);

                if (itemContext
                    .TryGetValue("instance.curPieces", out int blueprintCurPieces)) {
                    if (blueprintCurPieces > 0) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Without a settings path or scroll view nothing changes, and nothing changes either when
        /// no position was saved.
        /// </summary>
        protected override void SetScrollPos() {
            if (string.IsNullOrEmpty(mClientSettingsScrollPositionPath) || mScrollView == null) {
                return;
            }

            var panel = mScrollView.GetComponent<UIPanel>();
            var panelWidth = panel.GetViewSize().x;
            var totalWidth = GetTotalListWidth();

            if (Singleton<ClientSettingsManager>.Inst.TryGetSetting(mClientSettingsScrollPositionPath,
                out float horizPos)) {
                // The saved position applies in the category view, or in the item view only when
                // the saved last category equals the one shown. It is used only when the list is
                // wider than the panel; otherwise the bar goes to 0.
                if (mIsCategorySection || (
                        !string.IsNullOrEmpty(mClientSettingsLastCategoryPath) &&
                        !string.IsNullOrEmpty(mCurrentCategory) &&
                        Singleton<ClientSettingsManager>.Inst.TryGetSetting(
                            mClientSettingsLastCategoryPath, out string lastCategory) &&
                        lastCategory == mCurrentCategory)) {
                    if (totalWidth > panelWidth) {
                        mScrollView.horizontalScrollBar.value = horizPos;
                    }
                    else {
                        mScrollView.horizontalScrollBar.value = 0;
                    }
                }
                else {
                    mScrollView.horizontalScrollBar.value = 0;
                }
            }
        }

        /// <summary>
        /// In the item view, records the open category so SetScrollPos can later tell whether the
        /// saved position belongs to it.
        /// </summary>
        protected override void DestroyCardList() {
            base.DestroyCardList();

            if (!mIsCategorySection && !string.IsNullOrEmpty(mClientSettingsLastCategoryPath) &&
                !string.IsNullOrEmpty(mCategoryContextString)) {
                Singleton<ClientSettingsManager>.Inst.SetSetting(mClientSettingsLastCategoryPath, mCategoryContextString);
            }
        }

        /// <summary>
        /// Closes when showing categories or when opened straight into a table from the menu.
        /// Otherwise it tears down the item list, which records the last category, and returns to
        /// the category view.
        /// </summary>
        public override void BackButtonClose() {
            if (mIsCategorySection || mInitFromMenu) {
                Close();
            }
            else {
                DestroyCardList();
                mScrollView.ResetPosition();
                InitialiseCategorySection();
            }
        }
    }
}
