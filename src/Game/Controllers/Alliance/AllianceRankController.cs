/*
 * Stores an alliance rank's level and permission bitmask and mirrors the permissions into 0/1
 * context flags. Which permission set applies depends on alliance privacy. permissions.public or
 * permissions.private is applied only when AllianceInfoController already reports the matching
 * privacy, and the rank then subscribes to privacy changes so it can switch sets later.
 * HasPermission tests the stored bitmask.
 */
using Lib.Engine.GameData;

namespace Game.Controllers.Alliance
{
    public class AllianceRankController : AllianceObjectController
    {
        /// <summary>
        /// Bit flags combined into one int, with a single bit per value.
        /// </summary>
        public enum Permissions
        {
            NONE = 0x0000,
            CHANGE_RANK = 0x0001,
            INVITE = 0x0002,
            KICK = 0x0004,
            IGNORE_INVITE_REQUEST = 0x0008,
            CHANGE_NOTICES = 0x0010,
            CHANGE_STANCE = 0x0020
        }

        /// <summary>
        /// Lower values mean higher ranks; member sorting and the promote check in
        /// AllianceMemberController both rely on this order.
        /// </summary>
        public enum DefaultLevels
        {
            LEADER = 0,
            OFFICER = 1,
            MEMBER = 2
        }

        DefaultLevels mLevel = DefaultLevels.MEMBER;
        public DefaultLevels Level { get { return mLevel; } }

        public bool IsLeader { get { return mLevel == DefaultLevels.LEADER; } }

        int mPermissions = 0;

        public override void Init (AllianceController controller, string context)
        {
            base.Init(controller, context);
            WritePermissionsContext(0);
        }

        public override void OnAlliancePropertySet (string name, object value)
        {
            base.OnAlliancePropertySet(name, value);

            if (name == "permissions.public")
            {
                AllianceInfoController info = Controller.FindAllianceInfo();
                // If privacy is still UNKNOWN or there is no info object, neither permission set
                // is applied here.
                if (info != null && info.AlliancePrivacy == AllianceInfoController.Privacy.PUBLIC)
                {
                    info.OnPublicChanged += OnAlliancePublicChanged;
                    WritePermissionsContext((int)value);
                    mPermissions = (int)value;
                }
            }
            else if (name == "permissions.private")
            {
                AllianceInfoController info = Controller.FindAllianceInfo();
                if (info != null && info.AlliancePrivacy == AllianceInfoController.Privacy.PRIVATE)
                {
                    info.OnPublicChanged += OnAlliancePublicChanged;
                    WritePermissionsContext((int)value);
                    mPermissions = (int)value;
                }
            }
            else if (name == "level")
            {
                mLevel = (DefaultLevels)((int)value);
            }
        }

        void WritePermissionsContext (int permissions)
        {
            Context context = CurrentContext;

            // Math.Min turns each masked bit into 0 or 1. Example: permissions 0x0005 give
            // changeRank 1, invite 0 and kick Min(1, 4) = 1.
            context["permissions.changeRank"] = System.Math.Min(1, (permissions & (int)Permissions.CHANGE_RANK));
            context["permissions.invite"] = System.Math.Min(1, (permissions & (int)Permissions.INVITE));
            context["permissions.kick"] = System.Math.Min(1, (permissions & (int)Permissions.KICK));
            context["permissions.ignoreInviteRequest"] = System.Math.Min(1, (permissions & (int)Permissions.IGNORE_INVITE_REQUEST));
            context["permissions.stance"] = System.Math.Min(1, permissions & (int)Permissions.CHANGE_STANCE);
        }

        void OnAlliancePublicChanged (bool pub)
        {
            int permissions;
            // Reads the set stored under the matching key of this rank's context; a missing set
            // counts as no permissions.
            if (!CurrentContext.TryGetValue(pub ? "permissions.public" : "permissions.private", out permissions))
            {
                permissions = 0;
            }

            WritePermissionsContext(permissions);
            mPermissions = permissions;
        }

        public bool HasPermission (Permissions permissionType)
        {
            return ((mPermissions & (int)permissionType) != 0);
        }
    }
}
