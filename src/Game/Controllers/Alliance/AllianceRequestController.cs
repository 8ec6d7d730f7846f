/*
 * Represents a pending join request in the alliance roster. Apart from roster ordering, it only
 * fills in blank target fields and leaves the rest to the base class.
 */
using System;
using Game.UIControllers;
using Game.UIControllers.AllianceDialog.Components.Roster;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Alliance
{
    public class AllianceRequestController : AllianceObjectController, System.IComparable
    {
        /// <summary>
        /// x must not be null. A request sorts after the requests header, before the roster and
        /// vote headers, before members, and equal to other requests; any other type also returns
        /// -1. Together with AllianceMemberController's comparison, this puts requests after the
        /// requests header and ahead of the roster and vote headers and the members.
        /// </summary>
        public int CompareTo(object x)
        {
            if (x.GetType() == typeof(HeaderRow))
            {
                HeaderRow h = x as HeaderRow;
                if (h.HeaderType == HeaderRow.TYPE_REQUESTS)
                {
                    return 1;
                }
                else if (h.HeaderType == HeaderRow.TYPE_ROSTER)
                {
                    return -1;
                }
                else if (h.HeaderType == HeaderRow.TYPE_VOTE)
                {
                    return -1;
                }
            }
            if (x.GetType() == typeof(AllianceRequestController))
            {
                return 0;
            }

            if (x.GetType() == typeof(AllianceMemberController))
            {
                return -1;
            }
            return -1;

        }


        public override void Init(AllianceController controller, string context)
        {
            
            base.Init(controller, context);
            CurrentContext["target"] = string.Empty;
            CurrentContext["targetName"] = string.Empty;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public override void OnAlliancePropertySet(string name, object value)
        {
            base.OnAlliancePropertySet(name, value);
        }
	}
}
