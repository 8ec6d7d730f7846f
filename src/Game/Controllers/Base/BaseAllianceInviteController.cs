/*
 * Keeps an alliance invite's viewed flag and alliance id in step with server properties. On an
 * "iv" event it announces itself through a static event, then removes that alliance from the root
 * view's requested list. Other event codes go to the base class.
 */
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
    public class BaseAllianceInviteController : BaseObjectController
    {
        /// <summary>
        /// Context key of the inviting player's name.
        /// </summary>
        public const string CONTEXT_SOURCE_NAME = "sourceName";
        public const string POPUP_ID = "Alliance";
        public const string POPUP_ALIAS = "alliinvite";

        /// <summary>
        /// Static, so each subscriber hears invites from every instance; the handler reads Viewed
        /// and AllianceId from the controller it is given.
        /// </summary>
        public static event System.Action<BaseAllianceInviteController> OnNewAllianceInvite;

        private bool mViewed = false;
        public bool Viewed { get { return mViewed; } }
        
        /// <summary>
        /// Empty until an "alliance" property arrives; an "iv" before that passes an empty id to
        /// RemoveFromRequested.
        /// </summary>
        private string mAllianceId = string.Empty;
        public string AllianceId { get { return mAllianceId; } }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            switch (name)
            {
                case "viewed":
                    // Any nonzero int counts as viewed; a value that is not a boxed int makes the
                    // cast throw.
                    mViewed = ((int)value == 0 ) ? false : true;
                    break;
                case "alliance":
                    mAllianceId = (string)value;
                    break;
            }
        }

        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case "iv":
                    // Listeners run before the requested entry is removed.
                    if (OnNewAllianceInvite != null)
                        OnNewAllianceInvite(this);

                    Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.AllianceControl.RemoveFromRequested(mAllianceId);

                    return true;

                default:
                    return base.DispatchEvent(tokens);
            }
        }

    }
}
