/*
 * Builds the list of object paths shown as construct tabs and hands it to a switch group. Awake
 * walks RootView's module list and keeps entries whose tag passes BaseController.IsModuleTag,
 * whose level is 1, whose race is not federation and whose feature gate lets them through. It then
 * applies a rule for each tag to decide whether and where an entry joins mModuleList. Start, which
 * runs after Awake, adds the collected paths to mModuleGroup in list order and selects the default
 * switch. While the component is alive it listens to the base controller and closes its dialog
 * once a GoldMineController object appears.
 */
using System.Collections.Generic;
using System.Text;
using Lib.Core.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ContextSwitch;

namespace Game.UIControllers.StoreDialog.Components.Construct {
    public sealed class ModuleTabContent : TaldevexBehaviour {
        [UnityEngine.SerializeField]
        private DialogController mDialogController;
        public ConstructModuleDetails mBuildModuleDetails;
        public SwitchGroup mModuleGroup;
        private List<string> mModuleList;

        private void Awake() {
            RegisterToBaseController();

            mModuleList = new List<string>();

            var unlockLevels = new global::System.Collections.Generic.Dictionary<string, int>();
            var stringBuilder = new StringBuilder();
            var root = Context.Root;
            var objectRoot = root.Get("objects");

            var baseLevel = 0;
            root.TryGetValue("instances.base.Outpost.type.level", out baseLevel);

            var moduleList = RootView.Inst.ModuleList();

            foreach (var item in moduleList) {
                string tag;
                Context context = objectRoot.Get(item);

                // Only level 1 definitions are taken, so each module appears once. A missing race
                // reads as empty and passes.
                if (context.TryGetValue("tag", out tag) &&
                    BaseController.IsModuleTag(tag) &&
                    (int)context["level"] == 1 &&
                    (context.GetValueOrElse("race", string.Empty) != "federation")) {

                    string requiredFlag;
                    // Gated entries are skipped while their flag is off. A GoldMine is the
                    // exception: it stays when goldmine_hidden is off and the
                    // goldmine_unpurchasable_state version is nonzero.
                    if (context.TryGetValue("requiresGameFlag", out requiredFlag) &&
                            !string.IsNullOrEmpty(requiredFlag) &&
                            !RootView.Inst.IsFeatureEnabled(requiredFlag) &&
                            (tag != "GoldMine" ||
                                RootView.Inst.IsFeatureEnabled("goldmine_hidden") ||
                                RootView.Inst.GetFeatureVersion("goldmine_unpurchasable_state") == 0)) {
                        continue;
                    }

                    string nameText;
                    context.TryGetValue("name", out nameText);
                    var name = context.Process(nameText);

                    // Entries with no produces value are kept. Only a Zyn producer is left out.
                    if (tag == "Production" || tag == "Module" || tag == "Minefield") {
                        string produces;
                        if (!context.TryGetValue("produces", out produces) || produces != "Zyn")// except zyn plant
                            mModuleList.Add(item);
                    }

                    if (tag == "GoldMine" || tag == "Research" || tag == "ShipFactory" || tag == "RepairYard") {
                        int isCoreModule;

                        // These tags are listed only when cb is 1. A GoldMine is inserted at index
                        // 0, so it becomes the first switch.
                        if (context.TryGetValue("cb", out isCoreModule) && isCoreModule == 1) {
                            if (tag == "GoldMine")
                                mModuleList.Insert(0, item);
                            else
                                mModuleList.Add(item);
                        }
                    }
					
					// A Workshop is listed while cur is below 1. A missing cur counts as 0, so the
					// Workshop is listed.
					if (tag == "Workshop" && context.GetValueOrElse("cur", 0) < 1)
					{
						mModuleList.Add(item);
					}

                    // The builder is reused: it is cleared and refilled with max plus the base
                    // level, so a base level of 3 reads the key max3. A name seen before keeps its
                    // first value.
                    if (!unlockLevels.ContainsKey(name)) {
                        if (stringBuilder.Length > 0)
                            stringBuilder.Remove(0, stringBuilder.Length);

                        stringBuilder.Append("max");
                        stringBuilder.Append(baseLevel);

                        int unlockLevel;
                        if (context.TryGetValue(stringBuilder.ToString(), out unlockLevel)) {
                            unlockLevels.Add(name, unlockLevel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns early when Awake has not filled the list. The dialog is set before any switch is
        /// added. The list is dropped afterwards, so a later call returns at the null check.
        /// </summary>
        private void Start() {
            if (mModuleList == null)
                return;

            if (mDialogController != null)
                mModuleGroup.Dialog = mDialogController;

            for (int i = 0; i < mModuleList.Count; i++) {
                mModuleGroup.AddSwitch(mModuleList[i]);
            }

            mModuleGroup.AllSwitchesAdded();
            mModuleGroup.SelectDefaultSwitch();

            mModuleList = null;
        }


        /// <summary>
        /// Unsubscribes so the base controller no longer calls into this destroyed component.
        /// </summary>
        protected override void OnTaldevexDestroy() {
            UnregisterFromBaseController();
            base.OnTaldevexDestroy();
        }

        private void RegisterToBaseController() {
            var ctrl = RootView.Inst.BaseControl;
            if (ctrl == null)
                return;

            // Removing first keeps the handler subscribed at most once if registration runs again.
            UnregisterFromBaseController();

            ctrl.OnNewBaseObject += OnNewBaseObject;
        }

        private void UnregisterFromBaseController() {
            var ctrl = RootView.Inst.BaseControl;
            if (ctrl == null)
                return;

            ctrl.OnNewBaseObject -= OnNewBaseObject;
        }

        private void OnNewBaseObject(BaseObjectController obj) {
            if (obj is GoldMineController && mDialogController != null) {
                mDialogController.Close();
            }
        }
    }
}
