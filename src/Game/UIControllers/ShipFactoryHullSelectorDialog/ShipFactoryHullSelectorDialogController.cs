/*
 * Builds the hull picker for the ship factory and hands the chosen hull type to the open Ship
 * Factory dialog. LoadHulls walks RootView's hull list and adds one switch per hull that passes
 * the platform, tech-level, race, max, blueprint-discovery and Unobtainium checks.
 * UpdateSwitchState sets each switch to normal, researchable or unavailable from the hull's cb
 * flag and the cb of its RES_ or BLU_ entry. Completed research in the lab module, and blueprint
 * completion on the details panel, re-run that state pass over every switch. Init must run before
 * RefreshSwitches, because LoadHulls creates mSwitches. Double-click and select both end in
 * OnShipSelected, which loads the Ship Factory dialog and closes this one.
 */
using System.Collections.Generic;
using System.Text;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.ShipFactoryDialog;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.ShipFactoryHullSelectorDialog
{
    public class ShipFactoryHullSelectorDialogController : DialogController
    {
        /// <summary>
        /// Holds one switch per listed hull; its selected switch is what the double-click and
        /// select handlers read.
        /// </summary>
        [SerializeField]
        private SwitchGroup mSwitchGroup;

        [SerializeField]
        private SFHullSelectorStatsPanel mDetailsPanel;

        private List<ContextSwitch> mSwitches;

        /// <summary>
        /// Lab module whose OnResearchComplete re-runs the switch states; null when GetResearchLab
        /// finds no matching module.
        /// </summary>
        private ModuleController mResearchController;

        /// <summary>
        /// While true, the double-click and select handlers return without doing anything.
        /// </summary>
        private bool mWaitingForBaseServer;

        protected override void Awake()
        {
            GetResearchLab();

            // ContextSwitch's event is static, so it reaches this dialog from every switch group
            // and must be removed in OnTaldevexDestroy.
            ContextSwitch.OnSwitchDoubleClickedEvent += HandleOnSwitchDoubleClickedEvent;
            mDetailsPanel.OnSelectShip += OnShipSelected;
            mDetailsPanel.OnBlueprintCompleted += RefreshSwitches;

            base.Awake();
        }

        protected override void OnTaldevexDestroy()
        {
            // The lab lookup can leave this null, so it is only unsubscribed when one was found.
            if (mResearchController != null)
            {
                mResearchController.OnResearchComplete -= HandleOnResearchComplete;
            }

            ContextSwitch.OnSwitchDoubleClickedEvent -= HandleOnSwitchDoubleClickedEvent;

            if (mDetailsPanel != null)
            {
                mDetailsPanel.OnSelectShip -= OnShipSelected;
                mDetailsPanel.OnBlueprintCompleted -= RefreshSwitches;
            }

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Drops any earlier lab subscription first, so repeated calls never stack handlers. Then
        /// it takes the first ResearchModuleController whose type context has category "research"
        /// and techType "NAL", and stops searching.
        /// </summary>
        private void GetResearchLab()
        {
            if (mResearchController != null)
            {
                mResearchController.OnResearchComplete -= HandleOnResearchComplete;
                mResearchController = null;
            }

            var modules = RootView.Inst.BaseControl.FindAllObjectsOf<ResearchModuleController>();
            foreach (var module in modules)
            {
                Context ctx = module.CurrentContext;
                var t = ctx.Get("type");
                string cat = t.GetValueOrElse("category", string.Empty);
                string techType = t.GetValueOrElse("techType", string.Empty);
                if (!string.IsNullOrEmpty(cat) && cat == "research" && techType == "NAL")
                {
                    mResearchController = module;
                    mResearchController.OnResearchComplete += HandleOnResearchComplete;
                    break;
                }
            }
        }

        /// <summary>
        /// The research id is ignored; the details panel is redrawn first, then every switch state.
        /// </summary>
        private void HandleOnResearchComplete(string id)
        {
            mDetailsPanel.OnResComplete();

            RefreshSwitches();
        }

        public void Init()
        {
            LoadHulls();
        }

        private void LoadHulls()
        {
            mSwitches = new List<ContextSwitch>();

            // Tracks the smallest objectorder among added switches, starting at 1000. With orders
            // 5, 2 and 9 it ends at 2, so switch "1002" is selected. If no switch is added, "2000"
            // is selected.
            int first = 1000;
            string platform = RootView.Inst.PlatformComms.PlatformType.ToString();

            int unlockedTech = Context.Root.GetValueOrElse("instances.base.GameFeatures.tech", 0);

            // The prefix length is passed with each hull name to AppendAndReset, so one builder
            // serves every hull path.
            StringBuilder typeBuilder = new StringBuilder("objects.");
            int typeBuilderLen = typeBuilder.Length;

            Context objects = Context.Root.Get("objects");
            string[] hulls = RootView.Inst.HullList();

            for (int i = 0, len = hulls.Length; i < len; i++)
            {
                string t = hulls[i];
                Context o = objects.Get(t);
                // Null when the hull has no RES_ entry, which also means no platform and no tech
                // check.
                Context res = objects.Exists("RES_" + t) as Context;
                string plats = res == null ? string.Empty : res.GetValueOrElse("platforms", string.Empty);

                // A hull is dropped when its RES_ entry lists platforms and the current platform
                // name is not a substring of that list, unless the hull already has cb 1.
                if (!string.IsNullOrEmpty(plats) && !plats.Contains(platform) && o.GetValueOrElse("cb", 0) != 1) //cb means may be able to build
                    continue;

                int requiredTech;
                // Only hulls whose RES_ entry has a techVersion are gated; techVersion 3 with
                // unlockedTech 2 skips the hull.
                if (res != null && res.TryGetValue("techVersion", out requiredTech))
                {
                    if ( unlockedTech < requiredTech)
                    {
                        continue;
                    }
                }

                string race = o.GetValueOrElse("race", string.Empty);
                int max = o.GetValueOrElse("max", 0);

                // Only Rebel hulls with a non-zero max are added, and only if they are not an
                // undiscovered blueprint and do not depend on Unobtainium.
                if (max != 0 && race == "Rebel" && IsNotUndiscoveredBlueprint(t) && !RequiresUnobtainium(o))
                {
                    ContextSwitch s = mSwitchGroup.AddSwitch(typeBuilder.AppendAndReset(t, typeBuilderLen));
                    if (s != null)
                    {
                        int order = o.GetValueOrElse("objectorder", 0);

                        if (order < first)
                        {
                            first = order;
                        }

                        // The name and SwitchId are objectorder plus 1000 as text, so objectorder
                        // 7 gives "1007", which matches the string passed to SelectSwitchByString.
                        s.name = (order + 1000).ToString();
                        s.SwitchId = s.name;
                        mSwitches.Add(s);
                        UpdateSwitchState(s);
                    }
                }
            }

            // The group is initialised only after every switch is added, and the lowest-order hull
            // is selected.
            mSwitchGroup.InitSwitches();
            mSwitchGroup.SelectSwitchByString((first + 1000).ToString());
        }

        public void RefreshSwitches()
        {
            for (int i = 0; i < mSwitches.Count; i++)
            {
                UpdateSwitchState(mSwitches[i]);
            }
        }

        /// <summary>
        /// Reads the type context from the switch's controller, or else from its ContextPath; with
        /// neither, the switch keeps its state. cb 1 gives "normal". Otherwise cb 1 on the BLU_
        /// entry (for blueprint types) or on the RES_ entry gives "researchable", and anything else
        /// gives "unavailable". PlatformPath is pointed at the same entry.
        /// </summary>
        private void UpdateSwitchState(ContextSwitch s)
        {
            Context typeContext;
            if (s.Controller != null)
            {
                typeContext = s.Controller.CurrentContext;
            }
            else if(!string.IsNullOrEmpty(s.ContextPath))
            {
                typeContext = Context.Root.Get(s.ContextPath);
            }
            else
            {
                return;
            }

            int cb = typeContext.GetValueOrElse("cb", 0);
            string type = typeContext.GetValueOrElse("type", string.Empty);
            int res;

            if (BlueprintHelper.IsBlueprintOrCreatedByBlueprint(type))
            {
                Context.Root.TryGetValue("objects.BLU_" + type + ".cb", out res);
                s.PlatformPath = "/objects.BLU_" + type;
            }
            else
            {
                Context.Root.TryGetValue("objects.RES_" + type + ".cb", out res);
                s.PlatformPath = "/objects.RES_" + type;
            }

            if (cb == 1)
            {
                s.Selected.SetState("normal");
            }
            else
            {
                if(res == 1)
                {
                    s.Selected.SetState("researchable");
                }
                else
                {
                    s.Selected.SetState("unavailable");
                }
            }
        }

        /// <summary>
        /// True for every state except UndiscoveredBlueprint, including hulls that are not
        /// blueprints.
        /// </summary>
        private bool IsNotUndiscoveredBlueprint(string typeName)
        {
            DependencyObjectState bluePrintState = DependencyUtils.GetBlueprintState(typeName);
            bool isUndiscoverBlueprint = bluePrintState == DependencyObjectState.UndiscoveredBlueprint;

            return !isUndiscoverBlueprint;
        }

        private bool RequiresUnobtainium(Context c)
        {
            string dependency;

            // A substring test on dependsOn, so any dependency text containing "Unobtainium"
            // excludes the hull.
            return c.TryGetValue("dependsOn", out dependency) && dependency.Contains("Unobtainium");
        }

        /// <summary>
        /// The arguments are ignored; it acts on whichever switch is selected. It goes through the
        /// panel's OnSelectShipPressed only when that hull has cb 1. That call disables the build
        /// button and raises OnSelectShip, which lands in OnShipSelected.
        /// </summary>
        private void HandleOnSwitchDoubleClickedEvent(int switchIndex, SwitchGroup.SWITCH_GROUP level, string category)
        {
            if (mWaitingForBaseServer)
                return;

            Context switchModelContext = Context.Root.Exists(mSwitchGroup.GetSelectedSwitch().ContextPath) as Context;

            if (switchModelContext != null)
            {
                int canBuild = switchModelContext.GetValueOrElse("cb", 0); //cb means may be able to build

                if (canBuild == 1)
                {
                    mDetailsPanel.OnSelectShipPressed();
                }
            }
        }

        /// <summary>
        /// Looks up the dialog tagged "Ship Factory" and passes it the selected hull's type. This
        /// dialog closes only when that dialog exists and is a ShipFactoryDialogController;
        /// otherwise it stays open.
        /// </summary>
        private void OnShipSelected()
        {
            if (mWaitingForBaseServer)
                return;

            Context switchModelContext = Context.Root.Exists(mSwitchGroup.GetSelectedSwitch().ContextPath) as Context;

            if (switchModelContext != null)
            {
                DialogPackage package = UIManager.Inst.GetDialogPackageWithTag("Ship Factory");

                if (package != null && package.Dialog != null)
                {
                    ShipFactoryDialogController dialog = package.Dialog as ShipFactoryDialogController;

                    if (dialog != null)
                    {
                        dialog.LoadDialogFromShipType(switchModelContext.GetValueOrElse("type", string.Empty));
                        Close();
                    }
                }
            }
        }
    }
} //end namespace
