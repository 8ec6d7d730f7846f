/*
 * Provides a list picker for debug dialogs. Populate spawns one button per SelectData into the
 * table, maps each button's GameObject to its entry, and wires the button's click to raise
 * OnItemSelected with that entry. Close only raises SelectDialogClosed and leaves any hiding or
 * destroying to listeners. SpawnSelect populates only when no button map exists yet.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;

namespace Game.UIControllers.DebugDialogs
{
    public class DebugSelectDialog : MonoBehaviour
    {
        public event Action<SelectData> OnItemSelected;
        public event Action SelectDialogClosed;

        /// <summary>
        /// ButtonTitle becomes the button label; ButtonId is passed through to listeners unchanged.
        /// </summary>
        public class SelectData
        {
            public string ButtonTitle;
            public string ButtonId;
        }

        [SerializeField]
        private GameObject m_ButtonPrefab;
        [SerializeField]
        private TaldevexTableComponent m_Table;
        [SerializeField]
        private UIScrollView m_ScrollView;

        /// <summary>
        /// Stays null until the first Populate. SpawnSelect treats null as "not yet populated".
        /// </summary>
        private Dictionary<GameObject, SelectData> mCurrentButtonData;

        public void SpawnSelect(List<SelectData> data)
        {
            if(mCurrentButtonData == null)
            {
                Populate(data);
            }
        }

        /// <summary>
        /// Removes each button's click handlers before destroying it, then empties the map and
        /// resets the scroll position. It needs Populate to have created the map first.
        /// </summary>
        private void Clear()
        {
            foreach (var kV in mCurrentButtonData)
            {
                kV.Key.GetComponent<UIEventTrigger>().onClick.Clear();
                Destroy(kV.Key);
            }

            mCurrentButtonData.Clear();
            m_ScrollView.ResetPosition();
        }

        public void Populate(List<SelectData> data)
        {
            mCurrentButtonData = new Dictionary<GameObject, SelectData>();
            foreach (var item in data)
            {
                // This per-iteration copy is what the click lambda captures, so each button
                // reports its own entry.
                var storedItemData = item;
                var newButton = m_Table.AddChildFromPrefab(m_ButtonPrefab);
                newButton.GetComponentInChildren<UILabel>().text = item.ButtonTitle;
                mCurrentButtonData.Add(newButton, item);
                var eventTrigger = newButton.GetComponent<UIEventTrigger>();
                EventDelegate.Add(eventTrigger.onClick, () => OnItemPressed(storedItemData));
            }

            // Repositions the table once, after all buttons have been added.
            m_Table.FullReposition();
        }

        private void OnItemPressed(SelectData data)
        {
            if(OnItemSelected != null)
            {
                OnItemSelected(data);
            }
        }

        public void Close()
        {
            if(SelectDialogClosed != null)
            {
                SelectDialogClosed();
            }
        }
    }
}
