/*
 * Keeps an alliance roster table in step with the alliance controller. Start binds a fresh data
 * view to the table, subscribes to member, request, vote and UI-refresh events, and fills the
 * table once through UpdateRows. OnTaldevexDestroy removes the same handlers. The request and vote
 * header rows are kept in fields so each is added at most once and later removed by reference.
 * Every change sorts the data view before the table is told to redraw. The root flag
 * "/dialogs.alliance.stepdown" is reset to 0 at start and at destroy.
 */
using UnityEngine;
using System.Collections;
using Lib.Engine.Components.GUI;
using Game.Entity;
using Lib.Core.Utils;
using Game.Controllers;
using Game.Comms.Messages;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI.TaldevexTable;
using Game.Controllers.Alliance;
using System.Collections.Generic;
using Lib.Engine.GameData;

namespace Game.UIControllers.AllianceDialog.Components.Roster
{
    /// <summary>
    /// Remembers the row last selected in the table, along with its path, and reacts to alliance
    /// events by adding or removing rows and header rows.
    /// </summary>
    public class RosterTableController : DynamixTaldevexTableSelectedItemAction 
    {
        [SerializeField] private DynamicMultiTaldevexTableComponent Table;
        [SerializeField] private UIScrollBar Scrollbar;

        private RosterTaldevexTableDataView mRosterView = null;
        /// <summary>
        /// Null means the table has no request header row. AddRequestHeader and RemoveRequestHeader
        /// check this field so repeated calls do not duplicate the header or remove it twice.
        /// </summary>
        private HeaderRow mRequestHeaderRow = null;

        /// <summary>
        /// Set at the end of UpdateRows. Cleared on destroy and when AllianceCreated receives
        /// (false, "create"), so the next UpdateRows rebuilds every row.
        /// </summary>
        private bool Initialized;

        private string mPath = null;
        public string Path { get { return mPath; } }

        private ContextPathComponent mPathComponent = null;
        /// <summary>
        /// The component is looked up once and cached in mPathComponent. Later reads reuse the
        /// field.
        /// </summary>
        public ContextPathComponent PathComponent
        {
            get
            {
                if(mPathComponent == null)
                {
                    mPathComponent = GetComponent<ContextPathComponent>();
                }
                DebugUtils.Assert(mPathComponent != null, "ConversationButtonController: Unable to find path component");
                return mPathComponent;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if (RootView.Inst.AllianceControl != null)
            {
                RootView.Inst.AllianceControl.OnMemberCreated -= NewMemberAdded;
                RootView.Inst.AllianceControl.OnMemberRemoved -= MemberRemoved;
                RootView.Inst.AllianceControl.OnVoteUpdate -= VoteUpdate;
                RootView.Inst.AllianceControl.OnRequestCreated -= NewRequestAdded;
                RootView.Inst.AllianceControl.OnRequestRemoved -= RequestRemoved;
                RootView.Inst.AllianceControl.OnAllianceUIRefresh -= AllianceCreated;
            }

            if (Table != null)
            {
                Table.OnItemRemoved -= ItemRemoved;
            }

            // Clears the step-down flag that RosterRowController.SetButtonStatus sets, so the flag
            // does not outlive this table.
            Context.Root["/dialogs.alliance.stepdown"] = 0;
            Initialized = false;
            base.OnTaldevexDestroy();
        }

        private void Start()
        {
            Context.Root["/dialogs.alliance.stepdown"] = 0;
            // Table.Data is assigned before the alliance events are subscribed and before
            // UpdateRows, so rows added by handlers or by the first fill go into this view.
            Table.OnItemRemoved += ItemRemoved;
            mRosterView = new RosterTaldevexTableDataView();
            Table.Data = mRosterView;
            RootView.Inst.AllianceControl.OnMemberCreated += NewMemberAdded;
            RootView.Inst.AllianceControl.OnMemberRemoved += MemberRemoved;
            RootView.Inst.AllianceControl.OnVoteUpdate += VoteUpdate;
            RootView.Inst.AllianceControl.OnRequestCreated += NewRequestAdded;
            RootView.Inst.AllianceControl.OnRequestRemoved += RequestRemoved;
            RootView.Inst.AllianceControl.OnAllianceUIRefresh += AllianceCreated;
            UpdateRows();
        }

        /// <summary>
        /// Only the exact pair created == false and tab == "create" resets the table. It clears
        /// data and drops both header references so later Add calls create new headers; any other
        /// pair is ignored.
        /// </summary>
        public void AllianceCreated(bool created, string tab)
        {
            if (created == false && tab == "create")
            {
                Table.Clear(clearData: true);
                mRequestHeaderRow = null;
                mVoteHeaderRow = null;
                Initialized = false;
            }
        }

        /// <summary>
        /// Selecting the same item with the same path again is a no-op. A change in either one
        /// replaces both stored values.
        /// </summary>
        public override void OnItemSelected(object newItem, string path)
        {
            if(CurrentSelectedData == newItem && path == Path)
            {
                return;
            }
            CurrentSelectedData = newItem;
            mPath = path; 
        }

        public void ItemRemoved(object i)
        {
            // The request header is removed only when the removed item is an
            // AllianceRequestController and the alliance controller lists exactly one request.
            // With any other count, such as 3, the header stays.
            if(i.GetType() == typeof(AllianceRequestController) && RootView.Inst.AllianceControl.FindAllObjectsOfAsList<AllianceRequestController>().Count == 1)
            {
                RemoveRequestHeader();
            }
        }

        public void NewRequestAdded(AllianceRequestController c)
        {
            AllianceMemberController member = RootView.Inst.AllianceControl.FindUserMember();
            // New requests are shown only to members whose rank has the INVITE
            // permission. The header is added first and is idempotent.
            if (member.FindRank().HasPermission(AllianceRankController.Permissions.INVITE))
            {
                AddRequestHeader();
                Table.AddItem(c);
                RefreshTable();
            }
        }

        public void RequestRemoved(AllianceRequestController c)
        {
            Table.ScrollPosition = Table.ScrollPosition;
            Table.RemoveItem(c);
            Table.Reposition();
        }

        private void UpdateRequestRows()
        {
            var requests = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceRequestController>();
            foreach (var r in requests)
            {
                Table.AddItem(r);
            }
        }

        private HeaderRow mVoteHeaderRow = null;

        /// <summary>
        /// Keeps the vote header in step with LeaderVoteActive: NONE removes it and any other
        /// status adds it. Both calls are no-ops when the header is already in that state, so
        /// repeated updates are harmless.
        /// </summary>
        public void VoteUpdate()
        {
            if(RootView.Inst.AllianceControl.LeaderVoteActive == AllianceController.KICKING_LEADER_STATUS.NONE)
            {
                RemoveVoteHeader();
            }
            else
            {
                AddVoteHeader();
            }
            RefreshTable();
        }

        public void NewMemberAdded(AllianceMemberController c)
        {
            Table.AddItem(c);
            RefreshTable();
        }
        private void MemberRemoved(AllianceMemberController c)
        {
            Table.ScrollPosition = Table.ScrollPosition;
            Table.RemoveItem(c);
            Table.Reposition();
        }

        /// <summary>
        /// Returns early if a request header already exists, so NewRequestAdded can call this for
        /// every request.
        /// </summary>
        private void AddRequestHeader()
        {
            if (mRequestHeaderRow != null)
            {
                return;
            }

            mRequestHeaderRow = new HeaderRow(HeaderRow.TYPE_REQUESTS);
            Table.AddItem(mRequestHeaderRow);
        }

        private void RemoveRequestHeader()
        {
            if (mRequestHeaderRow == null)
            {
                return;
            }

            Table.RemoveItem(mRequestHeaderRow);
            mRequestHeaderRow = null;
        }

        private void AddVoteHeader()
        {
            if(mVoteHeaderRow != null)
            {
                return;
            }

            mVoteHeaderRow = new HeaderRow(HeaderRow.TYPE_VOTE);
            Table.AddItem(mVoteHeaderRow);
        }

        private void RemoveVoteHeader()
        {
            if(mVoteHeaderRow == null)
            {
                return;
            }

            Table.RemoveItem(mVoteHeaderRow);
            mVoteHeaderRow = null;
        }

        /// <summary>
        /// Sorting runs before OnDataUpdated, so the table redraws and recalculates its size from
        /// the already sorted view.
        /// </summary>
        private void RefreshTable()
        {
            mRosterView.SortItems();
            Table.ScrollPosition = Table.ScrollPosition;
            Table.OnDataUpdated(recalculateSize: true);
        }


        /// <summary>
        /// Builds every row once, in this order: the roster header; requests, only for members
        /// whose rank has INVITE, with the request header added only if at least one request
        /// exists; the vote header, set by LeaderVoteActive; then all members. For example, with
        /// INVITE and two requests it adds the roster header, two requests, the request header and
        /// then the members. Sorting then sets the order shown.
        /// </summary>
        public void UpdateRows()
        {
            // Opening the tab again returns here, so rows are not added twice.
            if(Initialized)
            {
                return;
            }
            Table.AddItem(new HeaderRow(HeaderRow.TYPE_ROSTER));
            AllianceMemberController member = RootView.Inst.AllianceControl.FindUserMember();
            if (member.FindRank().HasPermission(AllianceRankController.Permissions.INVITE))
            {
                var requests = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceRequestController>();
                var requAdded = false;
                foreach (var r in requests)
                {
                    Table.AddItem(r);
                    requAdded = true;
                }
                if (requAdded)
                {
                    AddRequestHeader();
                }
            }

            var all_members = RootView.Inst.AllianceControl.FindAllObjectsOf<AllianceMemberController>();
            // The members are copied into a list before any rows are added.
            IList<AllianceMemberController> members = new List<AllianceMemberController>(all_members);

            if(RootView.Inst.AllianceControl != null &&
               RootView.Inst.AllianceControl.LeaderVoteActive != AllianceController.KICKING_LEADER_STATUS.NONE)
            {
                AddVoteHeader();
            }
            else if (RootView.Inst.AllianceControl.LeaderVoteActive == AllianceController.KICKING_LEADER_STATUS.NONE)
            {
                RemoveVoteHeader();
            }

            foreach (AllianceMemberController m in members)
            {
                Table.AddItem(m);
            }

            mRosterView.SortItems();
            Table.OnDataUpdated(recalculateSize: true);
            Table.Reposition();
            // After a full rebuild the view scrolls back to the top.
            Table.ScrollPosition = 0;
            Initialized = true;
        }
    }
}
