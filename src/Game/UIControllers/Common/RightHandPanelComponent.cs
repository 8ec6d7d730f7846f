/*
 * Detail panel beside a dynamic table. It tracks the selected data object and its context path,
 * highlights the matching row, points a ContextPathComponent at the path, and toggles between an
 * item view and an empty view. Selection arrives through OnItemSelected; setting
 * CurrentSelectedData moves the row highlight, and OnPathSet swaps the containers. When the Table
 * property changes, the current selection is stored in the old table's UserData and restored from
 * the new table's, so each table keeps its own selection.
 */
using UnityEngine;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;


namespace Game.UIControllers.Common
{
    public class RightHandPanelComponent : DynamixTaldevexTableSelectedItemAction
    {
        #region Inspector Variables
        [SerializeField]
        private ContextPathComponent m_PathComponent = null;

        [SerializeField]
        private DynamicTaldevexTableComponent m_Table = null;
        #endregion

        public DynamicTaldevexTableComponent Table
        {
            get { return m_Table; }
            // Before switching, saves the selection on the outgoing table, reusing an existing
            // SelectedItemInfo. The incoming table's saved data is replayed through its
            // OnItemClicked; without saved data, SelectDefault picks the first row or the empty
            // view. value must not be null, since its UserData is read at once.
            set
            {
                SelectedItemInfo info;
                if(m_Table != null)
                {
                    info = m_Table.UserData as SelectedItemInfo;
                    if(info == null)
                    {
                        info = new SelectedItemInfo();
                    }
                    info.Data = CurrentSelectedData;
                    info.Path = Path;
                    m_Table.UserData = info;
                }

                m_Table = value;

                info = m_Table.UserData as SelectedItemInfo;
                if(info != null && info.Data != null)
                {
                    m_Table.OnItemClicked(info.Data, info.Path);
                }
                else
                {
                    SelectDefault();
                }
            }
        }

        private string mPath = null;
        public string Path
        {
            get {return mPath;}
        }

        /// <summary>
        /// Prefers the path component's full context path and falls back to Path when no component
        /// is assigned.
        /// </summary>
        public string FullPath
        {
            get
            {
                if(m_PathComponent != null)
                    return m_PathComponent.FullContextPath;

                return mPath;
            }
        }

        public override object CurrentSelectedData
        {
            // Deselects the old row before storing the new value, then selects the new one, so
            // only the current selection is highlighted. Null clears the highlight without
            // selecting anything.
            set
            {
                if(mData != null)
                {
                    DeselectItem(mData);
                }

                mData = value;

                if(mData != null)
                {
                    SelectItem(mData);
                }
            }
        }

        #region Cached Components
        [SerializeField]
        private GameObject m_ItemContainer = null;

        [SerializeField]
        private GameObject m_NoItemContainer = null;
        #endregion

        #region MONOBEHAVIOUR METHODS
        protected override void Awake()
        {
            if(m_ItemContainer != null)
            {
                // Picks the container to show from whether a path is already set, before the base
                // Awake runs.
                if(string.IsNullOrEmpty(mPath))
                {
                    m_ItemContainer.SetActive(false);
                    m_NoItemContainer.SetActive(true);
                }
                else
                {
                    m_ItemContainer.SetActive(true);
                    m_NoItemContainer.SetActive(false);
                }
            }

            base.Awake();
        }
        #endregion

        /// <summary>
        /// Selects the data object with id 0 when the table has one. Otherwise selects -1 with an
        /// empty path, which shows the empty view.
        /// </summary>
        public void SelectDefault()
        {
            if(Table != null)
            {
                var neededData = Table.GetDataObjectWithId(0);
                if(neededData != null)
                {
                    this.OnItemSelected(neededData, this.GetPathFromData(neededData));
                    return;
                }
            }
            this.OnItemSelected(-1, string.Empty);
        }

        /// <summary>
        /// By default the path is the data's ToString; derived panels can override this to map data
        /// to a context path.
        /// </summary>
        protected virtual string GetPathFromData(object data)
        {
            return data.ToString();
        }

        #region ITaldevexTableClickAction

        public override void OnItemSelected(object newData, string path)
        {
            // Repeating the current selection does nothing, except that a null data or empty path
            // reapplies the empty view.
            if(CurrentSelectedData == newData && path == Path)
            {
                if(newData == null || string.IsNullOrEmpty(path))
                {
                    this.OnPathSet(string.Empty);
                }
                return;
            }

            CurrentSelectedData = newData;

            mPath = path;

            // The path component is only updated for a non-empty path. With no component or an
            // empty path, the empty view is shown, though mPath and the selection are still
            // stored.
            if (m_PathComponent != null && !string.IsNullOrEmpty(path))
            {
                m_PathComponent.Path = path;
                OnPathSet(path);
            }
            else
            {
                OnPathSet(string.Empty);
            }
        }
        #endregion

        protected virtual void OnPathSet(string path)
        {
            if (m_ItemContainer != null)
            {
                if (string.IsNullOrEmpty(path))
                {
                    m_ItemContainer.SetActive(false);
                    m_NoItemContainer.SetActive(true);
                }
                else
                {
                    m_ItemContainer.SetActive(true);
                    m_NoItemContainer.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Both helpers look up the row for the current mData rather than their argument. That is
        /// why the CurrentSelectedData setter calls DeselectItem before assigning and SelectItem
        /// after.
        /// </summary>
        private void SelectItem(object id)
        {
            if(Table != null)
            {
                var visual = Table.GetVisualWithData(mData);
                if (visual != null)
                {
                    visual.Select();
                }
            }
        }

        private void DeselectItem(object id)
        {
            if (Table != null)
            {
                var visual = Table.GetVisualWithData(mData);
                if (visual != null)
                {
                    visual.Deselect();
                }
            }
        }

        #region Private Classes
        /// <summary>
        /// Per-table selection record kept in the table's UserData.
        /// </summary>
        private class SelectedItemInfo
        {
            public string Path;
            public object Data;
        }
        #endregion
    }
}
