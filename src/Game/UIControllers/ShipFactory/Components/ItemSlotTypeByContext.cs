/*
 * Drives one entry of the ship-factory item scroller from a context path in the global Context
 * tree. Init stores the path, derives the item's id and category, and then does one of two things:
 * it assigns the drop slots the item may be dragged into, or it disables the item and hooks
 * blueprint or research completion events. RefreshItemState runs on consumable bind updates and on
 * blueprint completion; it repeats the same equip test and toggles the enabled state.
 * DisplayCanResearchBreadcrumb then reads research queue and requirement values to pick a
 * ResearchState and to show the alert icon and progress slider, which ResearchButtonText and
 * ResearchContext expose to callers. Subscriptions made along the way are removed on re-init and
 * in OnTaldevexDestroy.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.BlueprintPopupDialog.Mobile;
using Game.UIControllers.TBar.Components;
using Game.Utils;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.ShipFactory.Components
{
    public class ItemSlotTypeByContext : Item
    {
        [SerializeField]
        UISprite mGlowSprite = null;
        [SerializeField]
        UISprite mAlertIcon = null;
        [SerializeField]
        ContextPathComponent mProgressSliderPath = null;

        [SerializeField]
        GameObject m_ContextInstancedItemSprite = null;

        [SerializeField]
        GameObject m_CodeInstancedItemSprite = null;

        [SerializeField]
        ContextBindDispatchComponent m_ConsumableBindsDispatch = null;

        /// <summary>
        /// Item id taken from the second dot-separated segment of the context path; set in
        /// InitSlotTypeByContext.
        /// </summary>
        string mId = null;
        /// <summary>
        /// Lab whose OnResearchComplete this item is subscribed to; before a new lab is assigned,
        /// the handler is removed from the old one.
        /// </summary>
        ModuleController mResearchModule = null;

        /// <summary>
        /// Button texts and alert sprites for each ResearchState; the texts are passed on unchanged
        /// through ResearchButtonText, and NotResearchable maps to an empty text.
        /// </summary>
        static string CAN_RESEARCH_TEXT = "[/s.dialog_modulecontextmenus_ModuleContextMenuBuildResearchAccel_research_value]";
        static string CAN_RESEARCH_SPRITE = "ui_icons_status_alert_big";

        static string RESEARCH_BUSY_TEXT = "[/s.mobile_research_busy]";
        static string RESEARCH_BUSY_SPRITE = "ui_icons_status_progress_alert_big";

        static string RESEARCHING_TEXT = "[/s.mobile_research_researching]";
        static string RESEARCHING_SPRITE = "ui_icons_status_progress_big";

        static string CANT_RESEARCH_TEXT = string.Empty;

        public string Id
        {
            get { return mId; }
        }

        public enum ResearchState // make sure we display stuff in proper order
        {
            CanResearch,
            Researching,    // being researched by normal lab
            ResearchBusy,   // another item in same category is researching
            NotResearchable // one of the pre-reqs are not researched to required level yet
        }

        /// <summary>
        /// Written only by DisplayCanResearchBreadcrumb; stays NotResearchable until the first
        /// evaluation sets it.
        /// </summary>
        ResearchState mResearchState = ResearchState.NotResearchable;
        public ResearchState ItemResearchState
        {
            get
            {
                return mResearchState;
            }
        }

        /// <summary>
        /// Context path of the lab's building node while the item is Researching or ResearchBusy,
        /// otherwise empty; like the state, it is left untouched when the breadcrumb update exits
        /// early for items with a displayed consumable count.
        /// </summary>
        string mResearchContext = string.Empty;
        public string ResearchContext
        {
            get
            {
                return mResearchContext;
            }
        }

        public string ResearchButtonText
        {
            get
            {
                // Maps the current state to its text; NotResearchable falls to the default branch.
                switch (mResearchState)
                {
                    case ResearchState.CanResearch:
                    {
                        return CAN_RESEARCH_TEXT;
                    }
                    case ResearchState.ResearchBusy:
                    {
                        return RESEARCH_BUSY_TEXT;
                    }
                    case ResearchState.Researching:
                    {
                        return RESEARCHING_TEXT;
                    }
                    default:
                    {
                        return CANT_RESEARCH_TEXT;
                    }
                }
            }
        }

        /// <summary>
        /// Full context path passed to Init; later queries re-read the live values from
        /// Context.Root through it rather than keeping the Context object.
        /// </summary>
        string mRawContext = null;

        /// <summary>
        /// Lazily filled list of the BlueprintControllers found under the current root controller;
        /// built on the first lookup and reused for all later ones.
        /// </summary>
        List<BlueprintController> mBlueprintControllers = null;
        BlueprintController mCurrentBlueprintController = null;

        /// <summary>
        /// Set in InitSlotTypeByContext for non-equippable items that are blueprints or created by
        /// one; IsBlueprint also requires that a matching controller was found.
        /// </summary>
        bool mIsBlueprint = false;

        public bool IsBlueprint
        {
            get
            {
                return mIsBlueprint && mCurrentBlueprintController != null;
            }
        }

        public UISprite AlertIcon
        {
            get
            {
                return mAlertIcon;
            }
        }

        public override void Init(string item, ItemScrollerManager manager, bool bItem)
        {
            base.Init(item, manager, bItem);

            // The glow starts hidden; Select and SetGlow turn it on later.
            if (mGlowSprite != null)
            {
                NGUITools.SetActive(mGlowSprite.gameObject, false);
            }

            // Both instance sprites start hidden; OnPickupItem and IsToken show one of them.
            ChangeGameObjectVisibility(m_ContextInstancedItemSprite, false);
            ChangeGameObjectVisibility(m_CodeInstancedItemSprite, false);

            if (m_ConsumableBindsDispatch != null)
            {
                // Removing before adding keeps exactly one subscription when a reused item is
                // initialised again, so one bind update does not refresh it twice.
                m_ConsumableBindsDispatch.OnBindUpdate -= this.OnConsumableCountChange;
                m_ConsumableBindsDispatch.OnBindUpdate += this.OnConsumableCountChange;
            }

            // Runs last because it reads the context and may disable the item or hook completion
            // events.
            InitSlotTypeByContext(item);
        }

        // For inventory
        public override void Init(string item, ItemScrollerManager manager, ItemSlot fromSlot)
        {
            // Same setup as the other overload, except that the glow sprite is left as it is.
            base.Init(item, manager, fromSlot);

            ChangeGameObjectVisibility(m_ContextInstancedItemSprite, false);
            ChangeGameObjectVisibility(m_CodeInstancedItemSprite, false);

            if (m_ConsumableBindsDispatch != null)
            {
                m_ConsumableBindsDispatch.OnBindUpdate -= this.OnConsumableCountChange;
                m_ConsumableBindsDispatch.OnBindUpdate += this.OnConsumableCountChange;
            }

            InitSlotTypeByContext(item);
        }

        /*
         * Figure out if the item in question should appear in the item scroller.
         */
        bool CanEquipItem(Context c)
        {
            // Every key defaults to 0 when missing, so an item with no context values fails every
            // clause except the mSlot check.
            int cb = c.GetValueOrElse("cb", 0);
            bool hasConsumableInstances = c.GetValueOrElse("consumableContext.displayCount", 0) > 0;
            bool hasPersistentInstances = c.GetValueOrElse("cur", 0) >= c.GetValueOrElse("max", 0);
            hasPersistentInstances = false; // no more persistent instances
            bool numFreeGreaterThanZero = c.GetValueOrElse("numFree", 0) > 0;

            // && binds tighter than ||, so the item is equippable when cb is 1, displayCount is
            // positive (the persistent flag is always false here), mSlot is set, or numFree is
            // positive; e.g. cb 0, displayCount 0 and numFree 2 gives true.
            return cb == 1 || hasConsumableInstances && !hasPersistentInstances || mSlot != null || numFreeGreaterThanZero;
        }

        void InitSlotTypeByContext(string context)
        {
            // Stored for RefreshItemState, ResearchUnavailable and the breadcrumb, which all
            // re-read the context through it.
            mRawContext = context;
            mIsBlueprint = false;

            // Detaches from the controller of a previous item when this slot is reused, so that
            // controller's completion no longer refreshes this item.
            if (mCurrentBlueprintController != null)
            {
                mCurrentBlueprintController.OnBlueprintComplete -= OnBlueprintComplete;
                mCurrentBlueprintController = null;
            }
            // Needs at least one dot in the path and an id of at least three characters; e.g. the
            // path "x.ABC012" gives id "ABC012" and category "ABC".
            mId = context.Split('.')[1];
            CurrentCategory = mId.Substring(0, mId.Length - 3); // remove the 000 - 999 suffixes added by HangarController

            Context c = Context.Root.Get(context);
            int sortOrder;

            // The GameObject name becomes the sort order padded to seven digits, e.g. 42 becomes
            // "0000042", so ordering by name matches numeric order; without a sortOrder the name
            // is left unchanged.
            if (c.TryGetValue("sortOrder", out sortOrder))
            {
                name = sortOrder.ToString("0000000");
            }

            // Equippable items get their drop slots; the others stay disabled and may be watched
            // so they update when their blueprint or research finishes.
            if (CanEquipItem(c))
            {
                DetermineTabGroup(c);
            }
            else
            {
                string type;
                c.TryGetValue("type", out type);

                if (BlueprintHelper.IsBlueprintOrCreatedByBlueprint(c))
                {
                    mIsBlueprint = true;

                    // The blueprint controller's TypeId is the item type with a "BLU_" prefix.
                    string blueprintId = "BLU_" + type;
                    mCurrentBlueprintController = FindBlueprintController(blueprintId);

                    if (mCurrentBlueprintController != null)
                    {
                        // When no controller matches, the item stays flagged as a blueprint, but
                        // IsBlueprint reports false.
                        mCurrentBlueprintController.OnBlueprintComplete += OnBlueprintComplete;
                    }
                }
                else
                {
                    string techType;
                    
                    c.TryGetValue("techType", out techType);
                    
                    // The lab module is looked up by "research_" plus the item's techType.
                    ModuleController lab = Singleton<Entity.RootView>.Inst.BaseControl.GetCurrentBuildingModule("research_" + techType);

                    string researchingType;

                    // search in the buildqueue for research for a researching id that is the same as the item that is in question
                    if (lab != null && Context.Root.TryGetValue("buildqueues.research_" + techType + ".building.researching.researchItem.type", out researchingType) && !string.IsNullOrEmpty(researchingType) && type == researchingType)
                    {
                        // The lab's completion event is hooked only when this item's type is the
                        // one currently in that lab's queue, and it replaces any earlier lab
                        // subscription.
                        if (mResearchModule != null)
                        {
                            mResearchModule.OnResearchComplete -= OnResearchComplete;
                        }
                        
                        mResearchModule = lab;
                        mResearchModule.OnResearchComplete += OnResearchComplete;
                    }
                }
                

                // Non-equippable items are disabled here; RefreshItemState enables them again once
                // the equip test passes.
                SetEnabled(false);
            }

            // Runs after both branches so the alert icon matches the new context.
            DisplayCanResearchBreadcrumb();
        }


        void OnBlueprintComplete(string blueprint)
        {
            // A finished blueprint can change the context values, so the whole equip and
            // breadcrumb evaluation is redone.
            RefreshItemState();
        }

        /// <summary>
        /// Called when research of this item is started from outside; the handler is removed from
        /// the old lab first, so only one lab event stays hooked.
        /// </summary>
        public void StartResearchingItem(ModuleController lab)
        {
            if(mResearchModule != null)
            {
                mResearchModule.OnResearchComplete -= OnResearchComplete;
            }

            mResearchModule = lab;
            mResearchModule.OnResearchComplete += OnResearchComplete;
        }

        void OnResearchComplete(string id)
        {
            // Only detaches the handler; mResearchModule keeps the lab reference, and no refresh
            // is triggered here.
            if (mResearchModule != null)
            {
                mResearchModule.OnResearchComplete -= OnResearchComplete;
            }            
        }

        /////////////////////////////////////////////////////////////////////
        // Consumable instance handling
        /////////////////////////////////////////////////////////////////////

        /** This is called from the update biding to refresh our state from the backend **/
        void OnConsumableCountChange(Context context)
        {
            // RefreshItemState is the spot for refereshing item state
            RefreshItemState();
        }

        public override void RefreshItemState()
        {
            // Re-reads the live context so changes pushed by bindings are seen.
            Context c = Context.Root.Get(mRawContext);

            if(CanEquipItem(c))
            {
                // We could be updating our state while we're sitting in the HANG component free roaming state
                // In this case then we need to determine what tab group we're suppose to be assigned too
                DetermineTabGroup(c);

                // Unlike InitSlotTypeByContext, this path also re-enables the item.
                SetEnabled(true);
            }
            else
            {
                SetEnabled(false);
            }

            // The breadcrumb is recalculated after every refresh, whatever the equip result.
            DisplayCanResearchBreadcrumb();
        }

        public bool ResearchUnavailable()
        {
            Context c = Context.Root.Get(mRawContext);
            string requirement;

            // The requirement object id is "RES_" plus the item type; e.g. type "X" checks
            // objects.RES_X.cb and objects.RES_X.cur.
            if (c.TryGetValue("type", out requirement) && !string.IsNullOrEmpty(requirement))
            {
                requirement = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("RES_").Append(requirement).ToString();
            }

            int reqCount;
            int reqCur;
            int count;

            // Returns false when the requirement is owned (cb 1) and its cur is 0, or when the
            // item itself has cb 1; a missing key makes its clause false, and every other case
            // returns true.
            if ((Context.Root.TryGetValue(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("objects.").Append(requirement).Append(".cb").ToString(), out reqCount) && reqCount == 1 && Context.Root.TryGetValue(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("objects.").Append(requirement).Append(".cur").ToString(), out reqCur) && reqCur == 0)
                || (c.TryGetValue("cb", out count) && count == 1))
            {
                return false;
            }

            return true;
        }

        public bool HasInstance()
        {
            Context c = Context.Root.Get(mRawContext);
            // Uses consumableContext.count, not displayCount as the equip test and the breadcrumb
            // do.
            return c.GetValueOrElse("consumableContext.count", 0) > 0;
        }

        public bool IsPersistentComponent()
        {
            Context c = Context.Root.Get(mRawContext);
            // Delegates to PersistentComponentController with the live context.
            return PersistentComponentController.IsPersistentComponent(c);
        }

        /////////////////////////////////////////////////////////////////////
        // Research state handling
        /////////////////////////////////////////////////////////////////////

        void DisplayCanResearchBreadcrumb()
        {
            // Both widgets are required; without either one the research state is not updated at
            // all.
            if (mAlertIcon == null || mProgressSliderPath == null)
            {
                return;
            }

            // The slider is hidden by default and shown again only in the Researching and
            // ResearchBusy branches.
            NGUITools.SetActive(mProgressSliderPath.gameObject, false);

            Context c = Context.Root.Get(mRawContext);

            // IF we have a token response
            if (c.GetValueOrElse("consumableContext.displayCount", 0) > 0)
            {
                // Items with a displayed consumable count show no alert and keep their previous
                // ResearchState and ResearchContext.
                if (mAlertIcon != null)
                {
                    NGUITools.SetActive(mAlertIcon.gameObject, false);
                }

                return;
            }
            // This item is exists in our hangar for use
            // Or we don't have it (cb == 0) and don't have the research item (reqCount == 0)
            int count = c.GetValueOrElse("cb", 0);
            string requirement = c.GetValueOrElse("type", string.Empty);
            int reqCount;

            if (!string.IsNullOrEmpty(requirement))
            {
                requirement = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("RES_").Append(requirement).ToString();
            }

            // reqCount is the cb of the RES_ requirement object (0 when missing), and count is the
            // item's own cb.
            reqCount = Context.Root.GetValueOrElse(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("objects.").Append(requirement).Append(".cb").ToString(), 0);

            string techType = c.GetValueOrElse("techType", string.Empty);
            // Unlike the check in InitSlotTypeByContext, this compares the queue's researching
            // type with the RES_ requirement id rather than with the item type.
            string researchType = Context.Root.GetValueOrElse(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("buildqueues.research_").Append(techType).Append(".building.researching.type").ToString(), string.Empty);   // grab the current type from the HUD context return value if not a blank string then this will return what the researching item is
            
            // Check if item is being researched
            if (!string.IsNullOrEmpty(techType) && !string.IsNullOrEmpty(researchType))
            {
                // check if this item is the one being researched
                if (!string.IsNullOrEmpty(requirement) && requirement == researchType)
                {
                    // Researching: the queued type equals this item's requirement id, and the
                    // progress slider is bound to that lab's research node.
                    mResearchContext = "/buildqueues.research_" + techType + ".building";
                    mResearchState = ResearchState.Researching;

                    NGUITools.SetActive(mAlertIcon.gameObject, true);
                    mAlertIcon.spriteName = RESEARCHING_SPRITE;

                    NGUITools.SetActive(mProgressSliderPath.gameObject, true);
                    mProgressSliderPath.Path = "/buildqueues.research_" + techType + ".building.research";
                    return;
                }
                else if (count == 0 && reqCount == 1) // Check if the item can be researched and another item in the same category is already being researched
                {
                    // ResearchBusy: the lab for this techType holds something else, while the item
                    // is not owned (cb 0) and its requirement is (reqCount 1).
                    mResearchContext = "/buildqueues.research_" + techType + ".building";
                    mResearchState = ResearchState.ResearchBusy;

                    NGUITools.SetActive(mAlertIcon.gameObject, true);
                    mAlertIcon.spriteName = RESEARCH_BUSY_SPRITE;

                    NGUITools.SetActive(mProgressSliderPath.gameObject, true);
                    mProgressSliderPath.Path = "/buildqueues.research_" + techType + ".building.research";
                    return;
                }
            } 

            //Otherwise, no other item in the same category is being researched so we can research the item (if we have the requirement). Set the state to CanResearch
            {
                // Reached when techType is empty, when nothing is queued for it, or when something
                // is queued but neither branch above matched.
                mResearchContext = string.Empty;

                // The busy case has already returned, so count 0 with reqCount 1 here means
                // nothing is being researched for this techType; e.g. cb 0 with RES_ cb 1 gives
                // CanResearch.
                if (count == 0 && reqCount == 1)
                {
                    if (mAlertIcon != null)
                    {
                        mResearchState = ResearchState.CanResearch;
                        mAlertIcon.spriteName = CAN_RESEARCH_SPRITE;
                        NGUITools.SetActive(mAlertIcon.gameObject, true);
                    }
                }
                else if (mAlertIcon != null)
                {
                    string dependsOn;
                    bool isRequiredResearched = false;

                    // dependsOn is a comma-separated list of context paths; a dependency whose
                    // filter lacks "Blueprint" and whose cur is 1 counts as the required research
                    // being done.
                    if (c.TryGetValue("dependsOn", out dependsOn) && !string.IsNullOrEmpty(dependsOn))
                    {
                        string[] dependees = dependsOn.Split(',');
                        var dependants = new List<string>(dependees);

                        for (int i = 0; i < dependants.Count; ++i)
                        {

                            Context dependantContext = Context.Root.Get(dependants[i]);

                            if (dependantContext != null)
                            {
                                string filter;
                                dependantContext.TryGetValue("filter", out filter);
                                int cur;
                                dependantContext.TryGetValue("cur", out cur);

                                if (!filter.Contains("Blueprint") && cur == 1)
                                {
                                    isRequiredResearched = true;
                                }
                            }
                        }
                    }

                    // The blueprint controller is also looked up lazily here, so items set up
                    // through the equippable path can still reach CanResearch; the handler is
                    // removed before being added, which avoids a double subscription.
                    if (mCurrentBlueprintController == null)
                    {
                        string type = c.GetValueOrElse("type", string.Empty);
                        mCurrentBlueprintController = FindBlueprintController("BLU_" + type);

                         if (mCurrentBlueprintController != null)
                         {
                            mCurrentBlueprintController.OnBlueprintComplete -= OnBlueprintComplete;
                            mCurrentBlueprintController.OnBlueprintComplete += OnBlueprintComplete;
                         }
                    }

                    //If we don't have the blueprint, BUT we have the requirement, set the state to CanResearch
                    if (BlueprintHelper.IsBlueprintOrCreatedByBlueprint(c) && (count == 0) && isRequiredResearched && mCurrentBlueprintController != null)
                    {
                        // Blueprint items reach CanResearch only when they are unowned, a
                        // dependency is researched and their controller exists; every other case
                        // becomes NotResearchable with the icon hidden.
                        mResearchState = ResearchState.CanResearch;
                        mAlertIcon.spriteName = CAN_RESEARCH_SPRITE;
                        NGUITools.SetActive(mAlertIcon.gameObject, true);
                    }
                    else //Otherwise, set the state to NotResearchable
                    {
                        mResearchState = ResearchState.NotResearchable;
                        NGUITools.SetActive(mAlertIcon.gameObject, false);
                    }
                }
            }
        }
        /////////////////////////////////////////////////////////////////////
        // Destroy
        /////////////////////////////////////////////////////////////////////

        protected override void OnTaldevexDestroy()
        {
            // Removes each subscription this item made, so the controllers and the dispatcher stop
            // calling into a destroyed object.
            if(mCurrentBlueprintController != null)
            {
                mCurrentBlueprintController.OnBlueprintComplete -= OnBlueprintComplete;
            }

            if (mResearchModule != null)
            {
                mResearchModule.OnResearchComplete -= OnResearchComplete;
            }

            if (m_ConsumableBindsDispatch != null)
            {
                m_ConsumableBindsDispatch.OnBindUpdate -= this.OnConsumableCountChange;
            }

            base.OnTaldevexDestroy();
        }

        /////////////////////////////////////////////////////////////////////
        // Blueprint
        /////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Determines the tab group.
        /// </summary>
        /// <param name="c">Item context.</param>
        void DetermineTabGroup(Context c)
        {
            // Only the first code found in equipSlotRestriction is used, checked in the order AM,
            // SP, HI, DC, HA, EX, MG; e.g. a value containing both "HI" and "EX" maps to HI only.
            List<TBarHelper.SLOT_TYPE> arr = new List<TBarHelper.SLOT_TYPE>();
            string slotRestriction;
            c.TryGetValue("equipSlotRestriction", out slotRestriction);

            // A null or empty restriction leaves mAcceptableDropSlots as it was.
            if (slotRestriction != string.Empty && slotRestriction != null)
            {
                if (slotRestriction.Contains("AM"))
                {
                    arr.Add(TBarHelper.SLOT_TYPE.AM);
                }
                else if (slotRestriction.Contains("SP"))
                {
                    arr.Add(TBarHelper.SLOT_TYPE.SP);
                }
                else if (slotRestriction.Contains("HI"))
                {
                    arr.Add(TBarHelper.SLOT_TYPE.HI);
                }
                else if (slotRestriction.Contains("DC"))
                {
                    arr.Add(TBarHelper.SLOT_TYPE.DC);
                }
                else if (slotRestriction.Contains("HA"))
                {
                    arr.Add(TBarHelper.SLOT_TYPE.HA);
                }
                else if (slotRestriction.Contains("EX"))
                {
                    arr.Add(TBarHelper.SLOT_TYPE.EX);
                }
                else if (slotRestriction.Contains("MG"))
                {
                    arr.Add(TBarHelper.SLOT_TYPE.MG);
                }
                else
                {
                    // Any other non-empty restriction accepts the six slot types AR, DP, FL, RU,
                    // BW and LB.
                    arr.Add(TBarHelper.SLOT_TYPE.AR);
                    arr.Add(TBarHelper.SLOT_TYPE.DP);
                    arr.Add(TBarHelper.SLOT_TYPE.FL);
                    arr.Add(TBarHelper.SLOT_TYPE.RU);
                    arr.Add(TBarHelper.SLOT_TYPE.BW);
                    arr.Add(TBarHelper.SLOT_TYPE.LB);                    
                }

                mAcceptableDropSlots = arr.ToArray();
            }
        }

        void InitControllers()
        {
            // Built once per item, so controllers created after the first lookup are not included.
            if (mBlueprintControllers == null)
            {
                mBlueprintControllers = new List<BlueprintController>();

                foreach (BlueprintController controller in Singleton<RootView>.Inst.CurrentController.FindAllObjectsOf<BlueprintController>())
                {
                    mBlueprintControllers.Add(controller);
                }
            }
        }

        BlueprintController FindBlueprintController(string id)
        {
            // Linear search of the cached list by TypeId; returns null when none matches.
            if (mBlueprintControllers == null)
            {
                InitControllers();
            }

            for (int i = 0; i < mBlueprintControllers.Count; i++)
            {
                if (mBlueprintControllers[i].TypeId == id)
                {
                    return mBlueprintControllers[i];
                }
            }

            return null;
        }

        public void SetGlow(bool glowOn)
        {
            // Toggles the glow directly, without changing the selected state or playing the tween.
            if (mGlowSprite != null)
            {
                NGUITools.SetActive(mGlowSprite.gameObject, glowOn);
            }
        }

        public override void Select(bool select)
        {
            // Repeated calls with the same value return early, so the glow and the tween are not
            // replayed.
            if (mSelected == select)
            {
                return;
            }

            if (mGlowSprite != null)
            {
                NGUITools.SetActive(mGlowSprite.gameObject, select);
            }

            if (mTween != null)
            {
                // The tween plays forward on select and in reverse on deselect; the early return
                // ensures that one of these branches applies.
                if (mSelected && !select)
                {
                    mTween.PlayReverse();
                }
                else if (!mSelected && select)
                {
                    mTween.PlayForward();
                }
            }

            // Base Select runs last, after the transition checks that read the old mSelected.
            base.Select(select);
        }

        public void DisableCollider()
        {
            // Disables the BoxCollider on this object, so it no longer takes part in collider
            // hits.
            gameObject.GetComponent<BoxCollider>().enabled = false;
        }

        public void ChangeGameObjectVisibility(GameObject obj, bool isVisible)
        {
            if(obj != null)
            {
                // Tolerates null because both instance sprites are optional serialized references.
                obj.SetActive(isVisible);
            }
            
        }

        public override void OnPickupItem()
        {
            // Picking up shows the context sprite and hides the code sprite before the base
            // handling runs.
            ChangeGameObjectVisibility(m_ContextInstancedItemSprite, true);
            ChangeGameObjectVisibility(m_CodeInstancedItemSprite, false);

            base.OnPickupItem();
        }

        public void IsToken(bool token)
        {
            // The context sprite is always hidden, and the code sprite follows the token flag.
            ChangeGameObjectVisibility(m_ContextInstancedItemSprite, false);
            ChangeGameObjectVisibility(m_CodeInstancedItemSprite, token);
        }
    }
}
