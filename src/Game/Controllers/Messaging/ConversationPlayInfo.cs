/*
 * Parses one colon-separated player record of a private conversation and exposes its fields
 * read-only. Fields are read in order: id, name, alliance id, language, state, time and VIP rank.
 * The PLS_ values are the state codes; zero is pending, one is accepted, and negatives are ended
 * states that PrivateConversation reacts to.
 */
using System;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Utils;

namespace Game.Controllers.Messaging
{
    public class ConversationPlayInfo
    {
        /// <summary>
        /// PrivateConversation treats any state below PLS_PENDING as the player having left the
        /// conversation in some way.
        /// </summary>
        public static int PLS_PENDING = 0;
        public static int PLS_ACCEPT = 1;
        public static int PLS_DELETE = -1;
        public static int PLS_IGNORE = -2;
        public static int PLS_NOTFIT = -3;
        public static int PLS_CULL = -4;
        public static int PLS_SUSPEND = -5;

        private string mId = string.Empty;
        private string mName = string.Empty;
        /// <summary>
        /// Starts at the PLS_NOTFIT value, but the constructor's parse overwrites it.
        /// </summary>
        private int mState = -3;
        private string mAllianceId = string.Empty;
        private string mLang = string.Empty;
        private string mVIPRank = string.Empty;
        private long mTime;

        public ConversationPlayInfo(string data)
        {
            ParseData(data);
        }
        public string Lang
        {
            get
            {
                return mLang;
            }
        }

        public string Id
        {
            get
            {
                return mId;
            }
        }

        public string Name
        {
            get
            {
                return mName;
            }
        }

        public string VIPRank
        {
            get
            {
                return mVIPRank;
            }
        }

        public string AllianceId
        {
            get
            {
                return mAllianceId;
            }
        }

        /// <summary>
        /// Returns an empty string whatever data was parsed.
        /// </summary>
        public string AllianceTag
        {
            get
            {
                return string.Empty;
            }
        }

        public int State
        {
            get
            {
                return mState;
            }
        }

        public long Time
        {
            get
            {
                return mTime;
            }
        }

        /// <summary>
        /// Needs at least seven fields, or indexing throws; extra fields are ignored. A non-numeric
        /// state or time makes Parse throw FormatException. Example: "42:X:7:en:1:500:3" gives id
        /// "42", state 1 (accepted), time 500 and VIP rank "3".
        /// </summary>
        public void ParseData(string data)
        {
            string[] playerData = data.Split(':');
            
            mId = playerData[0];
            mName = playerData[1];
            mAllianceId = playerData[2];
            mLang = playerData[3];
            mState = int.Parse(playerData[4]);
            mTime = long.Parse(playerData[5]);
            mVIPRank = playerData[6];
        }
    }
}
