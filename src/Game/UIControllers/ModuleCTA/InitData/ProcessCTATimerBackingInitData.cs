/*
 * Carries the module whose timer backing dialog is opening; ProcessCTATimerBacking reads it
 * through ModuleEntity in InitDialog.
 */
using Lib.Engine.UIManagement;
using Game.Entity.Base;

namespace Game.UIControllers.ModuleCTA.InitData
{
    public sealed class ProcessCTATimerBackingInitData : DialogInitProperties
    {
        private string mTag;
        private Module mModule;

        public ProcessCTATimerBackingInitData(Module module)
        {
            mModule = module;
        }

        public Module ModuleEntity { get { return mModule; } }
    }
}
