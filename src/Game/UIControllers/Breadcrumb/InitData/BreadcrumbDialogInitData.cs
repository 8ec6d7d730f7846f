/*
 * Holds the module, key and process-CTA flag that a breadcrumb dialog is created with, and works
 * out from the module whether that dialog starts hidden.
 */
namespace Game.UIControllers.Breadcrumb.InitData
{
    using global::Game.Entity.Base;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.UIManagement;

    /// <summary>
    /// Data properties for breadcrumb dialog instantiation
    /// </summary>
    public sealed class BreadcrumbDialogInitData : DialogInitProperties
    {
        private Module mModule;
        /// <summary>
        /// The breadcrumb controller drops a leading "p_" from this key and binds the dialog to
        /// "/emptyQueue." plus the rest.
        /// </summary>
        private string mKey;
        private bool mIsProcessCTA;

        public BreadcrumbDialogInitData(Module module, string key, bool isProcessCTA)
        {
            this.mModule = module;
            this.mKey = key;
            this.mIsProcessCTA = isProcessCTA;
        }

        public Module ModuleEntity
        {
            get { return this.mModule; }
        }

        public string Key
        {
            get { return this.mKey; }
        }

        public bool IsProcessCTA
        {
            get { return this.mIsProcessCTA; }
        }

        /// <summary>
        /// Checks that the module is alive before reading IsSelected; a module that is alive and
        /// selected starts its breadcrumb hidden.
        /// </summary>
        public bool CreateHidden
        {
            get { return Disposable.IsAlive(this.mModule) && this.mModule.IsSelected; }
        }
    }
}
