/*
 * Wraps one radio option: it shows a heading, keeps its list index and identifier, and forwards
 * clicks to the owning RadioButtonList, which handles selection. The list calls one of the two
 * Init overloads right after creating or collecting the button. The index set there is what the
 * list later uses to look the button up, so it must match the button's position in the list. Click
 * wiring registered in Init is removed again on destroy.
 */
using System.Collections.Generic;

using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Lib.Engine.Audio;
using Game.Utils;

namespace   Game.UIControllers.Common
{
    public class RadioButton : TaldevexBehaviour
    {

        #region Inspector Variables
        [SerializeField]
        private UILabel	mHeading;
        [SerializeField]
        private Lib.Engine.Components.ContextLabelComponent mHeadingContextLabel;

        [SerializeField]
        private bool m_Interactable = true;

        [SerializeField]
        private UILabel mHeadingDisabled;

        [SerializeField]
        MultiStateButton.MultiStateButton mButton;

        [SerializeField]
        private UIEventTrigger mEvent;

        [SerializeField]
        string mIdentifier;

        [SerializeField]
        RadioButtonList mRadioList;
        #endregion

        #region Data
        private EventDelegate mOnButtonClick;
        #endregion

        #region Properties

        public string Identifier
        {
            get { return mIdentifier; }
        }

        public MultiStateButton.MultiStateButton Button
        {
            get { return mButton;  }
        }

        /// <summary>
        /// Index into the owning list's button collection, assigned by Init; it stays 0 until Init
        /// runs.
        /// </summary>
        public int Id
        {
            get { return mId; }
        }
        #endregion

        private int mId;
        /// <summary>
        /// Full setup for buttons spawned at runtime. The label goes to the context label component
        /// when one is assigned, otherwise straight to mHeading, which must then be set.
        /// </summary>
        public virtual void Init(int listId, string labelText, RadioButtonList list, string identifier)
        {
            if (this.mHeadingContextLabel != null)
            {
                this.mHeadingContextLabel.SetText(labelText);
            }
            else
            {
                this.mHeading.text = labelText;
            }
            this.mRadioList = list;
            this.mId = listId;
            this.mIdentifier = identifier;

            // Non-interactable buttons never get a click handler. NGUI's EventDelegate finds
            // OnButtonClick by its name, so renaming that method breaks clicks without a compile
            // error.
            if(m_Interactable && mEvent != null)
            {
                mOnButtonClick = new EventDelegate(this, "OnButtonClick");
                mEvent.onClick.Add(mOnButtonClick);
            }

            if(mHeadingDisabled != null)
            {
                NGUITools.SetActive(mHeadingDisabled.gameObject, false);
            }
        }

        /// <summary>
        /// Lighter setup for preset buttons: their label and identifier come from the inspector, so
        /// only the index is assigned.
        /// </summary>
        public virtual void Init(int listId)
        {
            this.mId = listId;

            if (m_Interactable && mEvent != null)
            {
                mOnButtonClick = new EventDelegate(this, "OnButtonClick");
                mEvent.onClick.Add(mOnButtonClick);
            }

            if (mHeadingDisabled != null)
            {
                NGUITools.SetActive(mHeadingDisabled.gameObject, false);
            }
        }

        void OnButtonClick()
        {
            if(mRadioList != null)
            {
                mRadioList.OnButtonClicked(mId);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if(mEvent != null && mOnButtonClick != null)
            {
                mEvent.onClick.Remove(mOnButtonClick);
            }
        }

        /// <summary>
        /// Shows one of the two headings: true shows mHeading and hides mHeadingDisabled, false
        /// does the reverse. Each part is skipped when unassigned.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if(mButton != null)
                mButton.ButtonEnabled = enabled;

            if(mHeading != null)
                NGUITools.SetActive(mHeading.gameObject, enabled);

            if(mHeadingDisabled != null)
                NGUITools.SetActive(mHeadingDisabled.gameObject, !enabled);
        }
       
    }
}
