/*
 * Holds the summary of one battle result, filled property by property, and reports to a shared
 * BattleResultManager once enough data is present. Init registers the instance with the manager
 * and Dispose deregisters it. After each property is stored, InitialiseCoreData is retried until
 * loading completes; it then marks the data loaded and notifies the manager. Derived properties
 * compare the configured user id with the stored ids to give the player's side of the battle.
 * Battle reports are requested through the manager, which also receives the data from the blr
 * event.
 */
using System;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Game.Event;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Core;
using Lib.Engine.ClientSettings;
using Lib.Engine;
using Game.Controllers;
using Game.Controllers.Managers;

namespace Game.Controllers.Base
{
    public class BattleResultController : BaseObjectController
    {
        private string mWinnerId;
        private string mLoserId;
        private string mWinnerName;
        private string mLoserName;
        private string mAttackerId;
        private string mWinnerStars;
        private string mOutcome;
        /// <summary>
        /// Init sets this to -1, which marks the version as not yet received.
        /// </summary>
        private int mVersionNumber;
        private int mTimeSince;
        private int mNumberOfWinnerStars;
        /// <summary>
        /// Becomes true once all core fields are present; after that InitialiseCoreData is no
        /// longer called.
        /// </summary>
        private bool mCoreDataLoaded;

        #region Properties
        public bool CurrentPlayerAttacker
        {
            get
            {
                return Singleton<Config>.Inst.USER_ID == mAttackerId;
            }
        }

        public bool CurrentPlayerWinner
        {
            get
            {
                return Singleton<Config>.Inst.USER_ID == mWinnerId;
            }
        }

        public string AttackerId
        {
            get
            {
                return mAttackerId;
            }
        }

        public string WinnerId
        {
            get
            {
                return mWinnerId;
            }
        }

        public string Outcome
        {
            get
            {
                return mOutcome;
            }
        }

        public string WinnerStars
        {
            get
            {
                return mWinnerStars;
            }

        }

        public int TimeSince
        {
            get
            {
                return mTimeSince;
            }
        }

        public int NumberOfWinnerStars
        {
            get
            {
                return mNumberOfWinnerStars;
            }
        }

        public int Version
        {
            get
            {
                return mVersionNumber;
            }
        }

        /// <summary>
        /// Returns the loser when the configured user won and the winner otherwise, so a user who
        /// is neither party also gets the winner id.
        /// </summary>
        public string OpponentId
        {
            get
            {
                string returnId;
                returnId = Singleton<Config>.Inst.USER_ID == mWinnerId ? mLoserId : mWinnerId;
                return returnId;
            }
        }

        public string OpponentName
        {
            get
            {
                string returnName;
                returnName = Singleton<Config>.Inst.USER_ID == mWinnerId ? mLoserName : mWinnerName;
                return returnName;
            }
        }
        #endregion


        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
            // Set after base.Init so the version counts as missing until a "ver" property arrives.
            mVersionNumber = -1;
            Singleton<BattleResultManager>.Inst.Register(this);
        }

        /// <summary>
        /// Requires non-empty winner, loser, outcome, stars and attacker values and a version other
        /// than -1; names and timeSince are not checked. Because the flag blocks further calls, the
        /// manager is notified only once.
        /// </summary>
        private void InitialiseCoreData()
        {
            if (!string.IsNullOrEmpty(mWinnerId) && !string.IsNullOrEmpty(mLoserId) && !string.IsNullOrEmpty(mOutcome) &&
                !string.IsNullOrEmpty(mWinnerStars) && !string.IsNullOrEmpty(mAttackerId) && mVersionNumber != -1)
            {
                mCoreDataLoaded = true;
                Singleton<BattleResultManager>.Inst.BattleResultDataChanged();
            }

        }

        public override void Dispose()
        {
            Singleton<BattleResultManager>.Inst.Deregister(this);
            base.Dispose();
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);
            if (name == "winnerId")
            {
                mWinnerId = (string)value;
            }
            else if (name == "loserId")
            {
                mLoserId = (string)value;
            }
            if (name == "winner")
            {
                mWinnerName = (string)value;
                // A winner sent as the literal "VEGA" is replaced by the name at
                // themes.npc.<winnerAvId>.name, with winnerAvId defaulting to 1 and RootView's
                // VEGA_NAME as fallback. The name is processed and written back to the context so
                // bound views show it.
                if (mWinnerName == "VEGA")
                {
                    string npcNameKey = StringUtil.EmptyStringBuilder.Append("themes.npc.").Append(CurrentContext.GetValueOrElse("winnerAvId", 1)).Append(".name").ToString();
                    mWinnerName = Context.Root.GetValueOrElse(npcNameKey, Singleton<RootView>.Inst.VEGA_NAME);
                    mWinnerName = Context.Root.Process(mWinnerName);
                    CurrentContext["winner"] = mWinnerName;
                }
            }
            else if (name == "loser")
            {
                mLoserName = (string)value;
                if (mLoserName == "VEGA")
                {
                    // Same resolution as for the winner, keyed by loserAvId.
                    string npcNameKey = StringUtil.EmptyStringBuilder.Append("themes.npc.").Append(CurrentContext.GetValueOrElse("loserAvId", 1)).Append(".name").ToString();
                    mLoserName = Context.Root.GetValueOrElse(npcNameKey, Singleton<RootView>.Inst.VEGA_NAME);
                    mLoserName = Context.Root.Process(mLoserName);
                    CurrentContext["loser"] = mLoserName;
                }
            }
            else if (name == "timeSince")
            {
                mTimeSince = (int)value;
            }
            else if (name == "outcome")
            {
                mOutcome = (string)value;
            }
            else if (name == "winnerStars")
            {
                mWinnerStars = (string)value;
                // The count is the number of ';'-separated entries, so "a;b;c" gives 3 and an
                // empty or null value gives 0.
                if (!string.IsNullOrEmpty(mWinnerStars))
                {
                    mNumberOfWinnerStars = mWinnerStars.Split(';').Length;
                }
                else
                {
                    mNumberOfWinnerStars = 0;
                }
            }
            else if (name == "attackerId")
            {
                mAttackerId = (string)value;
            }
            else if (name == "ver")
            {
                mVersionNumber = (int)value;
            }
            // Runs after every property, whatever its name, so whichever field arrives last
            // completes loading.
            if (!mCoreDataLoaded)
            {
                InitialiseCoreData();
            }
        }

        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case "blr":
                    // tokens[3] is the result id and tokens[4] an integer load flag.
                    string id = tokens[3];
                    int loaded = int.Parse(tokens[4]);
                    // Tokens from index 5 on are rejoined with commas so that data containing
                    // commas reaches the manager whole; with 8 tokens, indices 5, 6 and 7 are
                    // joined.
                    string data = string.Join(",", tokens, 5, tokens.Length - 5);
                    Singleton<BattleResultManager>.Inst.OnBattleResultLoaded(this, id, loaded, data);
                    return true;
            }
            return base.DispatchEvent(tokens);
        }

        /// <summary>
        /// Returns whatever the manager returns for the request; the callback receives the
        /// response.
        /// </summary>
        public string RequestBattleReport(Call<BattleResultResponse> callback)
        {
            return Singleton<BattleResultManager>.Inst.RequestBattleReport(this, callback);
        }
    }
}
