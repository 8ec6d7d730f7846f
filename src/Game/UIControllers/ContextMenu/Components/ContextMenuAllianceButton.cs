/*
 * Sets the label, enabled state and icon state of a context-menu alliance button for a target
 * player. When the local user is in an alliance and the target is not, it acts as an invite
 * button; otherwise it acts as a view-alliance button.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;

namespace Game.UIControllers.ContextMenu.Components
{
    public class ContextMenuAllianceButton : TaldevexBehaviour
    {
        [SerializeField]
        private ContextMenuButton mButton;

        public void UpdateState(string playerId, string targetAllianceId)
        {
            if (mButton != null)
            {
                // The MultiStateButton is optional; its icon state is set only when the component
                // is present.
                MultiStateButton multiStateButton = mButton.GetComponent<MultiStateButton>();
                // Any alliance id other than "0" counts as the target having an alliance.
                bool hasAlliance = targetAllianceId != "0";

                // Invite to Alliance
                if (Singleton<RootView>.Inst.AllianceControl.IsInAlliance && !hasAlliance)
                {
                    bool hasInvitedPlayer = Singleton<RootView>.Inst.AllianceControl.HasUserInvitedPlayer(playerId);
                    mButton.Label = Context.Root.Process(hasInvitedPlayer ? 
                        "[/s.contextbutton_invite_sent]" : 
                        "[/s.contextbutton_invite]");
                    // An already-invited player gets the sent label with the button disabled.
                    mButton.EnableButton(!hasInvitedPlayer);

                    if (multiStateButton)
                    {
                        // allow easy access to the icon switching
                        multiStateButton.SetState("invite");
                    }
                }
                // View Alliance Data
                else
                {
                    mButton.Label = Context.Root.Process("[/s.contextbutton_viewalliance]");
                    // Viewing is enabled only when the target has an alliance, which also covers a
                    // local user outside any alliance.
                    mButton.EnableButton(hasAlliance);

                    if (multiStateButton)
                    {
                        // allow easy access to the icon switching
                        multiStateButton.SetState("info");
                    }
                }
            }
        }
    }
}
