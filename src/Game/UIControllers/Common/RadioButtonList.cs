/*
 * Keeps an ordered list of RadioButton objects, at most one of them highlighted as selected, and
 * reports selection changes through two events. Buttons come either from the inspector preset
 * array, indexed in Awake, or from AddButton, which spawns a prefab under a UITable or a table
 * component. Each button's Id equals its position in mButtons, and RadioButton clicks call
 * OnButtonClicked with that Id, so the list is indexed directly by it. mSelected holds the
 * selected index, or -1 for none.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Common
{
    public class RadioButtonList : TaldevexBehaviour
    {
        #region Inspector Variables

        [SerializeField]
        protected GameObject    RadioPrefab;

        [SerializeField]
        protected UITable       LayoutTable;

        [SerializeField]
        protected Lib.Engine.Components.GUI.TaldevexTableComponent m_TaldevexTableComponent;

        [SerializeField]
        protected UIWidget      DepthWidget;

        [SerializeField]
        protected RadioButton[] PresetRadioButtons;

        /// <summary>
        /// Raised with the clicked button only when the click resolves to a valid entry;
        /// OnItemSelected gets the identifier instead.
        /// </summary>
        public event Action<RadioButton> OnRadioButtonClicked;

        #endregion

        #region Data

        protected List<RadioButton> mButtons;
        /// <summary>
        /// -1 means not yet computed. AddButton fills it once, and every later spawned button
        /// reuses the same base depth.
        /// </summary>
        protected int mNextAvailiableDepth = -1;
        protected int mSelected = -1;

        #endregion

        public event Action<string> OnItemSelected;

        /// <summary>
        /// Identifier of the selected button, or an empty string when nothing is selected or the
        /// index is past the end.
        /// </summary>
        public string SelectedItem
        {
            get
            {
                if(mSelected < 0 || mSelected >= mButtons.Count)
                {
                    return string.Empty;
                }
                return mButtons[mSelected].Identifier;
            }
        }
        /// <summary>
        /// Preset buttons get the index of their position in the button list. A null slot is
        /// skipped and does not use up an index.
        /// </summary>
        protected virtual void Awake()
        {
            mButtons = new List<RadioButton>();

            if(PresetRadioButtons != null)
            {
                for(int i=0; i < PresetRadioButtons.Length; ++i)
                {
                    if(PresetRadioButtons[i] != null)
                    {
                        PresetRadioButtons[i].Init(mButtons.Count);
                        mButtons.Add(PresetRadioButtons[i]);
                    }
                }

                if(LayoutTable != null)
                    LayoutTable.UpdateNow();
            }
        }

        /// <summary>
        /// Depth is based on DepthWidget when set, otherwise on this object, so spawned buttons
        /// draw above what is already there.
        /// </summary>
        public void AddButton(string label, string identifier)
        {
            if(mNextAvailiableDepth == -1)
            {
                if(DepthWidget != null)
                    mNextAvailiableDepth = NGUITools.CalculateNextDepth(DepthWidget.gameObject);
                else
                    mNextAvailiableDepth = NGUITools.CalculateNextDepth(gameObject);
            }
            // SetUpRadioButton passes mButtons.Count as the new Id, so the button must be added
            // right after to keep Id equal to its position. For example, with three buttons
            // present the new one gets Id 3 and lands at index 3.
            var newButton = SetUpRadioButton(label, identifier);
            if(newButton != null)
            {
                mButtons.Add(newButton);
            }

            // Relayout so the new child is placed; UITable wins when both are assigned.
            if(LayoutTable != null)
                LayoutTable.UpdateNow();
            else if (m_TaldevexTableComponent != null)
                m_TaldevexTableComponent.FullReposition();
        }

        protected virtual RadioButton SetUpRadioButton(string label, string identifier)
        {
            GameObject obj = null;
            if (this.LayoutTable != null)
            {
                obj = NGUITools.AddChild(this.LayoutTable.gameObject, this.RadioPrefab);
                NGUITools.AdjustDepth(obj, mNextAvailiableDepth);
            }
            else if (this.m_TaldevexTableComponent != null)
            {
                obj = this.m_TaldevexTableComponent.AddChildFromPrefab(this.RadioPrefab);
                NGUITools.AdjustDepth(obj, mNextAvailiableDepth);
            }

            // Returns null when neither table is assigned. It also returns null when the spawned
            // prefab has no RadioButton component; AddButton then skips the add.
            if (obj == null)
            {
                return null;
            }

            RadioButton radioButton = obj.GetComponent<RadioButton>();
            if (radioButton != null)
            {
                radioButton.Init(mButtons.Count, label, this, identifier);
            }
            return radioButton;
        }

        public virtual void OnButtonClicked(int id)
        {
            if(mButtons == null)
                return;

            // Clears the old highlight first so at most one button shows as selected.
            if(mSelected != -1 && mButtons.Count > mSelected && mButtons[mSelected] != null)
                mButtons[mSelected].Button.Selected = false;

            if(mButtons.Count > id && mButtons[id] != null)
            {
                mSelected = id;
                mButtons[id].Button.Selected = true;
                TriggerOnRadioButtonClicked(mButtons[id]);
                
            }
            // This fires even when id was out of range, using the previous selection; with nothing
            // selected, mSelected is -1 and no event is raised.
            if(OnItemSelected != null && mSelected != -1)
                OnItemSelected(mButtons[this.mSelected].Identifier);
        }

        public RadioButton GetButtonById(int id)
        {
            if(mButtons == null || mButtons.Count <= id)
            {
                return null;
            }
            return mButtons[id];
        }

        protected void TriggerOnRadioButtonClicked(RadioButton btn)
        {
            if(this.OnRadioButtonClicked != null)
            {
                OnRadioButtonClicked(btn);
            }
        }

        /// <summary>
        /// Selects the first button whose identifier equals id, ignoring case, and stores its Id as
        /// the selection. Neither OnRadioButtonClicked nor OnItemSelected is raised.
        /// </summary>
        public void SelectButtonByIdentifier(string id)
        {
            if (mSelected != -1 && mButtons.Count > mSelected && mButtons[mSelected] != null)
                mButtons[mSelected].Button.Selected = false;

            for (int i = 0; i < mButtons.Count; i++)
            {
                if (mButtons[i] != null && mButtons[i].Identifier.Equals(id, StringComparison.OrdinalIgnoreCase))
                {
                    mSelected = mButtons[i].Id;
                    mButtons[i].Button.Selected = true;
                    break;
                }
            }
        }

        public void SetAllRadioButtonsEnabled(bool enabled = true)
        {
            for(int i = 0; i< this.mButtons.Count; ++i)
            {
                this.mButtons[i].Button.ButtonEnabled = enabled;
            }
        }

        /// <summary>
        /// Rebuilds mButtons from the preset array alone, re-running Init on each preset, then sets
        /// Selected on every one. Buttons added through AddButton are no longer in the list
        /// afterward, and mSelected is left unchanged.
        /// </summary>
        public void SetAllRadioButtonsSelected(bool selected = true)
        {
            mButtons = new List<RadioButton>();

            if (PresetRadioButtons != null)
            {
                for (int i = 0; i < PresetRadioButtons.Length; ++i)
                {
                    if (PresetRadioButtons[i] != null)
                    {
                        PresetRadioButtons[i].Init(mButtons.Count);
                        mButtons.Add(PresetRadioButtons[i]);
                    }
                }
            }

            for(int i = 0; i< this.mButtons.Count; ++i)
            {
                this.mButtons[i].Button.Selected = selected;
            }
        }

        /// <summary>
        /// Returns 0 before Awake has created the list.
        /// </summary>
        public int GetRadioButtonListLength()
        {
            if(mButtons != null)
            {
                return this.mButtons.Count;
            }
            return 0;
        }
    }
}
