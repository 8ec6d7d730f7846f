/*
 * Represents one alliance member. It stores the properties the server sends, keeps a timer that
 * marks the member inactive, orders members in the roster, and computes the UI flags for the
 * action buttons the local user sees on this member's row. OnAlliancePropertySet is the entry
 * point, and most follow-up work runs only once Controller.FullDataRecieved is true.
 * createUIContext reads both this member's rank and the local user's member and rank. The
 * inactivity ScheduledCall belongs to this object and is disposed whenever it is replaced or
 * cancelled, or the object is disposed.
 */
using System;
using Game.UIControllers;
using Game.UIControllers.AllianceDialog.Components.Roster;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Alliance
{
    public class AllianceMemberController : AllianceObjectController, System.IComparable
    {
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(AllianceMemberController));
        public event Action OnRankChanged;
        public event Action OnCaptaincyChanged;

        public delegate void RefreshContext();

        bool mIsActiveMember = true;
        /// <summary>
        /// Starts at long.MaxValue until a lastEvent property sets it.
        /// </summary>
        long mLastFeedReadTime = long.MaxValue;

        /// <summary>
        /// The "UI" child of this member's context, which holds the action flags.
        /// </summary>
        Context UIContext;
        /// <summary>
        /// DefaultLevels gives higher ranks lower values, with LEADER at 0.
        /// </summary>
        AllianceRankController.DefaultLevels mRank = AllianceRankController.DefaultLevels.MEMBER;
        public AllianceRankController.DefaultLevels Rank
        {
            get { return mRank; }
        }
        /// <summary>
        /// Invoked after each rank change when set.
        /// </summary>
        public AllianceMemberController.RefreshContext RefreshGameObject;
        public long LastFeedReadTime {
            get { return mLastFeedReadTime; }
        }
        public bool IsLeader { get { return mRank == AllianceRankController.DefaultLevels.LEADER; } }
        string mRankId;
        bool mIsCaptain;
        public bool IsCaptain { get { return mIsCaptain; } }
        public bool IsActiveMember { get { return mIsActiveMember; } }
        /// <summary>
        /// Pending call to OnMemberInactive; null when no inactivity deadline is scheduled.
        /// </summary>
        ScheduledCall mScheduledInactive;
        int mMedals;
        int mLevel;
        int mOnline;
        int mCulled;
        /// <summary>
        /// Stays -1 until a vote property arrives; it is compared against the InactiveLeaderVote
        /// values.
        /// </summary>
        int mVote = -1;

        public enum InactiveLeaderVote{
            NONE = -1,
            STAY = 0,
            KICK = 1
        }

        // 0: own row? (1/2) if pub (1/0)
        // - leader:
            // own: (stepdown)
            // our: (/manage > promote/demote, resume/kick)
        // - officer:
            // own: (manage > leave)
            // our: (manage > promote, resume/kick)
        // member
            // own: (manage > leave)
            // our: (manage > promote, kick)


        public int CompareTo(object x)
        {
            // x must not be null, because GetType is called on it. A member sorts after each
            // header type listed and after every request. Against another member it compares by
            // rank, culled state and medals, and any other type counts as equal.
            if (x.GetType() == typeof(HeaderRow))
            {
                HeaderRow h = x as HeaderRow;
                if (h.HeaderType == HeaderRow.TYPE_REQUESTS)
                {
                    return 1;
                }
                else if (h.HeaderType == HeaderRow.TYPE_ROSTER)
                {
                    return 1;
                }
                else if (h.HeaderType == HeaderRow.TYPE_VOTE)
                {
                    return 1;
                }
            }
            if (x.GetType() == typeof(AllianceRequestController))
            {
                return 1;
            }

            if (x.GetType() == typeof(AllianceMemberController))
            {
                return CompareTo(x as AllianceMemberController);
            }

            return 0;

        }

        public int CompareTo(AllianceMemberController other)
        {
            // Example: both OFFICER and neither culled, with this at 50 medals and other at 80,
            // gives 80 - 50 = 30, so this sorts after other. Within a rank, a culled member
            // follows an unculled one.
            if (other.mRank == mRank)
            {
                //in the same rank, culled members go last, then
                //the less medals, the less relevance
                if (this.mCulled == 1 && other.mCulled != 1)
                {
                    return 1;
                }
                else if (other.mCulled == 1 && this.mCulled != 1)
                {
                    return -1;
                }
                else
                {
                    return other.Medals - this.Medals;
                }
            }
            else
            {
                //different rank, the higher rank, the more important

                if(other.mRank > this.mRank)
                {
                    // other has the larger value and so the lower rank, which puts this one first;
                    // for example, this LEADER (0) against other OFFICER (1).
                    return -1;
                }
                else if(other.mRank < this.mRank)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Searches the alliance's rank objects one by one for the Id equal to the stored rank id.
        /// Returns null when no rank property has arrived or no rank matches.
        /// </summary>
        public AllianceRankController FindRank ()
        {
            if (mRankId != null)
            {
                var ranks = Controller.FindAllObjectsOf<AllianceRankController>();
                foreach (var rank in ranks)
                {
                    if (mRankId == rank.Id)
                    {
                        return rank;
                    }
                }
            }
            return null;
        }

        public void OnMemberBeingRemoved()
        {
            // Clears captaincy without calling UpdateCaptainCount or raising OnCaptaincyChanged.
            mIsCaptain = false;
        }

        public string PlayerId { get; private set; }
        public int Medals { get { return mMedals; } }
        public int Level { get { return mLevel; } }
        public int Online { get { return mOnline; } }
        public int Vote { get { return mVote; } }
        public int Culled { get { return mCulled; } }

        public override void Init (AllianceController controller, string context)
        {
            base.Init(controller, context);

            CurrentContext["name"] = "0";
            CurrentContext["level"] = 0;
            CurrentContext["medals"] = 0;
            CurrentContext["culled"] = 0;
            CurrentContext["online"] = 0;

            // Until a rank property arrives, the rank link points to a static entry rather than to
            // one of this alliance's ranks.
            CurrentContext["rankLink"] = ">/static.allianceRankLink";
            resetUIContextFlags();
            // resetUIContextFlags writes the UI.* keys through CurrentContext, while
            // createUIContext sets the same flags through this child.
            UIContext = CurrentContext.Get("UI");
            
        }

        public override void Dispose ()
        {
            base.Dispose();


            // Cancels any pending inactivity call so it cannot fire on a disposed member.
            if (mScheduledInactive != null)
            {
                mScheduledInactive.Dispose();
                mScheduledInactive = null;
            }
        }

        /// <summary>
        /// Replaces the inactivity timer. It disposes any pending call, then, if a nonzero seen
        /// time and the matching hours setting are in the context, schedules OnMemberInactive at
        /// seen + hours * 3600 - now. Example: seen 10000, 72 hours and now 200000 give 10000 +
        /// 259200 - 200000 = 69200. Leaders use type.leaderInactiveHours and every other rank uses
        /// type.memberInactiveHours.
        /// </summary>
        void UpdateInactiveProcess ()
        {
            if (mScheduledInactive != null)
            {
                mScheduledInactive.Dispose();
                mScheduledInactive = null;
            }

            string seen;
            if (CurrentContext.TryGetValue("seen", out seen) && seen != "0")
            {
                string variableId;
                switch (mRank)
                {
                    case AllianceRankController.DefaultLevels.LEADER:
                        variableId = "type.leaderInactiveHours";
                        break;
                    default:
                        variableId = "type.memberInactiveHours";
                        break;
                }

                string hours;
                if (CurrentContext.TryGetValue(variableId, out hours))
                {
                    long now = OSTime.GetUTCTime();
                    long time = long.Parse(seen) + (long.Parse(hours) * 60 * 60) - now;

                    mScheduledInactive = new ScheduledCall(Lib.Core.Process.Call.Make(OnMemberInactive), time);
                    Singleton<Scheduler>.Inst.Register(mScheduledInactive);
                }
            }
        }

        void OnMemberInactive ()
        {
            // The call has already fired, so the handle is dropped rather than disposed.
            mScheduledInactive = null;
            mIsActiveMember = false;
            CurrentContext["active"] = mIsActiveMember ? 1 : 0;
            createUIContext();

            if (IsLeader)
            {
                // Only an inactive leader is reported to the controller.
                Controller.OnLeaderInactive(this);
            }
        }

        public override void OnAlliancePropertySet (string name, object value)
        {
            base.OnAlliancePropertySet(name, value);

            // The base call above has already raised OnAllianceProperty before this early return.
            if(Controller == null) {
                return;
            }

            if (name == "rank")
            {
                mRankId = value.ToString();
                // Example: rank id 7 gives ">/" + INSTANCE_CONTEXT_PATH + ".7", a link into the
                // alliance instance context.
                string rankLink = StringUtil.EmptyStringBuilder.Append(">/")
                                  .Append(AllianceController.INSTANCE_CONTEXT_PATH)
                                  .Append('.')
                                  .Append(mRankId)
                                  .ToString();
                CurrentContext["rankLink"] = rankLink;

                int rankLevel;
                // The level is read through the link just written. If it cannot be read, mRank
                // keeps its previous value and ranks are not updated.
                if(CurrentContext.TryGetValue("rankLink.level", out rankLevel))
                {
                    mRank = (AllianceRankController.DefaultLevels)rankLevel;
                    Controller.UpdateRanks();
                }


                if (Controller.FullDataRecieved)
                {
                    UpdateInactiveProcess();

                    // Every row's flags depend on the local user's rank, so a change to the local
                    // user's own rank refreshes all member rows; for any other member only its own
                    // row is rebuilt.
                    if (Config.Inst.USER_ID == PlayerId)
                    {
                        Controller.RefreshMembersUIContext();
                    }
                    else
                    {
                        createUIContext();
                    }
                }

                if (RefreshGameObject != null) RefreshGameObject();
                if(Singleton<GameEventManager>.Inst.AllianceUI != null) Singleton<GameEventManager>.Inst.AllianceUI.RefreshTabs();
                if (OnRankChanged != null)
                {
                    OnRankChanged();
                }
            }
            else if (name == "playerId")
            {
                PlayerId = value as string;

				if (Config.Inst.USER_ID == PlayerId)
                {
                    // Publishes a link to the local user's own member context under "player" in
                    // the alliance instance context, then notifies the controller.
                    string path = StringUtil.EmptyStringBuilder.Empty().Append(">/")
                                                               .Append(FullContextStr)
                                                               .ToString();

                   Context.Root.Get(AllianceController.INSTANCE_CONTEXT_PATH)["player"] = path;
                   Controller.TriggerOnPlayerDataSet(this);
                }
            }
            else if (name == "medals")
            {
                mMedals = (int)value;
                // A medal change can change the top player, so both the stored top player and its
                // context are recomputed.
                Controller.UpdateTopPlayer(this);
                Controller.UpdateTopPlayerContext();
            }
            else if (name == "level")
            {
                mLevel = (int)value;
            }
            else if (name == "joined")
            {
                // Stored as the time elapsed since joining, not as the raw timestamp.
                setTimeContext(Convert.ToInt64(value), "loyalty");
            }
            else if (name == "seen")
            {
                setTimeContext(Convert.ToInt64(value), "lastSeen");
                if (Controller.FullDataRecieved)
                {
                    UpdateInactiveProcess();
                }
            }
            else if (name == "lastEvent")
            {
                // Parsed from the value's string form, so boxed numbers of any type and numeric
                // strings are both accepted.
                mLastFeedReadTime = long.Parse(value.ToString());
            }
            else if (name == "vote")
            {
                mVote = (int)value;
                if (Controller.FullDataRecieved)
                {
                    Controller.RefreshMembersUIContext();
                }
            }
            else if (name == "active")
            {
                // Any nonzero value counts as active. Becoming active restarts the inactivity
                // timer, and becoming inactive cancels it.
                mIsActiveMember = ((int)value != 0);
                CurrentContext["active"] = mIsActiveMember ? 1 : 0;
                if (mIsActiveMember)
                {
                    UpdateInactiveProcess();
                }
                else if (mScheduledInactive != null)
                {
                    mScheduledInactive.Dispose();
                    mScheduledInactive = null;
                }

                if (Controller.FullDataRecieved)
                {
                    createUIContext();
                }
            }
            else if (name == "online")
            {
                // A change in online state refreshes only the online display, not the action
                // flags.
                mOnline = (int)value;
                if (Controller.FullDataRecieved)
                {
                    Controller.RefreshMembersOnlineContext();
                }
            }
            else if (name == "culled")
            {
                mCulled = (int)value;
                if (Controller.FullDataRecieved)
                {
                    createUIContext();
                }
            }
            else if(name == "captain")
            {
                // Only 1 counts as captain; the controller recounts captains before listeners are
                // raised.
                mIsCaptain = ((int)value == 1);
                Controller.UpdateCaptainCount();
                if(OnCaptaincyChanged != null)
                {
                    OnCaptaincyChanged();
                }
            }

        }

        /// <summary>
        /// Writes now minus the given timestamp as a string. Example: now 5000 and value 3800 store
        /// "1200". The old entry is cleared before the new one is written.
        /// </summary>
        void setTimeContext (long value, string name)
        {
            long now = OSTime.GetUTCTime();
            long delta = now - value;
            CurrentContext.ClearData(name);
            CurrentContext[name] = delta.ToString();
        }

        /// <summary>
        /// Sets every action flag to 0, so any flag createUIContext leaves unset stays 0.
        /// </summary>
        void resetUIContextFlags()
        {
            //reset UI
            CurrentContext["UI.StepDown"] = 0;
            CurrentContext["UI.Promote"] = 0;
            CurrentContext["UI.Demote"] = 0;
            CurrentContext["UI.Kick"] = 0;
            CurrentContext["UI.KickPublic"] = 0;
            CurrentContext["UI.Leave"] = 0;
            CurrentContext["UI.VoteYes"] = 0;
            CurrentContext["UI.VoteNo"] = 0;
            CurrentContext["UI.Manage"] = 0;
            CurrentContext["UI.ConfirmDemote"] = 0;
        }

        /// <summary>
        /// Called for a leader row that another member is viewing. Returns false while this leader
        /// is active, so the caller shows the normal leader actions. Once the leader is inactive it
        /// hides Manage and returns true, after setting either the confirm-demote flag or the vote
        /// flags from the viewing player's vote.
        /// </summary>
        bool showVoteButtons(AllianceMemberController player)
        {
            if (!IsActiveMember){
                int playerVote;
                if (Controller.LeaderVoteActive == AllianceController.KICKING_LEADER_STATUS.KICKING)
                {
                    // After a passed vote in the kicking phase, ConfirmDemote is 1 if the viewer
                    // voted KICK and 2 if STAY; any other vote value falls through to the vote
                    // buttons below.
                    if(Controller.IsLeaderVotePassed() && player.CurrentContext.TryGetValue("vote", out playerVote))
                    {
                        if (playerVote == (int)MemberRow.InactiveLeaderVote.KICK)
                        {
                            UIContext["ConfirmDemote"] = 1;
                            UIContext["Manage"] = 0;
                            return true;
                        }
                        else if (playerVote == (int)MemberRow.InactiveLeaderVote.STAY)
                        {
                            UIContext["ConfirmDemote"] = 2;
                            UIContext["Manage"] = 0;
                            return true;
                        }
                    }
                }
                int votedChoice = -1;
                // Both vote buttons get 1 when no vote is running, the viewer has no vote entry,
                // or the vote is -1. A KICK vote marks only VoteYes with 2, and a STAY vote marks
                // only VoteNo with 2.
                if(Controller.LeaderVoteActive == AllianceController.KICKING_LEADER_STATUS.NONE || !player.CurrentContext.TryGetValue("vote", out votedChoice) || votedChoice == -1)
                {//The user hasn't selected what he wants to do yet
                    UIContext["VoteYes"] = 1;
                    UIContext["VoteNo"] = 1;
                }
                else if (votedChoice == (int)MemberRow.InactiveLeaderVote.KICK)
                {
                    UIContext["VoteYes"] = 2;
                }
                else if (votedChoice == (int)MemberRow.InactiveLeaderVote.STAY)
                {
                    UIContext["VoteNo"] = 2;
                }
                UIContext["Manage"] = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds this row's action flags from scratch. All flags are reset, then set from this
        /// row's rank (the outer switch) and the local user's rank (the inner checks). Expects
        /// Controller.FindUserMember to return a member, because its Rank and PlayerId are read
        /// directly.
        /// </summary>
        public void createUIContext()
        {
            resetUIContextFlags();
            AllianceMemberController player = Controller.FindUserMember();

            AllianceRankController rank = Controller.FindDefaultRank(player.Rank);
            int mode = 0;
            if (Controller.CurrentContext != null)
            {
                // mode stays 0 when the controller has no context or no info.public entry; any
                // value other than 1 is treated as not public.
                Controller.CurrentContext.TryGetValue("info.public", out mode);
            }

            // Example: a public alliance (mode 1) with this member inactive gives 1; an active
            // member or a non-public alliance gives 2.
            UIContext["KickPublic"] =  (mode == 1 && !mIsActiveMember) ? 1 : 2;
            switch (mRank)
            {

                case AllianceRankController.DefaultLevels.LEADER:

                    // own: (stepdown)
                    if (PlayerId == player.PlayerId)
                    {
                        UIContext["StepDown"] = 1;
                        UIContext["Manage"] = 1;
                    }
                    else
                    {
                        // An inactive leader gets vote or confirm flags from showVoteButtons.
                        // Otherwise a MEMBER viewer gets Promote 2 and any other viewer gets
                        // StepDown 2.
                        UIContext["Manage"] = 2;
                        // our: (/manage > promote/demote, resume/kick)
                        // // - officer or member:  can vote
                        // // - member: promote
                        // // - officer: demote
                        if (showVoteButtons(player))
                        {
                            
                        }
                        else if (player.Rank == AllianceRankController.DefaultLevels.MEMBER)
                        {
                            UIContext["Promote"] = 2;
                        }
                        else
                        {
                            UIContext["StepDown"] = 2;
                        }
                    }
                    break;

                case AllianceRankController.DefaultLevels.OFFICER:

                    // own: (manage > leave)
                    if (PlayerId == player.PlayerId)
                    {
                        UIContext["Leave"] = 1;
                        UIContext["Manage"] = 1;
                    }
                    // our: (manage > promote, resume/kick)
                    else
                    {
                        // - self == leader: demote, kick
                        if (player.Rank == AllianceRankController.DefaultLevels.LEADER)
                        {
                            UIContext["Demote"] = 1;
                            UIContext["Kick"] = 2;
                            UIContext["Manage"] = 1;
                        }
                            // - self == officer: promote, kick
                        else if (player.Rank == AllianceRankController.DefaultLevels.OFFICER)
                        {
                            UIContext["Promote"] = 2;
                            UIContext["Kick"] = 2;
                            UIContext["Manage"] = 2;
                        }
                            // - self == member: promote, kick
                        else if (player.Rank == AllianceRankController.DefaultLevels.MEMBER)
                        {
                            UIContext["Promote"] = 2;
                            UIContext["Kick"] = 2;
                            UIContext["Manage"] = 2;
                        }
                    }
                    break;

                case AllianceRankController.DefaultLevels.MEMBER:

                    // own: (manage > leave)
                    if (PlayerId == player.PlayerId)
                    {
                        UIContext["Leave"] = 1;
                        UIContext["Manage"] = 1;
                    }
                    // our: (manage > promote, kick)
                    else
                    {
                        // - self == leader: kick, promote
                        if (player.Rank == AllianceRankController.DefaultLevels.LEADER)
                        {
                            // In a public alliance an active member gets Kick 2 and an inactive
                            // one gets Kick 1; in any other mode Kick is 1.
                            if(mode == 1) UIContext["Kick"] = mIsActiveMember ? 2 : 1;
                            else UIContext["Kick"] = 1;
                            UIContext["Promote"] = 1;
                            UIContext["Manage"] = 1;
                        }
                            // - self == officer: promote/kick member
                        else if (player.Rank == AllianceRankController.DefaultLevels.OFFICER)
                        {
                            // leave it always open because you can see the request for private alliances
                            if (mRank == AllianceRankController.DefaultLevels.MEMBER)
                            {
                                // An inactive member of a public alliance gets both Kick and
                                // Promote set to 1.
                                if (!mIsActiveMember && mode == 1)
                                {
                                    UIContext["Kick"] = 1;
                                    UIContext["Promote"] = 1;
                                }
                                else
                                {
                                    // Promote is 1 only when the viewer's default rank has
                                    // CHANGE_RANK and this row's rank value is more than one above
                                    // that rank's level. Example: with a rank of level OFFICER
                                    // (1), MEMBER (2) > 2 fails, so Promote is 2. Kick is set to 1
                                    // only outside public mode.
                                    UIContext["Promote"] = rank.HasPermission(AllianceRankController.Permissions.CHANGE_RANK) && mRank > rank.Level + 1 ? 1 : 2;
                                    if (mode != 1) UIContext["Kick"] = 1;
                                }
                            }
                            UIContext["Manage"] =1;
                        }
                            // - self == member: promote, kick
                        else if (player.Rank == AllianceRankController.DefaultLevels.MEMBER)
                        {
                            UIContext["Promote"] = 2;
                            UIContext["Kick"] = 2;
                            UIContext["Manage"] = 2;
                        }
                    }
                    break;
            }
        }

    }
}
