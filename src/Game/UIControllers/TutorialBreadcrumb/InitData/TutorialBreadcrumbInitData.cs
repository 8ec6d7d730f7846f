/*
 * Carries the view, string codes and module entity into a tutorial breadcrumb dialog, along with
 * whether the dialog should start hidden.
 */
namespace Game.UIControllers.TutorialBreadcrumb.InitData
{
    using Lib.Core.Utils;
    using Lib.Engine.UIManagement;

    public sealed class TutorialBreadcrumbInitData : DialogInitProperties
    {
        BaseView mView;
        string[] mCodes;
        global::Game.Entity.Base.Module mModule;

        public TutorialBreadcrumbInitData(BaseView view, string[] codes, global::Game.Entity.Base.Module module)
        {
            mView = view;
            mCodes = codes;
            mModule = module;
        }

        public BaseView View
        {
            get { return mView; }
        }
        
        public string[] Codes
        {
            get { return mCodes; }
        }

        public global::Game.Entity.Base.Module ModuleEntity
        {
            get { return mModule; }
        }

        /// <summary>
        /// Read from UIManager on each access, so it reflects whether a full-screen dialog is open
        /// at the time of reading, not when this object was built.
        /// </summary>
        public bool CreateHidden
        {
            get { return Singleton<UIManager>.Inst.IsFullScreenDialogOpen(); }
        }
    }
}
