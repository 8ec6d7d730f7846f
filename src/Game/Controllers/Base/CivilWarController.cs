/*
 * Runs the client side of a timed civil war event. It reads server-pushed properties into the
 * event context, routes war event messages, and sends rank, leaderboard, prize and sector point
 * requests. The announce timer publishes this instance at a shared root path, and Dispose resets
 * that path only while it still points here. When the countdown ends, or the query delay ends if
 * there is one, OnCivilWarDialogsOpen refreshes the claim summary and, if a war dialog is open,
 * requests final ranks and leaderboards.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Entity;
using Game.Leaderboard;
using Game.Utils;

namespace Game.Controllers.Base
{
    public class CivilWarController : TimedEncounter
    {
        private static Logger log = Log.GetLoggerForClass(typeof(CivilWarController));

        /// <summary>
        /// Root path holding a redirect to the current war instance. OnCompleteEventAnnounceTimer
        /// points it here, and Dispose points it back at the static encounter.
        /// </summary>
        public const string SINGLE_INSTANCE_PATH = "/instances.base.CurrentWar";

        /// <summary>
        /// Event codes matched against tokens[2] in DispatchEvent.
        /// </summary>
        public const string EVENT_LEADER_BOARD_TYPES = "lbt";
        public const string EVENT_GROUP_PRIZE_COUNTS = "lp";
        public const string EVENT_BATTLE_POINTS_GAINED = "cwp";
        public const string EVENT_INVALID_BATTLE = "iwp";
        public const string EVENT_FINAL_RANK_RETRY_FAILED = "rqtf";
        public const string EVENT_FINAL_RANK_LOADED = "frl";

        public static string MODE_DISABLED = "disabled";
        public static string MODE_ALL = "all";
        public static string MODE_SAME_SECTOR = "same_sector";
        public static string MODE_OTHER_SECTOR = "other_sector";

        /// <summary>
        /// Group keys in the order personal, sector, alliance. Each key prefixes context paths such
        /// as "p.state" or "s.lbId".
        /// </summary>
        public readonly string[] LB_TYPES = new string[] { LB_TYPE_PERSONAL, LB_TYPE_SECTOR, LB_TYPE_ALLIANCE };
        public const string LB_TYPE_PERSONAL = "p";
        public const string LB_TYPE_SECTOR = "s";
        public const string LB_TYPE_ALLIANCE = "a";

        public const int INVALID_POINTS_SECTOR = 0;
        public const int INVALID_POINTS_ALLIANCE = 1;

        /// <summary>
        /// Per-group prize states read from "&lt;group&gt;.state". Only READY lets ClaimWarPrize
        /// proceed, and CheckAllClaimed treats any other value as done.
        /// </summary>
        public const int CLAIMED_STATUS_LOCKED = 0;
        public const int CLAIMED_STATUS_READY = 1;
        public const int CLAIMED_STATUS_CLAIMED = 2;
        public const int CLAIMED_STATUS_WAITING_RANK = 3;

        public event Action<string, string> OnPrizeData;

        /// <summary>
        /// Set once the end-of-event rank update is sent, so it goes out at most once per instance.
        /// ClaimWarPrize refuses until it is set.
        /// </summary>
        private bool mRequestedRankUpdates = false;
        /// <summary>
        /// Set when the final leaderboard requests are issued, not when they answer. Repeat calls
        /// of RequestFinalLeaderboardTopThree therefore do nothing.
        /// </summary>
        private bool mFinalLeaderboardLoaded = false;

        private string mPvpMode = string.Empty;
        private string mPvbMode = string.Empty;
        private string mPveMode = string.Empty;

		public string PvpMode
		{
			get { return mPvpMode; }
		}

		public string PvbMode
		{
			get { return mPvbMode; }
		}

		public string PveMode
		{
			get { return mPveMode; }
		}

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            // -1 marks each group's final rank as not yet known.
            foreach (var type in LB_TYPES)
            {
                var current = CurrentContext.Get(type);
                current["hasFinalRank"] = -1;
                current["finalRank"] = -1;
            }

            var pFinalLeaderboardDesc = CurrentContext.Get("p.lbfinal");
            var sFinalLeaderboardDesc = CurrentContext.Get("s.lbfinal");
            var aFinalLeaderboardDesc = CurrentContext.Get("a.lbfinal");
            var pFinalPlayerLeaderboardDesc = CurrentContext.Get("p.lbplayerfinal");
            var aFinalPlayerLeaderboardDesc = CurrentContext.Get("a.lbplayerfinal");
            var sFinalPlayerLeaderboardDesc = CurrentContext.Get("s.lbplayerfinal");

            // Seeds default rows so the UI has values before responses arrive. Slot "0" of each
            // player-final path holds the caller's own entry, and slots "0" to "2" of each final
            // path match the top-three range requested later.
            var sectorLeaderboard = new SectorLeaderboardItem();
            var allianceLeaderboard = new SimpleAllianceLeaderboardItem();
            PlayerLeaderboardItem.WriteDefaultsToContextStatic(pFinalPlayerLeaderboardDesc.Get("0"));
            sectorLeaderboard.WriteDefaultsToContext(sFinalPlayerLeaderboardDesc.Get("0"));
            allianceLeaderboard.WriteDefaultsToContext(aFinalPlayerLeaderboardDesc.Get("0"));

            for (int i = 0; i < 3; i++)
            {
                PlayerLeaderboardItem.WriteDefaultsToContextStatic(pFinalLeaderboardDesc.Get(i.ToString()));
                sectorLeaderboard.WriteDefaultsToContext(sFinalLeaderboardDesc.Get(i.ToString()));
                allianceLeaderboard.WriteDefaultsToContext(aFinalLeaderboardDesc.Get(i.ToString()));
            }
        }

        public override void Dispose()
        {
            // Resets the shared path only if it still names this instance, so disposing an older
            // war leaves a newer one's redirect alone.
            if (Context.Root.GetValueOrElse(CivilWarController.SINGLE_INSTANCE_PATH + ".Id", "-1") == Id)
            {
                Context.Root[CivilWarController.SINGLE_INSTANCE_PATH] = ">/static.civilWarEncounter";
            }
            base.Dispose();
        }

        public override bool DispatchEvent(string[] tokens)
        {
            // tokens[2] is the event code and tokens[3] and tokens[4] carry the payload. Unlisted
            // codes go to the base class. int.Parse throws on non-numeric points.
            switch (tokens[2])
            {
                case EVENT_LEADER_BOARD_TYPES:
                    break;
                case EVENT_GROUP_PRIZE_COUNTS:
                    {
                        if (OnPrizeData != null)
                        {
                            OnPrizeData(FullContextStr + "." + tokens[3], tokens[4]);
                        }
                    }
                    break;
                case EVENT_BATTLE_POINTS_GAINED:
                    Singleton<RootView>.Inst.AddCivilWarPoints(tokens[3], Id, int.Parse(tokens[4]));
                    return true;
                case EVENT_INVALID_BATTLE:
                    Singleton<RootView>.Inst.InvalidCivilWarTarget(tokens[3], Id, int.Parse(tokens[4]));
                    return true;
                case EVENT_FINAL_RANK_RETRY_FAILED:
                    ResponseOnRetryFinalRanksFailed();
                    break;
                case EVENT_FINAL_RANK_LOADED:
                    ResponseOnFinalRanksLoaded();
                    break;
                default:
                    return base.DispatchEvent(tokens);
            }
            return true;
        }

        public override void OnBasePropertySet(string name, object value)
        {
            switch (name)
            {
                // An unknown theme name logs a warning and falls back to the default civil war
                // theme. actTheme is stored as a redirect to the chosen entry.
                case "rawActTheme":
                    {
                        string sectorActThemePrefix = "dialog.peakPlaySectorActivityTheme";
                        string actTheme = value.ToString();
                        Context sectorActThemeContext = Context.Root.Get(sectorActThemePrefix);
                        if (sectorActThemeContext.Exists(actTheme) == null)
                        {
                            log.Warn("Unable to find theme: ", value, ", using default instead");
                            actTheme = "ACTIVITY_THEME_CIVIL_WAR_DEFAULT";
                        }
                        CurrentContext["actTheme"] = ">!/" + sectorActThemePrefix + "." + actTheme;
                    }
                    break;
                case "pvpMode":
                    mPvpMode = (value as string);
                    break;
                case "pvbMode":
                    mPvbMode = (value as string);
                    break;
                case "pveMode":
                    mPveMode = (value as string);
                    break;
                // Points currencyData at the named product under the event currencies table, with
                // the default civil war currency as the fallback.
                case "currency":
                    {
                        string productPath = value.ToString();
                        GameContextUtils.CreateRedirect(productPath, "/themes.evt.currencies", CurrentContext, "currencyData",
                            ">!/themes.evt.currencies.CURRENCY_CW_DEFAULT", true);
                    }
                    break;
            }

            // These follow-ups are skipped until the event is ready. ResponseOnEventReady runs
            // both once it is ready.
            if (IsReady == true)
            {
                if ((name == "p.state") || (name == "a.state") || (name == "s.state"))
                {
                    CheckAllClaimed();
                }
				else if (name == "alliId" || name == "secId")
				{
					WriteLeaderboardContext ();
				}
            }

            base.OnBasePropertySet(name, value);
        }

        protected override void ResponseOnEventReady()
        {
			WriteLeaderboardContext ();

            RequestSectorPointsUpdate();
            CheckAllClaimed();

            base.ResponseOnEventReady();
        }

		/// <summary>
		/// Stores the alliance and sector under "/leaderboard", keyed "AW_" and "SW_" plus
		/// SchedulerId, e.g. "AW_42". It uses alliId/secId when present and otherwise the player's
		/// own alliance and home sector.
		/// </summary>
		private void WriteLeaderboardContext()
		{
			var root = Context.Root.Get("/leaderboard");
			root [StringUtil.EmptyStringBuilder.Append ("AW_").Append (SchedulerId).ToString ()] = CurrentContext.GetValueOrElse ("alliId", Singleton<RootView>.Inst.AllianceControl.AllianceId);
			root [StringUtil.EmptyStringBuilder.Append ("SW_").Append (SchedulerId).ToString ()] = CurrentContext.GetValueOrElse ("secId", Singleton<RootView>.Inst.HomeSector.ToString());
		}

        private void ResponseOnRetryFinalRanksFailed()
        {
            log.Remote("ERROR.CivilWarController.FinalRankRequestFailed", "Server failed to retrieve final ranks.");
        }

        private void ResponseOnFinalRanksLoaded()
        {
            log.Info("Final ranks have been loaded");
        }

        /// <summary>
        /// Fixed keys are added first. Extras are written by indexer, so an extra "EventId"
        /// replaces the default instead of throwing. Capacity covers the three fixed keys plus the
        /// extras.
        /// </summary>
        public Dictionary<string, object> GetAnalyticsDesc(params KeyValuePair<string, object>[] additionalData)
        {
            Dictionary<string, object> enteringData = new Dictionary<string, object>(additionalData.Length + 3);
            enteringData.Add("EventSchedulerId", SchedulerId);
            enteringData.Add("EventType", CurrentContext.GetValueOrElse("type.type", string.Empty));
            enteringData.Add("EventId", CategoryId);

            foreach (KeyValuePair<string, object> item in additionalData)
            {
                enteringData[item.Key] = item.Value;
            }

            return enteringData;
        }

        public static string GroupIdToFriendlyName(string groupId)
        {
            switch (groupId)
            {
                case LB_TYPE_PERSONAL: return "user";
                case LB_TYPE_ALLIANCE: return "alliance";
                case LB_TYPE_SECTOR: return "sector";
            }
            return groupId;
        }

        /// <summary>
        /// Mode "all" always gives true. "other_sector" needs different sectors and "same_sector"
        /// needs equal ones; any other mode gives false. Example: sectors 3 and 5 under
        /// "other_sector" give true, and under "same_sector" give false.
        /// </summary>
        public bool IsCivilWarEnemy(int playerSector, int otherSector)
        {
            return ((playerSector != otherSector) && (PvpMode == MODE_OTHER_SECTOR)) ||
                    ((playerSector == otherSector) && (PvpMode == MODE_SAME_SECTOR)) ||
                    PvpMode == MODE_ALL;
        }

        public void CheckForRankUpdate()
        {
            if (IsQueryDelayComplete == true)
            {
                RequestEndOfEventRankUpdate();
            }
        }

        private void CheckAllClaimed()
        {
            // Gives 1 only when the query delay is complete and no group state is READY. A missing
            // state reads as READY and keeps the result at 0. Example: states 2, 0 and 3 with the
            // delay done give 1.
            bool allClaimed = ((CurrentContext.GetValueOrElse("p.state", CLAIMED_STATUS_READY) != CLAIMED_STATUS_READY) &&
                               (CurrentContext.GetValueOrElse("a.state", CLAIMED_STATUS_READY) != CLAIMED_STATUS_READY) &&
                               (CurrentContext.GetValueOrElse("s.state", CLAIMED_STATUS_READY) != CLAIMED_STATUS_READY)) &&
                               IsQueryDelayComplete;

            CurrentContext["allClaimed"] = allClaimed ? 1 : 0;
        }

        protected override void OnCompleteEventCountdown(bool playSound)
        {
            base.OnCompleteEventCountdown(playSound);
            // With no query delay the follow-up runs at countdown end; otherwise
            // OnQueryDelayTimerComplete runs it.
            if (!mHasQueryDelay)
            {
                OnCivilWarDialogsOpen();
            }
        }

        protected override void OnQueryDelayTimerComplete(bool playSound)
        {
            base.OnQueryDelayTimerComplete(playSound);
            if (mHasQueryDelay)
            {
                // Clearing the flag first keeps the follow-up from running twice.
                mHasQueryDelay = false;
                OnCivilWarDialogsOpen();
            }
        }

        protected override void OnCompleteEventAnnounceTimer(bool playSound)
        {
            Context.Root[SINGLE_INSTANCE_PATH] = ">/" + FullContextStr;
            base.OnCompleteEventAnnounceTimer(playSound);
        }

        public void RequestPrizes(string type)
        {
            Comms.ListPrizes(Id, type);
        }

        public void RequestEndOfEventRankUpdate()
        {
            if (mRequestedRankUpdates == false &&
                IsQueryDelayComplete == true &&
                ShopClosed == false)
            {
                mRequestedRankUpdates = true;
                Comms.RequestWarRankUpdate(Id);
            }
        }

        public bool ClaimWarPrize(string groupId, string prizeId)
        {
            // A missing state counts as LOCKED. A true return only means the claim was sent.
            if (!mRequestedRankUpdates || !IsQueryDelayComplete || ShopClosed)
            {
                return false;
            }

            int state = CurrentContext.GetValueOrElse(groupId + ".state", CLAIMED_STATUS_LOCKED);
            if (state != CLAIMED_STATUS_READY)
            {
                return false;
            }

            Comms.ClaimWarPrize(Id, groupId, prizeId);

            return true;
        }

        public void RequestSectorPointsUpdate()
        {
            Comms.RequestCivilWarSectorPointsUpdate(Id);
        }

        public void RequestFinalLeaderboardTopThree()
        {
            if (mFinalLeaderboardLoaded == true)
            {
                return;
            }

            string pLeaderboardId = CurrentContext.GetValueOrElse("p.lbId", string.Empty);
            string sLeaderboardId = CurrentContext.GetValueOrElse("s.lbId", string.Empty);
            string aLeaderboardId = CurrentContext.GetValueOrElse("a.lbId", string.Empty);

            // Asks for ranks 1 to 3 of each board, then each board's entry for the player, the
            // alliance and the sector. Each response is written under the context key bound to its
            // request. A missing secId is sent as "-1".
            Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardRange(pLeaderboardId, 1, 3, Call<ILeaderboardResponse>.Make<string>(OnLeaderboardLoaded, "p.lbfinal"));
            Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardRange(aLeaderboardId, 1, 3, Call<ILeaderboardResponse>.Make<string>(OnLeaderboardLoaded, "a.lbfinal"));
            Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardRange(sLeaderboardId, 1, 3, Call<ILeaderboardResponse>.Make<string>(OnLeaderboardLoaded, "s.lbfinal"));

            string playerId = Context.Root.GetValueOrElse("instances.base.PlayerInfo.playerId", string.Empty);
            string allianceId = CurrentContext.GetValueOrElse("alliId", string.Empty);
            string sectorId = CurrentContext.GetValueOrElse("secId", -1).ToString();

            Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardId(pLeaderboardId, playerId, Call<ILeaderboardResponse>.Make<string>(OnLeaderboardLoaded, "p.lbplayerfinal"));
            Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardId(sLeaderboardId, sectorId, Call<ILeaderboardResponse>.Make<string>(OnLeaderboardLoaded, "s.lbplayerfinal"));
            Singleton<LeaderboardRequestManager>.Inst.RequestCWLeaderboardId(aLeaderboardId, allianceId, Call<ILeaderboardResponse>.Make<string>(OnLeaderboardLoaded, "a.lbplayerfinal"));

            mFinalLeaderboardLoaded = true;
        }

        private void OnLeaderboardLoaded(ILeaderboardResponse resp, string leaderboardType)
        {
            var leaderboardContext = CurrentContext.Get(leaderboardType);
            resp.WriteAllToContext(leaderboardContext);
        }

        public bool IsCivilWarDialogOpen()
        {
            DialogPackage warTypedPanel = Singleton<UIManager>.Inst.GetDialogPackageWithTag("WarPrize");
            DialogPackage newPeakPlayActiveEventPanel = Singleton<UIManager>.Inst.GetDialogPackageWithTag("PeakPlay-Event");
            DialogPackage oldPeakPlayPanel = Singleton<UIManager>.Inst.GetDialogPackageWithTag("PeakPlay");
            // True when any of the three tagged dialog packages exists and is open.
            return (warTypedPanel != null && warTypedPanel.IsOpen) || (newPeakPlayActiveEventPanel != null && newPeakPlayActiveEventPanel.IsOpen) || (oldPeakPlayPanel != null && oldPeakPlayPanel.IsOpen);
        }

        private void OnCivilWarDialogsOpen()
        {
            // The claim summary always refreshes, but server requests are sent only while a war
            // dialog is open.
            CheckAllClaimed();

            if (IsCivilWarDialogOpen())
            {
                RequestEndOfEventRankUpdate();
                RequestFinalLeaderboardTopThree();
                RequestSectorPointsUpdate();
            }
        }
    }
}
