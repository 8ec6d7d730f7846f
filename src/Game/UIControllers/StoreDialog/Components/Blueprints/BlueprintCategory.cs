/*
 * A collapsible blueprint category that passes show-all filtering to its BlueprintGroup and
 * prepares its tween height once all switches are added.
 */
using UnityEngine;
using Game.UIControllers.Common.ContextSwitch;
using Lib.Core.Utils;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintCategory : SwitchCategory
    {
        public bool ShowAllBlueprints(bool show)
        {
            // Returns whether the group left any blueprint visible; collapseable categories also
            // re-enable their background stretch.
            bool show2 = (mSwitchGroup as BlueprintGroup).ShowAllBlueprints(show);
            if (mCollapseable && mSwitchGroup.BackgroundWidgetStretch != null)
            {
                mSwitchGroup.BackgroundWidgetStretch.enabled = true;
            }
            return show2;
        }

        public void InitTweenHeight()
        {
            // Non-collapseable categories skip the height setup entirely.
            if (mCollapseable)
            {
                mSwitchGroup.AllSwitchesAdded();
                mSwitchGroup.BackgroundWidgetStretch.UpdateNow();
                SetTweenData();
            }
        }
    }
}
