/*
 * Keeps a backing widget placed under a module's call-to-action effect. InitDialog must run first:
 * it takes the module from the init data and closes the dialog if the module or its controller is
 * missing, or the controller is not a ModuleController. It then binds the context path to the
 * controller's activeProcess entry and hides the background. Each frame while the module lives and
 * a scroll camera exists, Update pins the dialog 80 units below the CTA target position and shows
 * the background.
 */
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Entity;
using Game.Entity.Base;
using Game.UIControllers.ModuleCTA.InitData;
using Game.Utils;
using UnityEngine;
using Lib.Core.Logging;

namespace Game.UIControllers.ModuleCTA
{
    class ProcessCTATimerBacking : DialogController, IPropertyInitialisableDialog<ProcessCTATimerBackingInitData>  
    {
        [SerializeField]
        private UIWidget mBackground;

        [SerializeField]
        private ContextPathComponent mContextPath;

        private Module mModule;
        private ModuleController mModuleController;

        static Logger log = Log.GetLoggerForClass(typeof(Module));

        public void InitDialog(ProcessCTATimerBackingInitData data)
        {
            // Set up dialog.
            mModule = data.ModuleEntity;
            if (mModule.IsNullOrDisposed() || mModule.Controller.IsNullOrDisposed())
            {
                log.Warn("Module is null or disposed for timer backing");
                this.Close();
                return;
            }

            if (mModule.Controller is ModuleController)
            {
                mModuleController = mModule.Controller as ModuleController;
            }
            else
            {
                log.Warn("Module controller is not a ModuleController for timer backing");
                this.Close();
                return;
            }

            // For a controller context string "a.b" the bound path becomes "/a.b.activeProcess".
            var aBindString =
                StringUtil.EmptyStringBuilder.Append("/").Append(mModuleController.FullContextStr).Append(".activeProcess").ToString();
            log.Trace("Path: ", aBindString);

            mContextPath.Path = aBindString;

            // Stays hidden until Update first finds a scroll camera and places the dialog, so it
            // is not shown at an unplaced position.
            mBackground.gameObject.SetActive(false);
        }

        private void Update()
        {
            CommonView aCmV = Singleton<RootView>.Inst.CurrentView;
            ScrollCamera aScCam = aCmV != null ? aCmV.ScrollCamera : null;
			
            if (mModule != null && !mModule.IsDisposed && aScCam != null)
            {
            	var posCTA = mModule.GetCTAFxTargetPos();
					// The position is fetched anew each frame, so this 80-unit drop does not build
					// up across frames.
					posCTA.Set(posCTA.x, posCTA.y - 80.0f);

                NGUIHelper.AttachToWorldPosition(gameObject, posCTA);

                mBackground.gameObject.SetActive(true);
            }
        }
    }
}
