/*
 * Holds the player's social invite code and points, shares the code, and decides when to queue the
 * code-input dialog. RequestCode asks the framework for the code once per instance, and the
 * callback stores it in the "code" context entry. The redeemed value is static, so it outlives an
 * instance until Dispose resets it to -1. CallbackAccountSwitchComplete opens the dialog at once
 * if that value is known. While it is still -1, the same check is deferred to the next "redeemed"
 * property.
 */
using com.belvora.net.proto;
using Game.Accounts;
using Game.Comms.Framework;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Analytics;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Utils;
using MiniJSON;
using UnityEngine;
using GameLog=Lib.Core.Logging.Log;
using Hash = System.Collections.Generic.Dictionary<string, object>;

namespace Game.Controllers.Base
{
	public class SocialInviteSystemController : BaseObjectController
	{
		public const string SOCIAL_INVITE_PRIZES_DONE = "fsp";
		private static readonly Lib.Core.Logging.Logger log = GameLog.GetLoggerForClass(typeof (SocialInviteSystemController));
		public System.Action onPrizesRecieved;
		/// <summary>
		/// Placeholder published to the context in Init until the server's code arrives.
		/// </summary>
		private string mCode = "0000";
		/// <summary>
		/// -1 means no "redeemed" value has arrived yet; 0 lets the dialog open.
		/// </summary>
		private static int mReedemed = -1;
		private int mPoints;
		private bool mSwitchingAccount;
		private bool mCodeRequested;

		public string Code
		{
			get { return mCode; }
		}

		public int Points
		{
			get { return mPoints; }
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			CurrentContext["code"] = mCode;
		}

		public void RequestCode()
		{
			// The flag is never cleared, so later calls do nothing even after a failed response.
			if (!mCodeRequested)
			{
				RootView.Inst.FrameworkComms.GetInviteCode(Call<FrameworkResponse>.Make(CallbackSocialInviteCode));
				mCodeRequested = true;
			}
		}

		public void CallbackSocialInviteCode(FrameworkResponse response)
		{
			if (!response.Successful)
			{
				log.Error("CallbackSocialInviteCode:: FrameworkResponse Success = false");
				return;
			}

			// If the data is not a JSON object, the cast yields null and nothing changes.
			var json = Json.Deserialize(response.Data) as Hash;

			if (json != null)
			{
				object val;
				if (!json.TryGetValue("code", out val) || val == null)
				{
					log.Remote("CRITICAL.CallbackSocialInviteCode.code", "Could not get code from json");
					return;
				}

				mCode = val.ToString();
				CurrentContext["code"] = mCode;

			}
		}

		public override void Dispose()
		{
			mReedemed = -1;
			base.Dispose();
		}

		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
				case SOCIAL_INVITE_PRIZES_DONE:
					if (onPrizesRecieved != null)
						onPrizesRecieved();
					return true;
			}
			// Any other event returns false without reaching the base class.
			return false;
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);

			switch (name)
			{
				case "points":
					// The value is parsed from its string form, so non-numeric text throws
					// FormatException.
					mPoints = int.Parse(value.ToString());
					break;
				case "redeemed":
					mReedemed = int.Parse(value.ToString());
					// True only when an account switch finished before "redeemed" was known.
					if (mSwitchingAccount)
					{
						log.Info("Set redeemed check for link redeemed " + mReedemed + " " + Id);
						// The same conditions as OpenSocialDialog: the feature is enabled,
						// redeemed is 0, the primary login is not UESIO and the tutorial is
						// inactive.
						if (RootView.Inst.IsFeatureEnabled("social_invites") &&
						    mReedemed == 0 &&
						    GameLoginController.Inst.PrimaryLoginType != AuthPlatform.UESIO &&
						    RootView.Inst.TutorialState == RootView.TutorialStateType.Inactive)
						{
							log.Info("Set reedem opening SocialCodeDialog");

							UIManager.Inst.QueueDialog("SocialCodeInput", "UIAssets/Prefabs/NUX/SupportDialogs/SocialCodeDialog.prefab",
								Call<GameObject>.Make(o => { }));
						}

						// Cleared whether or not the dialog was queued, so the deferred check runs
						// once per switch.
						mSwitchingAccount = false;
					}
					break;
			}
		}

		public void RequestPrizes()
		{
			Comms.ListPrizes(Id);
		}

		public void ClaimSocialInvitePrize(string prizeId)
		{
			Comms.ClaimSocialInvitePrize(Id, prizeId);
		}

		public void ShareCode()
		{
			// The template is resolved against this controller's context, where the code is
			// stored.
			var message = CurrentContext.Process("[/s.viral_invite_code_message]");

			SocialUtils.SystemShareText(message, Context.Root.Process("[/s.viral_invite_code_title]"));

			AnalyticsService.Inst.LogUI("invite_code", new Hash { { "type", "system" }, { "code", mCode } });
		}

		public void CopyToClipboardCode()
		{
			var message = CurrentContext.Process("[/s.viral_invite_code_message]");
			SocialUtils.CopyToClipboard(message);

			AnalyticsService.Inst.LogUI("invite_coded", new Hash { { "type", "clipboard" }, { "code", mCode } });
		}

		public void CallbackAccountSwitchComplete()
		{
			log.Info("OnAccountSwitchComplete - SocialInviteSystemController " + mReedemed + " " + Id);

			// Redeemed is not known yet, so the check waits for the "redeemed" property.
			if (mReedemed == -1)
			{
				mSwitchingAccount = true;
			}
			else
			{
				OpenSocialDialog();
			}
		}

	    public void OpenSocialDialog()
	    {
	        if (RootView.Inst.IsFeatureEnabled("social_invites") &&
				mReedemed == 0 && GameLoginController.Inst.PrimaryLoginType != AuthPlatform.UESIO &&
				RootView.Inst.TutorialState == RootView.TutorialStateType.Inactive)
			{
				log.Info("OpenSocialDialog Opening - " + mReedemed + " " + Id + " " + GameLoginController.Inst.PrimaryLoginType);

				UIManager.Inst.QueueDialog("SocialCodeInput", "UIAssets/Prefabs/NUX/SupportDialogs/SocialCodeDialog.prefab",
					Call<GameObject>.Make(o => { }));
			}
	    }
	}
}
