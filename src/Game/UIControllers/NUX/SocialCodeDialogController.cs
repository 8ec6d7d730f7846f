/*
 * Lets the player enter an invite code by itself. Accept sends a non-empty code, wrapped as
 * {"code": value}, through PutInviteCode. On success it logs the submission and closes, while an
 * empty code or a failed response shows the error section instead. Skip closes without sending
 * anything.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.UIManagement;
using UnityEngine;

using Game.Controllers.Base;
using Game.Comms.Framework;
using Game.Entity;

namespace Game.UIControllers.NUX {
	
	public sealed class SocialCodeDialogController : DialogController {
		
		private static Logger log = Log.GetLoggerForClass(typeof(SocialInviteSystemController));

		#region Unity fields
		
		[SerializeField] public UIInput CodeLabel = null;
		[SerializeField] public GameObject InteractGlow = null;
		[SerializeField] public GameObject CodeChangeSection = null;
		[SerializeField] public GameObject ErrorSection = null;
		[SerializeField] public UIWidget RootWidget = null;
		[SerializeField] public TweenAlpha VisibleTweener = null;
		
		#endregion

		/// <summary>
		/// Whitespace is trimmed, so a code made only of spaces counts as empty in
		/// isCurrentCodeEmpty.
		/// </summary>
		public string currentCode() {
			return CodeLabel.value.Trim();
		}
		
		public bool isCurrentCodeEmpty() {
			return CodeLabel.value.Trim() == string.Empty;
		}

		protected override void Awake() {
			log.Error("SocialCodeDialogController Awake()");

			base.Awake();
		}
		
		protected override void OnTaldevexDestroy() {
			base.OnTaldevexDestroy();
		}
		
		/// <summary>
		/// Shows either the code entry section or the error section. OnErrorAccept calls it to
		/// return to entry.
		/// </summary>
		private void ShowError(bool show) {
			CodeChangeSection.SetActive(!show);
			ErrorSection.SetActive(show);
		}

		public void OnErrorAccept() {
			ShowError(false);
		}

		public void OnCodeChangeAccept() {
			
			if(!isCurrentCodeEmpty()) {
				System.Collections.Generic.Dictionary<string, string> data = new System.Collections.Generic.Dictionary<string, string>();
				data.Add("code", currentCode());
				string code = MiniJSON.Json.Serialize(data);
				
				Singleton<RootView>.Inst.FrameworkComms.PutInviteCode(code, Call<FrameworkResponse>.Make(CallbackSocialInviteCode));
			} else {
				ShowError(true);
			}
		}
		
		/// <summary>
		/// Closes only after the server accepts the code. A failure keeps the dialog open with the
		/// error shown.
		/// </summary>
		public void CallbackSocialInviteCode(FrameworkResponse response) {
			if(!response.Successful) {
				log.Error("CallbackSocialInviteCode:: FrameworkResponse Success = false");
				ShowError(true);
				return;
			}
			
			Singleton<AnalyticsService>.Inst.LogUI("invite_submit", new System.Collections.Generic.Dictionary<string, object>() { { "code", currentCode() } } );
			Close();
		}
		
		public void OnSkipClick() {
			Close();
		}
	}

}
