namespace Game.UIControllers.CancelProcessConfirmationDialog
{
    using global::Game.Controllers.Base;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;
    using UnityEngine;

    /// <summary>
    /// This class represent the CancelProcessConfirmation dialog functionality
    /// </summary>
    public sealed class CancelProcessConfirmationDialogController : GenericPopupDialogController
    {
        /// <summary>
        /// Container for the refund part of the UI
        /// Content depends on number of stamps left during the activity
        /// </summary>
        public GameObject RefundContainer;

        /// <summary>
        /// Container for the norefund part of the UI
        /// Content depends on number of stamps left during the activity
        /// </summary>
        public GameObject NoRefundContainer;

        public ContextLabelComponent NoRefundContentLabel;

        public ContextPathComponent CostPath;

        /// <summary>
        /// We need to show a diff. UI based on cost being used
        /// </summary>
        public GameObject CostObjectBreakdown;
        public GameObject CostObjectType;

        private ModuleController mController; // Module controller
        private bool mRefundTimeElapsed; // Mode of UI display

        /// <summary>
        /// Unity OnDestroy event, executed when the dialog game object is destroyed.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (this.mController != null)
            {
                // mController stays null if InitProcessDialog never ran. When the refund had
                // already expired, the handler was never added, and removing it does nothing.
                this.mController.OnRefundExpired -= this.HandleOnRefundExpired;
            }

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Override parent so we can display correct state of elements
        /// </summary>
        protected override void InitPopup()
        {
            // Visibility is reapplied from the flag, so a refund that expired before the popup was
            // built still shows the no-refund container.
            base.InitPopup();

            NGUITools.SetActive(this.RefundContainer, !this.mRefundTimeElapsed);
            NGUITools.SetActive(this.NoRefundContainer, this.mRefundTimeElapsed);
        }

        /// <summary>
        /// Sets up the cost display and the refund / no refund texts for the activity type of the current process.
        /// </summary>
        public override void Init(string contextStr, Call<GameObject> callback)
        {
            base.Init(contextStr, callback);

            // InitProcessDialog must run before Init, because this switch reads mController. An
            // activity type matching no case leaves the cost objects, cost path and texts
            // unchanged.
            switch (this.mController.ActivityType)
            {
                case "research":
                    // Research, build, upgrade and craft show a single cost object. Concomp and
                    // conship show a breakdown read from cancelRefundCost.
                    NGUITools.SetActive(this.CostObjectType, true);
                    NGUITools.SetActive(this.CostObjectBreakdown, false);
                    this.CostPath.Path = "cost";
                    this.ContentLabel.SetText(
                        "[/s.dialog_cancelresearch_visualFullRefund_body_value]\n\n" +
                        "[/s.dialog_cancelresearch_visualFullRefund_body2_value]");
                    this.NoRefundContentLabel.SetText("[/s.dialog_cancelresearch_visualNoRefund_body_value]");
                    break;
                case "build":
                    NGUITools.SetActive(this.CostObjectType, true);
                    NGUITools.SetActive(this.CostObjectBreakdown, false);
                    this.CostPath.Path = "type.cost";
                    this.ContentLabel.SetText(
                        "[/s.dialog_cancelmodule_visualFullRefund_body_value]\n\n" +
                        "[/s.dialog_cancelmodule_visualFullRefund_body2_value]");
                    this.NoRefundContentLabel.SetText("[/s.dialog_cancelmodule_visualNoRefund_body_value]");
                    break;
                case "concomp":
                    NGUITools.SetActive(this.CostObjectType, false);
                    NGUITools.SetActive(this.CostObjectBreakdown, true);
                    this.CostPath.Path = "cancelRefundCost";
                    this.ContentLabel.SetText(
                        "[/s.dialog_cancelmodulecomponents_visualFullRefund_body_value]\n\n" +
                        "[/s.dialog_cancelmodulecomponents_visualFullRefund_body2_value]");
                    this.NoRefundContentLabel.SetText("[/s.dialog_cancelmodulecomponents_visualNoRefund_body_value]");
                    break;
                case "conship":
                    NGUITools.SetActive(this.CostObjectType, false);
                    NGUITools.SetActive(this.CostObjectBreakdown, true);
                    this.CostPath.Path = "cancelRefundCost";
                    this.ContentLabel.SetText(
                        "[/s.dialog_cancelship_visualFullRefund_body_value]\n\n" +
                        "[/s.dialog_cancelship_visualFullRefund_body2_value]");
                    this.NoRefundContentLabel.SetText("[/s.dialog_cancelship_visualNoRefund_body_value]");
                    break;
                case "upgrade":
                    NGUITools.SetActive(this.CostObjectType, true);
                    NGUITools.SetActive(this.CostObjectBreakdown, false);
                    this.CostPath.Path = "type.upgradesTo.cost";
                    this.ContentLabel.SetText(
                        "[/s.dialog_cancelmoduleupgrade_visualFullRefund_body_value]\n\n" +
                        "[/s.dialog_cancelmoduleupgrade_visualFullRefund_body2_value]");
                    this.NoRefundContentLabel.SetText("[/s.dialog_cancelmoduleupgrade_visualNoRefund_body_value]");
                    break;
                case "craft":
                    NGUITools.SetActive(this.CostObjectType, true);
                    NGUITools.SetActive(this.CostObjectBreakdown, false);
                    // An empty path makes FullContextPath the dialog's own context. The product
                    // type under its crafting entry then fills both craft messages.
                    this.CostPath.Path = string.Empty;
                    Context productTypeContext = Context.Root.Get(this.CostPath.FullContextPath + 
                        ".crafting.productType");
                    this.ContentLabel.SetText(productTypeContext.Process("[/s.dialog_scraft_message]"));
                    this.NoRefundContentLabel.SetText(productTypeContext.Process("[/s.dialog_scraft5_message]"));
                    break;
            }
        }

        /// <summary>
        /// If expires becomes a noRefund Dialog
        /// </summary>
        /// <param name="controller">The controller of the module that started the ongoing item</param>
        public void InitProcessDialog(ModuleController controller)
        {
            this.mController = controller;

            float remaining = this.mController.GetRefundRemainingTime();
            // Zero or negative remaining time switches immediately without subscribing. Otherwise
            // the switch waits for OnRefundExpired, and the handler is removed in OnTaldevexDestroy.
            if (remaining <= 0f)
            {
                this.SwitchToNoRefund();
            }
            else
            {
                this.mController.OnRefundExpired += this.HandleOnRefundExpired;
            }
        }

        /// <summary>
        /// When refund time is finished
        /// </summary>
        /// <param name="obj"></param>
        private void HandleOnRefundExpired(ModuleController obj)
        {
            this.SwitchToNoRefund();
        }

        private void SwitchToNoRefund()
        {
            // The flag is stored as well as the containers toggled, so a later InitPopup keeps the
            // no-refund state.
            this.mRefundTimeElapsed = true;
            NGUITools.SetActive(this.RefundContainer, false);
            NGUITools.SetActive(this.NoRefundContainer, true);
        }
    }
}
