/*
 * Runs the dialog flow for converting an event's points into resources. The constructor subscribes
 * and asks the controller for refund data without claiming. When the controller reports refund
 * data, a confirm dialog is queued, and "ok" triggers the actual claim. When the controller
 * reports a storage event, a lost-resources dialog is queued instead, and "yes" claims in the
 * lose-resources mode. The flow tracks one popup at a time. Dispose unsubscribes, closes the
 * tracked popup and drops the controller.
 */
using Game.Controllers.Base;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Event.Utils
{
    /// <summary>
    /// Responsible for taking an event controller, asking it to convert points, and handling the dialog
    /// flows that it requires.
    /// </summary>
    public sealed class ClaimResourcesFlowManager : Disposable
    {
        /// <summary>
        /// Cleared on Dispose; once null, the click handler does nothing and the dialog callbacks
        /// close their dialog or skip the claim.
        /// </summary>
        private DestroyCargoEventController        mController;
        /// <summary>
        /// The popup this flow currently has open, or null. It is set when a dialog loads and
        /// cleared when closed or answered.
        /// </summary>
        private GenericPopupDialogController       mConvertResourcesPopup;

        public ClaimResourcesFlowManager ( DestroyCargoEventController controller )
        {
            mController = controller;
            RegisterToControllerEvents ( );

            // The first request uses DO_NOT_CLAIM_RESOURCES. Its answer arrives through
            // OnRefundDataSent or OnStorageEvent, which are subscribed just above.
            mController.TryClaimResources ( DestroyCargoEventController.ClaimResourcesMode.DO_NOT_CLAIM_RESOURCES );
        }

        public override void Dispose ()
        {
            UnregisterFromControllerEvents ( );
            ClearConvertResourcePopup();
            mController = null;
            base.Dispose ();
        }

        //-----Event Handling-----
        private void RegisterToControllerEvents ()
        {
            // Unsubscribing first keeps a repeated call from subscribing twice.
            UnregisterFromControllerEvents ( );
            mController.OnRefundDataSent += LoadConfirmResourcesDialog;
            mController.OnStorageEvent += OnPotentialLostResources;
        }

        private void UnregisterFromControllerEvents ()
        {
            if ( mController != null )
            {
                mController.OnRefundDataSent -= LoadConfirmResourcesDialog;
                mController.OnStorageEvent -= OnPotentialLostResources;
            }
        }

        private void ClearConvertResourcePopup ()
        {
            if ( mConvertResourcesPopup != null )
            {
                mConvertResourcesPopup.Close ( );
                mConvertResourcesPopup = null;
            }
        }

        //-----UI Interaction-----
        public void OnClickConvertResources ()
        {
            if ( mController == null )
            {
                return;
            }

            // While prizes remain unclaimed, a message box is shown instead of requesting refund
            // data again.
            if ( mController.HasUnclaimedPrizes ( ) )
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog ( "cep", "/dialog.messagebox.cep", null, mController.FullContextStr, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab" );
            }
            else
            {
                mController.TryClaimResources ( DestroyCargoEventController.ClaimResourcesMode.DO_NOT_CLAIM_RESOURCES );
            }
        }

        //-----Confirm Resources-----
        private void LoadConfirmResourcesDialog ( int remainingPoints )
        {
            // The remaining points value is not read here; the dialog is queued under the
            // "ConvertResources" tag.
            Singleton<UIManager>.Inst.QueueDialog ( "ConvertResources", "UIAssets/Prefabs/UI/Popups/EventConfirmResources.prefab", Call<GameObject>.Make ( OnConfirmResourcesDialogLoad ) );
        }

        private void OnConfirmResourcesDialogLoad ( GameObject obj )
        {
            // Any popup already tracked is closed first, so a new dialog replaces it rather than
            // stacking on it.
            ClearConvertResourcePopup();
            mConvertResourcesPopup = obj.GetComponent<GenericPopupDialogController>();
            // If the flow or controller was disposed while the dialog was loading, the new dialog
            // is closed at once.
            if(mController == null || mController.IsDisposed)
            {
                mConvertResourcesPopup.Close();
                mConvertResourcesPopup = null;
                return;
            }

            mConvertResourcesPopup.Init(   "[/s.events_dialog_refund]",
                                            "[/s.dialog_convertpoints_body]",
                                            Call<GameObject>.Make(OnConfirmResources),
                                            2,
                                            mController.FullContextStr,
                                            false );

            // OnConfirmResources claims only when the pressed object's name is "ok", the id given
            // to the first button here.
            mConvertResourcesPopup.AddButton ( GenericPopupDialogController.ButtonType.GenBlue, "[/s.events_dialog_refund]", string.Empty, "ok", null );
            mConvertResourcesPopup.AddButton ( GenericPopupDialogController.ButtonType.GenBlue, "[/s.contextbutton_cancel:U]", string.Empty, "cancel", null );
        }

        private void OnConfirmResources ( GameObject obj )
        {
            // The popup has been answered, so the reference is dropped and a later clear does not
            // close it again.
            mConvertResourcesPopup = null;
            if ( obj.name == "ok" && mController != null )
            {
                Singleton<AudioEngine>.Inst.Play ( Singleton<AudioEngine>.Inst.GetSoundFromBankName ( "uicollect", null ) );
                mController.TryClaimResources ( DestroyCargoEventController.ClaimResourcesMode.CLAIM_RESOURCES );
            }
        }

        //-----Confirm lost resources-----
        private void OnPotentialLostResources ()
        {
            ClearConvertResourcePopup();
            Singleton<UIManager>.Inst.QueueDialog ( "ConvertResourcesLostStorage", "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", Call<GameObject>.Make ( OnPotentialLostResourcesLoaded ) );
        }

        private void OnPotentialLostResourcesLoaded ( GameObject obj )
        {
            ClearConvertResourcePopup();
            mConvertResourcesPopup = obj.GetComponent<GenericPopupDialogController>();
            if(mController == null || mController.IsDisposed)
            {
                mConvertResourcesPopup.Close();
                mConvertResourcesPopup = null;
                return;
            }

            // This dialog is set up from the message box definition at "/dialog.messagebox.nesevt"
            // rather than from added buttons.
            mConvertResourcesPopup.Init ( "/dialog.messagebox.nesevt", Call<GameObject>.Make (OnConfirmLostResources), mController.FullContextStr );
        }

        private void OnConfirmLostResources ( GameObject obj )
        {
            mConvertResourcesPopup = null;
            // The comparison ignores case, so "Yes" or "YES" also confirm.
            if ( obj.name.Equals ( "yes", System.StringComparison.OrdinalIgnoreCase ) && mController != null )
            {
                mController.TryClaimResources ( DestroyCargoEventController.ClaimResourcesMode.LOSE_RESOURCES );
            }
        }
    }
}
