/*
 * Runs the alliance tab that shows the announcement and notice text and lets permitted members
 * edit them. Awake applies the validator's limits to both inputs and routes their insert and done
 * events into edit mode. It also subscribes to notice-edit failures and to rank changes of the
 * local member, which recompute what may be edited. Only the leader can edit the announcement, and
 * editing the notice needs the CHANGE_NOTICES permission. Viewers without permission get
 * read-only, profanity-filtered text. Accept filters the text and sends it to the base, while
 * Cancel reloads it from the alliance info context.
 */
using UnityEngine;
using System;
using System.Text;
using Game.UIControllers.Common;
using Game.UIControllers.Common.Tab;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Comms.Messages;
using Game.Controllers.Alliance;
using Game.Utils;

namespace Game.UIControllers.AllianceDialog.Components.Notices
{
	public class AllianceNoticesContent : TabContent
	{
		[SerializeField]
		private UIInput mAnnounce;

		[SerializeField]
		private UIInput mNotice;

		[SerializeField]
		private AllianceInputValidator mInputValidator;

		[SerializeField]
		private Common.MultiStateButton.MultiStateButton mChangeAnnounce;
		[SerializeField]
		private Common.MultiStateButton.MultiStateButton mCancelAnnounce;
		[SerializeField]
		private Common.MultiStateButton.MultiStateButton mChangeNotice;
		[SerializeField]
		private Common.MultiStateButton.MultiStateButton mCancelNotice;

		[SerializeField]
		private GameObject mAnnounceButtons;
		[SerializeField]
		private GameObject mNoticeButtons;

		private bool mEditingAnnounce;
		private bool mEditingNotice;
		/// <summary>
		/// Holds the notice text last loaded or sent. OnNoticeAccept compares it with the current
		/// context text to decide whether the loaded timestamp is still valid.
		/// </summary>
		private string mNoticeText = string.Empty;
		/// <summary>
		/// Holds the timestamp sent with a notice change, taken from noticesTime when the text was
		/// loaded.
		/// </summary>
		private long mNoticeTime;

		private bool mCanEditAnnounce;
		private bool mCanEditNotice;

		/// <summary>
		/// Set by a failed notice edit, and it keeps Accept disabled until OnNoticeCancel clears
		/// it.
		/// </summary>
		private bool mNoticeLocked;

		private EventDelegate mAnnounceInsertedEvent;
		private EventDelegate mNoticeInsertedEvent;

		private AllianceMemberController mUserMember;

		private void Awake()
		{
			mInputValidator.Init();

			// Unity has some buggy behaviors related to the label's line-limits,
			// so we'll force it to define a multi-line box
			mInputValidator.NoticeLinesMax = mNotice.label.maxLineCount;

			mAnnounce.characterLimit = mInputValidator.AnnounceLengthMax;
			mAnnounce.onValidate += mInputValidator.AllianceAnnounceValidate;
			// The same delegate is added to onInsert and onDone so teardown can remove it from
			// both.
			mAnnounceInsertedEvent = new EventDelegate(this, "OnAnnounceInsert");
			mAnnounce.onInsert.Add(mAnnounceInsertedEvent);
			mAnnounce.onDone.Add(mAnnounceInsertedEvent);

			mNotice.characterLimit = mInputValidator.NoticeLengthMax;
			mNotice.onValidate += mInputValidator.AllianceNoticeValidate;
			mNoticeInsertedEvent = new EventDelegate(this, "OnNoticeInsert");
			mNotice.onInsert.Add(mNoticeInsertedEvent);
			mNotice.onDone.Add(mNoticeInsertedEvent);

			RootView.Inst.AllianceControl.OnAllianceNoticeEditFailed += OnAllianceNoticeEditFailed;

			mUserMember = RootView.Inst.AllianceControl.FindUserMember();
			if (mUserMember != null)
			{
				mUserMember.OnDisposed += OnUserMemberDisposed;
				mUserMember.OnRankChanged += OnPermissionsChanged;
			}

			// Runs once here so that a member who was not found yields no edit rights and
			// read-only fields.
			OnPermissionsChanged();
		}

		protected override void OnTaldevexDestroy()
		{
			mAnnounce.onValidate -= mInputValidator.AllianceAnnounceValidate;
			mNotice.onValidate -= mInputValidator.AllianceNoticeValidate;
			mAnnounce.onInsert.Remove(mAnnounceInsertedEvent);
			mNotice.onInsert.Remove(mNoticeInsertedEvent);
			mAnnounce.onDone.Remove(mAnnounceInsertedEvent);
			mNotice.onDone.Remove(mNoticeInsertedEvent);

			if (RootView.Inst.AllianceControl != null)
			{
				RootView.Inst.AllianceControl.OnAllianceNoticeEditFailed -= OnAllianceNoticeEditFailed;
			}
			if (mUserMember != null)
			{
				mUserMember.OnDisposed -= OnUserMemberDisposed;
				mUserMember.OnRankChanged -= OnPermissionsChanged;
			}

			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// mUserMember is left set, so teardown unsubscribes again, which C# events treat as a
		/// no-op.
		/// </summary>
		private void OnUserMemberDisposed()
		{
			mUserMember.OnDisposed -= OnUserMemberDisposed;
			mUserMember.OnRankChanged -= OnPermissionsChanged;
		}

		private void OnPermissionsChanged()
		{
			AllianceRankController rank = mUserMember != null ? mUserMember.FindRank() : null;
			mCanEditAnnounce = rank != null && rank.IsLeader;
			mCanEditNotice = rank != null && rank.HasPermission(AllianceRankController.Permissions.CHANGE_NOTICES);

			ResetAnnounceText();
			ResetNoticeText();
			UpdateButtons();
		}

		private void ResetAnnounceText()
		{
			string announce;
			AllianceInfoController info = RootView.Inst.AllianceControl.FindAllianceInfo();
			if (info == null || !info.CurrentContext.TryGetValue("announce", out announce))
			{
				announce = string.Empty;
			}

			// If the player can edit the announce, show the unfiltered text
			mAnnounce.value = mCanEditAnnounce ? announce : ProfanityFilter.Inst.FilterMessage(announce, '*');
		}

		/// <summary>
		/// Returns false if either value is missing. Missing text becomes empty and a missing time
		/// becomes 0, while a present time string is parsed with long.Parse.
		/// </summary>
		private bool NoticeTextAndTime(out string notice, out long time)
		{
			bool result = true;

			AllianceInfoController info = RootView.Inst.AllianceControl.FindAllianceInfo();
			if (info == null || !info.CurrentContext.TryGetValue("notices", out notice))
			{
				notice = string.Empty;
				result = false;
			}

			string timeStr;
			if (info == null || !info.CurrentContext.TryGetValue("noticesTime", out timeStr))
			{
				time = 0;
				result = false;
			}
			else
			{
				time = long.Parse(timeStr);
			}

			return result;
		}

		private void ResetNoticeText()
		{
			string notices;
			NoticeTextAndTime(out notices, out mNoticeTime);
			mNotice.value = mCanEditNotice ? notices : ProfanityFilter.Inst.FilterMessage(notices, '*');
			mNoticeText = notices;
		}

		private void UpdateButtons()
		{
			// The editing flags decide whether Accept and Cancel are clickable, while the
			// permission flags decide whether the button groups exist at all.
			mAnnounceButtons.SetActive(mCanEditAnnounce);
			mNoticeButtons.SetActive(mCanEditNotice);

			mAnnounce.readOnly = !mCanEditAnnounce;
			mNotice.readOnly = !mCanEditNotice;

			mChangeAnnounce.ButtonEnabled = mEditingAnnounce;
			mCancelAnnounce.ButtonEnabled = mEditingAnnounce;

			/*
			 * If player 'accepts' their notice but it's above the cost of the maximum line limit, 
			 * then the returned server data will be an empty string, causing the mNotice to lock up and the user assumed they accepted.
			 * Check like below to make sure 'Accept' button is interactable only when Notice updates are allowed.
			 */
			mChangeNotice.ButtonEnabled = (mEditingNotice && !mNoticeLocked);
			mCancelNotice.ButtonEnabled = mEditingNotice;

		}

		private string currentAnnounce()
		{
			return mAnnounce.value.Trim();
		}

		private string currentNotice()
		{
			return mNotice.value.Trim();
		}

		/// <summary>
		/// Accepting compares the filtered input with the server text. Equal text sends nothing,
		/// and different text is UTF-8 encoded and Base64 encoded (for example "hi" becomes "aGk=")
		/// before it is sent with the timestamp.
		/// </summary>
		public void OnNoticeAccept()
		{
			// Backup server time in case the notice ends up being completely illegal
			string originalText;
			long originalTime;
			if (NoticeTextAndTime(out originalText, out originalTime))
			{
				if (originalText == mNoticeText)
				{
					// It's possible the context has been updated with a newer time that came in async,
					// so reuse the time returned at the time we got this notice (the user opened the dialog).
					mNoticeTime = originalTime;
				}
			}
			// Leaving edit mode before UpdateButtons disables Accept and Cancel.
			mEditingNotice = false;

			mNoticeText = ProfanityFilter.Inst.FilterMessage(currentNotice(), '*');

			if (mNoticeText == originalText)
			{
				// Nothing changed
				mNoticeTime = originalTime;
			}
			else
			{
				// Update display
				mNotice.value = mNoticeText;
				byte[] encodedNotice = Encoding.UTF8.GetBytes(mNoticeText);
				string base64Notice = Convert.ToBase64String(encodedNotice);
				RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseNotice(mNoticeTime, base64Notice));
			}

			UpdateButtons();
		}

		public void OnNoticeCancel()
		{
			mEditingNotice = false;
			mNoticeLocked = false;
			ResetNoticeText();
			UpdateButtons();
		}

		/// <summary>
		/// Only the first insert after loading flips into edit mode and refreshes the buttons.
		/// Later keystrokes change nothing here.
		/// </summary>
		private void OnNoticeInsert()
		{
			if (!mEditingNotice)
			{
				mEditingNotice = true;
				UpdateButtons();
			}
		}

		public void OnAnnounceAccept()
		{
			mEditingAnnounce = false;
			
			// The filtered text is written back so the editor sees exactly what was sent. Unlike
			// the notice, the announcement is sent even when unchanged.
			string newAnnounce = ProfanityFilter.Inst.FilterMessage(currentAnnounce(), '*');
			mAnnounce.value = newAnnounce;
			RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseChatAnnounce(newAnnounce));

			UpdateButtons();
		}

		public void OnAnnounceCancel()
		{
			mEditingAnnounce = false;
			ResetAnnounceText();
			UpdateButtons();
		}

		private void OnAnnounceInsert()
		{
			if (!mEditingAnnounce)
			{
				mEditingAnnounce = true;
				UpdateButtons();
			}
		}

		/// <summary>
		/// Fields in edit mode keep their in-progress text. Only idle fields are reloaded from the
		/// context.
		/// </summary>
		public override void OnTabContentEnabled()
		{
			if (!mEditingAnnounce)
			{
				ResetAnnounceText();
			}

			if (!mEditingNotice)
			{
				ResetNoticeText();
			}
		}

		private void OnAllianceNoticeEditFailed()
		{
			// When not already editing, the notice enters a locked edit state where only Cancel
			// works. When the user is mid-edit, the lock is not set. The error popup appears in
			// both cases.
			if (!mEditingNotice)
			{
				mEditingNotice = true;
				mNoticeLocked = true;
				UpdateButtons();
			}

			Singleton<GameEventManager>.Inst.AddErrorPopupDialog(
				"ALLI_NOTICE_FAIL",
				"[/s.dialog_atkv_title]",
				"[/s.alliance_notices_changed]",
				GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.Red),
				null,
				true,
				false);
		}

	}

}
