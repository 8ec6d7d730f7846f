/*
 * Fetches a mystery box's contents from the base controller and fills a table once the reply
 * arrives. Init records the id, shows the loading indicator, subscribes to the info event and
 * sends the request. The handler ignores replies for other boxes; for a match it unsubscribes,
 * fills the table through MysteryBoxUtils and swaps the indicator for the content. Destruction
 * also unsubscribes, which covers the case where no reply arrived.
 */
#region Using

using Game.Controllers;
using Game.Entity;
using Game.Utils;

using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;

using UnityEngine;

#endregion

namespace Game.UIControllers.MysteryBox
{
    /// <summary>
    /// Loads the content of a mystery box.
    /// </summary>
    public sealed class MysteryBoxInfoLoader : TaldevexBehaviour
    {
        #region Fields

        [SerializeField]
        private GameObject m_LoadingCircle;
        [SerializeField]
        private GameObject m_RootObject;
        [SerializeField]
        private DynamicTaldevexTableComponent m_TaldevexTable;
        [SerializeField]
        private UILabel m_OptionalContentsTitle;

        /// <summary>
        /// Id of the box being awaited; replies are matched against it by Name.
        /// </summary>
        private string mMysteryBoxId = string.Empty;

        #endregion // Fields

        public void Init(string mysteryBoxId)
        {
            mMysteryBoxId = mysteryBoxId;
            SetLoadingState(true);
            // The handler is attached before the request is sent, so it is in place when the reply
            // is raised.
            RegisterToBaseController();

            Singleton<RootView>.Inst.BaseControl.RequestMysteryBoxInfo(mysteryBoxId);
        }

        #region TaldevexBehaviour

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            UnregisterFromBaseController();
        }

        #endregion // TaldevexBehaviour

        #region Event Logic

        private void RegisterToBaseController()
        {
            // Unsubscribing first keeps a single handler; if Init runs again with a new id, only
            // replies for the latest id are used.
            UnregisterFromBaseController();

            BaseController controller = Singleton<RootView>.Inst.BaseControl;
            if (controller != null)
            {
                controller.OnMysteryBoxInfo += ResponseOnMysteryBoxInfo;
            }
        }

        private void UnregisterFromBaseController()
        {
            BaseController controller = Singleton<RootView>.Inst.BaseControl;
            if (controller != null)
            {
                controller.OnMysteryBoxInfo -= ResponseOnMysteryBoxInfo;
            }
        }

        private void ResponseOnMysteryBoxInfo(MysteryBoxData data)
        {
            // A mismatch leaves the subscription in place, so the loader keeps waiting for its own
            // box.
            if (data.Name != mMysteryBoxId)
            {
                // Not the box we're supposed to be waiting for
                return;
            }

            UnregisterFromBaseController();
            
            MysteryBoxUtils.PopulateItemsTable(data, m_TaldevexTable, m_OptionalContentsTitle);

            SetLoadingState(false);
        }

        /// <summary>
        /// True shows the loading circle and hides the content root, and false does the reverse;
        /// either object may be absent.
        /// </summary>
        private void SetLoadingState(bool loading)
        {
            if (m_LoadingCircle != null)
            {
                m_LoadingCircle.SetActive(loading);
            }
            if (m_RootObject != null)
            {
                m_RootObject.SetActive(!loading);
            }
        }
        #endregion //Event Logic
    }
}
