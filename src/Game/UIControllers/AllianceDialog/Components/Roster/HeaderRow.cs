/*
 * Marks the section headers of the alliance roster list and orders them against member and request
 * entries through CompareTo. A header's kind is fixed at construction, and a header-row controller
 * reads it to pick which widget to show.
 */
using Game.Controllers.Alliance;
using Lib.Core.Process;
using System;

namespace Game.UIControllers.AllianceDialog.Components.Roster
{
    public class HeaderRow : Disposable, IComparable
    {
        public static int TYPE_REQUESTS = 0;
        public static int TYPE_ROSTER = 1;
        public static int TYPE_VOTE = 2;

        private int mType = TYPE_REQUESTS;

        public HeaderRow(int headerType)
        {
            mType = headerType;
        }

        public int HeaderType
        {
            get { return mType; }
        }
        /// <summary>
        /// A negative result places this header before x. A requests header goes ahead of
        /// everything except another requests header, which compares as 0. Roster and vote headers
        /// go before members and after requests. A vote header also goes after the other two header
        /// kinds, while a roster header goes before the vote header.
        /// </summary>
        public int CompareTo(object x)
        {
            if (mType == TYPE_REQUESTS)
            {
                if (x.GetType() == typeof(HeaderRow))
                {
                    var h = x as HeaderRow;
                    if (h.HeaderType == TYPE_REQUESTS)
                    {
                        return 0;
                    }
                }

                return -1;
            }
            else if (mType == TYPE_ROSTER)
            {
                if (x.GetType() == typeof(AllianceMemberController))
                {
                    return -1;
                }

                if (x.GetType() == typeof(AllianceRequestController))
                {
                    return 1;
                }

                if (x.GetType() == typeof(HeaderRow))
                {
                    var h = x as HeaderRow;
                    if (h.HeaderType == TYPE_REQUESTS)
                    {
                        return 1;
                    }

                    if (h.HeaderType == TYPE_VOTE)
                    {
                        return -1;
                    }
                }
            }

            else if (mType == TYPE_VOTE)
            {
                if (x.GetType() == typeof(AllianceMemberController))
                {
                    return -1;
                }

                if (x.GetType() == typeof(AllianceRequestController))
                {
                    return 1;
                }

                if (x.GetType() == typeof(HeaderRow))
                {
                    var h = x as HeaderRow;
                    if (h.HeaderType == TYPE_REQUESTS)
                    {
                        return 1;
                    }

                    if (h.HeaderType == TYPE_ROSTER)
                    {
                        return 1;
                    }
                }
            }

            // Reached for pairs the branches above don't settle, such as two roster headers or an
            // x of another type, and these compare as equal.
            return 0;
        }
    }
}
