/*
 * Init data that carries the bonus context path into
 * FleetBonusInfoPopupDialogController.InitDialog.
 */
using Lib.Engine.UIManagement;
namespace UIControllers.FleetManagerDialogV2.Components.StackingBonuses
{
    class FleetBonusInfoPopupInitData : DialogInitProperties
    {
        string mContextPath;

        public string ContextPath 
        { 
            get { return mContextPath; }
            set { mContextPath = value; }
        }
    }
}
