/*
 * Builds the store's blueprint switches from the loot tables named by
 * RootView.BlueprintLootTables, plus an "Event" category, and tracks their discovery, piece counts
 * and completion through BlueprintController events. Start does the loading once. It subscribes to
 * base, controller and dialog-refresh events. It can narrow the list to a single loot table when
 * OpenBlueprintId matches that table's "type.type", and it creates and marks the switches. It then
 * initialises them, selects the opened blueprint and sets mInitialised. From then on Update runs
 * the completable filter once and carries out any requested re-layout one frame late. The event
 * handlers update single switches, and OnTaldevexDestroy removes every subscription.
 */
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;

using System.Collections.Generic;
using System.Text;

using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintsTabController : TabContent
    {
        public MultiStateButton mCompletableBlueprintsSwitch;
        public BlueprintCategoryManager mListManager;
        public UIAnchor mContentAnchor;
        [SerializeField]
        private GameObject mNoCompleteableBlueprintLabel;

        private BaseController mBaseController;
        /// <summary>
        /// Owned blueprint controllers this tab is subscribed to; a switch whose key has no
        /// controller here is shown as undiscovered.
        /// </summary>
        private List<BlueprintController> mBlueprintControllers;
        private StoreDialogController mStoreDialogController;
        /// <summary>
        /// Set at the end of Start; until then Update does nothing.
        /// </summary>
        private bool mInitialised;
        /// <summary>
        /// Together with mWait, this delays a re-layout: RepositionTable sets mWait to 0, the next
        /// Update raises it to 1, and the Update after that performs the reposition.
        /// </summary>
        private bool mReposition;
        private int mWait;
        /// <summary>
        /// When set, only blueprints from this loot table are listed and the Event category is
        /// skipped.
        /// </summary>
        private string mSpecificLootTable;
        /// <summary>
        /// One-shot flag so that the first Update after Start applies the completable-blueprints
        /// filter.
        /// </summary>
        private bool mInitToggle;

        protected virtual void Start()
        {
            mListManager.mDialog = mDialogController;

            mBaseController = Singleton<RootView>.Inst.BaseControl;
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBlueprint += NewBlueprint;
            }

            mBlueprintControllers = new List<BlueprintController>();
            foreach (BlueprintController blueprint in mBaseController.FindAllObjectsOf<BlueprintController>())
            {
                blueprint.OnNumberOfPiecesChanged += BlueprintDataChanged;
                blueprint.OnBlueprintComplete += BlueprintComplete;
                mBlueprintControllers.Add(blueprint);
            }

            // The owning dialog supplies OpenBlueprintId and the OnRefreshBlueprints event, which
            // re-runs the filter.
            mStoreDialogController = mDialogController as StoreDialogController;
            mStoreDialogController.OnRefreshBlueprints += RefreshBlueprints;

            //Load all the blueprints
            Context templates = Context.Root.Get("lootTables");
            ContextList items = templates.Exists("items") as ContextList;

            // OpenBlueprintId is compared here with loot table type names, and later, once an
            // "objects." prefix is removed, with blueprint ids.
            if (!string.IsNullOrEmpty(mStoreDialogController.OpenBlueprintId) && items != null)
            {
                //Find Template with Item Type to only show specific blueprints
                foreach (object child in items.GetValueIterator())
                {
                    Context template = child as Context;
                    if (template != null && template.GetValueOrElse("type.type", string.Empty) is string tableName && tableName == mStoreDialogController.OpenBlueprintId)
                    {
                        mSpecificLootTable = tableName;
                        break;
                    }
                }
            }

            string[] blueprintTableList = Singleton<RootView>.Inst.BlueprintLootTables();

            //Create the category switches then individual blueprint switches
            foreach (string blueprintTable in blueprintTableList)
            {
                Context catTable = templates.Get(blueprintTable);

                // The processed localised description is passed as both the category argument and
                // the label, and GetSwitch later finds the switch by the same description and
                // path.
                string tableDesc = templates.Process(StringUtil.EmptyStringBuilder.Append("[/s.blueprints_loot_table_description_").Append(blueprintTable).Append("]").ToString());

                foreach (string blueprintKey in catTable.Keys)
                {
                    if (catTable.Exists(blueprintKey) is Context)
                    {
                        // This passes when no specific table was chosen, or when the chosen one is
                        // this table.
                        if (string.IsNullOrEmpty(mSpecificLootTable) || (!string.IsNullOrEmpty(mSpecificLootTable) && mSpecificLootTable == blueprintTable))
                        {
                            BlueprintController controller = FindBlueprintController(blueprintKey);

                            string contextPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(blueprintKey).ToString();

                            mListManager.AddSwitch(tableDesc, contextPath, tableDesc);

                            Blueprint blueprint = mListManager.GetSwitch(tableDesc, contextPath) as Blueprint;
                            if (blueprint != null)
                            {
                                // The optional "<key>.minVersion" and "<key>.maxVersion" values in
                                // the table set the switch's loot version range; when they are
                                // absent the switch keeps its own values.
                                if (catTable.TryGetValue(StringUtil.EmptyStringBuilder.Append(blueprintKey).Append(".minVersion").ToString(), out int minVersion))
                                {
                                    blueprint.LootVersion = minVersion;
                                }
                                if (catTable.TryGetValue(StringUtil.EmptyStringBuilder.Append(blueprintKey).Append(".maxVersion").ToString(), out int maxVersion))
                                {
                                    blueprint.MaxLootVersion = maxVersion;
                                }

                                Context blueprintContext = Context.Root.Get(contextPath);

                                blueprintContext.TryGetValue("cur", out int currentBpPieces);
                                // A positive "cur" piece count marks the blueprint as finished.
                                if (currentBpPieces > 0)
                                {
                                    blueprint.BlueprintFinished = true;
                                }

                                // Owned blueprints show the switch; unowned ones show the
                                // undiscovered overlay instead.
                                if (controller != null)
                                {
                                    blueprint.SwitchButton.SetActive(true);
                                    blueprint.Undiscovered.SetActive(false);
                                    blueprint.BlueprintDiscovered = true;
                                }
                                else
                                {
                                    blueprint.SwitchButton.SetActive(false);
                                    blueprint.Undiscovered.SetActive(true);
                                }
                            }
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(mSpecificLootTable))
            {
                bool addEventTab = false;

                //Load Event blueprint
                string[] eventBlueprints = Singleton<RootView>.Inst.EventBlueprints();

                foreach (string eventBlueprint in eventBlueprints)
                {
                    string contextPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(eventBlueprint).ToString();

                    Context blueprintContext = Context.Root.Get(contextPath);

                    // Event blueprints read "instance.curPieces" rather than "cur"; only positive
                    // counts are listed, and every one listed is marked finished.
                    blueprintContext.TryGetValue("instance.curPieces", out int curEventBP);

                    if (curEventBP > 0)
                    {
                        if (!addEventTab)
                        {
                            addEventTab = true;
                        }

                        BlueprintController controller = FindBlueprintController(eventBlueprint);

                        mListManager.AddSwitch("Event", contextPath, "[/s.event]");

                        Blueprint blueprint = mListManager.GetSwitch("Event", contextPath) as Blueprint;
                        blueprint.BlueprintFinished = true;

                        if (controller != null)
                        {
                            blueprint.SwitchButton.SetActive(true);
                            blueprint.Undiscovered.SetActive(false);
                            blueprint.BlueprintDiscovered = true;
                            // Naming the switch by objectorder + 1000 (order 5 gives "1005") keeps
                            // names the same length for orders 0 to 8999, so an ordering by name
                            // matches numeric order.
                            int order = controller.CurrentContext.GetValueOrElse("type.objectorder", 0) + 1000;
                            blueprint.gameObject.name = order.ToString();
                        }
                        else
                        {
                            // Event blueprints the player does not own stay listed, but their
                            // select button is disabled.
                            blueprint.Selected.ButtonEnabled = false;
                        }
                    }
                }
            }

            // The Event category's layout table is set to sort ascending, which applies to the
            // numeric names given above.
            if (mListManager.GetCategory("Event") != null)
            {
                mListManager.GetCategory("Event").mSwitchGroup.LayoutTable.sortAscending = true;
            }

            mListManager.InitSwitches();

            if (!string.IsNullOrEmpty(mStoreDialogController.OpenBlueprintId))
            {
                // The shared builder is cleared, and the "objects." prefix is removed before the
                // lookup ("objects.X" becomes "X"), while the selection still uses the full id.
                // Only owned blueprints are selected.
                StringBuilder sb = StringUtil.EmptyStringBuilder;
                sb.Length = 0;
                sb.Append(mStoreDialogController.OpenBlueprintId);
                sb.Replace("objects.", string.Empty);

                BlueprintController controller = FindBlueprintController(sb.ToString());
                if (controller != null)
                {
                    mListManager.SelectSwitch(mStoreDialogController.OpenBlueprintId);
                }
            }

            mInitialised = true;
            mInitToggle = true;

            mListManager.ExecuteReposition();
            mListManager.DataLoadComplete();
        }

        protected virtual void Update()
        {
            if (mInitialised)
            {
                // Runs the filter once, after the switches built in Start exist.
                if (mInitToggle)
                {
                    ToggleShowAllBlueprints();
                    mInitToggle = false;
                }

                if (mReposition)
                {
                    // The reposition happens only on the second Update after a request, so the
                    // layout runs a frame after the visibility changes.
                    if (mWait >= 1)
                    {
                        mListManager.SetTweenData();

                        mListManager.ExecuteReposition();
                        mListManager.mScrollView.ResetPosition();

                        mReposition = false;
                    }
                    else
                    {
                        mWait++;
                    }
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBlueprint -= NewBlueprint;
            }

            mStoreDialogController.OnRefreshBlueprints -= RefreshBlueprints;
            foreach (BlueprintController blueprint in mBlueprintControllers)
            {
                if (blueprint != null)
                {
                    blueprint.OnNumberOfPiecesChanged -= BlueprintDataChanged;
                    blueprint.OnBlueprintComplete -= BlueprintComplete;
                }
            }

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Calling this again before the reposition has run restarts the one-frame wait.
        /// </summary>
        private void RepositionTable()
        {
            mReposition = true;
            mWait = 0;
        }

        private void RefreshBlueprints()
        {
            ToggleShowAllBlueprints();
        }

        /// <summary>
        /// Passes the inverse of the completable switch's state to the list manager. When no switch
        /// is left visible, the "no completable blueprint" label is shown. The anchor is re-enabled
        /// and a delayed reposition is scheduled.
        /// </summary>
        public void ToggleShowAllBlueprints()
        {
            bool visibleBlueprints = mListManager.ToggleShowAllBlueprints(!mCompletableBlueprintsSwitch.Selected);

            if (mNoCompleteableBlueprintLabel != null)
            {
                NGUITools.SetActive(mNoCompleteableBlueprintLabel, !visibleBlueprints);
            }

            mContentAnchor.enabled = true;
            RepositionTable();
        }

        /// <summary>
        /// Discovers the switch for a newly gained blueprint. Its button and switch are enabled,
        /// the overlay is hidden, and the untracked controller with the matching TypeId is
        /// subscribed and tracked.
        /// </summary>
        private void NewBlueprint(string blueprint)
        {
            Blueprint switchObj = mListManager.GetItemByName(blueprint);
            if (switchObj != null)
            {
                foreach (BlueprintController controller in mBaseController.FindAllObjectsOf<BlueprintController>())
                {
                    // Controllers are added to mBlueprintControllers, so these subscriptions
                    // are removed on destroy.
                    if (!mBlueprintControllers.Contains(controller) && blueprint == controller.TypeId)
                    {
                        switchObj.Selected.ButtonEnabled = true;
                        switchObj.SwitchButton.SetActive(true);
                        switchObj.Undiscovered.SetActive(false);
                        switchObj.BlueprintDiscovered = true;
                        controller.OnNumberOfPiecesChanged += BlueprintDataChanged;
                        controller.OnBlueprintComplete += BlueprintComplete;
                        mBlueprintControllers.Add(controller);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the switch's context path so its display picks up the new piece count; unknown
        /// names are ignored.
        /// </summary>
        private void BlueprintDataChanged(string blueprint, int curCount)
        {
            Blueprint blueprintObj = mListManager.GetItemByName(blueprint);
            if (blueprintObj != null && blueprintObj.ContextPath != null)
            {
                blueprintObj.SwitchContextPath.RefreshContext();
            }
        }

        /// <summary>
        /// Marks the switch finished, and formation blueprints also get their formation-found state
        /// set.
        /// </summary>
        private void BlueprintComplete(string blueprint)
        {
            Blueprint blueprintObj = mListManager.GetItemByName(blueprint);
            if (blueprintObj != null)
            {
                 blueprintObj.BlueprintFinished = true;

                if (blueprintObj.IsFormation)
                {
                    blueprintObj.SetFormationFound();
                }
            }
        }

        /// <summary>
        /// Linear search that returns the first tracked controller with this TypeId, or null when
        /// the blueprint is not owned.
        /// </summary>
        private BlueprintController FindBlueprintController(string id)
        {
            for (int i = 0; i < mBlueprintControllers.Count; ++i)
            {
                if (mBlueprintControllers[i].TypeId == id)
                {
                    return mBlueprintControllers[i];
                }
            }
            return null;
        }
    }
}
