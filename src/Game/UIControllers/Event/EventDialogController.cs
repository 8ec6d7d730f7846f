/*
 * Event dialog with tabs. InitDialog points its context path component at the event and hands
 * itself and the event controller to the tab content. It also makes the dialog close through its
 * back-button handler when base combat starts. That subscription is removed on destruction.
 */
using Game.Controllers.Base;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

using Lib.Core.Utils;
using Game.UIControllers.Event.InitData;
using Game.UIControllers.StoreDialog.Components.Events;
using Game.Entity;
using Lib.Engine.Components;


namespace Game.UIControllers.Event
{
    public class EventDialogController : DialogController, IEventDialogPropertyInit, IPropertyInitialisableDialog<EventInitData>
    {
		//----- Internal Data -----

        [SerializeField]
        private EventTabContent                 mEventTabContent;

        [SerializeField]
        private ContextPathComponent            m_PathComponent;

		//----- Overridden Methods -----

        protected override void OnTaldevexDestroy()
        {
            Singleton<RootView>.Inst.OnCommenceBaseCombat -= BackButtonClose;            
            base.OnTaldevexDestroy ( );
        }

        public void InitDialog(EventInitData data)
        {
            // Removing before adding keeps repeated InitDialog calls from subscribing twice.
            Singleton<RootView>.Inst.OnCommenceBaseCombat -= BackButtonClose;
            Singleton<RootView>.Inst.OnCommenceBaseCombat += BackButtonClose;
            if(m_PathComponent != null)
            {
                m_PathComponent.Path = data.EventController.FullContextStr;
            }
            if(mEventTabContent != null)
            {
                mEventTabContent.mDialogController = this;
                mEventTabContent.Init(data.EventController);
            }
        }
    }
}
