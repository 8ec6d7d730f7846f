/*
 * Holds the friend or ally picker that opens from the relocation dialog. FriendSelectionController
 * reads a comma-separated "friendIds" list from "/dialog.relocate" and adds one table row for each
 * id, each bound to "/dialog.relocate.friendsList.<id>". Each row is a FriendItem, and clicking
 * one copies that friend's id, name, location and level into the parent context's "target" fields.
 * The relocation dialog reads those fields back. Cancel puts "-1" back into "target.id", the value
 * the relocation dialog treats as no target.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Relocation
{
    /// <summary>
    /// One pooled row in the friend table, bound to a single friend's context.
    /// </summary>
    public class FriendItem : DynamicTaldevexTableItem
    {
        public MultiStateButton mButton;
        public ContextPathComponent mContextPath;
        public UIDragScrollView mScroller;

        private const string CONTEXT_STR = "/dialog.relocate.friendsList.";
        private const string STATE_NORMAL = "normal";
        private const string STATE_SELECTED = "selected";

        /// <summary>
        /// The row's own friend context, found in OnCreate; OnItemClick reads display fields from
        /// it.
        /// </summary>
        private Context mContext;
        /// <summary>
        /// Path of the context that receives the selection; empty until OnCreate runs.
        /// </summary>
        private string mParentContext = string.Empty;
        private string mPlayerId = string.Empty;

        #region Event handlers

        /// <summary>
        /// If the parent context no longer exists, the click does nothing. Missing fields are
        /// written as empty strings.
        /// </summary>
        public void OnItemClick()
        {
            Context parentContext = Context.Root.Exists(mParentContext) as Context;
            if (parentContext != null)
            {
                string loc = mContext.GetValueOrElse("location", string.Empty);
                string name = mContext.GetValueOrElse("name", string.Empty);
                string lev = mContext.GetValueOrElse("level", string.Empty);

                parentContext["target.id"] = mPlayerId;
                parentContext["target.location"] = loc;
                parentContext["target.name"] = name;
                parentContext["target.level"] = lev;
            }
        }

        #endregion

        #region Properties

        public string PlayerId { get { return mPlayerId; } }

        public TaldevexRowWithItemPool ItemData { get { return Data as TaldevexRowWithItemPool; } }

        #endregion

        #region Overrides

        /// <summary>
        /// ItemData must be a TaldevexRowWithItemPool. The paths and the player id are read here
        /// once for each creation.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();
            mActive = true;

            PathComponent.Path = ItemData.ContextPath;
            mParentContext = ItemData.ParentContextPath;
            mContext = Context.Root.Get(ItemData.ContextPath);
            mPlayerId = mContext.GetValueOrElse("id", string.Empty);
        }

        /// <summary>
        /// Marks the row inactive before the base class handles its return to the pool.
        /// </summary>
        protected override void OnReturn()
        {
            mActive = false;
            base.OnReturn();
        }

        #endregion
    }

    /// <summary>
    /// Dialog that lists the player's friends or allies and reports the choice through the shared
    /// relocation context.
    /// </summary>
    public class FriendSelectionController : DialogController
    {
        public UILabel mFriendSelectionInstruction;
        public MultiStateButton mCancelButton;
        public MultiStateButton mConfirmButton;
        public GameObject mFriendContainer;
        public UIScrollView mScrollView;

        [SerializeField]
        private UITable mTable;
        [SerializeField]
        private DynamicTaldevexTableComponent m_ItemTable;

        [SerializeField]
        private GenericUIPoolComponent mItemPool;

        private const string FRIEND_PATH = "UIAssets/Prefabs/Relocation/Reloc_FriendItem.prefab";
        private const string CONTEXT_STR = "/dialog.relocate";
        private Context mContext;
        /// <summary>
        /// Rows keyed by friend id, so a repeated id in the list adds only one row. The dictionary
        /// is emptied when the dialog is destroyed.
        /// </summary>
        private Dictionary<string, TaldevexRowWithItemPool> mTaldevexRows = new Dictionary<string, TaldevexRowWithItemPool>();

        #region Taldevex Methods

        public void Init()
        {
            // Init must run before any click handler, since those use mContext.
            mContext = Context.Root.Get(CONTEXT_STR);
            CreateFriends();
        }

        #endregion

        #region Helper Methods

        private void CreateFriends()
        {
            // An already initialised table is left as it is, so calling Init again does not
            // rebuild the list.
            if (m_ItemTable.Initialised)
            {
                return;
            }

            bool targetIsFriend = false;
            m_ItemTable.Clear(true);

            // For example, "12,34" gives two ids. An empty value splits into a single empty
            // string, which the check below treats as having no friends.
            string[] friendIds = mContext.GetValueOrElse("friendIds", string.Empty).Split(',');
            string targetId = mContext.GetValueOrElse("target.id", string.Empty);

            string mode;
            // The "mode" value is written by the relocation dialog's tab switch and picks the ally
            // wording here.
            bool isAlly = mContext.TryGetValue("mode", out mode) && mode == "alliance";

            if (friendIds.Length > 0 && !string.IsNullOrEmpty(friendIds[0]))
            {
                foreach (string id in friendIds)
                {
                    if (!mTaldevexRows.ContainsKey(id))
                    {
                        // If the friend's context is already available, make sure it knows its own id.
                        string partialPath = CONTEXT_STR + ".friendsList." + id;
                        // Only an existing friend context gets its "id" filled in. The row path is
                        // used either way.
                        Context tempContext = Context.Root.Exists(partialPath) as Context;
                        if (tempContext != null)
                        {
                            tempContext["id"] = id;
                        }

                        TaldevexRowWithItemPool taldevexRow = new TaldevexRowWithItemPool { ContextPath = CONTEXT_STR + ".friendsList." + id, ItemPool = mItemPool, ParentContextPath = CONTEXT_STR };
                        mTaldevexRows[id] = taldevexRow;
                        m_ItemTable.AddItem(taldevexRow);

                        // Marks whether the target already chosen is in this list.
                        if (targetId == id)
                        {
                            targetIsFriend = true;
                        }
                    }
                }

                mFriendSelectionInstruction.text = Context.Root.Process(isAlly ? "[/s.relocation_instructions_ally]" : "[/s.relocation_instructions]");
            }
            else
            {
                mFriendSelectionInstruction.text = Context.Root.Process(isAlly ? "[/s.relocation_noallies]" : "[/s.relocation_nofriends]");
            }

            m_ItemTable.Reposition();
            // Confirm is enabled only when the current target is one of the listed friends.
            // Otherwise it stays off until a row click and refresh.
            mConfirmButton.ButtonEnabled = targetIsFriend;
        }

        protected override void OnTaldevexDestroy()
        {
            if (mTaldevexRows != null)
            {
                mTaldevexRows.Clear();
            }
            base.OnTaldevexDestroy();
        }

        public void OnConfirmClick()
        {
            Close();
        }

        public void OnCancelSelectionClick()
        {
            // Writes "-1" so the relocation dialog sees that no target has been chosen.
            mContext["target.id"] = "-1";
            Close();
        }

        public override void Close()
        {
            base.Close();
        }

        #endregion
    }
}
