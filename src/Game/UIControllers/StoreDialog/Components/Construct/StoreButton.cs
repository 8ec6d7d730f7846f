/*
 * A store tab switch for one object path. Init names the button from the object's objectorder.
 * SelectSwitch refreshes the shared stats list and points the details panel at the selected
 * object.
 */
using Lib.Core.Process;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers.Common;
using Game.UIControllers.Common.ContextSwitch;

namespace Game.UIControllers.StoreDialog.Components.Construct {
    public class StoreButton : ContextSwitch {
        private StatsList mStats;

        public override void Init(string contextPath, ContextPathComponent detailsPanel, string category) {
            base.Init(contextPath, detailsPanel, category);

            if (this.mSelected != null) {
                this.mSelected.gameObject.SetScriptId(contextPath);
            }

            var dispatchContext = Context.Root.Get("objects." + contextPath);
            int index;
            dispatchContext.TryGetValue("objectorder", out index);
            // Adding 10000 gives names of equal length for orders 0 to 89999, so order 5 becomes
            // 10005 and comparing names as strings follows objectorder.
            this.gameObject.name = (index + 10000).ToString();
        }

        public override void SelectSwitch(bool selected) {
            mSelected.Selected = selected;

            // The stats list is looked up once on the details panel's ConstructModuleDetails and
            // then reused. It is refilled on every call, selected or not.
            if (mStats == null) {
                mStats = mDetailsPanelContextPath.gameObject.GetComponent<ConstructModuleDetails>().StatsList;
            }

            mStats.InitStatsList("objects." + mContextPath);

            if (selected) {
                if (mController != null) {
                    mDetailsPanelContextPath.Path = mController.FullContextStr;
                }
                else if (mContextPath != null) {
                    mDetailsPanelContextPath.Path = mContextPath;
                }
            }
        }
    }
}
