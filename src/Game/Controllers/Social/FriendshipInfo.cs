/*
 * Turns one colon-separated friendship record into read-only fields. It also exposes public
 * integer codes named FS_ and AC_.
 */
using System;
using Lib.Engine.GameData;

namespace Game.Controllers.Social
{
    public class FriendshipInfo
    {
        public static int FS_ACCEPT = 1;

        public static int FS_PENDING = 0;

        public static int FS_DELETE = -1;

        public static int FS_IGNORE = -2;

        public static int FS_FOE = -3;

        public static int FS_NOTFIT = -4;

        public static int FS_TIMEDOUT = -5;

        /// <summary>
        /// The AC_ codes come in mirrored pairs, such as AC_CULLED_FIRST 4 and AC_CULLED_SECOND -4.
        /// Some share numbers with FS_ codes (both AC_UNCULLED_SECOND and FS_TIMEDOUT are -5), so a
        /// bare value does not say which set it belongs to.
        /// </summary>
        public static int AC_UNCULLED_SECOND = -5;

        public static int AC_CULLED_SECOND = -4;

        public static int AC_CANCELED_SECOND = -3;

        public static int AC_REQUEST_DECLINED = -2;

        public static int AC_REQUEST_ACCEPTED = -1;

        public static int AC_NONE = 0;

        public static int AC_REQUEST_CREATED = 1;

        public static int AC_REQUEST_CANCELED = 2;

        public static int AC_CANCELED_FIRST = 3;

        public static int AC_CULLED_FIRST = 4;

        public static int AC_UNCULLED_FIRST = 5;

        private long mTime = 0;
        private long mLastSeen = 0;

        private string mId = string.Empty;
        private string mName = string.Empty;
        private int mState = -3;

        private string mAllianceId = string.Empty;
        private string mAllianceTag = string.Empty;
        private string mAllianceName = string.Empty;

        private string mLang = string.Empty;

        private string mLevel = "0";

        /// <summary>
        /// Parsing happens in the constructor, so a malformed record makes the constructor itself
        /// throw.
        /// </summary>
        public FriendshipInfo(string data)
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

        public string AllianceId
        {
            get
            {
                return mAllianceId;
            }
        }

        public string AllianceTag
        {
            get
            {
                return mAllianceTag;
            }
        }

        public string AllianceName
        {
            get
            {
                return mAllianceName;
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
        

        public string Level
        {
            get
            {
                return mLevel;
            }
        }

        public long LastSeen
        {
            get
            {
                return mLastSeen;
            }
        }

        public void ParseData(string data) 
        {
            // Needs at least nine fields: 0 id, 1 state, 2 time, 3 name, 4 alliance, 5 level, 8
            // last seen; fields 6 and 7 are skipped. A short record throws
            // IndexOutOfRangeException, and a ':' inside the name shifts every later field. For
            // example, "u1:1:100:Ann:a1|AB|Team:12:x:y:999" gives Id u1, State 1, Level "12" and
            // LastSeen 999.
            string[] tokens = data.Split(':');

            mId = tokens[0];
            
            // int.Parse and long.Parse use the current culture and throw on non-numeric text.
            mState = int.Parse(tokens[1]);
            mTime = long.Parse(tokens[2]);
            mName = tokens[3];
            //tokens[5] = level
            mLevel = tokens[5];
            mLastSeen = long.Parse(tokens[8]);
            //tokens[4] = alliance data, '|' separated
            string[] allianceTokens = tokens[4].Split('|');
            mAllianceTag = allianceTokens[1];
            mAllianceName = allianceTokens[2];
        }
    }
}
