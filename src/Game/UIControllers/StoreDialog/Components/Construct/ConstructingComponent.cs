/*
 * Shows a module whose build or upgrade is in progress and offers to cancel it or finish it at
 * once. Start reads "buildingId" from the queue entry at the context path and finds the
 * ModuleController. It then sets the label from the upgrading or building text, with the module
 * name placed in scratch key "s0". The instant action prices repairs from "activeProcess.instCost"
 * and other work from the module's active build queue, and queues a spend confirmation. The
 * confirm action accelerates the process through BaseComms and closes the dialog. Cancel and
 * instant do nothing if no controller was found.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.SpendConfirmation.InitData;

using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Process;
using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Construct
{
    public class ConstructingComponent : TaldevexBehaviour
    {
        [SerializeField]
        private ContextPathComponent mContextPath;

        [SerializeField]
        private ContextLabelComponent mLabel;

        [SerializeField]
        private DialogController mDialogController;

        [SerializeField]
        private string mNameBind;

        private string id;
        private ModuleController mModuleController;

        public object BuildQueueManager { get; private set; }

        private void Start()
        {
            Context queueInfo = Context.Root.Get(mContextPath.Path);

            //Look for buildingId
            queueInfo.TryGetValue("buildingId", out id);

            mModuleController = Singleton<RootView>.Inst.BaseControl.FindObj(id) as ModuleController;

            // Without a matching module the label keeps its text, and both buttons stay inert.
            if (mModuleController == null)
            {
                return;
            }

            if (mLabel != null)
            {
                //If Activity is upgrade sow sow you are upgrading the module.
                if (mModuleController.GetCurrentStateTag() == "upgrade")
                {
                    // The module name, processed from mNameBind, goes into scratch "s0" so that
                    // the localised template can insert it.
                    Context.Scratch["s0"] = Context.Root.Get(mLabel.FullContextPath).Process(mNameBind);
                    mLabel.SetText(Context.Scratch.Process("[/s.upgrading_order_key]"));
                }
                else
                {
                    Context.Scratch["s0"] = Context.Root.Get(mLabel.FullContextPath).Process(mNameBind);
                    mLabel.SetText(Context.Scratch.Process("[/s.building_order_key]"));
                }
            }
        }

        public void OnCancelClick()
        {
            if (mModuleController == null)
            {
                return;
            }

            Singleton<RootView>.Inst.OnCancelProcess(mModuleController, null);
        }

        public void OnInstantClick()
        {
            if (mModuleController == null)
            {
                return;
            }

            int cost = 0;

            string type = mModuleController.ActivityName;

            //Repair uses a different structure for data.
            if (type == "repair")
            {
                cost = mModuleController.CurrentContext.GetValueOrElse("activeProcess.instCost", 0);
                type = "repairmodule";
            }
            else
            {
                string queue = Singleton<RootView>.Inst.QueueAgent.GetActiveQueueFromModule(mModuleController);
                type = mModuleController.GetCurrentStateTag();
                // The cost comes from "/buildqueues.<queue>.build.instCost" of the module's active
                // queue, defaulting to 0, and the key comes from the state tag, such as "upgrade".
                cost = Context.Root.GetValueOrElse($"/buildqueues.{queue}.build.instCost", 0);
            }

            // The confirmation is attached to the dialog tagged "ContextMenu" rather than to this
            // component's object.
            GameObject dialog = Singleton<UIManager>.Inst.GetDialogPackageWithTag("ContextMenu").DialogObj;

            Singleton<UIManager>.Inst.QueueDialog(new SpendConfirmInitData(
                cost,
                Call.Make(OnInstantConfirm),
                dialog,
                $"{type}_accelerateblocker"
                ));
        }

        private void OnInstantConfirm()
        {
            Singleton<RootView>.Inst.BaseComms.AccelProcess(mModuleController.Id, mModuleController.GetCurrentStateTag());

            if (mDialogController != null)
            {
                mDialogController.Close();
            }
        }
    }
}
