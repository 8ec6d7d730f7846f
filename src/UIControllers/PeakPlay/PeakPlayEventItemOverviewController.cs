/*
 * A lightweight table row for a PeakPlay activity: it binds its path to the row's context while in
 * use, and its buttons open the activity's detail dialog or its peak spend popup.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using UnityEngine;

namespace UIControllers.PeakPlay
{
    /// <summary>
    /// Controller displays one event in the dynamic table on the base peakplay objective dialog
    /// </summary>
    class PeakPlayEventItemOverviewController : DynamicTaldevexTableItem
    {
        #region Private Members

        public TaldevexRowWithItemPool ItemData { get { return Data as TaldevexRowWithItemPool; } }

        #endregion

        protected override void OnCreate()
        {
            base.OnCreate();
            mActive = true;
            PathComponent.Path = ItemData.ContextPath;
        }

        protected override void OnReturn()
        {
            base.OnReturn();
            PathComponent.Path = string.Empty;
            mActive = false;
        }

        public void OnDetailsClick()
        {
            var activity = Context.Root.Exists(ItemData.ContextPath) as Context;
            // The details open only when the activity exists and its "isActive" is not 3; a
            // missing value counts as 2 and passes.
            if (activity != null && activity.GetValueOrElse("isActive", 2) != 3)
                Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnPeakPlaySpecificActivityDialog(ItemData.ContextPath, string.Empty);
        }

        public void OnPeakSpendClick()
        {
            Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnPeakSpendPopup(ItemData.ContextPath + ".mods.0", ItemData.ContextPath);
        }
    }
}
