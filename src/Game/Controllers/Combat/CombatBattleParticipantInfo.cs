/*
 * Holds one battle participant's display data and mirrors each change into a shared Context node
 * that views read, keyed by the CONTEXT_* constants. The constructor must run first: it resolves
 * the node from Context.Root and seeds every key, and each setter then writes through that node.
 * Name and AllianceTag both rebuild the same displayed-name entry, so they can be set in either
 * order. UpdateHealth reads live health from the owning CombatController's ships and, for the base
 * owner, its modules, and publishes it as a fraction of MaxHealth through HealthPerc.
 */
using Game.Controllers.Base;
using Game.Entity;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;

using UnityEngine;

namespace Game.Controllers.Combat
{
    public class CombatBattleParticipantInfo : SyviTia
    {
        public const string CONTEXT_USER_ID = "userId";
        public const string CONTEXT_AVATAR_ID = "avatarId";
        public const string CONTEXT_PARTICIPANT_INDEX = "participantIndex";
        public const string CONTEXT_NAME = "name";
        public const string CONTEXT_VIP_LEVEL = "vipLevel";
        public const string CONTEXT_LEVEL = "level";
        public const string CONTEXT_HEALTH_PERCENT = "health";
        public const string CONTEXT_BASE_DEF = "isBaseDef";
        private int mIsBaseDef;
        private Context mContext;
        private CombatController mController;

        /// <summary>
        /// Default name written to the context by the constructor until Name is assigned.
        /// </summary>
        private string mName = "Vega";
        public int UserId { get { return mUserId; } }
        public int ParticipantIndex { get { return mParticipantIndex; } }
        public uint Side { get; set; }
        public int IsBaseDef
        {
            get { return mIsBaseDef; }
            set
            {
                mIsBaseDef = value;
                mContext[CONTEXT_BASE_DEF] = mIsBaseDef;
            }
        }

        public string Name
        {
            get { return mName; }
            set
            {
                // Compared against the raw incoming value, while after the "VEGA" branch the
                // stored name is the resolved one, so assigning "VEGA" again resolves it again.
                if (mName != value)
                {
                    mName = value;
                    if (mName == "VEGA")
                    {
                        // Builds a lookup key from the avatar id, falling back to avatar 1 when
                        // the context has none; avatar 7 gives "themes.npc.7.name". If the root
                        // context has no such key, RootView's VEGA_NAME is used.
                        var key = StringUtil
                                .EmptyStringBuilder
                                .Append("themes.npc.")
                                .Append(mContext.GetValueOrElse(CONTEXT_AVATAR_ID, 1))
                                .Append(".name")
                                .ToString();
                        mName = Context.Root.GetValueOrElse(key, Singleton<RootView>.Inst.VEGA_NAME);
                    }
                    else
                    {
                        // Any other name has its underscores shown as spaces, so "Red_Wing"
                        // displays as "Red Wing".
                        mName = mName.Replace('_', ' ');
                    }
                    // A non-empty alliance tag is prefixed inside the square-bracket character
                    // references, e.g. tag "ABC" and name "Nova" give "&#91;ABC&#93;Nova"; an
                    // empty tag leaves the bare name.
                    mContext[CONTEXT_NAME] = mAllianceTag.Length > 0 ? "&#91;" + mAllianceTag + "&#93;" + mName : mName;
                }
            }
        }

        private string mVIPLevel = string.Empty;
        public string VIPLevel
        {
            get { return mVIPLevel; }
            set
            {
                if (mVIPLevel != value)
                {
                    mVIPLevel = value;
                    mContext[CONTEXT_VIP_LEVEL] = VIPIncentivesController.GetVIPLevelPath(value, true);
                }
            }
        }

        private int mLevel = -1;
        public int Level
        {
            get { return mLevel; }
            set
            {
                if (mLevel != value)
                {
                    mLevel = value;
                    mContext[CONTEXT_LEVEL] = value;
                }
            }
        }

        private int mUserId = -1;
        private int mParticipantIndex = -1;
        private string mAllianceId = string.Empty;
        public string AllianceId
        {
            get { return mAllianceId; }
            set { mAllianceId = value; }
        }

        private string mAllianceTag = string.Empty;
        public string AllianceTag
        {
            get { return mAllianceTag; }
            set
            {
                mAllianceTag = value;
                // Rewrites the same displayed name as the Name setter, so a tag change shows up
                // even when the name itself is unchanged.
                mContext[CONTEXT_NAME] = mAllianceTag.Length > 0 ? "&#91;" + mAllianceTag + "&#93;" + mName : mName;
            }
        }

        private float mFleetMaxHealth = -1;
        public float MaxHealth
        {
            get { return mFleetMaxHealth; }
            set { mFleetMaxHealth = value; }
        }

        private float mHealthPerc = 1;
        public float HealthPerc
        {
            get { return mHealthPerc; }
            set
            {
                if (mHealthPerc != value)
                {
                    // Rounds up to two decimals before storing: 0.4512 becomes ceil(45.12)/100 =
                    // 0.46. The change check above compares the unrounded value.
                    value = Mathf.Ceil(value * 100) / 100;
                    mHealthPerc = value;
                    mContext[CONTEXT_HEALTH_PERCENT] = value;
                }
            }
        }

        /// <summary>
        /// Read from the context rather than a field, so it reflects the constructor's fallback to
        /// the user id; -1 only if the key is absent.
        /// </summary>
        public int AvatarID { get { return mContext.GetValueOrElse(CONTEXT_AVATAR_ID, -1); } }

        public CombatBattleParticipantInfo(CombatController controller, string contextStr, int userId, int participantIndex, int avatarId)
        {
            mController = controller;
            mUserId = userId;
            mParticipantIndex = participantIndex;
            mContext = Context.Root.Get(contextStr);
            mContext[CONTEXT_USER_ID] = userId;
            // A non-positive avatar id falls back to the user id.
            mContext[CONTEXT_AVATAR_ID] = avatarId > 0 ? avatarId : userId;
            mContext[CONTEXT_PARTICIPANT_INDEX] = participantIndex;
            mContext[CONTEXT_NAME] = mName;
            mContext[CONTEXT_LEVEL] = mLevel;
            mContext[CONTEXT_HEALTH_PERCENT] = mHealthPerc;
            // Starts as not a base defender until IsBaseDef is set.
            mContext[CONTEXT_BASE_DEF] = 0;
        }

        public void UpdateHealth()
        {
            // A MaxHealth that was never set (-1) or is zero would make the division below
            // meaningless, so nothing is updated until it is positive.
            if (mFleetMaxHealth < Mathf.Epsilon)
            {
                return;
            }
            var totalHealth = 0f;
            var allShips = mController.Ships;
            var numShips = allShips.Count;
            for (var i = 0; i < numShips; i++)
            {
                var ship = allShips[i];
                // Counts only ships with a valid index that belong to this participant; ships with
                // ShipWasSpawned set are left out of the total.
                if (ship.ParticipantIndex >= 0 && ship.ParticipantIndex == mParticipantIndex && !ship.ShipWasSpawned)
                {
                    totalHealth += ship.NonNormalisedHealth;
                }
            }

            // Only the participant who owns the base gets its modules' health added, minefield
            // nodes excluded; numShips is reused here as the module count.
            if (mController.BaseOwner == mUserId)
            {
                var allModules = mController.Modules;
                numShips = allModules.Count;
                for (var i = 0; i < numShips; i++)
                {
                    var module = allModules[i];
                    if (!module.IsMineFieldNode)
                    {
                        totalHealth += module.NonNormalisedHealth;
                    }
                }
            }

            // Example: ships at 300 and 200 plus modules at 500 against MaxHealth 2000 give 0.5,
            // which HealthPerc then rounds and publishes.
            HealthPerc = totalHealth / mFleetMaxHealth;
        }
    }
}
