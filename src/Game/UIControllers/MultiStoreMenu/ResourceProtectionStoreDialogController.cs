/*
 * Shared base for store dialogs that wait for store data. Awake clears the store menu's
 * requiresAmber flag, marks the ResourceProtectionDialog context as loading, subscribes to the
 * store-ready event and requests the store. When the event fires, loading is cleared and the bound
 * context is refreshed. The handler is removed on destroy.
 */
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Managers;
using Game.Entity;

namespace Game.UIControllers.MultiStoreMenu
{
    public abstract class ResourceProtectionStoreDialogController : StoreFlowDialogController
    {
        private Context mResourceProtectionStoreContext;

        protected ResourceProtectionStoreDialogController() : base()
        {
        }

        public void ReloadStore()
        {
            Singleton<RootView>.Inst.BaseComms.Store();
        }

        protected override void Awake()
        {
            var aStoreContext = Context.Root.Get("dialog.StoreMenu");
            aStoreContext["requiresAmber"] = 0;
            mResourceProtectionStoreContext = Context.Root.Get("dialog.ResourceProtectionDialog");
            mResourceProtectionStoreContext["loading"] = 1;
            // Removing before adding keeps a single subscription if Awake runs again on this
            // instance.
            Singleton<RootView>.Inst.OnStoreReady -= OnStoreDataLoaded;
            Singleton<RootView>.Inst.OnStoreReady += OnStoreDataLoaded;
            ReloadStore();
            base.Awake();
        }

        protected override void OnTaldevexDestroy()
        {
            Singleton<RootView>.Inst.OnStoreReady -= OnStoreDataLoaded;
            base.OnTaldevexDestroy();
        }

        private void OnStoreDataLoaded()
        {
            mResourceProtectionStoreContext["loading"] = 0;
            gameObject.ForceUpdateContext();
        }
    }
}
