/*
 * Table row for one stacking bonus: the path string added by FleetBonusesDialogController becomes
 * its context path, and the info button queues a popup for that path.
 */
using UnityEngine;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace UIControllers.FleetManagerDialogV2.Components.StackingBonuses
{
    internal class FleetBonusRowItem : DynamicTaldevexTableItem
    {
        protected override void OnCreate()
        {
            base.OnCreate();

            if (mPathComponent != null)
            {
                // Data must be a string here; any other type makes the cast throw.
                mPathComponent.Path = (string)Data;
            }
        }

        public void OnInfoClick()
        {
            if (mPathComponent != null)
            {
                Singleton<UIManager>.Inst.QueueDialog(new FleetBonusInfoPopupInitData(){ContextPath = mPathComponent.FullContextPath});
            }
        }
    }
}
