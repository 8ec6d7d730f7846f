/*
 * Keeps the client's view of the player's alliance in step with server text messages and turns
 * them into object controllers, context data, feed entries, notifications and UI events.
 * DispatchAlliance takes one command line: search, leaderboard and alliance-info replies go
 * straight to managers or events. "msg" batches go to ProcessMessages and then ProcessMessage line
 * by line, where instances are created, given properties, deleted or handed events. Batches for
 * another alliance id wait in a cache until BaseAlliance reports a switch to that id through
 * OnAllianceSet, which also resets all per-alliance state. Init must run first, because it creates
 * the feed manager the message handlers use. The "vx" and "hs" messages then mark when the feed
 * backlog and the full data set have arrived.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using Game.Comms.Messages;
using Game.Controllers.Alliance;
using Game.Controllers.Base;
using Game.Entity;
using Game.Leaderboard;
using Game.UIControllers;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.AllianceDialog;
using Game.UIControllers.AllianceDialog.Components.Join;
using Game.Utils;
using UnityEngine;
using ProtoBuf;

namespace Game.Controllers
{
    /// <summary>
    /// Builds and finds its alliance objects through the inherited Create, FindObj and
    /// FindAllObjectsOf calls, keyed by instance id.
    /// </summary>
    public class AllianceController : GameController
    {
        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass( typeof(AllianceController) );

        /// <summary>
        /// State of the vote on the leader; only KICKING lets IsLeaderVotePassed count votes, and
        /// leaving an alliance resets it to NONE.
        /// </summary>
        public enum KICKING_LEADER_STATUS
        {
            NONE = 0,
            VOTING = 1,
            KICKING = 2
        }

        /// <summary>
        /// Root context key that UpdateHelpBreadcrumbCount writes the count of other members'
        /// helpable activities to.
        /// </summary>
        public const string HELP_BREADCRUMB_PATH = "hud.processesToHelp";
        /// <summary>
        /// Root context path under which each alliance instance's data lives as
        /// INSTANCE_CONTEXT_PATH.&lt;id&gt;; the whole path is cleared when the player leaves the
        /// alliance.
        /// </summary>
        public static readonly string INSTANCE_CONTEXT_PATH = "instances.alliance";
        /// <summary>
        /// Separators handed to string.Split: space splits a command word from its parameters,
        /// colon splits search and leaderboard results, pipe splits alliance info records.
        /// </summary>
        private static readonly char[] SPLIT_CHARACTER_SPACE = new char[]{ ' ' };
        private static readonly char[] SPLIT_CHARACTER_COLON = new char[]{ ':' };
        private static readonly char[] SPLIT_CHARACTER_PIPE = new char[]{ '|' };

        /// <summary>
        /// Cached node for INSTANCE_CONTEXT_PATH, returned as CurrentContext and re-read in
        /// RefreshAllianceInfoContext.
        /// </summary>
        private Context mInstancesContext;
        private BaseAllianceController mBaseAlliance;
        /// <summary>
        /// Set by the "vx" message. Until then, "vp" events are added to the feed but not
        /// dispatched, and join, kick, leave and own-rank notifications are held back.
        /// </summary>
        private bool mInitialFeedEventsReceived;
        private FeedManager mFeedManager;
        /// <summary>
        /// Number of activities owned by other players that can still be helped. ActivityReady
        /// raises it, helping or deletion lowers it, and it is mirrored to HELP_BREADCRUMB_PATH.
        /// </summary>
        private int mNumPendingHelps;
        private KICKING_LEADER_STATUS mLeaderVoteActive;
        private int mOfficeCount;
        private int mCaptainCount;
        /// <summary>
        /// Highest medal count seen by UpdateTopPlayer, paired with mBestPlayerLink, the context
        /// string of the member who holds it.
        /// </summary>
        private int mMostMedals;
        /// <summary>
        /// Becomes true on the "hs" message and false on leaving; OnLeaderInactive checks it.
        /// </summary>
        private bool mFullData;
        /// <summary>
        /// "0" means no alliance; IsInAlliance and OnAllianceSet test against that value.
        /// </summary>
        private string mAllianceId = "0";
        /// <summary>
        /// Smallest feed timestamp seen so far; starting at long.MaxValue lets the first event
        /// always replace it.
        /// </summary>
        private long mEarliestReceivedEvent = long.MaxValue;
        /// <summary>
        /// Message batches for alliance ids other than the current one, kept in arrival order as
        /// (alliance id, payload) pairs until ProcessCachedMessages consumes them.
        /// </summary>
        private List<KeyValuePair<string, string>> mCachedMessages = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Player ids this user invited and alliance ids it asked to join. These are plain lists,
        /// so duplicates are kept and Remove drops only the first match.
        /// </summary>
        private List<string> mInvitedPlayers = new List<string>();
        private List<string> mRequestedAlliances = new List<string>();
        private string mBestPlayerLink = string.Empty;

        #region Events

        /// <summary>
        /// Raised with false and "create" after leaving an alliance, and with true and "overview"
        /// once full data arrives; the strings match the tab names passed to
        /// OnAllianceNotificationClick.
        /// </summary>
        public event System.Action<bool,string> OnAllianceUIRefresh;
        public event System.Action<AllianceRequestController> OnRequestCreated;
        public event System.Action<AllianceRequestController> OnRequestRemoved;

        public event System.Action<AllianceMemberController> OnMemberCreated;
        public event System.Action OnVoteUpdate;
        public event System.Action OnAllianceNoticeEditFailed;
        public event System.Action<AllianceMemberController> OnMemberRemoved;
        public event System.Action<AllianceMemberController> OnPlayerDataSet;
        public event System.Action<AlliancePlayerActivityController> OnActivityRemoved;
        public event System.Action<AlliancePlayerActivityController> OnActivityReady;

        public event System.Action<AllianceRelationsController> OnRelationCreated;
        public event System.Action<string> OnRelationRemoved;
        public event System.Action<AllianceRelationsController> OnRelationUpdate;
        public event System.Action OnRelationUIRefresh;

        /// <summary>
        /// Raised from DispatchAlliance. The check events get true unless the server sent "0". The
        /// info events get the request type that preceded the record.
        /// </summary>
        public event System.Action<bool, string> OnNameChecked;
        public event System.Action<bool, string> OnTagChecked;
        public event System.Action<string, AllianceInfoBasic> OnBasicAllianceInfo;
        public event System.Action<string, AllianceInfoFull> OnFullAllianceInfo;
        public event System.Action<string, AllianceInfoExtra> OnExtraAllianceInfo;
        public event System.Action<string> OnAllianceDoesNotExist;
        public event System.Action<AllianceMemberController> OnRankChanged;

        #endregion

        /// <summary>
        /// Maps each server kind tag to a controller class for Create; a tag not listed here
        /// produces the default AllianceObjectController.
        /// </summary>
        private void RegisterTypes()
        {
            SetDefaultType<AllianceObjectController>();
            Register<AllianceInfoController>( "AllianceInfo", false );
            Register<AllianceRelationsController>( "AllianceRelations", false );
            Register<AllianceMemberController>( "AllianceMember", false );
            Register<AllianceRequestController>( "AllianceInvite", false );
            Register<AllianceRankController>( "AllianceRank", false );
            Register<AlliancePlayerActivityController>( "AlliancePlayerActivity", false );
        }

        /// <summary>
        /// Registers the kinds before base.Init and creates the feed manager that OnAllianceSet and
        /// AddEventFeedAndNotifications use, so Init has to run before any alliance message is
        /// handled.
        /// </summary>
        public override void Init()
        {
            RegisterTypes();
            base.Init();
            mFeedManager = new FeedManager();
            mInstancesContext = Context.Root.Get( INSTANCE_CONTEXT_PATH );
            mInvitedPlayers.Clear();
            mRequestedAlliances.Clear();
        }

        /// <summary>
        /// Handler for BaseAlliance.OnAllianceSet. It does nothing when the id is unchanged, so
        /// repeated reports of the same alliance keep the feed and caches intact.
        /// </summary>
        private void OnAllianceSet(string allianceId)
        {
            if ( mAllianceId != allianceId )
            {
                // Whether joining or leaving, a new id starts with its feed, invite lists and
                // initial-feed flag reset.
                mInitialFeedEventsReceived = false;

                var oldAllianceId = mAllianceId;

                mAllianceId = allianceId;
                mFeedManager.ClearFeed();
                mInvitedPlayers.Clear();
                mRequestedAlliances.Clear();

                // Leaving: drop the whole instance context, dispose the objects tagged with the
                // previous id, zero the counters and top-player data, then raise the UI refresh
                // with "create".
                if ( allianceId == "0" )
                {
                    Context.Root.ClearData( INSTANCE_CONTEXT_PATH );
                    LeaderVoteActive = KICKING_LEADER_STATUS.NONE;
                    ClearAlliance( oldAllianceId );

                    mNumPendingHelps = 0;
                    UpdateHelpBreadcrumbCount();

                    mMostMedals = 0;
                    mOfficeCount = 0;
                    mBestPlayerLink = string.Empty;

                    mFullData = false;

                    if ( OnAllianceUIRefresh != null )
                        OnAllianceUIRefresh( false, "create" );
                }
                else
                {
                    // Joining: replay any batches that arrived for this id before the switch (see
                    // ProcessCachedMessages).
                    ProcessCachedMessages( mAllianceId );
                }

                // Runs in both branches, so the officers, top player and average level entries
                // match the new state.
                RefreshAllianceInfoContext();
            }
        }

        /// <summary>
        /// Disposes from an array snapshot; only objects whose AllianceId equals the given id are
        /// affected.
        /// </summary>
        private void ClearAlliance(string allianceId)
        {
            var objects = AllObjects.FindAll( o => o is AllianceObjectController && ( o as AllianceObjectController ).AllianceId == allianceId ).ToArray();

            foreach ( var obj in objects )
                obj.Dispose();
        }

        public override string ControllerTypeName
        {
            get { return "AllianceController"; }
        }

        public override Context CurrentContext
        {
            get { return mInstancesContext; }
        }

        public string AllianceId
        {
            get { return mAllianceId; }
        }

        public long EarliestReceivedEvent
        {
            get { return mEarliestReceivedEvent; }
        }

        public bool FullFeedRequested
        {
            get;
            set;
        }

        public bool InitialFeedEventsReceived
        {
            get {return mInitialFeedEventsReceived;}
        }

        /// <summary>
        /// The setter moves the OnAllianceSet subscription from the previous base controller to the
        /// new one, so only one subscription exists at a time.
        /// </summary>
        public BaseAllianceController BaseAlliance
        {
            get
            {
                return mBaseAlliance;
            }
            set
            {
                if ( mBaseAlliance != null )
                    mBaseAlliance.OnAllianceSet -= OnAllianceSet;

                mBaseAlliance = value;
                mBaseAlliance.OnAllianceSet += OnAllianceSet;
            }
        }

        public bool IsInAlliance
        {
            get { return mAllianceId != "0"; }
        }

        public FeedManager FeedManager
        {
            get
            {
                return mFeedManager;
            }
        }

        /// <summary>
        /// Reset to NONE on leaving; any other value is written by callers through this setter.
        /// </summary>
        public KICKING_LEADER_STATUS LeaderVoteActive
        {
            get
            {
                return mLeaderVoteActive;
            }
            set { mLeaderVoteActive = value; }
        }

        /// <summary>
        /// Counts only while the status is KICKING. Each Vote of 1 adds one, each 0 subtracts one,
        /// other values are ignored, and a positive total passes. Example: three 1s, two 0s and one
        /// member with another value give 3 - 2 = 1, so the vote passes; two and two give 0 and it
        /// fails.
        /// </summary>
        public bool IsLeaderVotePassed()
        {
            if ( mLeaderVoteActive != KICKING_LEADER_STATUS.KICKING )
                return false;

            int votesCast = 0;
            var members = FindAllObjectsOf<AllianceMemberController>();

            foreach ( var member in members )
            {
                if ( member.Vote == 0 )
                {
                    votesCast--;
                }
                else if ( member.Vote == 1 )
                {
                    votesCast++;
                }
            }
            return votesCast > 0; // Passes by majority
        }

        /// <summary>
        /// Reads the "cur" property of the AllianceRelations type, which
        /// ResponseOnSetInstanceProperty stores at objects.AllianceRelations.cur when a property
        /// message names that type; returns 0 if it was never set.
        /// </summary>
        public int GetDiplomacyRelationsCount()
        {
            int cur;
            if ( Context.Root.TryGetValue<int>( "objects.AllianceRelations.cur", out cur ) )
                return cur;
            return 0;
        }

        public AllianceInfoController FindAllianceInfo()
        {
            return FindFirstObj<AllianceInfoController>();
        }

        /// <summary>
        /// Recounts members at OFFICER rank from scratch and pushes the number into the info
        /// context; ResponseOnInstanceDeleted calls it after a member is removed.
        /// </summary>
        public void UpdateRanks()
        {
            mOfficeCount = 0;

            var members = FindAllObjectsOf<AllianceMemberController>();

            foreach(var member in members)
            {
                if ( member.Rank == AllianceRankController.DefaultLevels.OFFICER )
                    mOfficeCount++;
            }

            UpdateOfficersContext();
        }

        /// <summary>
        /// Does nothing while no AllianceInfoController exists; RefreshAllianceInfoContext calls it
        /// again later.
        /// </summary>
        public void UpdateOfficersContext()
        {
            var info = FindAllianceInfo();
            if ( info != null )
                info.CurrentContext["officers"] = mOfficeCount;
        }

        /// <summary>
        /// Recounts captains from scratch rather than adjusting the old value, then writes the
        /// count to the info context's numCaptains.
        /// </summary>
        public void UpdateCaptainCount()
        {
            mCaptainCount = 0;

            var members = FindAllObjectsOf<AllianceMemberController>();

            foreach ( var member in members )
            {
                if ( member.IsCaptain )
                    mCaptainCount++;
            }

            UpdateCaptainsContext();
        }

        public void UpdateCaptainsContext()
        {
            var info = FindAllianceInfo();
            if ( info != null )
                info.CurrentContext["numCaptains"] = mCaptainCount;
        }

        /// <summary>
        /// Uses &lt;=, so on a tie the member examined later becomes top player. For example, two
        /// members with 50 medals each leave the second one's link. The stored maximum only rises,
        /// which is why RecalculateTopPlayer zeroes it first.
        /// </summary>
        public void UpdateTopPlayer(AllianceMemberController member)
        {
            if ( mMostMedals <= member.Medals )
            {
                mMostMedals = member.Medals;
                mBestPlayerLink = member.FullContextStr;
            }
        }

        /// <summary>
        /// Stores a "&gt;/"-prefixed reference to the best member's context string, clearing the
        /// key first so the old value is replaced.
        /// </summary>
        public void UpdateTopPlayerContext()
        {
            var info = FindAllianceInfo();
            if ( info != null )
            {
                info.CurrentContext.ClearData( "topPlayer" );
                info.CurrentContext["topPlayer"] = StringUtil.EmptyStringBuilder.Append( ">/" ).Append( mBestPlayerLink ).ToString();
            }
        }

        /// <summary>
        /// Resets the maximum to 0 and rescans all members; this is needed after a removal, since
        /// UpdateTopPlayer can never lower the maximum.
        /// </summary>
        public void RecalculateTopPlayer()
        {
            mMostMedals = 0;

            var members = FindAllObjectsOf<AllianceMemberController>();

            foreach ( var member in members )
                UpdateTopPlayer( member );

            UpdateTopPlayerContext();
        }

        /// <summary>
        /// Integer average of member levels: levels 10, 11 and 13 give 34 / 3 = 11. It is skipped
        /// when there are no members, which also avoids dividing by zero, or when there is no info
        /// object.
        /// </summary>
        public void UpdateAverageLevelContext()
        {
            int count = 0;
            int level = 0;
            var members = FindAllObjectsOf<AllianceMemberController>();
            foreach ( var member in members )
            {
                count++;
                level += member.Level;
            }
            var info = FindAllianceInfo();
            if ( info != null && count != 0 )
            {
                info.CurrentContext.ClearData( "averageLevel" );
                info.CurrentContext["averageLevel"] = StringUtil.EmptyStringBuilder.Append( level / count ).ToString();
            }
        }

        /// <summary>
        /// These four methods only forward to their events, letting member and relation objects
        /// reach UI listeners through the controller.
        /// </summary>
        public void UpdateDiplomacyStances( AllianceRelationsController item )
        {
            if ( OnRelationUpdate != null)
                OnRelationUpdate( item );
        }

        public void UpdateDiplomacyUI()
        {
            if ( OnRelationUIRefresh != null )
                OnRelationUIRefresh();
        }

        public void OnLeaderVoteUpdate()
        {
            if (OnVoteUpdate != null)
                OnVoteUpdate();
        }

        public void TriggerOnPlayerDataSet(AllianceMemberController controller)
        {
            if(OnPlayerDataSet != null)
                OnPlayerDataSet(controller);
        }

        /// <summary>
        /// Forwards a property change to the object with that id, if one exists; calls with
        /// isInstanceProperty false are ignored.
        /// </summary>
        public void OnAlliancePropertySet(string id, string name, object value, bool isInstanceProperty)
        {
            if ( !isInstanceProperty )
            {
                return;
            }

            var obj = FindObj<AllianceObjectController>(id);
            if ( obj != null )
                obj.OnAlliancePropertySet( name, value );
        }

        /// <summary>
        /// cmd comes from splitting on the first space, so it has one or two entries. Example:
        /// "results_lead req:40:data:x" with paramCount 3 on colons gives ["req", "40", "data:x"]
        /// and true. "msg 7" with paramCount 2 gives one part and false.
        /// </summary>
        private bool SplitCommandParams(string[] cmd, int paramCount, char[] split, out string[] parameters)
        {
            // With no parameter part after the command word, the command is only valid if it
            // expects zero parameters. Otherwise the last field keeps any extra separators,
            // because Split is capped at paramCount.
            if (cmd.Length == 2)
            {
                parameters = cmd[1].Split( split, paramCount );
                return parameters.Length == paramCount;
            }
            else
            {
                parameters = null;
                return paramCount == 0;
            }
        }

        /// <summary>
        /// Entry point for one server command line: the first word selects the handler, and the
        /// rest is split into a fixed number of fields. It returns true once a well-formed command
        /// is handled, even if no listener is attached or a number fails to parse. It returns false
        /// for unknown words, wrong field counts or a thrown exception, which is logged locally and
        /// remotely.
        /// </summary>
        public bool DispatchAlliance(string command)
        {
            var top = command.Split( SPLIT_CHARACTER_SPACE, 2 );

            string[] parameters = null;

            try
            {
                switch(top[0])
                {
                    // A batch for the current alliance is processed now. A batch for any other id
                    // is kept until OnAllianceSet switches to that id and replays it.
                    case "msg":
                        if ( SplitCommandParams( top, 2, SPLIT_CHARACTER_SPACE, out parameters ) )
                        {
                            if ( parameters[0] == mAllianceId )
                                ProcessMessages( parameters[1] );
                            else
                                mCachedMessages.Add( new KeyValuePair<string, string>( parameters[0], parameters[1] ) );

                            return true;
                        }

                        break;

                    // The flag is true unless the first field is exactly "0"; the second field is
                    // passed on unchanged.
                    case "name_ok":
                        if ( SplitCommandParams( top, 2, SPLIT_CHARACTER_SPACE, out parameters ) )
                        {
                            if ( OnNameChecked != null )
                                OnNameChecked( parameters[0] != "0", parameters[1] );

                            return true;
                        }

                        break;

                    case "tag_ok":
                        if ( SplitCommandParams( top, 2, SPLIT_CHARACTER_SPACE, out parameters ) )
                        {
                            if ( OnTagChecked != null )
                                OnTagChecked( parameters[0] != "0", parameters[1] );

                            return true;
                        }

                        break;

                    // The three search result kinds share one layout: request key, start index,
                    // count received, then the remaining payload, which may itself contain colons.
                    // Results with a non-numeric index or count are dropped but still reported as
                    // handled.
                    case "results_name":
                        if ( SplitCommandParams( top, 4, SPLIT_CHARACTER_COLON, out parameters ) )
                        {
                            int startNum = 0;
                            int numReceived = 0;

                            if ( int.TryParse( parameters[1], out startNum ) && int.TryParse( parameters[2], out numReceived ) )
                                AllianceSearchRequestManager.Inst.ResponseOnSearchData( parameters[0], startNum, numReceived, parameters[3] );

                            return true;
                        }

                        break;

                    case "results_tag":
                        if ( SplitCommandParams( top, 4, SPLIT_CHARACTER_COLON, out parameters ) )
                        {
                            int startNum = 0;
                            int numReceived = 0;

                            if ( int.TryParse( parameters[1], out startNum ) && int.TryParse( parameters[2], out numReceived ) )
                                AllianceSearchRequestManager.Inst.ResponseOnSearchData( parameters[0], startNum, numReceived, parameters[3] );

                            return true;
                        }

                        break;

                    case "results_loc":
                        if ( SplitCommandParams( top, 4, SPLIT_CHARACTER_COLON, out parameters ) )
                        {
                            int startNum = 0;
                            int numReceived = 0;

                            if ( int.TryParse( parameters[1], out startNum ) && int.TryParse( parameters[2], out numReceived ) )
                                AllianceSearchRequestManager.Inst.ResponseOnSearchData( parameters[0], startNum, numReceived, parameters[3] );

                            return true;
                        }

                        break;

                    // Leaderboard results have three colon fields: request key, start index and
                    // payload.
                    case "results_lead":
                        if ( SplitCommandParams( top, 3, SPLIT_CHARACTER_COLON, out parameters ) )
                        {
                            int startNum = 0;

                            if ( int.TryParse( parameters[1], out startNum ) )
                                LeaderboardRequestManager.Inst.ResponseOnAllianceLeaderboardData( parameters[0], startNum, parameters[2] );

                            return true;
                        }

                        break;

                    case "full":
                        if ( SplitCommandParams( top, 2, SPLIT_CHARACTER_SPACE, out parameters ) )
                        {
                            // The record is split on pipes into at most 8 fields, so only the last
                            // field can contain pipes.
                            var infoParams = parameters[1].Split( SPLIT_CHARACTER_PIPE, 8 );

                            // At least 7, the leader name is only present when there are 8
                            if ( infoParams.Length >= 7 )
                            {
                                int medals = 0;
                                int rank = 1;
                                int members = 0;

                                // With 8 fields, index 6 is the leader name and index 7 the leader
                                // id; with 7 fields the name is empty and index 6 is the id.
                                // Example: "id|name|1|500|3|20|lid" gives open true, 500 medals,
                                // rank 3, 20 members, no leader name and leader id "lid".
                                if ( OnFullAllianceInfo != null &&
                                    int.TryParse( infoParams[3], out medals ) &&
                                    int.TryParse( infoParams[4], out rank ) &&
                                    int.TryParse( infoParams[5], out members ) )
                                {
                                    OnFullAllianceInfo( parameters[0], //Request type
                                        new AllianceInfoFull( infoParams[0], //id
                                            infoParams[1], //name
                                            infoParams[2] != "0", //open
                                            medals,
                                            rank,
                                            members,
                                            infoParams.Length >= 8 ? infoParams[6] : string.Empty, //leader name
                                            infoParams.Length >= 8 ? infoParams[7] : infoParams[6] ) ); //leader id
                                }

                                return true;
                            }
                        }

                        break;

                    // Everything after the request type is the notice text, spaces included.
                    case "extra":
                        if ( SplitCommandParams( top, 2, SPLIT_CHARACTER_SPACE, out parameters ) )
                        {
                            if ( OnExtraAllianceInfo != null )
                                OnExtraAllianceInfo( parameters[0], //Request type
                                    new AllianceInfoExtra( parameters[1] ) ); //notice

                            return true;
                        }

                        break;

                    case "basic":
                        if ( SplitCommandParams( top, 2, SPLIT_CHARACTER_SPACE, out parameters ) )
                        {
                            // Same as "full" but with at most 7 fields; index 6 is the leader, and
                            // it is empty when only 6 fields arrive.
                            var infoParams = parameters[1].Split( SPLIT_CHARACTER_PIPE, 7 );

                            // At least 6, last one is optional
                            if ( infoParams.Length >= 6 )
                            {
                                int medals = 0;
                                int rank = 1;
                                int members = 0;

                                if ( OnBasicAllianceInfo != null &&
                                    int.TryParse( infoParams[3], out medals ) &&
                                    int.TryParse( infoParams[4], out rank ) && 
                                    int.TryParse( infoParams[5], out members ) )
                                {
                                    OnBasicAllianceInfo( parameters[0], //Request type
                                        new AllianceInfoBasic( infoParams[0], //id
                                            infoParams[1], //name
                                            infoParams[2] != "0", //open
                                            medals,
                                            rank,
                                            members,
                                            infoParams.Length >= 7 ? infoParams[6] : string.Empty ) ); //leader
                                }

                                return true;
                            }
                        }

                        break;

                    // Only the request type is expected; anything after it stays in that single
                    // field, because Split is capped at one part.
                    case "none":
                        if ( SplitCommandParams( top, 1, SPLIT_CHARACTER_SPACE, out parameters ) )
                        {
                            if ( OnAllianceDoesNotExist != null )
                                OnAllianceDoesNotExist( parameters[0] ); //Request type

                            return true;
                        }

                        break;
                }
            }
            catch ( System.Exception exception )
            {
                // top is declared outside the try, so the failing command word can still be logged
                // here.
                log.Info( "Failed processing alliance message: ", command );
                log.Remote( "CRITICAL.AllianceController.DispatchAlliance", "Failed dispatching command for ", top[0], " Stack Top: ", exception == null ? "null" : ExceptionUtil.GetTopLineForLog( exception ), " Error: ", exception );
            }

            return false;
        }

        /// <summary>
        /// Handles one comma-separated line of the instance protocol. The first token is the
        /// message kind, and token 1 is usually an instance id. Returns true in every case,
        /// including unknown kinds, which are skipped.
        /// </summary>
        public bool ProcessMessage(string[] tokens)
        {
            switch ( tokens[0] )
            {
                // "t" and "n" both create an instance; "n" passes true as the placement argument.
                case "t":
                case "n":
                    ResponseOnInstanceCreated( tokens, tokens[0] == "n" );
                    break;

                // "i", "s", "s64" and "b" set property token 2 of instance token 1. "i" parses an
                // int (a bad number throws), "s" stores the text, "s64" stores the result of
                // Encode.UTF8, and "b" maps "0" to 0 and anything else to 1.
                case "i":
                    ResponseOnSetInstanceProperty( tokens[1], tokens[2], int.Parse( tokens[3] ) );
                    break;

				case "s": 
					ResponseOnSetInstanceProperty(tokens[1], tokens[2], tokens[3]);
					break;
				case "s64": 
					ResponseOnSetInstanceProperty(tokens[1], tokens[2], Encode.UTF8(tokens[3]));
					break;

                case "b":
                    ResponseOnSetInstanceProperty( tokens[1], tokens[2], tokens[3] == "0" ? 0 : 1 );
                    break;

                // Plain event: dispatched at once, with no feed entry.
                case "v":
                    DispatchEvent( tokens );
                    break;
                
                // Persisted event: tokens before "|" carry the feed data (timestamp at 1, flag at
                // 2, names after), and tokens from "|" on carry the event. Example:
                // "vp,500,1,X,|,42,aj" splits into ["vp","500","1","X"] and ["|","42","aj"].
                case "vp":
                    // Math.Max turns a missing marker (IndexOf returns -1) into 0, which leaves
                    // the persisted part empty.
                    int split = Math.Max( 0, Array.IndexOf( tokens, "|" ) );

                    string[] persistTokens = new string[split];
                    Array.Copy( tokens, persistTokens, persistTokens.Length );

                    string[] eventTokens = new string[tokens.Length - split];
                    Array.Copy( tokens, split, eventTokens, 0, eventTokens.Length );

                    // Overwriting the marker gives the event the same layout as a "v" message, so
                    // DispatchEvent reads the id at 1 and the event code at 2.
                    eventTokens[0] = "v";
                    
                    AddEventFeedAndNotifications( persistTokens, eventTokens );

                    // Feed and notification events should not be dispatched until we received complete data (for instance the member name)
                    if ( mInitialFeedEventsReceived )
                        if (DispatchEvent(eventTokens))
                            return true;
                    break;

                // End of the initial feed backlog; from here on, persisted events are dispatched
                // and the held-back notifications are shown.
                case "vx":
                    mInitialFeedEventsReceived = true;
                    return true;

                // "d" deletes instance token 1; "hs" marks that the full data set has arrived.
                case "d":
                    ResponseOnInstanceDeleted( tokens );
                    break;

                case "hs":
                    ResponseOnFullDataSent();
                    break;
            }
            
            return true;
        }

        /// <summary>
        /// Turns a persisted event into a feed entry and, for events newer than the user's last
        /// feed read, a notification. If either manager is missing, the event is dropped with a
        /// warning. Text is built by writing values into the shared feedBuilder context and
        /// processing string templates that read them, which is why most cases clear the keys they
        /// write first.
        /// </summary>
        public void AddEventFeedAndNotifications(string[] persistTokens, string[] eventTokens)
        {
            var notifications = RootView.Inst.NotificationManager;

            if(notifications == null)
            {
                log.Warn (" --------------------- Notification Manager NOT ready for alliance ---------------------");
                return;
            }

            if(mFeedManager == null)
            {
                log.Warn ( " --------------------- Alliance Feed Manager NOT ready ---------------------" );
                return;
            }

            // eventTokens[1] is the instance id and eventTokens[2] the event code.
            // persistTokens[1] is the server timestamp, read both as a float time and as a long
            // for ordering.
            var type = eventTokens[1];
            float time = GameEventManager.ServerTimeStampToFloat( persistTokens[1] );
            var lastSeen = long.Parse( persistTokens[1] );

            var me = FindUserMember();
            // An event counts as seen when the user has no member object yet or its timestamp is
            // not later than LastFeedReadTime, and seen events never notify. Example: with
            // LastFeedReadTime 100, timestamp 100 is seen and 101 is not.
            var bSeenEvent = me == null || !( lastSeen > me.LastFeedReadTime );
            // Feed entries are added only when this flag token is not "0"; notifications ignore
            // it.
            var bAdultEvent = persistTokens[2] != "0";

            if (lastSeen < mEarliestReceivedEvent)
                mEarliestReceivedEvent = lastSeen;

            switch ( eventTokens[2] )
            {
                // Alliance created: feed entry only, naming the player, tag and alliance name from
                // tokens 3 to 5.
                case "acr":
                    if (bAdultEvent)
                    {
                        var cont = Context.Root.Get ( "dialog.allianceController.feedBuilder" );

                        cont.ClearData( "name" );
                        cont.ClearData( "allianceTag" );
                        cont.ClearData( "allianceName" );

                        cont["name"] = StringUtil.FormatPlayerName (persistTokens [3], string.Empty);
                        cont["allianceTag"] = StringUtil.FormatPlayerName (persistTokens [4], string.Empty);
                        cont["allianceName"] = StringUtil.FormatPlayerName (persistTokens [5], string.Empty);

                        mFeedManager.AddFeedData ("Alliance", cont.Process ("[/s.feed_alliance_AllianceCreated]"), lastSeen, null, string.Empty );
                    }
                    break;

                // Member joined. As with kicks and leaves, the notification also waits for
                // mInitialFeedEventsReceived, so events from the initial backlog do not raise one.
                case "aj":
                {
                    var cont = Context.Root.Get("dialog.allianceController.feedBuilder");
                    cont.ClearData("name");
                    cont["name"] = StringUtil.FormatPlayerName(persistTokens[3], string.Empty);
                    if (bAdultEvent)
                        mFeedManager.AddFeedData("Alliance", cont.Process("[/s.feed_alliance_OtherJoined]"), lastSeen, null, string.Empty );

                    if (mInitialFeedEventsReceived && !bSeenEvent)
                        notifications.AddNotification("Alliance", "allinewmember", cont.Process("[/s.notification_alliance_NewMember_upper]"), cont.Process("[/s.notification_alliance_OtherPlayerName_lower]"),
                            true, true, true, false, time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 20, Call.Make<string>( OnAllianceNotificationClick, "roster" ) );
                    break;
                }

                case "aki":
                {
                    var cont = Context.Root.Get("dialog.allianceController.feedBuilder");
                    cont.ClearData("name");
                    cont["name"] = StringUtil.FormatPlayerName(persistTokens[3], string.Empty);
                    if (bAdultEvent)
                        mFeedManager.AddFeedData("Alliance", cont.Process("[/s.feed_alliance_OtherKicked]"), lastSeen, null, string.Empty );

                    if (mInitialFeedEventsReceived && !bSeenEvent)
                        notifications.AddNotification("Alliance", "allimemberkick", cont.Process("[/s.notification_alliance_MemberKicked_upper]"), cont.Process("[/s.notification_alliance_OtherPlayerName_lower]"),
                            true, true, true, false, time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 20);
                    break;
                }

                case "alf":
                    var cont2 = Context.Root.Get("dialog.allianceController.feedBuilder");
                    cont2.ClearData("name");
                    cont2["name"] = StringUtil.FormatPlayerName(persistTokens[3], string.Empty);
                    if (bAdultEvent)
                        mFeedManager.AddFeedData("Alliance", cont2.Process("[/s.feed_alliance_OtherLeft]"), lastSeen, null, string.Empty );

                    if (mInitialFeedEventsReceived && !bSeenEvent)
                        notifications.AddNotification("Alliance", "allimemberleft", cont2.Process("[/s.notification_alliance_MemberLeft_upper]"), cont2.Process("[/s.notification_alliance_OtherPlayerName_lower]"),
                            true, true, true, false, time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 20);
                    break;

                // Name change, with the tag in token 3 and the name in token 4. Like the privacy
                // and other-member rank cases, it notifies without waiting for the initial-feed
                // flag.
                case "ant":
                {
                    var cont = Context.Root.Get("dialog.allianceController.feedBuilder");
                    cont.ClearData("name");
                    cont.ClearData("tag");

                    cont["tag"] = persistTokens[3];
                    cont["name"] = persistTokens[4];
                    if (bAdultEvent)
                        mFeedManager.AddFeedData("Alliance", cont.Process("[/s.feed_alliance_AllianceNameChange]"), lastSeen, null, string.Empty );

                    if (!bSeenEvent)
                        notifications.AddNotification("Alliance", "allinamechange", cont.Process("[/s.notification_alliance_NameChange_upper]"), cont.Process("[/s.notification_alliance_NameChange_lower]"),
                            true, true, true, false, time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 10, Call.Make<string>( OnAllianceNotificationClick, "overview" ) );

                    break;
                }

                // A token 3 of "1" selects the public text; any other value selects the private
                // one.
                case "ap":
                {
                    var cont = Context.Root.Get("dialog.allianceController.feedBuilder");
                    //Currently a maximum of one permission (privacy).  
                    cont.ClearData("privacy");
                    cont["privacy"] = Context.Root.Process(persistTokens[3] == "1" ? "[/s.feed_alliance_Public]" : "[/s.feed_alliance_Private]");
                    if (bAdultEvent)
                        mFeedManager.AddFeedData("Alliance", cont.Process("[/s.feed_alliance_Privacy]"), lastSeen, null, string.Empty );

                    if (!bSeenEvent)
                        notifications.AddNotification("Alliance", "alliprivchange", cont.Process("[/s.notification_alliance_PrivacyChange_upper]"), cont.Process("[/s.notification_alliance_PrivacyChange_lower]"),
                            true, true, true, false, time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 10, Call.Make<string>( OnAllianceNotificationClick, "overview" ) );

                    break;
                }

                // Rank change: rank name template in token 3, player name in token 4, promotion
                // flag in event token 4. If the changed member is the user, a personal
                // notification is shown once the initial feed is in. Otherwise one is shown only
                // when the rank object named in event token 3 is the leader rank.
                case "ar":
                    var cont3 = Context.Root.Get("dialog.allianceController.feedBuilder");
                    cont3.ClearData("rank");
                    cont3.ClearData("promotion");
                    cont3["rank"] = Context.Root.Process(persistTokens[3]);
                    cont3["name"] = StringUtil.FormatPlayerName(persistTokens[4], string.Empty);

                    var isPromotion = eventTokens[4] != "0";
                    cont3["promotion"] = cont3.Process(isPromotion ? "[/s.feed_alliance_Promoted]" : "[/s.feed_alliance_Demoted]");
                    if (bAdultEvent)
                        mFeedManager.AddFeedData("Alliance", cont3.Process("[/s.feed_alliance_Promotion]"), lastSeen, null, string.Empty );

                    if (!bSeenEvent)
                    {
                        var rank = FindObj( eventTokens[1] ) as AllianceMemberController;
                        if ( rank != null && rank.PlayerId == Config.Inst.USER_ID )
                        {
                            if (mInitialFeedEventsReceived)
                                notifications.AddNotification("Alliance", "allirankuser", cont3.Process("[/s.notification_alliance_PlayerPromoted_upper]"), cont3.Process("[/s.notification_alliance_PlayerRankChange_lower]"),
                                    true, true, true, true, time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 3, Call.Make<string>( OnAllianceNotificationClick, "roster" ) );
                        }
                        else
                        {
                            var p = FindObj( eventTokens[3] ) as AllianceRankController;
                            if ( p != null && p.IsLeader )
                                notifications.AddNotification("Alliance", "allirankother", cont3.Process("[/s.notification_alliance_OtherPlayerRanked_upper]"), cont3.Process("[/s.notification_alliance_OtherPlayerName_lower]"),
                                    true, true, true, false, time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 10, Call.Make<string>( OnAllianceNotificationClick, "roster" ) );
                        }
                    }
                    break;

                // Captain granted or revoked, chosen by event token 3; feed entry only.
                case "acp":
                    var cont4 = Context.Root.Get("dialog.allianceController.feedBuilder");
                    cont4["name"] = StringUtil.FormatPlayerName(persistTokens[3], string.Empty);

                    var isCaptain = eventTokens[3] != "0";
                    if (bAdultEvent)
                        mFeedManager.AddFeedData("Alliance", cont4.Process(isCaptain ? "[/s.notification_alliance_captain_received]" : "[/s.notification_alliance_captain_revoked]"), lastSeen, null, string.Empty );

                    break;

                // Inactivity vote: feed entry only, carrying the player name and the processed
                // rank name.
                case "avs":
                    var cont5 = Context.Root.Get("dialog.allianceController.feedBuilder");

                    cont5.ClearData("name");
                    cont5.ClearData("rank");

                    cont5["name"] = StringUtil.FormatPlayerName(persistTokens[3], string.Empty);
                    cont5["rank"] = Context.Root.Process(persistTokens[4]);

                    if (bAdultEvent)
                        mFeedManager.AddFeedData("Alliance", cont5.Process("[/s.feed_alliance_InactiveVote]"), lastSeen, null, string.Empty );

                    break;

                case "as":
                {
                    // This can happen if the event is malformed and missing information, just skip to avoid crash
                    if ( persistTokens.Length < 5 )
                        return;

                    // This can happen if the relation alliance is hidden
                    if ( string.IsNullOrEmpty( persistTokens[3] ) || string.IsNullOrEmpty( persistTokens[4] ) )
                        return;

                    // Token 3 and the formatted token 4 go into the Scratch context as s0 and s1
                    // for the templates below. Event token 3 picks the text: 0 neutral, 1 war, 2
                    // alert, 3 friendly. int.TryParse writes 0 on failure, so a non-numeric code
                    // uses the neutral texts, while any other number yields empty text and no
                    // entry.
                    string categoryName = string.Empty;

                    Call call = Call.Make<string>( OnAllianceNotificationClick, "diplomacy" );

                    Context.Scratch[ "s0" ] = persistTokens[3];
                    Context.Scratch[ "s1" ] = StringUtil.FormatPlayerName( persistTokens[4], string.Empty );

                    int newRelation = -1;
                    int.TryParse( eventTokens[3], out newRelation );

                    if (bAdultEvent)
                    {
                        string feedText = string.Empty;

                        switch ( newRelation )
                        {
                            case 0:
                                categoryName = "AllianceNeutral";
                                feedText = Context.Scratch.Process( "[/s.feed_allianceneutral]" );
                                break;
                            case 2:
                                categoryName = "AllianceAlert";
                                feedText = Context.Scratch.Process( "[/s.feed_alliancealert]" );
                                break;
                            case 1:
                                categoryName = "AllianceWar";
                                feedText = Context.Scratch.Process( "[/s.feed_alliancewar]" );
                                break;
                            case 3:
                                categoryName = "AllianceFriendly";
                                feedText = Context.Scratch.Process( "[/s.feed_alliancefriendly]" );
                                break;
                        }

                        if ( !string.IsNullOrEmpty( feedText ) )
                            mFeedManager.AddFeedData( categoryName, feedText, lastSeen, call, string.Empty );

                    }

                    // The notification is listed under AllNeutral, AllAlert, AllWar or
                    // AllFriendly, carries the processed full-name text alongside the upper text,
                    // and opens the diplomacy tab on click.
                    if ( !bSeenEvent )
                    {
                        string notificationCategory = string.Empty;
                        string notificationText = string.Empty;
                        string notificationListText = string.Empty;

                        string stamp = Context.Scratch.Process( "[/s.notification_fullallaincename]" );

                        switch ( newRelation )
                        {
                            case 0:
                                categoryName = "AllianceNeutral" + lastSeen.ToString();
                                notificationText = Context.Scratch.Process( "[/s.notification_allianceneutral_upper]" );
                                notificationListText = "AllNeutral";
                                break;
                            case 2:
                                categoryName = "AllianceAlert" + lastSeen.ToString();
                                notificationText = Context.Scratch.Process( "[/s.notification_alliancealert_upper]" );
                                notificationListText = "AllAlert";
                                break;
                            case 1:
                                categoryName = "AllianceWar" + lastSeen.ToString();
                                notificationText = Context.Scratch.Process( "[/s.notification_alliancewar_upper]" );
                                notificationListText = "AllWar";
                                break;
                            case 3:
                                categoryName = "AllianceFriendly" + lastSeen.ToString();
                                notificationText = Context.Scratch.Process( "[/s.notification_alliancefriendly_upper]" );
                                notificationListText = "AllFriendly";
                                break;
                        }

                        if ( !string.IsNullOrEmpty( notificationText ) )
                            notifications.AddNotification( notificationListText, string.Empty, notificationText, stamp, true, true, true, false, time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 2, call, notificationCategory, string.Empty, string.Empty, true );
                    }
                    break;
                }
            }
            
            var message = new StringBuilder("AllianceController.AddEventFeedAndNotifications(");
            message.Append( type );

            for (int i = 1; i < persistTokens.Length; ++i)
                message.Append(",").Append(persistTokens[i].ToString());

            for (int i = 2; i < eventTokens.Length; ++i)
                message.Append(",").Append(eventTokens[i].ToString());

            message.Append(")");
        }

        /// <summary>
        /// Splits a batch on newlines and each line on commas, handing every line to ProcessMessage
        /// in order; an empty line yields one empty token that matches no kind. Order matters,
        /// because a property line reaches an object only if an earlier line created it.
        /// </summary>
        public bool ProcessMessages(string messagesStr)
        {

            string[] msgs = messagesStr.Split( new char[]{ '\n' } );
            foreach ( string msg in msgs )
            {
                string[] tokens = msg.Split( new char[]{ ',' } );
                ProcessMessage( tokens );
            }
            return true;
        }

        public bool FullDataRecieved
        {
            get { return mFullData; }
        }

        /// <summary>
        /// Handles "hs". After full data arrives, it rebuilds the info context, member UI contexts
        /// and online count, and may show the inactive-leader notification; the UI gets true with
        /// "overview".
        /// </summary>
        private void ResponseOnFullDataSent()
        {
            mFullData = true;

            RefreshAllianceInfoContext();

            if (OnAllianceUIRefresh != null)
                OnAllianceUIRefresh( true, "overview" );

            ShowConnectedNotifications();
            RefreshMembersUIContext();
            RefreshMembersOnlineContext();
        }

        /// <summary>
        /// Counts members whose Online value is exactly 1 and writes the total to
        /// hud.onlinemembers.
        /// </summary>
        public void RefreshMembersOnlineContext()
        {
            int onlineCount = 0;
            var members = FindAllObjectsOf<AllianceMemberController>();
            foreach ( var member in members )
            {
                if ( member.Online == 1 )
                    onlineCount++;
            }
            Context.Root["hud.onlinemembers"] = onlineCount;
        }

        public void RefreshMembersUIContext()
        {
            var members = FindAllObjectsOf<AllianceMemberController>();
            foreach(var member in members)
            {
                member.createUIContext();
            }
        }

        /// <summary>
        /// Linear search returning the first member with that player id, or null.
        /// </summary>
        public AllianceMemberController FindMember(string playerId)
        {
            var members = FindAllObjectsOf<AllianceMemberController>();
            foreach ( var member in members )
            {
                if ( member.PlayerId == playerId )
                    return member;
            }
            return null;
        }

        /// <summary>
        /// The user's own member object, or null before it is created or when the user is not in an
        /// alliance.
        /// </summary>
        public AllianceMemberController FindUserMember()
        {
            return FindMember( Config.Inst.USER_ID );
        }
        /// <summary>
        /// First member whose IsLeader is true, or null.
        /// </summary>
        private AllianceMemberController FindLeader()
        {
            var members = FindAllObjectsOf<AllianceMemberController>();
            foreach (var member in members)
            {
                if ( member.IsLeader )
                    return member;
            }
            return null;
        }

        /// <summary>
        /// First rank whose Level matches, or null.
        /// </summary>
        public AllianceRankController FindDefaultRank(AllianceRankController.DefaultLevels level)
        {
            var ranks = FindAllObjectsOf<AllianceRankController>();
            foreach ( var rank in ranks )
            {
                if ( level == rank.Level )
                    return rank;
            }
            return null;
        }

        /// <summary>
        /// Relation whose Target equals the given alliance id, or null.
        /// </summary>
        public AllianceRelationsController FindAllianceRelation(string allianceId)
        {
            var relations = FindAllObjectsOf<AllianceRelationsController>();
            foreach(var relation in relations)
            {
                if ( allianceId == relation.Target )
                {
                    return relation;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the local invite list. It holds only what this client recorded, and it is emptied
        /// on Init and whenever the alliance changes.
        /// </summary>
        public bool HasUserInvitedPlayer(string playerId)
        {
            foreach ( var id in mInvitedPlayers )
            {
                if ( id == playerId )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Called when the user sends an invite; the same id can be added twice.
        /// </summary>
        public void OnPlayerInvited(string playerId)
        {
            mInvitedPlayers.Add( playerId );
        }

        public void RemoveFromInvited( string playerId )
        {
            mInvitedPlayers.Remove( playerId );
        }

        public bool HasUserRequestedInvite( string allianceId )
        {
            foreach ( var id in mRequestedAlliances )
            {
                if ( id == allianceId )
                    return true;
            }

            return false;
        }

        public void OnRequestedInvite( string allianceId )
        {
            mRequestedAlliances.Add( allianceId );
        }

        public void RemoveFromRequested( string allianceId )
        {
            mRequestedAlliances.Remove( allianceId );
        }

        /// <summary>
        /// Ignored until full data has arrived; at that point ResponseOnFullDataSent checks the
        /// leader itself through ShowConnectedNotifications.
        /// </summary>
        public void OnLeaderInactive(AllianceMemberController leader)
        {
            if ( FullDataRecieved )
                ShowInactiveLeaderNotification( leader );
        }

        /// <summary>
        /// Notifies only when the user is a member, the user's context holds a "vote" value of -1,
        /// and the leader's rank has a name. The rank name is processed in the user's context
        /// before it goes into the template.
        /// </summary>
        private void ShowInactiveLeaderNotification(AllianceMemberController leader)
        {
            var me = FindUserMember();
            if ( me != null )
            {
                Context context = me.CurrentContext;

                int vote = 0;

                if (context != null && context.TryGetValue( "vote", out vote ) && vote == -1)
                {
                    string rankName=null;
                
                    var rankType = leader.FindRank();

                    if (rankType != null && rankType.CurrentContext.TryGetValue( "name", out rankName ) )
                    {
                        var cont = Context.Root.Get ( "dialog.allianceController.feedBuilder" );
                        cont.ClearData ("name");
                        cont["name"] =context.Process (rankName);
                        RootView.Inst.NotificationManager.AddNotification("Alliance", "allivote", cont.Process("[/s.notification_alliance_InactiveLeaderVote_upper]"), cont.Process("[/s.notification_alliance_InactiveLeaderVote_lower]"),
                            true, false, true, true, Time.time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 3, Call.Make<string>( OnAllianceNotificationClick, "roster" ) );
                    }
                }
            }
        }

        /// <summary>
        /// Called once full data is in; notifies when a leader exists and is not an active member.
        /// </summary>
        private void ShowConnectedNotifications()
        {
            var leader = FindLeader();
            if ( leader != null && !leader.IsActiveMember )
            {
                ShowInactiveLeaderNotification( leader );
            }
        }

        /// <summary>
        /// Re-reads the instance context node, because OnAllianceSet may have cleared that path,
        /// then refreshes the officers, top player and average level entries of the info object.
        /// </summary>
        private void RefreshAllianceInfoContext()
        {
            mInstancesContext = Context.Root.Get( INSTANCE_CONTEXT_PATH );

            UpdateOfficersContext();
            UpdateTopPlayerContext();
            UpdateAverageLevelContext();
        }

        /// <summary>
        /// Consumes the cache from the front. Entries for other ids are discarded until the first
        /// match, consecutive matches are processed, and the first non-match after them stops the
        /// loop and is kept. Example: [(A,m1),(B,m2),(B,m3),(A,m4)] for B drops m1, processes m2
        /// and m3, and leaves (A,m4).
        /// </summary>
        private void ProcessCachedMessages(string allianceId)
        {
            bool found = false;
            while ( mCachedMessages.Count > 0 )
            {
                var entry = mCachedMessages.First();

                if ( entry.Key == allianceId )
                {
                    found = true;
                    ProcessMessages( entry.Value );
                }
                else if ( found )
                {
                    break;
                }

                mCachedMessages.RemoveAt( 0 );
            }
        }

        /// <summary>
        /// Acts on the event code in token 2 for the instance in token 1, and returns true in every
        /// case.
        /// </summary>
        private bool DispatchEvent( string[] tokens )
        {
            var notifications = RootView.Inst.NotificationManager;

            switch ( tokens[2] )
            {
                // Invite or request. The request object's context must already hold source, target
                // and targetName. The target is dropped from mInvitedPlayers, and users whose rank
                // has INVITE permission are notified: of a request when source equals target, of a
                // referral otherwise.
                case "ivr":
                    var obj = FindObj( tokens[1] );
                    if ( obj != null )
                    {
                        string source;
                        string target;
                        string targetName;

                        Context context = obj.CurrentContext;
                        if (   context.TryGetValue( "source", out source ) 
                            && context.TryGetValue( "target", out target ) 
                            && context.TryGetValue( "targetName", out targetName ) )
                        {
                            RemoveFromInvited( target );

                            if ( notifications != null )
                            {
                                var me = FindUserMember();
                                if ( me != null )
                                {
                                    var ranks = me.FindRank();

                                    if ( ranks != null && ranks.HasPermission( AllianceRankController.Permissions.INVITE ) )
                                    {
                                        if ( source == target )
                                            notifications.AddNotification( "Alliance", "allireq", Context.Root.Process( "[/s.notification_alliance_PlayerInviteRequest_upper]" ), StringUtil.FormatPlayerName( targetName, string.Empty ), true, true, true, false, Time.time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 10, Call.Make<string>( OnAllianceNotificationClick, "requests" ) );
                                        else
                                            notifications.AddNotification( "Alliance", "alliref", Context.Root.Process( "[/s.notification_alliance_PlayerReferal_upper]" ), StringUtil.FormatPlayerName( targetName, string.Empty ), true, true, true, false, Time.time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 10, Call.Make<string>( OnAllianceNotificationClick, "requests" ) );
                                    }
                                }
                            }
                        }
                    }

                    break;

                // Promotion and demotion use the same feedBuilder keys as
                // AddEventFeedAndNotifications; the notification is shown only if the rank object
                // in token 3 has a name.
                case "pro":
                    if ( notifications != null )
                    {
                        var cont = Context.Root.Get( "dialog.allianceController.feedBuilder" );
                        cont.ClearData( "rank" );
                        cont["promotion"] = cont.Process( "[/s.feed_alliance_Promoted]" );

                        var rank = FindObj( tokens[3] );

                        string rankName;
                        if (rank!=null && rank.CurrentContext.TryGetValue ( "name", out rankName ) )
                        {
                            cont["rank"] = Context.Root.Process (rankName);
                            notifications.AddNotification ( "Alliance", "allipro", cont.Process ( "[/s.notification_alliance_PlayerPromoted_upper]" ),cont.Process ( "[/s.notification_alliance_PlayerRankChange_lower]" ),
                                true, true, true, true, Time.time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 3, Call.Make<string>( OnAllianceNotificationClick, "roster" ) );

                        }

                    }
                    break;

                case "dmo":
                    if ( notifications != null )
                    {
                        var cont = Context.Root.Get( "dialog.allianceController.feedBuilder" );
                        cont.ClearData( "rank" );
                        cont["promotion"] = cont.Process( "[/s.feed_alliance_Demoted]" );

                        var rank = FindObj( tokens[3] );

                        string rankName;
                        if (rank!=null && rank.CurrentContext.TryGetValue ( "name", out rankName ) )
                        {
                            cont["rank"] = Context.Root.Process (rankName);
                            notifications.AddNotification ( "Alliance", "allidmo", cont.Process ( "[/s.notification_alliance_PlayerPromoted_upper]" ), cont.Process ( "[/s.notification_alliance_PlayerRankChange_lower]" ),
                                true, true, true, true, Time.time, PlayerView.SCREENS_BASE_PLANET_SECTOR, 3, Call.Make<string>( OnAllianceNotificationClick, "roster" ) );
                        }

                    }
                    break;

                // Kicks, leaves and "fh" remove the instance the same way a "d" message does.
                case "aki":
                case "alf":
                case "fh":
                    ResponseOnInstanceDeleted( tokens );
                    break;

                // Raised only when token 1 names a member object.
                case "ar":
                    {
                        var id = tokens[1];
                        var member = FindObj(id);
                        if( OnRankChanged != null && member is AllianceMemberController )
                            OnRankChanged(member as AllianceMemberController);
                    }
                    break;

                case "not":
                    if ( OnAllianceNoticeEditFailed != null )
                        OnAllianceNoticeEditFailed();
                    break;

                // Once an invited player joins, that player no longer counts as invited.
                case "aj":
                    var uObj = FindObj( tokens[1] ) as AllianceMemberController;
                    if ( uObj != null )
                        RemoveFromInvited( uObj.PlayerId );
                    break;
            }

            return true;
        }

        /// <summary>
        /// Removes instance token 1 and keeps derived state in step. A removed member takes the
        /// activities it owns with it, lowering the pending-help count for each one the user does
        /// not own. Activities and requests raise their removal events. When no object exists, only
        /// its context data under the instance path is cleared.
        /// </summary>
        private void ResponseOnInstanceDeleted( string[] tokens )
        {
            string id = tokens[1];
            var obj = FindObj( id );

            if ( obj != null )
            {
                if ( obj is AllianceMemberController )
                {
                    var amc = obj as AllianceMemberController;
                    var playerId = amc.PlayerId;

                    amc.OnMemberBeingRemoved();

                    if ( OnMemberRemoved != null )
                        OnMemberRemoved( amc );

                    // ToList copies the activities first, so disposing them does not change the
                    // sequence being looped over. The lookup goes through
                    // RootView.Inst.AllianceControl rather than this instance.
                    var activities = RootView.Inst.AllianceControl.FindAllObjectsOf<AlliancePlayerActivityController>().ToList();
                    foreach ( var activity in activities )
                    {
                        if ( activity.Owner == playerId )
                        {
                            if ( OnActivityRemoved != null )
                                OnActivityRemoved( activity );

                            activity.Dispose();

                            if ( activity.Owner != Config.Inst.USER_ID )
                                mNumPendingHelps--;
                        }
                    }

                    UpdateHelpBreadcrumbCount();
                    UpdateCaptainCount();
                }
                else if ( obj is AlliancePlayerActivityController )
                {
                    if ( OnActivityRemoved != null )
                        OnActivityRemoved( obj as AlliancePlayerActivityController);

                    if ( ( obj as AlliancePlayerActivityController ).Owner != Config.Inst.USER_ID )
                        mNumPendingHelps--;

                    UpdateHelpBreadcrumbCount();
                }
                else if ( obj is AllianceRequestController )
                {
                    var ac = obj as AllianceRequestController;
                    if ( OnRequestRemoved != null )
                        OnRequestRemoved( ac );
                }

                // The relation removal event fires after Dispose and passes the Target read from
                // the disposed object.
                obj.Dispose();

                if ( obj is AllianceRelationsController && OnRelationRemoved != null )
                    OnRelationRemoved( ( obj as AllianceRelationsController).Target );
            }
            else
            {
                var sb = StringUtil.EmptyStringBuilder;
                sb.Length = 0;
                string key = sb.Append( INSTANCE_CONTEXT_PATH ).Append( '.' ).Append( id ).ToString();
                Context.Root.ClearData( key );
            }

            // obj is null when nothing was found, so this runs only for a removed member, after
            // its Dispose.
            if ( obj is AllianceMemberController )
            {
                RecalculateTopPlayer();
                UpdateRanks();
            }
        }

        /// <summary>
        /// Ids starting with a digit are instances and go under INSTANCE_CONTEXT_PATH; other ids
        /// are type names and go under objects. Example: id 42 with name level gives
        /// instances.alliance.42.level, and id AllianceRelations with name cur gives
        /// objects.AllianceRelations.cur.
        /// </summary>
        private void ResponseOnSetInstanceProperty( string id, string name, object value )
        {
            var sb = StringUtil.SharedStringBuilder;
            sb.Length = 0;

            bool isInstanceProperty = id[ 0 ] >= '0' && id[ 0 ] <= '9';

            if ( isInstanceProperty )
            {
                Context.Root[ sb.Append( INSTANCE_CONTEXT_PATH ).Append( '.' ).Append( id ).Append( '.' ).Append( name ).ToString() ] = value;
            }
            else
            {
                Context.Root[ sb.Append( "objects." ).Append( id ).Append( '.' ).Append( name ).ToString() ] = value;
            }

            // Passes true for every property, so the object with this id, if any, always receives
            // it.
            OnAlliancePropertySet( id, name, value, true );
        }

        /// <summary>
        /// Creates the controller for instance token 1, whose type context is objects.&lt;token
        /// 2&gt;. The kind is kindOverride if given, else the type context's "tag", else the type
        /// name itself; Create maps the kind through the registered types.
        /// </summary>
        private void ResponseOnInstanceCreated( string[] tokens, bool placement, string kindOverride = null)
        {
            var sb = StringUtil.EmptyStringBuilder;

            string instanceId = tokens[ 1 ];
            string clusterType = tokens[ 2 ];

            sb.Length = 0;
            string context = sb.Append( INSTANCE_CONTEXT_PATH ).Append( '.' ).Append( instanceId ).ToString();

            sb.Length = 0;
            string clusterContext = sb.Append( "objects." ).Append( clusterType ).ToString();
            var clusterContextObj = Context.Root.Get( clusterContext );
            DebugUtils.Assert( clusterContextObj != null, "Unable to find type context: ", clusterContext );

            string objectKind = ( kindOverride != null ) ? kindOverride : clusterContextObj[ "tag" ] as string;
            if ( objectKind == null )
                objectKind = clusterType;

            AllianceObjectController astObj = null;
            {
                var obj = Create(instanceId, objectKind);
                astObj = obj as AllianceObjectController;
                DebugUtils.Assert( astObj != null, "Failed creating instance ", instanceId, ", of kind \"", objectKind, "\". Type created: ", obj == null ? "null" : obj.GetType().Name );
            }

            // Written before Init, so the ">!/"-prefixed reference to the type context is already
            // in the instance context when the object initialises.
            Context.Root.Get( context )[ "type" ] = sb.Empty().Append( ">!/" ).Append( clusterContext ).ToString();

            astObj.Init( this, context );
            // Tags each object with the current alliance id; ClearAlliance disposes by that tag
            // when the player leaves.
            astObj.AllianceId = mAllianceId;

            // A ">/"-prefixed reference to the info instance is also stored at
            // instances.alliance.info.
            if ( astObj is AllianceInfoController )
            {
                sb.Length = 0;
                string infoKey = sb.Append( INSTANCE_CONTEXT_PATH ).Append( '.' ).Append( "info" ).ToString();
                Context.Root[ infoKey ] = sb.Empty().Append( ">/" ).Append( context ).ToString();
            }
            else if ( astObj is AllianceRequestController )
            {
                if ( OnRequestCreated != null )
                    OnRequestCreated( astObj as AllianceRequestController );
            }
            else if ( astObj is AllianceMemberController )
            {
                if ( OnMemberCreated != null )
                    OnMemberCreated( astObj as AllianceMemberController );
            }
            else if ( astObj is AllianceRelationsController )
            {
                if ( OnRelationCreated != null )
                    OnRelationCreated( astObj as AllianceRelationsController );
            }
        }
        
		/// <summary>
		/// Click callback bound to a tab name through Call.Make in the notifications above; it
		/// passes the tab on to GameEventManager.
		/// </summary>
		private void OnAllianceNotificationClick(string tab)
		{
			GameEventManager.Inst.OnAllianceNotificationClick( tab );
		}

        /// <summary>
        /// Counts the activity as pending help only when another player owns it, so the user's own
        /// activities never raise the breadcrumb.
        /// </summary>
        public void ActivityReady( AlliancePlayerActivityController activity )
        {
            if ( OnActivityReady != null )
                OnActivityReady( activity );

            if ( activity.Owner != Config.Inst.USER_ID )
            {
                mNumPendingHelps++;
                UpdateHelpBreadcrumbCount();
            }
        }

        /// <summary>
        /// Sends a help command for this owner and activity, then disposes the activity locally
        /// without waiting for a reply.
        /// </summary>
        public void HelpActivity( AlliancePlayerActivityController activity )
        {
            AllianceCommandMessage allianceCommandMessage = AllianceMessage.AllianceClient2BaseHelp( activity.Owner, activity.Id );
            RootView.Inst.BaseComms.SendAllianceCommand( allianceCommandMessage );
            activity.Dispose();

            if ( activity.Owner != Config.Inst.USER_ID )
                mNumPendingHelps--;

            UpdateHelpBreadcrumbCount();
        }

        /// <summary>
        /// Sending "0" for both owner and activity requests help for all activities at once.
        /// Locally only other players' activities are disposed, and the count is reset to 0, since
        /// only those were counted.
        /// </summary>
        public void HelpAllActivities()
        {
            AllianceCommandMessage allianceCommandMessage = AllianceMessage.AllianceClient2BaseHelp( "0", "0" ); // Help all activities 
            RootView.Inst.BaseComms.SendAllianceCommand( allianceCommandMessage );

            var activities = FindAllObjectsOf<AlliancePlayerActivityController>().ToList();
            foreach ( var activity in activities )
            {
                if ( activity.Owner != Config.Inst.USER_ID )
                    activity.Dispose();
            }

            mNumPendingHelps = 0;

            UpdateHelpBreadcrumbCount();
        }

        /// <summary>
        /// Publishes the count for the HUD; every change to mNumPendingHelps is followed by a call
        /// here.
        /// </summary>
        private void UpdateHelpBreadcrumbCount()
        {
            Context.Root[ HELP_BREADCRUMB_PATH ] = mNumPendingHelps;
        }
    }
}
