namespace Game.UIControllers.CivilWar
{
    using System.Collections.Generic;
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using Lib.Core.Utils;
    using Lib.Engine.Analytics;
    using Lib.Engine.Components;
    using Lib.Engine.Components.GUI;
    using Lib.Engine.GameData;
    using UnityEngine;

    /// <summary>
    /// Panel for reward display.
    /// </summary>
    public class WarPrizeRightHandPanel : DynamixTaldevexTableSelectedItemAction
    {
        /// <summary>
        /// The panel logs under this dialog name so its claim events group with the close and back
        /// events of the prize dialog, which uses the same string.
        /// </summary>
        private const string ANALYTIC_DIALOG_NAME = "CIVIL_WAR::prize_screen";

        [SerializeField]
        private UITable m_PrizeTable;

        [SerializeField]
        private GameObject m_PrizeItemPrefab;

        [SerializeField]
        private ContextPathComponent m_PathComponent;

        [SerializeField]
        private DynamicTaldevexTableComponent m_Table;

        [SerializeField]
        private GameObject m_ItemContainer;

        [SerializeField]
        private GameObject m_NoItemContainer;

        private string mPath;
        /// <summary>
        /// The three ids keep "-1" until a selected path with at least three dot-separated parts
        /// has been seen. OnClaimButtonPressed sends whatever values are held at that moment.
        /// </summary>
        private string mCardId = "-1";
        private string mGroupId = "-1";
        private string mCivilWarId = "-1";

        /// <summary>
        /// Gets or sets the table this belongs to.
        /// </summary>
        public DynamicTaldevexTableComponent Table
        {
            get
            {
                return m_Table;
            }

            // Before switching tables, the current selection is saved into the old table's
            // UserData. Switching back then restores that selection instead of falling back to the
            // default.
            set
            {
                // Reset out selection if we had one.
                if (m_Table != null)
                {
                    SelectedItemInfo info = m_Table.UserData as SelectedItemInfo;
                    if (info == null)
                    {
                        info = new SelectedItemInfo(); 
                    }

                    info.Data = CurrentSelectedData;
                    info.Path = Path;
                    m_Table.UserData = info;
                }

                // From here on m_Table is dereferenced without a check, so assigning null throws.
                m_Table = value;

                // Set current based on what the table tells us is selected.
                SelectedItemInfo newInfo = m_Table.UserData as SelectedItemInfo;
                // A saved selection is replayed through the table's click handler, so the table's
                // own visuals update as well as this panel.
                if (newInfo != null && newInfo.Data != null)
                {
                    // We have a value! Override it.
                    m_Table.OnItemClicked(newInfo.Data, newInfo.Path);
                }
                else
                {
                    SelectDefault();
                }
            }
        }

        /// <summary>
        /// Gets the path component.
        /// </summary>
        public string Path
        {
            get
            {
                return mPath;
            }
        }

        /// <summary>
        /// Gets the full path.
        /// </summary>
        public string FullPath
        {
            get
            {
                return m_PathComponent != null ? m_PathComponent.FullContextPath : mPath;
            }
        }

        /// <summary>
        /// Gets or sets the data of the current selected item.
        /// </summary>
        public override object CurrentSelectedData
        {
            set
            {
                // The old item is deselected while mData still holds it, because SelectItem and
                // DeselectItem look up the visual by mData rather than by their argument.
                if (mData != null)
                {
                    // Deselect the current.
                    this.DeselectItem(mData);
                }

                mData = value;
                if (mData != null)
                {
                    SelectItem(mData);
                }
            }
        }

        /// <summary>
        /// Init function.
        /// </summary>
        protected override void Awake()
        {
            // Only if found an item container.
            if (m_ItemContainer !=  null)
            {
                // mPath is still unset at Awake unless it was assigned earlier, so the panel
                // normally starts showing the no-item container. This mirrors OnPathSet.
                if (string.IsNullOrEmpty(mPath))
                {
                    // Null path means we clean up everything.
                    m_ItemContainer.SetActive(false);
                    m_NoItemContainer.SetActive(true);
                }
                else
                {
                    // Show it.
                    m_ItemContainer.SetActive(true);
                    m_NoItemContainer.SetActive(false);
                }
            }

            base.Awake();
        }

        /// <summary>
        /// Select the first available item from the table.
        /// </summary>
        public void SelectDefault()
        {
            if (Table != null)
            {
                // Id 0 is taken as the first row of the table. If the table is empty or unset, the
                // selection is cleared with -1 and an empty path.
                object defaultItem = Table.GetDataObjectWithId(0);
                if (defaultItem != null)
                {
                    OnItemSelected(defaultItem, this.GetPathFromData(defaultItem));
                    return;
                }
            }

            // No item available in the table.
            OnItemSelected(-1, string.Empty);
        }

        /// <summary>
        /// Get the path for this from the given data.  This method is virtual so it can be specialized for the rewards data.
        /// Otherwise it assumes simple ids.
        /// </summary>
        /// <param name="data">Data for settings.</param>
        /// <returns>Path for this.</returns>
        protected virtual string GetPathFromData(object data)
        {
            // By default the selected data is its own path, which holds when the table rows are
            // context key strings.
            return data.ToString();
        }

        /// <summary>
        /// Custom OnItemSelectedImpl for the rewards panel.
        /// </summary>
        /// <param name="newData">New data.</param>
        /// <param name="path">Path this data represents.</param>
        public override void OnItemSelected(object newData, string path)
        {
            // New setting is the same as current setting
            if (this.CurrentSelectedData == newData && path == this.Path)
            {
                // Nothing selected: hide the item content.
                if (newData == null || string.IsNullOrEmpty(path))
                {
                    this.OnPathSet(string.Empty);
                }

                return;
            }

            // The selection is set before mPath. The setter only touches the table visuals and
            // does not read the path.
            CurrentSelectedData = newData;
            mPath = path;

            // The content is shown only when there is both a path component and a non-empty path.
            // Without a ContextPathComponent the content stays hidden even for a valid selection.
            if (m_PathComponent != null && !string.IsNullOrEmpty(path))
            {
                m_PathComponent.Path = path;
                this.OnPathSet(path);
            }
            else
            {
                this.OnPathSet(string.Empty);
            }


            // This assumes the context resolves for any path, including an empty one. The "prize"
            // child holds entries keyed "0", "1", … in order.
            Context ctx = Context.Root.Get(path);

            // Prizes of the selected group.
            Context prizeContext = ctx.Get("prize");

            // Clean out current prizes and make new ones.
            foreach (Transform child in m_PrizeTable.children)
            {
                // Cards are destroyed and the table's child list is cleared. Otherwise Reposition
                // would still lay out the destroyed transforms.
                NGUITools.Destroy(child.gameObject);
            }

            m_PrizeTable.children.Clear();

            // At least one pass always runs, so index 0 is checked even when no prizes exist. A
            // missing index is skipped and ends the loop at the next check.
            int prizesLoaded = 0;
            do
            {
                // Create new prize cards.
                string prizesPath = StringUtil.EmptyStringBuilder.Append("/").Append(path).Append(".prize.").Append(prizesLoaded.ToString()).ToString();
                if (Context.Root.Exists(prizesPath) != null)
                {
                    GameObject prize = NGUITools.AddChild(m_PrizeTable.gameObject, m_PrizeItemPrefab.gameObject);
                    prize.SetContext(prizesPath);

                    // Bind the context to the order index so we can sort it.
                    Context itemCtx = prizeContext.Get(prizesLoaded.ToString());
                    // The card is named by its "order" value padded to seven digits, e.g. order 12
                    // becomes "0000012". This lets the table sort the cards by name, because
                    // string order then equals numeric order for non-negative values below ten
                    // million.
                    prize.name = itemCtx.GetValueOrElse("order", 0).ToString("0000000");
                    NGUITools.AdjustDepth(prize, NGUITools.CalculateNextDepth(gameObject));

                    PrizeCardItemController prizeController = prize.GetComponent<PrizeCardItemController>();
                    if (prizeController != null)
                    {
                        // The quantity is passed on as text, with "0" when the prize has none.
                        string quantity = itemCtx.GetValueOrElse<string>("quantity", "0");
                        prizeController.Init(quantity);
                    }
                }

                prizesLoaded++;
            }
            while (prizeContext.Exists(prizesLoaded.ToString()) != null || prizesLoaded == 100);

            // Save these for claiming.
            string[] parts = path.Split('.');
            int lastIndex = parts.Length;
            if (lastIndex > 2)
            {
                mCardId = parts[lastIndex - 1];
                mGroupId = parts[lastIndex - 2];
                mCivilWarId = parts[lastIndex - 3];
            }

            // Reorder them.
            m_PrizeTable.Reposition();
            return;
        }

        /// <summary>
        /// Click Response for the claim button.
        /// </summary>
        public void OnClaimButtonPressed()
        {
            // This uses the ids stored by the last selection. If no war matches mCivilWarId,
            // currentEvent is null and nothing is claimed.
            CivilWarController currentEvent = Singleton<RootView>.Inst.GetCivilWarById(mCivilWarId);
            if (currentEvent == null)
            {
                return;
            }

            Singleton<AnalyticsService>.Inst.LogUI("claim_prize", currentEvent.GetAnalyticsDesc(
                new KeyValuePair<string, object>("ui_set", ANALYTIC_DIALOG_NAME),
                new KeyValuePair<string, object>("LeaderboardType", CivilWarController.GroupIdToFriendlyName(mGroupId)),
                new KeyValuePair<string, object>("PrizeTier", mCardId)));

            // The claim is logged before it is sent, so the log records the attempt whatever the
            // claim's outcome.
            currentEvent.ClaimWarPrize(mGroupId, mCardId);
        }

        /// <summary>
        /// Shows or hides the item content depending on the path.
        /// </summary>
        /// <param name="path">Path to the final context.</param>
        protected virtual void OnPathSet(string path)
        {
            if (m_ItemContainer != null)
            {
                // An empty path swaps to the no-item container. Both containers are expected to be
                // assigned whenever m_ItemContainer is.
                if (string.IsNullOrEmpty(path))
                {
                    // Null path means we clean up everything.
                    m_ItemContainer.SetActive(false);
                    m_NoItemContainer.SetActive(true);
                }
                else
                {
                    // Show it.
                    m_ItemContainer.SetActive(true);
                    m_NoItemContainer.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Select the item with the given id.
        /// </summary>
        /// <param name="id">Id of the object.</param>
        private void SelectItem(object id)
        {
            // Go through all the table's visual items and find the one with a matching id.
            if (Table !=  null)
            {
                // The lookup uses mData, not the id argument. Callers must set mData to the item
                // to select before calling.
                DynamicTaldevexTableItem i = Table.GetVisualWithData(mData);
                if (i != null)
                {
                    i.Select();
                }
            }
        }

        /// <summary>
        /// Deselect the item with the given id.
        /// </summary>
        /// <param name="id">Id of the object.</param>
        private void DeselectItem(object id)
        {
            // Go through all the table's visual items and find the one with a matching id.
            if (Table != null)
            {
                DynamicTaldevexTableItem i = Table.GetVisualWithData(mData);
                if (i != null)
                {
                    i.Deselect();
                }
            }
        }

        /// <summary>
        /// Internal class to remember the selected item.
        /// </summary>
        private class SelectedItemInfo
        {
            public string Path;
            public object Data;
        }
    }
}
