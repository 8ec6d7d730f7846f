/*
 * Init data for opening an event dialog. PreInit decides whether the dialog may open, and
 * CanLoadDialog reports that decision. Opening requires the event to have started or its context
 * "canOpenStoreEarly" to be 1, and the base must also not be in combat. Otherwise a popup explains
 * why the store is unavailable. CanLoadDialog returns false unless PreInit has allowed the store.
 * GetPrefabOverride swaps in the event store prefab when the context's "storeType" is
 * "EventStore".
 */
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Event.InitData
{
    public sealed class EventInitData : DialogInitProperties
    {
        private bool                        mCanViewStore;
        private DestroyCargoEventController mEventController;

        public EventInitData ( DestroyCargoEventController controller )
        {
            mEventController = controller;
        }

        public DestroyCargoEventController EventController
        {
            get
            {
                return mEventController;
            }
        }

        public override void PreInit ( )
        {
            base.PreInit ( );

            // For example, an event that has not started but has "canOpenStoreEarly" 1 still
            // reaches the combat check.
            if ( mEventController.EventStarted || mEventController.CurrentContext.GetValueOrElse("canOpenStoreEarly", 0) == 1 )
            {
                mCanViewStore = !Singleton<RootView>.Inst.BaseInCombat;
                if (!mCanViewStore)
                {
                    GenericPopupDialogController.ButtonSetup[] buttonSetup = new GenericPopupDialogController.ButtonSetup[]
                    {
                        new GenericPopupDialogController.ButtonSetup()
                        {
                            buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                            id = "ok",
                            label = "[/s.ok:U]"
                        }
                    };

                    // Shown only when the store would otherwise be allowed but the base is in
                    // combat.
                    Singleton<GameEventManager>.Inst.AddPopupDialog("eventstorenotopen", "[/s.dialog_mr_title]", "[/s.event_store_base_attack]", buttonSetup);
                }
            }
            else
            {
                mCanViewStore = false;
                
                GenericPopupDialogController.ButtonSetup[] buttonSetup = new GenericPopupDialogController.ButtonSetup[]
                {
                    new GenericPopupDialogController.ButtonSetup()
                    {
                        buttonType = GenericPopupDialogController.ButtonType.GenBlue,
                        id = "ok",
                        label = "[/s.ok:U]"
                    }
                };
                
                // The early-click text is processed against the event's context, so its
                // placeholders are filled from the event.
                Singleton<GameEventManager>.Inst.AddPopupDialog("eventstorenotopen", "[/s.dialog_mr_title]", 
                                                                mEventController.CurrentContext.Process("[/s.events_notif_earlyclick]"), 
                                                                buttonSetup);
            }
        }

        public override bool CanLoadDialog ()
        {
            return mCanViewStore;
        }

        public override string GetPrefabOverride (string prefab)
        {
            string storeType = mEventController.CurrentContext.GetValueOrElse ( "storeType", string.Empty );
            // Any other store type returns the given prefab unchanged.
            if ( storeType == "EventStore" )
            {
                prefab = "UIAssets/Prefabs/Event/EventStoreDialog.prefab";
            }
            return prefab;
        }
    }
}
