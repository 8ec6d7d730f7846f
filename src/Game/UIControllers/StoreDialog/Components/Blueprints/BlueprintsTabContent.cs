/*
 * Lists blueprints in an accordion, with one category per loot table and an optional "event"
 * category, and keeps each list item in step with the base's blueprint controllers. Start does all
 * the loading at once. It subscribes to the base's new-blueprint event and to each existing
 * controller's piece-count event. It then adds categories and entries from "lootTables.items" and
 * from RootView's event blueprints, and sets the dialog's OpenBlueprintId as the default
 * selection. NewBlueprint and BlueprintDataChanged handle later changes, and OnTaldevexDestroy
 * removes the subscriptions that Start and NewBlueprint made.
 */
using System.Collections.Generic;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.AccordionList;
using Game.UIControllers.Common.Tab;

using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintsTabContent : TabContent
    {
        public GameObject mCategoryPrefab;
        public UITable mCategoryTable;
        public BlueprintAccordionListManager mListManager;

        /// <summary>
        /// Holds the controllers this tab is subscribed to; AddBlueprint looks controllers up here
        /// by TypeId, and destroy unsubscribes each of them.
        /// </summary>
        private List<BlueprintController> mBlueprintControllers;
        /// <summary>
        /// Key of the next category to add: it starts at 10 and rises by 10 after each category, so
        /// the first loot table gets 10, the second 20, and an event category takes the next free
        /// value.
        /// </summary>
        private int mCategoryCounter = 10;

        private void Start()
        {
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBlueprint += NewBlueprint;
            }

            mBlueprintControllers = new List<BlueprintController>();
            foreach (BlueprintController blueprint in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BlueprintController>())
            {
                blueprint.OnNumberOfPiecesChanged += BlueprintDataChanged;
                mBlueprintControllers.Add(blueprint);
            }

            // NGUITools.CalculateNextDepth gives one more than the highest widget depth under this
            // object, and that value is handed to the list manager.
            mListManager.NetDepth = NGUITools.CalculateNextDepth(this.gameObject);

            //Load all the blueprints
            Context templates = Context.Root.Get("lootTables");
            ContextList items = templates.Exists("items") as ContextList;

            if (items != null)
            {
                foreach (object child in items.GetValueIterator())
                {
                    Context template = child as Context;
                    // Only entries with a non-empty "type.type" become categories, and that name
                    // is also the key of the blueprint table fetched from items below.
                    if (template != null && template.GetValueOrElse("type.type", string.Empty) is string tableName && !string.IsNullOrEmpty(tableName))
                    {
                        AddNewCategory(mCategoryCounter, tableName);

                        Context items1 = items.Get(tableName);
                        // Each key whose value is itself a Context counts as a blueprint and gets
                        // the path "objects.<key>"; keys holding plain values are skipped.
                        foreach (string bluePrint in items1.Keys)
                        {
                            if (items1.Exists(bluePrint) is Context)
                            {
                                AddBlueprint(mCategoryCounter, $"objects.{bluePrint}", bluePrint);
                            }
                        }

                        // Asks the NGUI table to lay out its children again, so the newly added
                        // category is positioned.
                        mCategoryTable.repositionNow = true;
                        mCategoryCounter += 10;
                    }
                }
            }

            // Makes sure at most one "event" category is created, and only when at least one event
            // blueprint qualifies.
            bool hasEvent = false;
            string[] eventBlueprints = Singleton<RootView>.Inst.EventBlueprints();

            //Load Event blueprint
            foreach (string eventBlueprint in eventBlueprints)
            {
                Context blueprintContext = Context.Root.Get($"objects.{eventBlueprint}");

                blueprintContext.TryGetValue("cur", out int curEventBP);

                // Only event blueprints whose "cur" count is positive are listed; all of them go
                // into the single category created on the first match.
                if (curEventBP > 0)
                {
                    if (!hasEvent)
                    {
                        AddNewCategory(mCategoryCounter, "event");
                        hasEvent = true;
                    }

                    AddBlueprint(mCategoryCounter, $"objects.{eventBlueprint}", eventBlueprint);
                }
            }

            if (hasEvent)
            {
                mCategoryTable.repositionNow = true;
                mCategoryCounter += 10;
            }

            StoreDialogController parentController = mDialogController as StoreDialogController;
            // If the dialog was opened for a particular blueprint, that blueprint becomes the
            // default selection. When the id names a base object, the controller's TypeId is used
            // as the key; otherwise the id is used as the key unchanged.
            if (!string.IsNullOrEmpty(parentController.OpenBlueprintId))
            {
                BlueprintController controller = Singleton<RootView>.Inst.BaseControl.FindObj(parentController.OpenBlueprintId) as BlueprintController;
                if (controller != null)
                {
                    mListManager.DefaultKey = controller.TypeId;
                    mListManager.SelectDefault = true;
                }
                else
                {
                    mListManager.DefaultKey = parentController.OpenBlueprintId;
                    mListManager.SelectDefault = true;
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBlueprint -= NewBlueprint;
            }

            if (mBlueprintControllers != null)
            {
                foreach (BlueprintController blueprint in mBlueprintControllers)
                {
                    if (blueprint != null)
                    {
                        blueprint.OnNumberOfPiecesChanged -= BlueprintDataChanged;
                    }
                }
            }

            base.OnTaldevexDestroy();
        }

        private void NewBlueprint(string blueprint)
        {
            // When the base reports a new blueprint, the item with that name is enabled and bound
            // to the matching controller that is not yet tracked. The controller's piece-count
            // event is also subscribed.
            AccordionListItem listItem = mListManager.GetItemByName(blueprint);
            if (listItem != null)
            {
                foreach (BlueprintController controller in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BlueprintController>())
                {
                    if (!mBlueprintControllers.Contains(controller) && blueprint == controller.TypeId)
                    {
                        listItem.mMenuItemButton.ButtonEnabled = true;
                        (listItem as BlueprintAccordionListItem).Controller = controller;
                        // Newly found controllers are added to mBlueprintControllers, so the
                        // destroy handler unsubscribes them.
                        controller.OnNumberOfPiecesChanged += BlueprintDataChanged;
                        mBlueprintControllers.Add(controller);
                    }
                }
            }
        }

        private void BlueprintDataChanged(string blueprint, int curCount)
        {
            // Refreshing the item's context path lets its bound widgets show the new piece count;
            // items without a path are left alone.
            AccordionListItem listItem = mListManager.GetItemByName(blueprint);
            if (listItem != null && listItem.mContextPath != null)
            {
                listItem.mContextPath.RefreshContext();
            }
        }

        /// <summary>
        /// Linear search that returns the first tracked controller with this TypeId, or null, so
        /// blueprints the player does not own are added with a null controller.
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

        private void AddNewCategory(int category, string name)
        {
            mListManager.AddCategory(category, string.Empty, name);
        }

        private void AddBlueprint(int category, string context, string name)
        {
            BlueprintController controller = FindBlueprintController(name);
            mListManager.AddBlueprint(category, context, name, controller);
        }
    }
}
