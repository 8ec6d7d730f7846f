/*
 * Creates and tracks the HUD notifications and dialogs for dynamic sale offers, peak play sector
 * activities and events, and the item market. Notifications are built through
 * HUDNotificationManager.AddNotification, and their click callbacks queue dialogs through
 * UIManager. Load callbacks then initialise each dialog's controller once its prefab exists and
 * hook OnDialogClosed to AttemptDisposeTerminatedControllers. Item market offer notifications and
 * activity notifications are kept in two id-keyed dictionaries, and entries leave them when a
 * notification closes, is replaced or is cleared. Market purchases are checked for claimability
 * and then either confirmed in a popup or requested directly with store analytics, while a failed
 * direct purchase reopens the market and offers the coin flow.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.UIManagement;

using Game.Entity;
using Game.Comms.Base;
using Game.Controllers.Base;
using Game.Controllers.Managers;

using Lib.Engine.GameData;
using Lib.Engine.Analytics;
using Game.UIControllers.PlayerFeed;

using Game.UIControllers.ItemMarket;
using Game.UIControllers.ItemMarket.InitData;

namespace Game.UIControllers {
	/**
	 * Game event manager is responsible for two main things:
	 * 1	Requests events to be shown
	 * 2	Controls if / how to display an event notification which are the cute little things that appear in the UI
	 */
	public partial class GameEventManager : Singleton<GameEventManager> {
		
		#region NUSEvent Methods

		/// <summary>
		/// Builds the dynamic sale notification from the controller's current context. Its full
		/// context path is passed along with the notification, and the notification is dismissable
		/// only when the controller's notification type is Closable.
		/// </summary>
		public void SpawnDynamicSaleNotification (PurchaseManagerController controller) {
			string context_path = controller.FullContextStr;
			bool dismissable = controller.CurrentNotifType == PurchaseManagerController.NotificationType.Closable;
			// The theme data context supplies the description and icon path. A missing or
			// whitespace-only value is written back as an empty string, so "   " trims to "" and
			// the key is then set to "".
			Context notif_context = controller.CurrentContext.Get ("saleNotifThemeData");
			string notif_desc = notif_context.GetValueOrElse ("description", string.Empty);
			if(!string.IsNullOrEmpty (notif_desc)) {
				notif_desc = notif_desc.Trim ();
			}
			if(string.IsNullOrEmpty (notif_desc)) {
				notif_context ["description"] = string.Empty;
			}
			
			// Same handling as the description: an icon path that is absent or only whitespace is
			// stored in the theme context as an empty string.
			string notif_icon_path = notif_context.GetValueOrElse ("notifIconPath", string.Empty);
			if(!string.IsNullOrEmpty (notif_icon_path)) {
				notif_icon_path = notif_icon_path.Trim ();
			}
			if(string.IsNullOrEmpty (notif_icon_path)) {
				notif_context ["notifIconPath"] = string.Empty;
			}
			
			// The created item is held in mNUSNotificationItem, so each call replaces the previous
			// reference. Clicking the notification runs OpenNewUserSaleDialog, and Time.time is
			// passed as the time value.
			mNUSNotificationItem = HUDNotificationManager.AddNotification (
				"DynamicOffer", 
				"newuser", 
				string.Empty, 
				string.Empty, 
				false,
				false, 
				dismissable, 
				true, 
				Time.time, 
				"Base", 
				1, 
				Call.Make (OpenNewUserSaleDialog), 
				"GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemDynamicOffersDefault.prefab",
				context_path,
				string.Empty,
				false
			);

			if (mNUSNotificationItem == null) {
				log.Error ("Failed to instantiate a dynamic offer notification with context: ", context_path);
			} else {
				// Removing the handler before adding it leaves exactly one
				// OnNUSNotificationDismiss subscription, even if the same item is returned again.
				mNUSNotificationItem.OnClose -= OnNUSNotificationDismiss;
				mNUSNotificationItem.OnClose += OnNUSNotificationDismiss;				
			}
			
		}

		#endregion
		
		#region SectorActivity methods

		public void SpawnSectorActivityDialog () {
			// Before the dialog is queued, each CivilWarController whose query delay is complete
			// and whose shop is still open is asked to request its final top-three leaderboard.
			foreach (CivilWarController civil_war_controller in BaseController.FindAllObjectsOf<CivilWarController> ()) {
				if (civil_war_controller.IsQueryDelayComplete && !civil_war_controller.ShopClosed) {
					civil_war_controller.RequestFinalLeaderboardTopThree ();
				}
			}
			// The dialog is queued under the tag "PeakPlay", which AddPeakPlayActivityWithKey and
			// IsPeakPlayDialogOpen later use to find it.
			Singleton<UIManager>.Inst.QueueDialog (
				"PeakPlay", 
				"UIAssets/Prefabs/PeakPlay/PeakPlay-Dialog.prefab", 
				Call<GameObject>.Make(this.OnPeakPlayDialogLoaded),
				RootView.LAYER_PRIMARY_DIALOGS,
				10
			);
		}

		/// <summary>
		/// Does all its work only while the base PeakPlay controller exists and is not disposed. It
		/// then initialises the dialog with that controller, marks sector activity as read and
		/// hooks the close handler.
		/// </summary>
		private void OnPeakPlayDialogLoaded (GameObject dialog) {
			global::UIControllers.PeakPlay.PeakPlayDialogController controller = dialog.GetComponent<global::UIControllers.PeakPlay.PeakPlayDialogController> ();
			if (!Singleton<RootView>.Inst.BaseControl.PeakPlay.IsNullOrDisposed ()) {
				if (controller != null && !controller.IsDisposed) {
					controller.Init (Singleton<RootView>.Inst.BaseControl.PeakPlay);
				}
				Singleton<RootView>.Inst.BaseControl.PeakPlay.OnSectorActivityRead ();
				controller.OnDialogClosed -= this.AttemptDisposeTerminatedControllers;
				controller.OnDialogClosed += this.AttemptDisposeTerminatedControllers;
			}
		}
		
		public bool AddPeakPlayActivityWithKey(string id, string key) {
			// Forwards an activity to the open PeakPlay dialog. It returns false when no dialog
			// with the tag exists, when the dialog is of another type or when its controller is
			// disposed.
			DialogPackage pkg = Singleton<UIManager>.Inst.GetDialogPackageWithTag ("PeakPlay");
			if (pkg != null && pkg.Dialog != null && pkg.Dialog is global::UIControllers.PeakPlay.PeakPlayDialogController) {
				global::UIControllers.PeakPlay.PeakPlayDialogController controller = pkg.Dialog as global::UIControllers.PeakPlay.PeakPlayDialogController;
				if (controller != null && !controller.IsDisposed) {
					controller.AddEvent (id, key);
					return true;
				}
			}
			return false;
		}
		
		/**
		 * Returns true if the Peak Play Dialog is open. False if not open
		 */
		public bool IsPeakPlayDialogOpen () {
			// A PeakPlay dialog whose controller has been disposed counts as not open.
			DialogPackage pkg = Singleton<UIManager>.Inst.GetDialogPackageWithTag ("PeakPlay");
			if (pkg != null && pkg.Dialog != null && pkg.Dialog is global::UIControllers.PeakPlay.PeakPlayDialogController) {
				global::UIControllers.PeakPlay.PeakPlayDialogController controller = pkg.Dialog as global::UIControllers.PeakPlay.PeakPlayDialogController;
				if (controller != null && !controller.IsDisposed) {
					return true;
				}
			}
			return false;
		}
		
		public bool IsPeakPlayActivityDialogOpenForId (string id, bool isEvent) {
			// The isEvent flag picks which tag to check. Activities are matched on the
			// PeakPlay-Activity dialog's ActivityId, and events are matched on the Id of the
			// PeakPlay-Event war dialog's CivWarController, the same tags that
			// SpawnPeakPlaySpecificActivityDialog queues.
			if (!isEvent) {
				DialogPackage pkg = Singleton<UIManager>.Inst.GetDialogPackageWithTag ("PeakPlay-Activity");
				if (pkg != null && pkg.Dialog != null && pkg.Dialog is global::UIControllers.PeakPlay.PeakPlayActivityDialogController) {
					global::UIControllers.PeakPlay.PeakPlayActivityDialogController controller = pkg.Dialog as global::UIControllers.PeakPlay.PeakPlayActivityDialogController;
					if (controller != null && !controller.IsDisposed) {
						if (controller.ActivityId == id) {
							return true;
						}
					}
				}
			} else {
				DialogPackage pkg = Singleton<UIManager>.Inst.GetDialogPackageWithTag ("PeakPlay-Event");
				if (pkg != null && pkg.Dialog != null && pkg.Dialog is global::UIControllers.CivilWar.WarDialogController) {
					if ((pkg.Dialog as global::UIControllers.CivilWar.WarDialogController).CivWarController.Id == id) {
						return true;
					}
				}
			}
			return false;
		}
		#endregion
		
		public void AttemptDisposeTerminatedControllers () {
			// Runs as the OnDialogClosed handler of the peak play dialogs and asks the PeakPlay
			// controller to delete its flagged controllers. It does nothing when BaseController or
			// its PeakPlay is null.
			if (BaseController != null && BaseController.PeakPlay != null) {
				BaseController.PeakPlay.DeleteFlaggedControllers ();
			}
		}
		
		#region ItemMarket Notifications

		/**
		 * Deletes the specified item market offer from the NotificationCenter, if it's currently displayed 
		 */
		public void DeleteNotificationForItemMarketOffer(string id) {
			HUDNotificationItem notification;
			// Does nothing for an id that is not tracked. The close handler is detached before the
			// entry is removed and CloseItem runs, so the tracker entry is removed only here.
			if (mItemMarketOfferNotifications.TryGetValue(id, out notification)) {
				notification.OnClose -= this.ResponseOnItemMarketNotificationClosed;
				mItemMarketOfferNotifications.Remove(id);
				HUDNotificationManager.CloseItem(notification);				
			}
		}

		/// <summary>
		/// Closes any open market dialog and queues a new one opened at the category.
		/// CallOnFirstLoad then runs FailedItemMarketDirectPurchaseLoaded with the id, category and
		/// reason once the new dialog loads.
		/// </summary>
		public void ItemMarketDirectPurchaseFailed(string id, string category, string reason, ItemMarketController controller) {
			// Need to close the currently loaded item market to display the failed purchase as the current data may be different from what we tried to purchase
			Singleton<UIManager>.Inst.CloseDialogWithInitData<ItemMarketInitData>();
			// And then queue it up with the new state
			Singleton<UIManager>.Inst.QueueDialog(new ItemMarketInitData() {
				MarketLink = category,
				CallOnFirstLoad = Call.Make(this.FailedItemMarketDirectPurchaseLoaded, id, category, reason),
				ShowProprietor = false
			});
		}

		private void FailedItemMarketDirectPurchaseLoaded(string id, string category, string reason) {
			// Only the reason "coins" is handled. It shows a yes/cancel popup in which cancel is
			// the back-button default, and any other reason is logged locally and remotely and
			// recorded as a cancelled funnel step with its reasonId.
			if (reason == "coins") {
				Singleton<AnalyticsService>.Inst.LogFunnel("item_market_direct", "step", "coin_purchase_confirmation", id);
				GenericPopupDialogController.ButtonSetup[] buttons = {
					new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.Gold, id = "yes", label = "[/s.yes:U]" },
					new GenericPopupDialogController.ButtonSetup { buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "cancel", label = "[/s.contextbutton_cancel:U]", isBackButtonDefault = true }
				};
				// The result callback receives the clicked button's GameObject together with the
				// id and category bound here.
				Singleton<GameEventManager>.Inst.AddPopupDialog(
					"DIRECT_PURCHASE_CONFIRM", 
					"[/s.dialog_direct_market_coins_heading:U]", 
					"[/s.dialog_direct_market_coins_desc]", 
					buttons, 
					Call<GameObject>.Make<string, string>(this.OnFailedDirectMarketPurchasePopupResult, id, category),
					true,
					false,
					"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
					RootView.LAYER_WARNING_DIALOGS,
					0,
					string.Empty
				);
			} else {
				log.Error("Unexpected reason for failed item market direct purchase. Id: ", id, ", Category: ", category, ", Reason: ", reason);
				log.Remote("ERROR.GameEventManager.FailedItemMarketPurchaseLoaded", "Unexpected reason for failed item market direct purchase.");
				Singleton<AnalyticsService>.Inst.LogFunnel("item_market_direct", "cancel", "invalid_reason_id", id, new Dictionary<string, object> {
					{"reasonId", reason}
				});
			}
		}
		
		private void OnFailedDirectMarketPurchasePopupResult(GameObject go, string id, string category) {
			// The button is identified by its GameObject name matching the ButtonSetup id "yes".
			// Every other result, including cancel, is logged as a denied coin purchase.
			if (go.name == "yes") {
				// Redirect user to the coin purchase flow
				Singleton<AnalyticsService>.Inst.LogFunnel("item_market_direct", "end", "coin_purchase_started", id);
				// Starts the purchase flow by item key, with the category and id swapped into the
				// order that RequestPurchaseByItemKey takes.
				BaseController.ItemMarket.RequestPurchaseByItemKey(category, id);
			} else {
				Singleton<AnalyticsService>.Inst.LogFunnel("item_market_direct", "cancel", "coin_purchase_denied", id);
			}
		}
		
		/**
		 * Responds to an 'offer_created' or 'offer_updated' message, creating a new notification or updating an existing one with new data
		 */
		public void CreateOrUpdateNotificationForItemMarketOffer(string id, string contextPath, Context context) {
			// While the tutorial is active, offer notifications are neither shown nor tracked.
			if (TutorialState == RootView.TutorialStateType.Active) {
				return;
			}
			
			// Delete the old one first
			DeleteNotificationForItemMarketOffer(id);
			
			// theme.notifDismissable defaults to 1, so the notification is dismissable unless the
			// context sets another value, such as 0.
			bool dismissable = context.GetValueOrElse ("theme.notifDismissable", 1) == 1;
			// The "/"-prefixed context path goes with the notification.
			// OnClickNotificationForItemMarketOffer later resolves the item's
			// FrameworkResponseData as a root context path to find its marketLink.
			HUDNotificationItem item = HUDNotificationManager.AddNotification(
				"ItemMarketOffer-" + id,
				"itemmarketoffer",
				string.Empty,
				string.Empty,
				false,
				false,
				dismissable,
				true,
				0,
				"Base,Planet,Sector", 
				1, 
				Call.Make<string>(this.OnClickNotificationForItemMarketOffer, id), 
				"UIAssets/Prefabs/Platforms/HandheldDevice/ItemMarket/Handheld-ItemMarketOffer-Notification.prefab",
				string.Empty,
				"/" + contextPath,
				false
			);
			// When creation fails, nothing is tracked and no close handler is attached.
			if (item == null) {
				log.Error("Failed to instantiate an item market offer notification: ", id);
				return;
			}
			item.OnClose -= this.ResponseOnItemMarketNotificationClosed;
			item.OnClose += this.ResponseOnItemMarketNotificationClosed;
			mItemMarketOfferNotifications.Add(id, item);
		}
		
		/**
		 * This notification dialog has been closed (auto or manual), which is possible, so remove it from our tracker
		 */
		private void ResponseOnItemMarketNotificationClosed(HUDNotificationItem obj) {
			// Only the item is known here, so the dictionary is searched by value. Returning right
			// after Remove avoids continuing an enumeration of a modified Dictionary, which would
			// throw InvalidOperationException.
			foreach (KeyValuePair<string, HUDNotificationItem> pairs in mItemMarketOfferNotifications) {
				if (pairs.Value == obj) {
					mItemMarketOfferNotifications.Remove(pairs.Key);
					return;
				}
			}
		}
		
		private void OnClickNotificationForItemMarketOffer(string id) {
			HUDNotificationItem notification;
			// A missing context, a missing marketLink key or an empty value all fall back to an
			// empty link, and the market still opens with it.
			if (mItemMarketOfferNotifications.TryGetValue(id, out notification)) {
				string notificationFramewordReponseData = notification.FrameworkResponseData;
				Context notificationContext = Context.Root.Exists(notificationFramewordReponseData) as Context;

				string notificationMarketLink;
				if (notificationContext == null || !notificationContext.TryGetValue("marketLink", out notificationMarketLink) || string.IsNullOrEmpty(notificationMarketLink)) {
					notificationMarketLink = string.Empty;
				}
				
				Singleton<UIManager>.Inst.QueueDialog(new ItemMarketInitData {
					MarketLink = notificationMarketLink,
					ShowProprietor = false
				});
			} else {
				// An untracked id is logged locally and remotely before the delete call, which
				// does nothing for an id that is not in the dictionary.
				log.Error("User has clicked on a market offer notification that does not exist: ", id);
				log.Remote("ERROR.GameEventManager.OnClickNotificationForItemMarketOffer", "User has clicked on a market offer notification that does not exist.");
				DeleteNotificationForItemMarketOffer(id);
			} 			
		}
		
		#endregion
		
		#region PeakPlayNotifications
		/* Creates a notification for an activity or event in the notification center - 
		 * these can be events linked to sectors or opportunities to earn peak from the starglobe at certain levels
		 */
		public void CreateNotificationForActivity(string id, Context activityContext) {
			// Suppressed entirely during an active tutorial.
			if (this.TutorialState == RootView.TutorialStateType.Active) return;
			// Both theme flags default to 1. The second flag decides whether a click opens the
			// activity-specific dialog or the general PeakPlay dialog.
			bool dismissable = activityContext.GetValueOrElse("theme.notifDismissable", 1) == 1;
			bool peakplayDialog = activityContext.GetValueOrElse("theme.notifLinksActivitySpecificDialog", 1) == 1;
			// A repeated id replaces the earlier notification. The clear reads the id from the
			// context's "Id" key, not from the id parameter.
			if (mSectorActivityItems.ContainsKey(id)) {
				ClearNotificationForActivity(activityContext);
				log.Warn("Adding activity context that already exists to notifications. Deleting previous");
			}
			// A nonzero hideInSad means no notification is created and nothing is tracked.
			if(activityContext.GetValueOrElse("hideInSad", 0) == 0) {
				bool isEvent = activityContext.GetValueOrElse("isEvent", 0) == 1;
				HUDNotificationItem addedItem = null;
				
				// There are three variants. Civil war events include those with no tag, because
				// the tag defaults to "CivilWarEvent". Other events use a non-dismissable event
				// prefab with no click callback, and plain activities use the peak play prefab.
				if(isEvent) {
					if (activityContext.GetValueOrElse("parentEvent.type.tag", "CivilWarEvent") == "CivilWarEvent") {
						addedItem = HUDNotificationManager.AddNotification(
							"PeakPlay-" + id,
							"peakplay",
							string.Empty,
							string.Empty,
							false,
							false,
							dismissable,
							true,
							0,
							"Base,Planet,Sector",
							1,
							Call.Make(this.OnPeakPlayNotifClick, peakplayDialog, id),
							"UIAssets/Prefabs/Platforms/HandheldDevice/CivilWar/Handheld-CivilWar-Notification.prefab",
							string.Empty,
							id,
							false
						);
					} else {
						addedItem = HUDNotificationManager.AddNotification(
							"Event-" + id,
							string.Empty,
							string.Empty,
							string.Empty,
							false,
							false,
							false,
							true,
							Time.time,
							"Base,Sector,Planet",
							0,
							null,
							"UIAssets/Prefabs/UI/HUD/EventNotificationItem.prefab",
							"/instances.base." + id,
							string.Empty,
							false
						);
					}
				} else {
					addedItem = HUDNotificationManager.AddNotification(
						"PeakPlay-" + id,
						"peakplay",
						string.Empty,
						string.Empty,
						false,
						false,
						dismissable,
						true,
						0,
						"Base,Planet,Sector",
						1,
						Call.Make(this.OnPeakPlayNotifClick, peakplayDialog, id),
						"UIAssets/Prefabs/Platforms/HandheldDevice/PeakPlay/Handheld-PeakPlay-Notification.prefab",
						string.Empty,
						id,
						false
					);
				}
				// Only a successfully created item is tracked, keyed by the id parameter.
				if (addedItem != null) {
					mSectorActivityItems.Add (id, addedItem);
				}
			}
		}
		
		/// <summary>
		/// Looks up the notification by the context's "Id". An empty id is ignored silently, an
		/// untracked id is logged as an error, and a tracked item is removed and then force-closed.
		/// </summary>
		public void ClearNotificationForActivity(Context activityContext) {
			string id = activityContext.GetValueOrElse ("Id", string.Empty);
			if (!string.IsNullOrEmpty (id)) {
				if (mSectorActivityItems.ContainsKey(id)) {
					HUDNotificationItem item = mSectorActivityItems[id];
					if(item != null) {
						mSectorActivityItems.Remove(id);
						HUDNotificationManager.ForceCloseItem(item);	
					}
				} else {
					log.Error ("Attempted to remove non-existant notification[", id, "] from mSectorActivityItems");
				}
			}
		}

		public void PlayPeakPlayAudio(string audio) {
			// Skipped during an active tutorial. The sound is looked up by its bank name before it
			// is played.
			if (this.TutorialState == RootView.TutorialStateType.Active) return;
			SoundInitParams sound = Singleton<AudioEngine>.Inst.GetSoundFromBankName(audio, null);
			Singleton<AudioEngine>.Inst.Play(sound);
			
		}
		
		private void OnPeakPlayNotifClick(bool specificActivityDialog, string id) {
			// In the specific case the activity path is built from the id, so "301" gives
			// "/instances.base.PeakPlay.act.301". That dialog opens and the activity is marked
			// read against the PeakPlay controller's Id, and otherwise the general PeakPlay dialog
			// opens.
			if (specificActivityDialog) {
				string path = "/instances.base.PeakPlay.act." + id;
				this.SpawnPeakPlaySpecificActivityDialog(path, id);
				
				BaseComms.MarkRead (Singleton<RootView>.Inst.BaseControl.PeakPlay.Id, id);
			} else {
				SpawnSectorActivityDialog();
				
			}
		}

		public void ClearAllSectorActivityNotifications () {
			if (mSectorActivityItems == null || mSectorActivityItems.Count == 0) return;
			// Iterates over a copy of the keys while items are force-closed, and then drops all
			// entries at once with Clear. Null items are skipped but still cleared.
			List<String> ids = new List<string>(mSectorActivityItems.Keys);
			foreach(string id in ids) {
				HUDNotificationItem item = mSectorActivityItems [id];
				if (item != null) {
					HUDNotificationManager.ForceCloseItem (item);
				}
			}
			mSectorActivityItems.Clear ();
		}

		public void LocatePeakPlayTarget(string key, string parentContextPath) {
			// Closes all dialogs, then reads the rank and type from the context at key and asks
			// RootView to locate a fleet template with the locate key "PP:" plus the type.
			Singleton<UIManager>.Inst.CloseAll(false);
			Context c = Context.Root.Get(key);
			// The last target is no relative to the starglobe, and is defined by the parent context path
			if (!string.IsNullOrEmpty(parentContextPath)) {
				Singleton<RootView>.Inst.BaseControl.PeakPlay.SetLastTarget(key, parentContextPath);
			}
			string type = c.GetValueOrElse("type", string.Empty);
			Singleton<RootView>.Inst.LocateMissionFleet(
				c.GetValueOrElse("rank", 0),
				type,
				"PP:" + type,
				locationType: Workers.Meta.FindFleetTargetWorker.FleetLocationType.FleetTemplate
			);
		}
		
		public void SpawnPeakPlaySpecificActivityDialog(string contextStr, string actId) {
			// A missing actId is taken from the text after the last '.', so
			// "/instances.base.PeakPlay.act.301" gives "301". With no '.', LastIndexOf returns -1
			// and the whole string is used.
			if (string.IsNullOrEmpty(actId)) {
				// Get the command id from the context path
				actId = contextStr.Substring(contextStr.LastIndexOf('.') + 1);
			}
			
			Context activityContext = Context.Root.Exists(contextStr) as Context;
			// When no context exists at the path, nothing is opened.
			if (activityContext != null) {
				bool isAnEvent = activityContext.GetValueOrElse("isEvent", 0) == 1;
				if (isAnEvent) {
					string eventTypeTag = activityContext.GetValueOrElse ("parentEvent.type.tag", string.Empty);
					// Civil war events queue the war dialog under the tag "PeakPlay-Event". Any
					// other tag opens the parent event's dialog by parentEvent.Id, passing "-1"
					// when that key is absent.
					switch (eventTypeTag) {
						case "CivilWarEvent":
							Singleton<UIManager>.Inst.QueueDialog(
								"PeakPlay-Event",
								"UIAssets/Prefabs/CivilWar/CivilWar-Dialog.prefab",
								Call<GameObject>.Make<string, string>(this.OnPeakPlayEventDialogLoaded, contextStr, actId),
								RootView.LAYER_PRIMARY_DIALOGS,
								8
							);
							break;
						default:
							// Some events require that we open up their sector details. Eg - Contraband
							this.SpawnEventDialog (activityContext.GetValueOrElse ("parentEvent.Id", "-1"));
							break;
					}
				} else if (activityContext.GetValueOrElse("isSoloPeakSpend", 0) == 1) {
					// A solo peak spend activity shows the popup for its first modifier, at the
					// path suffix ".mods.0".
					this.SpawnPeakSpendPopup (contextStr + ".mods.0", contextStr);
				} else {
					string marketLink = activityContext.GetValueOrElse("marketLink", string.Empty);
					// An activity with a non-empty marketLink opens the item market at that link
					// instead of the activity dialog.
					if (!string.IsNullOrEmpty(marketLink)) {
						log.Trace("Opening Store for market: ", marketLink);
						Singleton<UIManager>.Inst.QueueDialog(new ItemMarketInitData {
							MarketLink = marketLink,
							ShowProprietor = false
						});
						return;
					}
					Singleton<UIManager>.Inst.QueueDialog(
						"PeakPlay-Activity",
						"UIAssets/Prefabs/PeakPlay/PeakPlay-ActivityDialog.prefab",
						Call<GameObject>.Make<string, string>(this.OnPeakPlayDetailsDialogLoaded, contextStr, actId),
						RootView.LAYER_PRIMARY_DIALOGS,
						8
					);
				}
			}
		}
		
		public void SpawnPeakSpendPopup(string modifierContextPath, string activityPath = "") {
			// Needs a modifier context with a non-empty "cat". The description key is built from
			// it, so cat "xp" gives "[/s.peak_spend_xp_details_popup]", which is then processed
			// against the modifier context, and the popup's result callback does nothing.
			Context modifierContext = Context.Root.Exists(modifierContextPath) as Context;
			if (modifierContext != null) {
				string cat = modifierContext.GetValueOrElse("cat", string.Empty);
				if (!string.IsNullOrEmpty(cat)) {
					string title = "[/s.peak_spend_popup_title]";
					string desc = "[/s.peak_spend_" + cat + "_details_popup]";
					desc = modifierContext.Process(desc);
					Singleton<GameEventManager>.Inst.AddPopupDialog(
						"PEAK_SPEND", 
						title,
						desc,
						GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue),
						Call<GameObject>.Make((GameObject go) => {}),
						true,
						false,
						"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab",
						RootView.LAYER_WARNING_DIALOGS,
						0,
						string.Empty
					);
				}
			}
		}
		
		// Passing in the activity specific context like /instances.base.PeakPlay.act.301
		private void OnPeakPlayDetailsDialogLoaded(GameObject dialog, string context, string activityId) {
			// When the path no longer exists, "activities" is replaced with "completedActivities",
			// so "x.activities.301" becomes "x.completedActivities.301". The rewritten path is not
			// checked again before it is set on the dialog.
			if (Context.Root.Exists(context) == null) {
				log.Warn("Attempting to load PeakPlayDetails dialog but Peak Play context not found: ", context);
				context = context.Replace("activities", "completedActivities");
			}
			dialog.SetContext(context);
			global::UIControllers.PeakPlay.PeakPlayActivityDialogController controller = dialog.GetComponent<global::UIControllers.PeakPlay.PeakPlayActivityDialogController>();
			if (controller != null && !controller.IsDisposed) {
				controller.Init(context, activityId);
				controller.OnDialogClosed -= this.AttemptDisposeTerminatedControllers;
				controller.OnDialogClosed += this.AttemptDisposeTerminatedControllers;
			}
		}
		
		private void OnPeakPlayEventDialogLoaded(GameObject dialog, string context, string activityId) {
			// Uses the same fallback as the activity dialog, but initialises the civil war dialog
			// controller with the context and activity id.
			if (Context.Root.Exists(context) == null) {
				log.Warn("Attempting to load PeakPlayDetails dialog but Peak Play context not found: ", context);
				context = context.Replace("activities", "completedActivities");
			}
			dialog.SetContext(context);
			global::UIControllers.CivilWar.WarDialogController controller = dialog.GetComponent<global::UIControllers.CivilWar.WarDialogController>();
			if (controller != null && !controller.IsDisposed) {
				controller.Init(context, activityId);
				controller.OnDialogClosed -= this.AttemptDisposeTerminatedControllers;
				controller.OnDialogClosed += this.AttemptDisposeTerminatedControllers;
			}
		}

		#endregion
		
		#region GameEvent Methods

		public void OnItemMarketOfferPanelClick(string target) {
			// There is no reference to the item market dialog in here, as doing so causes circular references to initialize. The refactor was too intensive to allow
			// for that to happen so we'll just stick with this approach, it gets the job done.
			DialogPackage item_market_package = Singleton<UIManager>.Inst.GetDialogPackageWithTag ("MarketItem");
			// The dialog is found by its "MarketItem" tag. Nothing happens when the package or
			// dialog is null or disposed, or when the dialog is some other type.
			if (item_market_package.IsNullOrDisposed () || item_market_package.Dialog.IsNullOrDisposed ()) return;
			if (item_market_package.Dialog is ItemMarketDialogController) {
				ItemMarketDialogController controller = item_market_package.Dialog as ItemMarketDialogController;
				controller.OnPanelClick (target);
			}
		}
		
		public void OnProprietorBackButtonClick() {
			// There is no reference to the item market dialog in here, as doing so causes circular references to initialize. The refactor was too intensive to allow
			// for that to happen so we'll just stick with this approach, it gets the job done.
			DialogPackage item_market_package = Singleton<UIManager>.Inst.GetDialogPackageWithTag ("MarketItem");
			// Uses the same tag lookup and guards as OnItemMarketOfferPanelClick.
			if (item_market_package.IsNullOrDisposed () || item_market_package.Dialog.IsNullOrDisposed ()) return;
			if (item_market_package.Dialog is ItemMarketDialogController) {
				ItemMarketDialogController controller = item_market_package.Dialog as ItemMarketDialogController;
				controller.OnBackToProprietorsButtonClick();
			}
		}
		
		public void PurchaseItemFromMarket(string categoryId, string itemId, int quantity = 1) {
			log.Info("Requesting market purchase. Category: ", categoryId, ", Item: ", itemId);
			ItemMarketController market = BaseController.ItemMarket;
			// Stops with a remote error when the base's ItemMarket controller is null or disposed.
			if (market.IsNullOrDisposed ()) {
				log.Remote("ERROR.GameEventManager.OnMarketItemTradeClicked", "Requested to purchase something from ItemMarket but market no longer exists");
				return;
			}
			// When nothing is claimable the request stops. An at-max error opens a confirmation
			// dialog that carries the check result, and otherwise the purchase is requested at
			// once and analytics follow.
			ItemMarketController.CanPurchaseResult purchaseCheckResult = market.CheckCanPurchase(categoryId, itemId, quantity);
			if (!purchaseCheckResult.IsAnythingClaimable) {
				log.Remote("ERROR.GameEventManager.OnMarketItemTradeClicked", "Requested to purchase something from ItemMarket but nothing is claimable.");
				return;
			}
			if (purchaseCheckResult.HasAtMaxError) {
				// Display Confirmation Popup
				Singleton<UIManager>.Inst.QueueDialog(
					"ItemMarketConfirm",
					"UIAssets/Prefabs/ItemMarket/ItemMarketPurchaseConfirmation.prefab",
					Call<GameObject>.Make<ItemMarketController.CanPurchaseResult, string, string, int>(this.OnPurchaseItemFromMarketConfirmLoaded, purchaseCheckResult, categoryId, itemId, quantity),
					RootView.LAYER_PRIORITY_WARNING_DIALOGS,
					0
				);
			} else {
				log.Info("No 'at max' errors detected, triggering purchase");
				market.RequestPurchaseItem(categoryId, itemId, quantity);
				
				// We want to send analytics here, as the action to trigger a purchase has been made.
				Context itemContext = market.CurrentContext.Exists("cat." + categoryId + ".itms." + itemId) as Context;
				if (itemContext != null) {
					string itemKey = itemContext.GetValueOrElse("key", string.Empty);

					Dictionary<string, object> giveData = new Dictionary<string, object>();
					Dictionary<string, object> takeData = new Dictionary<string, object>();
					// Contents map each type to its quantity, and costs map each type to its
					// negated quantity, so a cost of 50 becomes -50. Each type must appear once
					// per list, because Dictionary.Add throws on a repeated key.
					ContextList contentsCtxList = itemContext.Get("contents") as ContextList;
					foreach (object obj in contentsCtxList.GetValueIterator()) {
						Context itemCtx = (Context)obj;
						giveData.Add (itemCtx.GetValueOrElse("type.type", string.Empty), itemCtx.GetValueOrElse("quantity", 0));
					}
					ContextList allCostCtxList = itemContext.Get("allCost") as ContextList;
					foreach (object obj in allCostCtxList.GetValueIterator()) {
						Context itemCtx = (Context)obj;
						takeData.Add (itemCtx.GetValueOrElse("type.type", string.Empty), itemCtx.GetValueOrElse("quantity", 0) * -1);
					}
					StoreFlowAnalyticsManager.AnalyticsPurchaseData marketPurchaseAnalytics = new StoreFlowAnalyticsManager.AnalyticsPurchaseData(
						itemKey,
						giveData,
						takeData,
						quantity
					);
					Singleton<StoreFlowAnalyticsManager>.Inst.PerformPurchaseWithinDialog (marketPurchaseAnalytics);
				} else {
					log.Remote("ERROR.GameEventManager.OnMarketItemTradeClicked", "Failed to get context data for purchase item, so no analytics was sent");
				}
				
			}
		}

		private void OnPurchaseItemFromMarketConfirmLoaded(GameObject dialog, ItemMarketController.CanPurchaseResult purchaseCheckResult, string categoryId, string itemId, int quantity) {
			// Passes the check's at-max errors and contents, along with the purchase parameters,
			// to the confirmation popup.
			ItemMarketConfirmationPopup controller = dialog.GetComponent<ItemMarketConfirmationPopup>();
			controller.Init(purchaseCheckResult.AtMaxErrors, purchaseCheckResult.Contents, categoryId, itemId, quantity); 
		}

		public void OnItemConsCostClick(string target) {
			log.Trace("OnItemConsCostClick: ", target);
			// Queues the consumable cost popup on the primary sub-dialog layer, and the clicked
			// target is bound for the load callback.
			Singleton<UIManager>.Inst.QueueDialog(
				"ItemConsCost",
				"UIAssets/Prefabs/ItemMarket/ConsumableCostPopupDialog.prefab",
				Call<GameObject>.Make<string>(this.OnConsCostPopupLoaded, target),
				RootView.LAYER_PRIMARY_SUB_DIALOGS, //Same as Inventory Recipes
				6  //Same as Inventory Recipes
			);
		}

		/*
		 * Receives the ItemMarketConsCostPopupController and instructs it to display
		 * the consumable cost for the clicked target.
		 */
		public void OnConsCostPopupLoaded(GameObject dialog, string target)
		{
			// Init is skipped when the component is missing or disposed.
			ItemMarketConsCostPopupController controller = dialog.GetComponent<ItemMarketConsCostPopupController>();
			if (controller != null && !controller.IsDisposed) {
				controller.Init(target);
			}
		}

		#endregion
	}
}
