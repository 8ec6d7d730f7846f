/*
 * Represents one tab. Init stores its id and, when a ContextPathComponent is set or found on the
 * same object, points it at /objects. followed by the id, so id cargo gives /objects.cargo.
 * OnTabPressed raises OnTabSelected with that id.
 */
using System;
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;

namespace Game.UIControllers.Common.ContextTabComponents

{
    public class ContextTab : TaldevexBehaviour
    {
        [SerializeField]
        private MultiStateButton.MultiStateButton m_TabButton;
        [SerializeField]
        private ContextPathComponent m_PathComponent;

        private string mTabId;

        public MultiStateButton.MultiStateButton TabButton
        {
            get { return m_TabButton; }
        }

        public string TabId
        {
            get { return mTabId; }
        }

        public void Init(string id)
        {
            mTabId = id;

            if (m_PathComponent == null)
            {
                m_PathComponent = GetComponent<ContextPathComponent>();
            }


            if (m_PathComponent != null)
            {
                string contextPath = StringUtil.EmptyStringBuilder.Append("/objects.")
                    .Append(id).ToString();
                m_PathComponent.Path = contextPath;
            }
        }

        public event Action<string> OnTabSelected;

        /// <summary>
        /// Does nothing when no listener is attached.
        /// </summary>
        public void OnTabPressed()
        {
            if (OnTabSelected != null)
            {
                OnTabSelected(mTabId);
            }
        }
    }
}
