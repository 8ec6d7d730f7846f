/*
 * Builds a popup from values stored in the game's context tree at a configured path: a title, a
 * description, a comma-separated button list and a script root id. Each button entry is split on
 * colons into label, action, optional style and optional sound. Buttons are registered under
 * index-prefixed names, and each button object is tagged with its action as a script id. The popup
 * can be dismissed only when an optional default action matches one of the buttons.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using UnityEngine;
using Game.Comms.Base;
using Game.UIControllers.Common;
using Game.Entity;

namespace Game.UIControllers.NUX {

	public sealed class ScriptedPopupDialog : GenericPopupDialogController {

		[SerializeField] private ContextPathComponent Path;
		[SerializeField] private ScriptIDRoot ScriptId;
		
		private static Logger log = Log.GetLoggerForClass(typeof(ScriptedPopupDialog));
				
		/// <summary>
		/// Always false for this dialog type.
		/// </summary>
		public override bool CanPauseTutorial {
			get {
				return false;
			}
		}

		public override void InitScriptDialog() {
			base.InitScriptDialog();

			Context context = Context.Root.Get(Path.FullContextPath);
			
			string title, desc, buttons, scriptId;
			// All four keys are required. If any one is missing or empty, the method returns after
			// base initialization, with no buttons and IsDismissable left unchanged.
			if(!SafeGetContext(context, "title", out title) ||
			   !SafeGetContext(context, "desc", out desc) ||
			   !SafeGetContext(context, "buttons", out buttons) ||
			   !SafeGetContext(context, "scriptId", out scriptId)) {
				return;
			}
			
			// Stays false unless defaultBtn matches a button's action in the loop below.
			IsDismissable = false;
			
			string defaultAction;
			if(!SafeGetContext(context, "defaultBtn", out defaultAction)) {
				defaultAction = null;
			}

			ScriptId.RootName = scriptId;

			// Example: "OK:ok,Later:skip:GenRed:click" gives "OK"/"ok" in the default style and
			// "Later"/"skip" in GenRed with sound "click". An entry without a colon uses its text
			// as both label and action.
			string[] buttonList = buttons.Split(',');
			int buttonCount = buttonList.Length;
			
			Init(title, desc, Call<GameObject>.Make(OnScriptedPopupButtonClick), buttonCount);
			for(int i = 0; i < buttonCount; ++i) {
				string[] button = buttonList[i].Split(':');
				
				string label, action;
				string sound = string.Empty;
				ButtonType type = ButtonType.GenBlue;
				
				if(button.Length < 2) {
					label = action = button[0];
				} else {
					label = button[0];
					action = button[1];
					if(button.Length > 2) {
						// A type name not in ButtonType (any casing) keeps the default style.
						try {
							type = (ButtonType)Enum.Parse(typeof(ButtonType), button[2], true);
						} catch(ArgumentException) {
							type = ButtonType.GenBlue;
						}
					}
					if(button.Length > 3) {
						sound = button[3];
					}
				}

				// A two-digit index prefix keeps names distinct even for repeated actions. For
				// example, button 3 with action "buy" becomes "03_buy".
				string internalName = StringUtil.EmptyStringBuilder.Append(i.ToString("00")).Append('_').Append(action).ToString();
				
				if(defaultAction == action) {
					IsDismissable = true;
					DefaultAction = internalName;
				}
				
				AddButton(type, label, sound, internalName, Call<SimpleButton>.Make<string, string>(OnScriptedButtonLoaded, internalName, action));
			}

			Singleton<InputManager>.Inst.SetLocked(null);
		}
		
		private void OnScriptedButtonLoaded(SimpleButton btn, string internalName, string scriptId) {
			btn.gameObject.name = internalName;
			btn.Button.gameObject.SetScriptId(scriptId);
		}
		
		private void OnScriptedPopupButtonClick(GameObject obj) {
			log.Info("Scripted popup button clicked: ", obj == null ? "null" : obj.name);
		}

		/// <summary>
		/// A key that is absent, or whose value is null or empty, counts as missing. It sets result
		/// to null and is logged as fatal.
		/// </summary>
		private bool SafeGetContext(Context currentContext, string key, out string result) {
			if(!currentContext.TryGetValue(key, out result) || result.IsNullOrEmpty()) {
				result = null;

				//This is a fata error, if this happen you make a scripted popup in the website that doest have the proper values
				log.Fatal("Failed to find context: ", key);
				
				return false;
			}
			
			return true;
		}

		#region Input management
		
		
		/// <summary>
		/// Sends OnScriptClick to the default button object before the base behavior runs.
		/// DontRequireReceiver means no error is raised if nothing handles the message.
		/// </summary>
		protected override void TriggerBackButtonDefaultAction(GameObject obj) {
			obj.SendMessage ("OnScriptClick", SendMessageOptions.DontRequireReceiver);
			
			base.TriggerBackButtonDefaultAction(obj);
		}
		
		#endregion
	}

}
