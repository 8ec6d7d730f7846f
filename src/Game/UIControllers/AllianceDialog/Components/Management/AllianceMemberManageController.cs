/*
 * Shows and edits one alliance member's rank and captaincy for the roster row passed to Init. Init
 * copies the member's current rank and captaincy into the radio buttons and subscribes to member,
 * player-rank and alliance-refresh events, which OnTaldevexDestroy removes again. Each user edit
 * goes through OnSettingChanged, which enables Confirm only while the selection differs from the
 * member's stored values. The ok choice of the confirmation popup sends a change-rank and/or
 * change-captaincy command to the base and closes. The dialog also closes itself once the local
 * player's rank number is no lower than the member's, or when the alliance UI falls back to the
 * create tab.
 */
using UnityEngine;
using System;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers.Common;
using Game.Controllers;
using Game.Controllers.Alliance;
using Game.Comms.Messages;
using Game.Entity;

namespace Game.UIControllers.AllianceDialog.Components.Management
{
	public class AllianceMemberManageController : DialogController
	{

		[SerializeField]
		private ContextPathComponent m_PathComponent;
		[SerializeField]
		private RadioButtonList m_RankRadioButtonList;
		[SerializeField]
		private UILabel m_CaptainHeaderLabel;
		[SerializeField]
		private RadioButton m_CaptainRadioButton;
		[SerializeField]
		private Common.MultiStateButton.MultiStateButton m_ConfirmButton;
		[SerializeField]
		private ContextBindDispatchComponent m_RankBindDispatch;

		private RosterRowController mRowController;
		/// <summary>
		/// Holds a DefaultLevels name, compared as a string against ItemData.Rank.ToString() and
		/// parsed back into the enum when changes are sent.
		/// </summary>
		private string mSelectedRank = string.Empty;
		/// <summary>
		/// -1 means the count is unknown, either before UpdateCaptainHeader runs or when the
		/// alliance info lacks numCaptains or maxCaptains.
		/// </summary>
		private int mNumCaptains = -1;
		private int mMaxCaptains = -1;

		protected override void Awake()
		{
			base.Awake();

			// These handlers read mRowController, so they rely on Init having run before the user
			// can click.
			m_RankRadioButtonList.OnItemSelected += OnRankRadioButtonSelected;
			m_CaptainRadioButton.Button.OnSelectedChanged += OnSettingChanged;
		}

		/// <summary>
		/// Each unsubscribe is guarded because Init may never have run and serialized references
		/// may already be gone during teardown.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			if (m_RankRadioButtonList != null)
			{
				m_RankRadioButtonList.OnItemSelected -= OnRankRadioButtonSelected;
			}
			if (m_CaptainRadioButton != null && m_CaptainRadioButton.Button != null)
			{
				m_CaptainRadioButton.Button.OnSelectedChanged -= OnSettingChanged;
			}
			if (mRowController != null && mRowController.ItemData != null)
			{
				mRowController.ItemData.OnRankChanged -= HandleOnMemberRankChanged;
				mRowController.ItemData.OnCaptaincyChanged -= HandleOnMemberCaptaincyChanged;
			}
			if (m_RankBindDispatch != null)
			{
				m_RankBindDispatch.OnBindUpdate -= HandleOnPlayerRankUpdate;
			}
			if (RootView.Inst.AllianceControl != null)
			{
				RootView.Inst.AllianceControl.OnAllianceUIRefresh -= OnAllianceCreated;
			}

			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Must be called once after the dialog is created; every handler below uses the row
		/// controller stored here.
		/// </summary>
		public void Init(RosterRowController c)
		{
			mRowController = c;
			mRowController.ItemData.OnRankChanged += HandleOnMemberRankChanged;
			mRowController.ItemData.OnCaptaincyChanged += HandleOnMemberCaptaincyChanged;

			m_PathComponent.Path = c.PathComponent.FullContextPath;

			// mSelectedRank is seeded with the same string so that OnSettingChanged starts out
			// seeing no difference.
			m_RankRadioButtonList.SelectButtonByIdentifier(c.ItemData.Rank.ToString());
			mSelectedRank = c.ItemData.Rank.ToString();
			m_CaptainRadioButton.Button.Selected = c.ItemData.IsCaptain;

			// Not allowed to edit rank, default
			m_RankRadioButtonList.SetAllRadioButtonsEnabled(false);

			// Allowed to edit rank
			if (c.CurrentContext.GetValueOrElse("UI.Promote", -1) == 1 ||
				c.CurrentContext.GetValueOrElse("UI.Demote", -1) == 1)
			{
				m_RankRadioButtonList.SetAllRadioButtonsEnabled(true);
			}

			// Runs before the captain check below because it fills mNumCaptains and mMaxCaptains.
			UpdateCaptainHeader();

			// If captain limit reached (or player is the leader) & the member isn't a captain - disable captain button
			int playerRank = Context.Root.GetValueOrElse(AllianceController.INSTANCE_CONTEXT_PATH + ".player.rank", 0);
			// A count below zero means the captain limit could not be read, so the button is
			// disabled. Otherwise, with 3 of 3 captains, a non-captain cannot be picked, but a
			// current captain stays toggleable so captaincy can be removed.
			if (mNumCaptains < 0 ||
				((mNumCaptains >= mMaxCaptains && !m_CaptainRadioButton.Button.Selected) ||
				(playerRank == (int)AllianceRankController.DefaultLevels.LEADER && !m_CaptainRadioButton.Button.Selected)))
			{
				m_CaptainRadioButton.Button.ButtonEnabled = false;
			}

			// Stays disabled until OnSettingChanged detects an edit.
			m_ConfirmButton.ButtonEnabled = false;

			if (m_RankBindDispatch != null)
			{
				m_RankBindDispatch.OnBindUpdate += HandleOnPlayerRankUpdate;
			}

			// Close the dialog if the alliance UI is refreshed back to the create tab
			RootView.Inst.AllianceControl.OnAllianceUIRefresh += OnAllianceCreated;
		}

		public void OnRankHelpPress()
		{
			Singleton<GameEventManager>.Inst.AddPopupDialog(
				"rank_info",
				"[/s.rank:U]",
				"[/s.alliance_rank_help_info]",
				GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
				null,
				true,
				false,
				"GameAssets/UI/Prefabs/Desktop/Alliance/RankInfoPopupDialog.prefab");
		}

		public void OnPermitHelpPress()
		{
			Singleton<GameEventManager>.Inst.AddPopupDialog(
				"permits_info",
				"[/s.permits:U]",
				"[/s.alliance_permits_help_info]",
				GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
				null,
				true,
				false,
				"GameAssets/UI/Prefabs/Desktop/Alliance/PermitsInfoPopupDialog.prefab");
		}

		public void OnConfirmPress()
		{
			GenericPopupDialogController.ButtonSetup[] dialogButtons = new GenericPopupDialogController.ButtonSetup[]
			{
				new GenericPopupDialogController.ButtonSetup{ buttonType = GenericPopupDialogController.ButtonType.GenBlue, label="[/s.ok:U]", id="ok", contextpath=string.Empty},
				new GenericPopupDialogController.ButtonSetup{ buttonType = GenericPopupDialogController.ButtonType.Red, label="[/s.contextbutton_cancel:U]", id="cancel", contextpath=string.Empty},
			};

			Singleton<GameEventManager>.Inst.AddPopupDialog(
				"leaveconfirm",
				"[/s.alliance_confirm_title]",
				"[/s.alliance_confirm_changes_message]",
				dialogButtons,
				Lib.Core.Process.Call<GameObject>.Make(OnConfirmAction));
		}

		/// <summary>
		/// Only the ok button acts. Cancel leaves the dialog open with its edits intact.
		/// </summary>
		void OnConfirmAction(GameObject g)
		{
			switch (g.name)
			{
				case "ok":
					// Without a player id nothing is sent, but the dialog still closes.
					string memberPlayerId = mRowController.CurrentContext.GetValueOrElse("playerId", string.Empty);
					if (!string.IsNullOrEmpty(memberPlayerId))
					{
						// Rank - send rank command to base
						if (mRowController.ItemData.Rank.ToString() != mSelectedRank)
						{
							// An identifier that is not a DefaultLevels name is skipped silently.
							// A valid one is mapped to its rank controller, whose string Id is
							// parsed as the numeric rank sent to the base.
							if (Enum.IsDefined(typeof(AllianceRankController.DefaultLevels), mSelectedRank))
							{
								AllianceRankController.DefaultLevels rank = (AllianceRankController.DefaultLevels)Enum.Parse(typeof(AllianceRankController.DefaultLevels), mSelectedRank);
								AllianceRankController memberRank = RootView.Inst.AllianceControl.FindDefaultRank(rank);
								RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChangeRank(memberPlayerId, int.Parse(memberRank.Id)));
							}
						}

						// Captaincy - send captaincy command
						if (m_CaptainRadioButton.Button.Selected != mRowController.ItemData.IsCaptain)
						{
							// The base receives captaincy as 1 or 0.
							int isCaptain = m_CaptainRadioButton.Button.Selected ? 1 : 0;
							RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChangeCaptaincy(memberPlayerId, isCaptain));
						}
					}
					Close();
					break;
			}
		}

		public void OnKickPress()
		{
			GenericPopupDialogController.ButtonSetup[] dialogButtons = GenericPopupDialogController.GetButtonsSetup(
				new GenericPopupDialogController.ButtonName[] {
					GenericPopupDialogController.ButtonName.Yes,
					GenericPopupDialogController.ButtonName.No
			});

			Singleton<GameEventManager>.Inst.AddPopupDialog(
				"kickConfirm",
				"[/s.dialog_recmod_title]",
				"[/s.dialog_kick_message]",
				dialogButtons,
				Lib.Core.Process.Call<GameObject>.Make(OnKickAction),
				true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, m_PathComponent.FullContextPath);
		}

		/// <summary>
		/// Only "yes" acts. The row controller performs the kick, and the dialog closes afterwards.
		/// </summary>
		void OnKickAction(GameObject g)
		{
			switch (g.name)
			{
				case "yes":
					mRowController.OnKickConfirmAction();
					Close();
					break;
			}
		}

		public void OnStepDownPress()
		{
			// The dialog closes before the row controller takes over, so any follow-up UI the row
			// opens is not hidden behind this dialog.
			Close();
			mRowController.OnStepDownButtonClick();
		}

		public void OnLeaveAlliancePress()
		{
			Close();
			mRowController.OnLeaveClick();
		}

		void OnRankRadioButtonSelected(string identifier)
		{
			mSelectedRank = identifier;
			OnSettingChanged();
		}

		/// <summary>
		/// Rank differences are ignored for the leader. Example: an officer whose selection is
		/// changed to MEMBER enables Confirm, and selecting OFFICER again with captaincy untouched
		/// disables it.
		/// </summary>
		void OnSettingChanged()
		{
			bool isDifferentSetting = (!mRowController.ItemData.IsLeader && mRowController.ItemData.Rank.ToString() != mSelectedRank)
										|| mRowController.ItemData.IsCaptain != m_CaptainRadioButton.Button.Selected;

			m_ConfirmButton.ButtonEnabled = isDifferentSetting;
		}

		/// <summary>
		/// Compares the local player's id with the managed member's id. Any missing id stops the
		/// handler.
		/// </summary>
		void HandleOnMemberRankChanged()
		{
			Context cPlayer = Context.Root.Get("instances.alliance.player");
			string pPlayerId = cPlayer.GetValueOrElse("playerId", string.Empty);
			string mPlayerId = mRowController.CurrentContext.GetValueOrElse("playerId", string.Empty);

			if (string.IsNullOrEmpty(pPlayerId) || string.IsNullOrEmpty(mPlayerId))
			{
				return;
			}

			// The current player has a changed rank - if they're the member being managed, update the rank radio button list
			if (pPlayerId == mPlayerId)
			{
				// Rank radio button list doesn't react to captaincy changes, manually re-select button to re-evaluate its logic
				m_RankRadioButtonList.SetAllRadioButtonsEnabled(true);
				m_RankRadioButtonList.SelectButtonByIdentifier(mRowController.ItemData.Rank.ToString());
				// The buttons are locked again after the forced reselection, whatever Init
				// allowed.
				m_RankRadioButtonList.SetAllRadioButtonsEnabled(false);
				// Check member captaincy (in case ranks were changed to/from member/officer) and set the captain button
				if (mRowController.ItemData.Rank == AllianceRankController.DefaultLevels.MEMBER && !m_CaptainRadioButton.Button.Selected)
				{
					// Non-captain member, don't allow captaincy
					m_CaptainRadioButton.Button.ButtonEnabled = false;
				}
				else if (mRowController.ItemData.Rank == AllianceRankController.DefaultLevels.OFFICER)
				{
					// Officer, allow captaincy
					m_CaptainRadioButton.Button.ButtonEnabled = true;
				}
			}
			else
			{
				// A missing rank (-1) keeps the dialog open. Otherwise, for example, player rank 2
				// against member rank 1 closes it, while player 1 against member 2 keeps it open.
				int playerRank = cPlayer.GetValueOrElse("rank", -1);
				int memberRank = mRowController.CurrentContext.GetValueOrElse("rank", -1);
				if (playerRank >= 0 && memberRank >= 0)
				{
					if (playerRank >= memberRank)
					{
						Close();
					}
				}
			}
		}

		void HandleOnMemberCaptaincyChanged()
		{
			// The button is briefly enabled so that setting Selected takes effect, then its
			// previous enabled state is restored.
			bool tempEnabled = m_CaptainRadioButton.Button.ButtonEnabled;
			m_CaptainRadioButton.Button.ButtonEnabled = true;
			m_CaptainRadioButton.Button.Selected = mRowController.ItemData.IsCaptain;
			m_CaptainRadioButton.Button.ButtonEnabled = tempEnabled;

			// Update num_captains header
			UpdateCaptainHeader();
		}

		/// <summary>
		/// Skipped when the managed member is the local player or the player's rank links to
		/// leader. Otherwise it applies the same rank-number comparison as
		/// HandleOnMemberRankChanged.
		/// </summary>
		void HandleOnPlayerRankUpdate(Context c)
		{
			Context cPlayer = Context.Root.Get("instances.alliance.player");
			string pPlayerId = cPlayer.GetValueOrElse("playerId", string.Empty);
			string mPlayerId = mRowController.CurrentContext.GetValueOrElse("playerId", string.Empty);

			if (string.IsNullOrEmpty(pPlayerId) || string.IsNullOrEmpty(mPlayerId) || pPlayerId == mPlayerId ||
				cPlayer.GetValueOrElse("rankLink.leader", -1) == 1)
			{
				return;
			}

			int playerRank = cPlayer.GetValueOrElse("rank", -1);
			int memberRank = mRowController.CurrentContext.GetValueOrElse("rank", -1);
			if (playerRank >= 0 && memberRank >= 0)
			{
				if (playerRank >= memberRank)
				{
					Close();
				}
			}
		}

		void OnAllianceCreated(bool created, string tab)
		{
			// Closes only on a refresh where no alliance exists and the create tab is shown.
			if (!created && tab == "create")
			{
				Close();
			}
		}

		/// <summary>
		/// Also refreshes the cached counts that Init uses to decide whether the captain button is
		/// disabled.
		/// </summary>
		void UpdateCaptainHeader()
		{
			AllianceInfoController info = RootView.Inst.AllianceControl.FindAllianceInfo();
			mNumCaptains = info.CurrentContext.GetValueOrElse("numCaptains", -1);
			mMaxCaptains = info.CurrentContext.GetValueOrElse("maxCaptains", -1);
			if (mNumCaptains >= 0 && mMaxCaptains >= 0)
			{
				// i0 and i1 fill the placeholders of the localized string. For example, 2 captains
				// of 5 become the two numbers in the header.
				Context.Scratch["i0"] = mNumCaptains;
				Context.Scratch["i1"] = mMaxCaptains;
				m_CaptainHeaderLabel.text = Context.Scratch.Process("[/s.alliance_permits_captain_info]");
			}
			else
			{
				m_CaptainHeaderLabel.text = Context.Root.Process("[/s.alliance_permits_captain]");
			}
		}
	}
}
