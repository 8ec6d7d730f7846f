/*
 * Controls the store dialog. Init closes everything immediately when the base is in combat;
 * otherwise it subscribes to combat state changes and closes everything once combat starts.
 * RefreshBlueprints lets callers raise OnRefreshBlueprints for the dialog's listeners.
 */
namespace Game.UIControllers.StoreDialog
{
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using global::Game.UIControllers.Common.Tab;
    using Lib.Core.Utils;
    using Lib.Engine.UIManagement;
    using UnityEngine;
    using System;

    public class StoreDialogController : DialogController
    {
                       
        /// <summary>
        /// Raised only by RefreshBlueprints.
        /// </summary>
        public event Action OnRefreshBlueprints;
        
        /// <summary>
        /// Gets the blueprint id for which the store was opened 
        /// to show it to player
        /// </summary>
        /// <value>The open blueprint id.</value>
        public string OpenBlueprintId
        {
            // Returns an empty string for every call.
            get { return string.Empty; }
        }

        public void Init(string startTab, string blueprintId)
        {
            
            // A dialog opened during combat closes at once and never subscribes to combat changes.
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                CloseAll();
                return;
            }

            RegisterToRootView();
        }                

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // Unsubscribes after the base teardown, so no combat change can reach a destroyed
            // dialog.
            UnregisterFromRootView();
        }
                
        private void RegisterToRootView()
        {
            // Unsubscribing first keeps a single handler if Init runs more than once.
            UnregisterFromRootView();
            Singleton<RootView>.Inst.OnBaseCombatStateChanged += ResponseOnBaseCombatStateChanged;
        }

        private void UnregisterFromRootView()
        {
            Singleton<RootView>.Inst.OnBaseCombatStateChanged -= ResponseOnBaseCombatStateChanged;
        }

        private void ResponseOnBaseCombatStateChanged(bool baseInCombat)
        {
            if (baseInCombat)
            {
                CloseAll();
            }
        }

        public void RefreshBlueprints()
        {
            // The null check skips the call when nothing is subscribed, which would otherwise
            // throw NullReferenceException.
            if (OnRefreshBlueprints != null)
            {
                OnRefreshBlueprints();
            }
        }
    }
}
