/*
 * A table row for the stacking bonus popup that points its path component at the context path held
 * in its Data.
 */
using Lib.Engine.GameData;
using Lib.Engine.Components.GUI;

namespace UIControllers.FleetManagerDialogV2.Components.StackingBonuses
{
    //Provides helper functions to deal with PopupInventoryDialogStackingBonus.prefab objects
    class FleetBonusApplicableItemEntry : DynamicTaldevexTableItem
    {
        protected override void OnCreate()
        {
            base.OnCreate();

            if(mPathComponent != null)
            {
                // Data is the string path of one applicableItems entry, added by
                // FleetBonusInfoPopupDialogController.
                mPathComponent.Path = (string)Data;
            }
        }
    }
}
