/*
 * Turns parsed server event tokens for purchases, claimed prizes, licensed content, engagement
 * rewards and discovered recipes into HUD notifications, player feed entries and item splashes.
 * Each handler reads its own token layout, where index 3 is usually the prize type and index 4 the
 * quantity. It then looks up the prize's definition under "objects.<type>" and picks text
 * templates by the definition's "tag" and the quantity. isRead gates the on-screen notification
 * and splash, and isFeedEvent gates the feed entry. Templates that take parameters read them from
 * the shared Context.Scratch, so the "i0"/"s0" values must be written just before each Process
 * call.
 */
using System.Linq;
using Game.Entity;
using Game.UIControllers.PlayerFeed;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using System;
using Game.Controllers.Base;
using Lib.Engine.UIManagement;
using Game.UIControllers.Crafting.Web;
using Game.Controllers;

namespace Game.UIControllers
{
	public partial class GameEventManager : Singleton<GameEventManager>
	{
		/// <summary>
		/// Maps a prize definition's tag to the action run when its notification or feed entry is
		/// clicked. Unlisted tags return null, which leaves the entry with no click action. For
		/// example, a "Blueprint" whose context has type "Drill" gives a call with "objects.Drill",
		/// and a "Module" or "GoldMine" gives a call with the prize instance id.
		/// </summary>
		private Call GetDefaultNotificationClickCallback(string tag, string prizeInstanceId, Context con)
		{
			switch (tag)
			{
				case "Blueprint":		return Call.Make<string>(OnBlueprintNotificationClick, "objects." + con.GetValueOrElse("type", string.Empty));
				case "MysteryBox":      return Call.Make<string, string>(SpawnMysteryUnboxingPopup, prizeInstanceId, "notification");
				case "Consumable":
				case "PersistentComponent":
				case "PersistentWeapon": return Call.Make<string>(OnCraftingCompleteClick, con.GetValueOrElse("invCategory", string.Empty));
				case "Hull":			return Call.Make(OnConstructionCompleteClick);
				case "GoldMine":
				case "Module":			return Call.Make<string>(OnClosePlayerSettingsAndLocateModule, prizeInstanceId);
				default:				return null;
			}
		}

		/// <summary>
		/// Produces feed entries only, never HUD notifications, so isRead and timestamp play no
		/// part. It needs at least four tokens and returns silently with fewer. Token 4 is the
		/// quantity and token 5 overrides the feed category.
		/// </summary>
		private void CreatePersistentNotifBlackMarket(string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
		{
			if(eventTokens.Length < 4)
				return;

			// Quantity defaults to 1 when token 4 is absent. If token 4 is present but not
			// numeric, int.TryParse sets quantity to 0, which still takes the single-item text
			// because only quantity > 1 chooses the multiple templates.
			int quantity = 1;
			if(eventTokens.Length > 4)
				int.TryParse(eventTokens[4], out quantity);

			// Persistent purchase black market events only currently generate feed data
			if(isFeedEvent)
			{
				string categoryName = "BlackMarket";
				if(eventTokens.Length > 5)
					categoryName = eventTokens[5];

				string prizeTypeContextPath = StringUtil.EmptyStringBuilder.Append("/objects.").Append(eventTokens[3]).ToString();
				// An unknown prize type makes Exists return something that is not a Context, so
				// the whole feed entry is skipped.
				Context prizeContext = Context.Root.Exists(prizeTypeContextPath) as Context;
				Call notifClickAction = null;
				if(prizeContext != null)
				{
					string prizeTag = prizeContext.GetValueOrElse("tag", string.Empty);
					string feedString = string.Empty;
					if(prizeTag == "Consumable")
					{
						string invCategory = prizeContext.GetValueOrElse("invCategory", string.Empty);
						string partName = string.Empty;
						string partCategory = string.Empty;
						// Both branches read the name the same way; only "Part" also sets a
						// category suffix, which the template receives through s1.
						switch (invCategory)
						{
							case "Part":
								partName = prizeContext.Process(prizeContext.GetValueOrElse("nameAndLevel", string.Empty));
								partCategory = " [/s.consumable_part_name]";
								break;
							default:
								partName = prizeContext.Process(prizeContext.GetValueOrElse("nameAndLevel", string.Empty));
								break;
						}

						// s1 is written on every consumable path, including as an empty string, so
						// a suffix left by an earlier Part purchase does not leak into the text
						// for a different item.
						Context.Scratch["s0"] = partName;
						Context.Scratch["s1"] = partCategory;
						if(quantity > 1)
						{
							Context.Scratch["i0"] = quantity;
							feedString = Context.Scratch.Process("[/s.feed_blackMarketPurchaseTokenMultiple]");
						}
						else
						{
							feedString = Context.Scratch.Process("[/s.feed_blackMarketPurchaseToken]");
						}

						// Only inventory-type consumables open the crafting inventory tab, and
						// "Upgrade" opens construction. Any other category leaves notifClickAction
						// null, so the feed row is not clickable.
						switch (invCategory)
						{
							case "Part":
							case "Pattern":
							case "Core":
								notifClickAction = Call.Make<CraftingDialog.OPEN_TO_TAB, string>(SpawnCraftingDialog, CraftingDialog.OPEN_TO_TAB.INVENTORY, string.Empty);
								break;
							case "Upgrade":
								notifClickAction = Call.Make(OnConstructionCompleteClick);
								break;
						}

						FeedManager.AddFeedData(categoryName, feedString, timestampLong, notifClickAction);
					}
					else
					{
						// Non-consumables share the hull purchase templates. The single case
						// processes the template against the prize context itself, so no scratch
						// values are needed.
						if(quantity > 1)
						{
							Context.Scratch["i0"] = quantity;
							Context.Scratch["s0"] = prizeContext.GetValueOrElse("nameAndLevel", string.Empty);
							feedString = Context.Scratch.Process("[/s.feed_blackMarketPurchaseHullMultiple]");
						}
						else
						{
							feedString = prizeContext.Process("[/s.feed_blackMarketPurchaseHull]");
						}

						// Only hulls and blueprints whose blueprintTypeStr is "Form" get a click
						// action. Other prize tags produce a feed row with a null action.
						if(prizeTag == "Hull")
						{
							notifClickAction = Call.Make(OnConstructionCompleteClick);
						}
						else if(prizeTag == "Blueprint" && prizeContext.GetValueOrElse("blueprintTypeStr", string.Empty) == "Form")
						{
							notifClickAction = Call.Make(OnConstructionCompleteClick);
						}

						FeedManager.AddFeedData(categoryName, feedString, timestampLong, notifClickAction);
					}
				}
			}

			// It doesn't create any notifications due to being only feed items
		}

		/// <summary>
		/// Handles an item bought from the market. It needs at least six tokens: type, quantity and
		/// instance id at indexes 3 to 5. Fewer tokens throw IndexOutOfRangeException, and a
		/// non-numeric quantity makes int.Parse throw FormatException. An unknown prize type
		/// produces nothing at all.
		/// </summary>
		private void CreatePersistentNotifMarketItemPurchased(string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
		{
			string prizeType = eventTokens[3];
			int quantity = int.Parse(eventTokens[4]);
			string prizeInstanceId = eventTokens[5];
			bool isBlueprint = false;
			string notifUpper = string.Empty;
			string notifLower = string.Empty;
			string prizeTypeContextPath = "objects." + prizeType;
			Context prizeTypeContext = Context.Root.Exists(prizeTypeContextPath) as Context;
			if(prizeTypeContext != null)
			{
				string tag = prizeTypeContext.GetValueOrElse("tag", string.Empty);

				// Blueprints use their own upper and lower text and are remembered through
				// isBlueprint so the feed picks the blueprint string. Other items get the generic
				// purchased line plus a quantity-aware lower line.
				if (tag == "Blueprint")
				{
					isBlueprint = true;
					notifUpper = prizeTypeContext.Process("[/s.notification_BlueprintComplete_upper]");
					notifLower = prizeTypeContext.Process("[/s.notification_Blueprint_lower]");
				}
				else
				{
					notifUpper = Context.Root.Process("[/s.notification_ItemMarketPurchased_upper]");
					if (quantity > 1)
					{
						Context.Scratch["i0"] = quantity;
						Context.Scratch["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
						notifLower = Context.Scratch.Process("[/s.notification_ItemMarketPurchased_lower_multi]");
					}
					else
					{
						notifLower = prizeTypeContext.Process("[/s.notification_ItemMarketPurchased_lower]");
					}
				}

				Call notifClickAction = GetDefaultNotificationClickCallback(tag, prizeInstanceId, prizeTypeContext);
				
				// Unread mystery boxes get a HUD notification tied to the matching live
				// MysteryBoxController, looked up by instance id. If that controller is not alive,
				// no notification is shown. Every other unread prize gets a splash instead of a
				// HUD notification.
				if (!isRead)
				{
					if(tag == "MysteryBox")
					{
						MysteryBoxController mysteryBox = Singleton<RootView>.Inst.BaseControl.FindObj<MysteryBoxController>(prizeInstanceId);
						if(Disposable.IsAlive(mysteryBox))
						{
							HUDNotificationItem notif = HUDNotificationManager.AddNotification(
								"Blueprint", 
								"IMPurchased_" + prizeInstanceId, 
								notifUpper,
								notifLower,
								true, true, true, true, timestamp,
								"Base,Planet,Sector", 2,
								notifClickAction, "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab", prizeTypeContextPath);
							// Handing the notification to the controller links the box object with
							// its notification entry.
							mysteryBox.SetNotification(notif);
						}
					}
					
					if (tag != "MysteryBox")
					{
						DisplayGenericItemSplash(prizeTypeContext, prizeTypeContextPath, quantity);
					}
				}

				// The feed reuses the click action from the tag mapping. The multi case sets i0
				// and s0 on Scratch before processing, for example i0 = 3 and s0 = the item's
				// nameAndLevel.
				if (isFeedEvent)
				{
					if (isBlueprint)
					{
						FeedManager.AddFeedData("ItemMarketPurchased", prizeTypeContext.Process("[/s.feed_BlueprintComplete]"), timestampLong, notifClickAction, prizeTypeContextPath);
					}
					else if(quantity > 1)
					{
						Context feedCon = Context.Scratch;
						feedCon["i0"] = quantity;
						feedCon["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
						FeedManager.AddFeedData("ItemMarketPurchased", feedCon.Process("[/s.feed_itemMarketPurchaseCompleteMulti]"), timestampLong, notifClickAction, prizeTypeContextPath);
					}
					else
					{
						FeedManager.AddFeedData("ItemMarketPurchased", prizeTypeContext.Process("[/s.feed_itemMarketPurchaseComplete]"), timestampLong, notifClickAction, prizeTypeContextPath);
					}
				}
			}
		}

		/// <summary>
		/// Handles an engagement reward claim. It needs at least eight tokens: type, quantity,
		/// campaign id, engagement id and text theme at indexes 3 to 7. The notification id joins
		/// campaign and engagement, for example "EngagementClaimed_c1_e7".
		/// </summary>
		private void CreatePersistentNotifClaimedEngagementContent(string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
		{
			string prizeType = eventTokens[3];
			int quantity = int.Parse(eventTokens[4]);
			string campaignId = eventTokens[5];
			string engagementId = eventTokens[6];
			string theme = eventTokens[7];

			string notifId = StringUtil.EmptyStringBuilder.Append("EngagementClaimed_").Append(campaignId).Append('_').Append(engagementId).ToString();

			// The theme's entries hold the template strings. An unknown theme name falls back to
			// the ENG_TXT_THM_DEFAULT entry, so every claim gets some wording.
			Context themes = Context.Root.Get("dialog.engagementTextTheme");
			Context themeCon = themes.Exists(theme) as Context;
			if(themeCon == null)
			{
				themeCon = themes.Get("ENG_TXT_THM_DEFAULT");
			}

			FeedAndNotifGenericClaimedStrings textStrings = new FeedAndNotifGenericClaimedStrings()
			{
				NotifFirstLine = themeCon.GetValueOrElse("awardNotifUpper", string.Empty),
				NotifSecondLineMulti = themeCon.GetValueOrElse("awardNotifLowerMulti", string.Empty),
				NotifSecondLineSingle = themeCon.GetValueOrElse("awardNotifLowerSingle", string.Empty),
				NotifSecondLineBlueprint = themeCon.GetValueOrElse("awardNotifLowerBlueprint", string.Empty),
				FeedCoins = themeCon.GetValueOrElse("awardFeedCoins", string.Empty),
				FeedBlueprintComplete = themeCon.GetValueOrElse("awardFeedBlueprintFull", string.Empty),
				FeedBlueprintPiece = themeCon.GetValueOrElse("awardFeedBlueprintPiece", string.Empty),
				FeedBlueprintPieces = themeCon.GetValueOrElse("awardFeedBlueprintPieces", string.Empty),
				FeedMulti = themeCon.GetValueOrElse("awardFeedMulti", string.Empty),
				FeedSingle = themeCon.GetValueOrElse("awardFeedSingle", string.Empty)
			};

			// The campaign id is passed in the instance id slot, so any mystery box lookup and
			// Module click action inside the shared handler use the campaign id.
			CreatePersistentNotifGenericClaimed(isRead, isFeedEvent, timestamp, timestampLong, prizeType, quantity, campaignId, notifId, textStrings);

			// The shared handler does not show splashes, so this caller adds the splash for unread
			// claims of any prize except mystery boxes.
			if(!isRead)
			{
				string prizeTypeContextPath = "objects." + prizeType;
				Context prizeTypeContext = Context.Root.Exists(prizeTypeContextPath) as Context;
				if(prizeTypeContext != null)
				{
					if(prizeTypeContext.GetValueOrElse("tag", string.Empty) != "MysteryBox")
					{
						DisplayGenericItemSplash(prizeTypeContext, prizeTypeContextPath, quantity);
					}
				}
			}
		}

		/// <summary>
		/// Handles a purchased market package. The theme token picks notification and feed
		/// templates under "dialog.marketItemPurchTheme", and an unknown theme logs a warning and
		/// uses PRCH_ITM_NOTIF_DEFAULT. Quantity defaults to 1, and a non-numeric token 5 gives 0.
		/// Neither the notification nor the feed entry gets a click action.
		/// </summary>
		private void CreatePersistentNotifMarketPackagePurchased(string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
		{
			string prizeType = eventTokens[3];
			string purchThemeStr = eventTokens[4];
			int quantity = 1;
			if(eventTokens.Length > 5)
				int.TryParse(eventTokens[5], out quantity);

			string prizeTypeContextPath = "objects." + prizeType;
			Context prizeTypeContext = Context.Root.Exists(prizeTypeContextPath) as Context;
			Context purchThemeContext = Context.Root.Exists("dialog.marketItemPurchTheme." + purchThemeStr) as Context;
			if(purchThemeContext == null)
			{
				log.Warn("Unable to find purchase theme \"", purchThemeStr, "\" using default instead");
				purchThemeContext = Context.Root.Get("dialog.marketItemPurchTheme.PRCH_ITM_NOTIF_DEFAULT");
			}

			// The theme is resolved before this check, so an unknown prize type still logs the
			// theme warning before warning again and returning.
			if(prizeTypeContext == null)
			{
				log.Warn("Unknown feature item: ", prizeType);
				return;
			}

			if(!isRead)
			{
				// The timestamp is part of the id, so repeated purchases of the same package and
				// theme produce separate notifications instead of sharing one id.
				string notifId = StringUtil.EmptyStringBuilder.Append("ItemMarketPackPurchased_").Append(prizeType).Append('_').Append(purchThemeStr).Append('_').Append(timestamp).ToString();
				string notifFirstLine = prizeTypeContext.Process(purchThemeContext.GetValueOrElse("notifFirstLine", string.Empty));
				string notifSecondLine = prizeTypeContext.Process(purchThemeContext.GetValueOrElse("notifSecondLine", string.Empty));
				string prefab = purchThemeContext.GetValueOrElse("prefab", "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab");

				// For several packs, the already-processed line becomes s0 of a wrapping template
				// with i0 as the count. For example, quantity 2 wraps the themed second line with
				// the count 2. The feed text below is wrapped the same way.
				if(quantity > 1)
				{
					Context.Scratch["s0"] = notifSecondLine;
					Context.Scratch["i0"] = quantity;
					notifSecondLine = Context.Scratch.Process("[/s.item_market_multiple_pack_feed_string]");
				}

				HUDNotificationManager.AddNotification("Blueprint", notifId, notifFirstLine, notifSecondLine, true, false, true, false, timestamp, "Base,Planet,Sector", 2, null, prefab, prizeTypeContextPath);
			}

			if(isFeedEvent)
			{
				string feedString = prizeTypeContext.Process(purchThemeContext.GetValueOrElse("feedItemStr", string.Empty));

				if(quantity > 1)
				{
					Context.Scratch["s0"] = feedString;
					Context.Scratch["i0"] = quantity;
					feedString = Context.Scratch.Process("[/s.item_market_multiple_pack_feed_string]");
				}

				FeedManager.AddFeedData("ItemMarketPurchased", feedString, timestampLong, null, prizeTypeContextPath);
			}
		}

		/// <summary>
		/// Handles claimed licensed content by filling the shared claimed handler with fixed
		/// template keys. It needs six tokens, and a seventh, if present, supplies a credits value.
		/// Without it the id ends in an underscore, for example "DLCPurchased_pack1_".
		/// </summary>
		private void CreatePresistentNotifClaimedLicensedContentSimple(string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
		{
			string prizeType = eventTokens[3];
			int quantity = int.Parse(eventTokens[4]);
			string licensedId = eventTokens[5];
			
			string credits = string.Empty;
			if(eventTokens.Length >= 7)
			{
				credits = eventTokens[6];
			}
			
			string notifId = StringUtil.EmptyStringBuilder.Append("DLCPurchased_").Append(licensedId).Append('_').Append(credits).ToString();

			FeedAndNotifGenericClaimedStrings textStrings = new FeedAndNotifGenericClaimedStrings()
			{
				NotifFirstLine = "[/s.notification_DLCAwarded_upper]",
				NotifSecondLineMulti = "[/s.notification_EventPrizeWon_lower_multi]",
				NotifSecondLineSingle = "[/s.notification_Blueprint_lower]",
				NotifSecondLineBlueprint = "[/s.notification_Blueprint_lower]",
				FeedCoins = "[/s.feed_DLCAwarded_coins]",
				FeedBlueprintComplete = "[/s.feed_DLCAwarded_BlueprintFull]",
				FeedBlueprintPiece = "[/s.feed_DLCAwarded_SingleBlueprintPiece]",
				FeedBlueprintPieces = "[/s.feed_DLCAwarded_BlueprintPieces]",
				FeedMulti = "[/s.feed_DLCAwarded_multi]",
				FeedSingle = "[/s.feed_DLCAwarded]",
			};

			CreatePersistentNotifGenericClaimed(isRead, isFeedEvent, timestamp, timestampLong, prizeType, quantity, licensedId, notifId, textStrings);
		}

		/// <summary>
		/// Builds the HUD notification and feed entry for any claimed prize from caller-supplied
		/// templates. The upper line is processed against the root context, so it cannot use prize
		/// fields. The lower line and the feed text are processed against the prize or against
		/// Scratch. Invalid template sets are reported remotely and produce nothing.
		/// </summary>
		private void CreatePersistentNotifGenericClaimed(bool isRead, bool isFeedEvent, float timestamp, long timestampLong, string prizeType, int quantity, 
			string prizeInstanceId, string notifId, FeedAndNotifGenericClaimedStrings textStrings, string prefabName = "UIAssets/Prefabs/UI/HUD/NotificationDLCClaim.prefab")
		{
			if(!textStrings.IsValid)
			{
				log.Remote("ERROR.GameEventManager.CreatePersistentNotifClaimed", "Claimed strings are not valid");
				return;
			}

			string notifUpper = string.Empty;
			string notifLower = string.Empty;
			string prizeTypeContextPath = "objects." + prizeType;
			Context prizeTypeContext = Context.Root.Exists(prizeTypeContextPath) as Context;
			if(prizeTypeContext != null)
			{
				string tag = prizeTypeContext.GetValueOrElse("tag", string.Empty);

				notifUpper = Context.Root.Process(textStrings.NotifFirstLine);

				bool isBlueprint = false;
				if(tag == "Blueprint")
				{
					isBlueprint = true;
					notifLower = prizeTypeContext.Process(textStrings.NotifSecondLineBlueprint);
				}
				else if(quantity > 1)
				{
					Context.Scratch["i0"] = quantity;
					Context.Scratch["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
					notifLower = Context.Scratch.Process(textStrings.NotifSecondLineMulti);
				}
				else
				{
					notifLower = prizeTypeContext.Process(textStrings.NotifSecondLineSingle);
				}

				// A HUD notification is shown only when unread, and not for a mystery box arriving
				// as a feed event. An unread mystery box that is not a feed event still gets the
				// notification, attached to its controller below.
				bool isMysteryBox = tag == "MysteryBox";
				bool displayNotif = !isRead;
				displayNotif = displayNotif && (!isMysteryBox || !isFeedEvent);
				Call notifClickAction = GetDefaultNotificationClickCallback(tag, prizeInstanceId, prizeTypeContext);
				if (displayNotif)
				{
					HUDNotificationItem notifItem =
						HUDNotificationManager.AddNotification(
							"Blueprint",
							notifId,
							notifUpper,
							notifLower,
							true, false, true, false, timestamp,
							"Base,Planet,Sector", 2,
							notifClickAction, prefabName, prizeTypeContextPath);
					if(tag == "MysteryBox")
					{
						MysteryBoxController mysteryBox = Singleton<RootView>.Inst.BaseControl.FindObj<MysteryBoxController>(prizeInstanceId);
						if(Disposable.IsAlive(mysteryBox))
						{
							mysteryBox.SetNotification(notifItem);
						}
					}
				}

				// For mystery boxes, the feed click opens crafting by the box's invCategory
				// instead of the unboxing popup chosen by the tag mapping. Because this replaces
				// the local after the HUD notification was created, the notification keeps the
				// original action.
				if (isFeedEvent)
				{
					if (isMysteryBox)
					{
						notifClickAction = Call.Make<string>(OnCraftingCompleteClick, prizeTypeContext.GetValueOrElse("invCategory", string.Empty));
					}

					// Coin prizes go to the "PurchaseCoins" category and their template receives
					// only i0, the amount.
					if (tag == "Coins")
					{
						Context feedCon = Context.Scratch;
						feedCon["i0"] = quantity;
						string feedString = feedCon.Process(textStrings.FeedCoins);
						FeedManager.AddFeedData("PurchaseCoins", feedString, timestampLong, notifClickAction, prizeTypeContextPath);
					}
					else if (isBlueprint)
					{
						// A blueprint counts as complete when the quantity reaches its "pieces"
						// count. With pieces = 5, a quantity of 5 or more uses the complete text,
						// 1 uses the single-piece text, and 3 uses the pieces text with i0 = 3. A
						// definition without "pieces" defaults to 0, so any non-negative quantity
						// counts as complete.
						if (quantity >= prizeTypeContext.GetValueOrElse("pieces", 0))
						{
							FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process(textStrings.FeedBlueprintComplete), timestampLong, notifClickAction, prizeTypeContextPath);
						}
						else if (quantity == 1)
						{
							FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process(textStrings.FeedBlueprintPiece), timestampLong, notifClickAction, prizeTypeContextPath);
						}
						else
						{
							Context feedCon = Context.Scratch;
							feedCon["i0"] = quantity;
							feedCon["s0"] = prizeTypeContext.Process("[nameAndLevel]");
							string feedString = feedCon.Process(textStrings.FeedBlueprintPieces);
							FeedManager.AddFeedData("EventPrizeWon", feedString, timestampLong, notifClickAction, prizeTypeContextPath);
						}
					}
					else if (quantity > 1)
					{
						Context feedCon = Context.Scratch;
						feedCon["i0"] = quantity;
						feedCon["s0"] = prizeTypeContext.Process("[nameAndLevel]");
						string feedString = feedCon.Process(textStrings.FeedMulti);
						FeedManager.AddFeedData("EventPrizeWon", feedString, timestampLong, notifClickAction, prizeTypeContextPath);
					}
					else
					{
						FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process(textStrings.FeedSingle), timestampLong, notifClickAction, prizeTypeContextPath);
					}
				}
			}
		}

		/// <summary>
		/// Handles an event prize award. It needs six tokens: type, quantity and instance id at
		/// indexes 3 to 5. Unlike the purchase handler, unread mystery boxes always get a HUD
		/// notification, attached to their live controller if one is found, while other prizes get
		/// both the notification and a splash.
		/// </summary>
		private void CreatePresistentNotifEventSimple(string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
		{
			string prizeType	= eventTokens[3];
			int quantity		= int.Parse(eventTokens[4]);
			string prizeInstanceId = eventTokens[5];

			bool isBlueprint = false;
			string notifUpper = string.Empty;
			string notifLower = string.Empty;
			string prizeTypeContextPath = "objects." + prizeType;
			Context prizeTypeContext = Context.Root.Exists(prizeTypeContextPath) as Context;
			if(prizeTypeContext != null)
			{
				string tag = prizeTypeContext.GetValueOrElse("tag", string.Empty);

				if (tag == "Blueprint")
				{
					isBlueprint = true;
					notifUpper = prizeTypeContext.Process("[/s.notification_EventBlueprintComplete_upper]");
					notifLower = prizeTypeContext.Process("[/s.notification_Blueprint_lower]");
				}
				else
				{
					notifUpper = Context.Root.Process("[/s.notification_EventPrizeWon_upper]");
					if (quantity > 1)
					{
						Context.Scratch["i0"] = quantity;
						Context.Scratch["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
						notifLower = Context.Scratch.Process("[/s.notification_EventPrizeWon_lower_multi]");
					}
					else
					{
						// The single non-blueprint lower line reuses the blueprint lower template,
						// processed against the prize context.
						notifLower = prizeTypeContext.Process("[/s.notification_Blueprint_lower]");
					}
				}

				Call notifClickAction = GetDefaultNotificationClickCallback(tag, prizeInstanceId, prizeTypeContext);
				
				if (!isRead)
				{
					HUDNotificationItem notifItem =
						HUDNotificationManager.AddNotification(
							"Blueprint",
							"EPReward_" + prizeInstanceId,
							notifUpper,
							notifLower,
							true, false, true, false, timestamp,
							"Base,Planet,Sector", 2,
							notifClickAction,
							"UIAssets/Prefabs/UI/HUD/NotificationEventPrize.prefab", prizeTypeContextPath);
					
					if(tag == "MysteryBox")
					{
						MysteryBoxController mysteryBox = Singleton<RootView>.Inst.BaseControl.FindObj<MysteryBoxController>(prizeInstanceId);
						if(Disposable.IsAlive(mysteryBox))
						{
							mysteryBox.SetNotification(notifItem);
						}
					}

					if(tag != "MysteryBox")
					{
						DisplayGenericItemSplash(prizeTypeContext, prizeTypeContextPath, quantity);
					}
				}

				if (isFeedEvent)
				{
					// Mystery box feed entries here are not clickable; the HUD notification
					// created above keeps its click action.
					if(tag == "MysteryBox")
					{
						notifClickAction = null;
					}

					// The blueprint order differs from the shared claimed handler. Quantity > 1 is
					// tested before the single-piece case, so a quantity of 0 with pieces = 4
					// falls to the single-piece text here.
					if(isBlueprint)
					{
						if (quantity >= prizeTypeContext.GetValueOrElse("pieces", 0))
						{
							FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process("[/s.feed_EventPrizeBlueprintComplete]"), timestampLong, notifClickAction, prizeTypeContextPath);
						}
						else if(quantity > 1)
						{
							Context.Scratch["i0"] = quantity;
							Context.Scratch["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
							FeedManager.AddFeedData("EventPrizeWon", Context.Scratch.Process("[/s.feed_EventPrizeBlueprintPieces]"), timestampLong, notifClickAction, prizeTypeContextPath);
						}
						else
						{
							FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process("[/s.feed_EventPrizeBlueprintPiece]"), timestampLong, notifClickAction, prizeTypeContextPath);
						}
					}
					else if(quantity > 1)
					{
						Context.Scratch["i0"] = quantity;
						Context.Scratch["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
						FeedManager.AddFeedData("EventPrizeWon", Context.Scratch.Process("[/s.feed_EventPrizeWon_quantity]"), timestampLong, notifClickAction, prizeTypeContextPath);
					}
					else
					{
						FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process("[/s.feed_EventPrizeWon]"), timestampLong, notifClickAction, prizeTypeContextPath);
					}
				}
			}
		}

		/// <summary>
		/// Handles a claimed prize, with the same token needs and notification id scheme as event
		/// prizes. For blueprints, the upper line distinguishes a complete blueprint (quantity
		/// &gt;= pieces) from a single piece. It can also add one share-code notification and
		/// suppresses the splash while a tutorial is running.
		/// </summary>
		private void CreatePresistentNotifPrizeClaimedSimple(string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
		{
			string prizeType = eventTokens[3];
			int quantity = int.Parse(eventTokens[4]);
			string prizeInstanceId = eventTokens[5];

			bool isBlueprint = false;
			string notifUpper = string.Empty;
			string notifLower = string.Empty;
			string prizeTypeContextPath = "objects." + prizeType;
			Context prizeTypeContext = Context.Root.Exists(prizeTypeContextPath) as Context;
			if(prizeTypeContext != null)
			{
				string tag = prizeTypeContext.GetValueOrElse("tag", string.Empty);

				if (tag == "Blueprint")
				{
					isBlueprint = true;
					if (quantity >= prizeTypeContext.GetValueOrElse("pieces", 0))
					{
						notifUpper = prizeTypeContext.Process("[/s.notification_BlueprintPriceClaimed_upper]");
					}
					else
					{
						notifUpper = prizeTypeContext.Process("[/s.notification_BlueprintPiece_upper]");
					}
					notifLower = prizeTypeContext.Process("[/s.notification_Blueprint_lower]");
				}
				else
				{
					notifUpper = Context.Root.Process("[/s.notification_PriceClaimed_upper]");
					if (quantity > 1)
					{
						Context.Scratch["i0"] = quantity;
						Context.Scratch["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
						notifLower = Context.Scratch.Process("[/s.notification_EventPrizeWon_lower_multi]");
					}
					else
					{
						notifLower = prizeTypeContext.Process("[/s.notification_Blueprint_lower]");
					}
				}

				Call notifClickAction = GetDefaultNotificationClickCallback(tag, prizeInstanceId, prizeTypeContext);
				
				if (!isRead)
				{
					HUDNotificationItem notifItem =
						HUDNotificationManager.AddNotification(
							"Blueprint",
							"EPReward_" + prizeInstanceId,
							notifUpper,
							notifLower,
							true, false, true, false, timestamp,
							"Base,Planet,Sector", 2,
							notifClickAction, "UIAssets/Prefabs/UI/HUD/NotificationEventPrize.prefab", prizeTypeContextPath);
					
					if(tag == "MysteryBox")
					{
						MysteryBoxController mysteryBox = Singleton<RootView>.Inst.BaseControl.FindObj<MysteryBoxController>(prizeInstanceId);
						if(Disposable.IsAlive(mysteryBox))
						{
							mysteryBox.SetNotification(notifItem);
						}
					}

					// The share-code notification needs exactly eight tokens with token 6 equal to
					// "1". Token 7 is parsed when the click call is built, so a non-numeric value
					// throws here, before the notification is added.
					if(eventTokens.Length == 8)
					{
						if(eventTokens[6] == "1")
						{
							// mShareCodeNotifShown is set once the notification is added, and this
							// method adds it only while the flag is false. It therefore appears at
							// most once while that field stays set, however many qualifying claims
							// arrive.
							if(!mShareCodeNotifShown)
							{
								HUDNotificationManager.AddNotification(
									"Social",
									"EPReward_" + prizeInstanceId,
									Context.Root.Process("[/s.notification_PriceClaimed_notif_upper]"),
									Context.Root.Process("[/s.notification_PriceClaimed_notif_lower]"),
									true, false, true, false, timestamp,
									"Base,Planet,Sector", 2,
									Call.Make<string, int>(OnSocialPrizeClaimedCompleteClick, prizeTypeContextPath, int.Parse(eventTokens[7])),
									"GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab", string.Empty);
								mShareCodeNotifShown = true;
							}
						}
					}

					// Splashes are shown only while the tutorial state is Inactive, so prizes
					// claimed during a tutorial get only the HUD notification and feed entry.
					if(tag != "MysteryBox" && TutorialState == RootView.TutorialStateType.Inactive)
					{
						DisplayGenericItemSplash(prizeTypeContext, prizeTypeContextPath, quantity);
					}
				}

				if (isFeedEvent)
				{
					if(isBlueprint)
					{
						if (quantity >= prizeTypeContext.GetValueOrElse("pieces", 0))
						{
							FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process("[/s.feed_PrizeBlueprintComplete]"), timestampLong, notifClickAction, prizeTypeContextPath);
						}
						else if(quantity > 1)
						{
							Context.Scratch["i0"] = quantity;
							Context.Scratch["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
							FeedManager.AddFeedData("EventPrizeWon", Context.Scratch.Process("[/s.feed_PrizeBlueprintPieces]"), timestampLong, notifClickAction, prizeTypeContextPath);
						}
						else
						{
							FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process("[/s.feed_PrizeBlueprintPiece]"), timestampLong, notifClickAction, prizeTypeContextPath);
						}
					}
					else if(quantity > 1)
					{
						Context.Scratch["i0"] = quantity;
						Context.Scratch["s0"] = prizeTypeContext.GetValueOrElse("nameAndLevel", string.Empty);
						FeedManager.AddFeedData("EventPrizeWon", Context.Scratch.Process("[/s.feed_PrizeWon_quantity]"), timestampLong, notifClickAction, prizeTypeContextPath);
					}
					else
					{
						FeedManager.AddFeedData("EventPrizeWon", prizeTypeContext.Process("[/s.feed_PrizeWon]"), timestampLong, notifClickAction, prizeTypeContextPath);
					}
				}
			}
		}

		/// <summary>
		/// Click handler for the share-code notification. It queues the accepted-code dialog, and
		/// the callback initializes the dialog's controller with the captured prize path and
		/// quantity once the prefab is instantiated. If the component is missing, the dialog opens
		/// uninitialized.
		/// </summary>
		private void OnSocialPrizeClaimedCompleteClick(string prizeTypeContextPath, int quantity)
		{
			// Open popup that shows what you got
			Singleton<UIManager>.Inst.QueueDialog("SocialCodeAcceptedPopup", "UIAssets/Prefabs/ViralFeature/SocialCodeAcceptedDialog.prefab",
				Call<GameObject>.Make((GameObject obj) =>	{
					SocialCodeAcceptedDialogController comp = obj.GetComponent<SocialCodeAcceptedDialogController>();
					if(comp != null)
					{
						comp.Init(prizeTypeContextPath, quantity);
					}
				}), RootView.LAYER_PRIMARY_SUB_DIALOGS);
		}

		/// <summary>
		/// Reports newly discovered crafting recipes. The last persist token is the recipe id, and
		/// a ';' in it marks several recipes found at once. With more than four persist tokens,
		/// token 3 names the recipe definition used for text. For example, tokens of length 5
		/// ending in "r1;r2" use token 3 for the context and "r1;r2" for the click target.
		/// </summary>
		private void CreatePersistentNotifRecipeDiscovered(string[] persistTokens, string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
		{
			string recipeId = persistTokens[persistTokens.Length - 1];
			string contextRecipeId = recipeId;
			bool multiDiscovery = recipeId.Contains(';');
			if(persistTokens.Length > 4)
				contextRecipeId = persistTokens[3];

			string recipeContextName = StringUtil.EmptyStringBuilder.Append("/objects.").Append(contextRecipeId).ToString();
			Context recipeContext = Context.Root.Exists(recipeContextName) as Context;

			// Recipes flagged deprecated (tag "Recipe" with deprecated == 1) produce neither a
			// feed entry nor a notification. An unknown definition also produces nothing.
			if(recipeContext != null && recipeContext.GetValueOrElse("tag", string.Empty) == "Recipe" && recipeContext.GetValueOrElse("deprecated", 0) == 1)
				return;

			if(recipeContext != null)
			{
				if (isFeedEvent)
				{
					string feedString = multiDiscovery ? recipeContext.Process("[/s.feed_MultiRecipeDiscovered]") : recipeContext.Process("[/s.feed_RecipeDiscovered]");
					// Both the feed entry and the notification open the crafting tab with the full
					// recipe id and the multi-discovery flag, so a combined id reaches the dialog
					// unchanged.
					FeedManager.AddFeedData("Recipe", feedString, timestampLong, Call.Make<CraftingDialog.OPEN_TO_TAB, string, bool>(SpawnCraftingDialog, CraftingDialog.OPEN_TO_TAB.CRAFTING, recipeId, multiDiscovery), string.Empty);
				}
				
				if (!isRead)
				{
					string notifFirstLine = multiDiscovery ? Context.Root.Process("[/s.notification_MultiRecipeDiscovered_upper]") : Context.Root.Process("[/s.notification_RecipeDiscovered_upper]");
					// The notification id uses the definition id, not the full recipe id, so
					// discoveries sharing a definition share one id.
					HUDNotificationManager.AddNotification("Craft", "recipe." + contextRecipeId,
						notifFirstLine,
						recipeContext.Process("[nameAndLevel]"), true, true, true, false, timestamp,
						"Base,Planet,Sector", 20, Call.Make<CraftingDialog.OPEN_TO_TAB, string, bool>(SpawnCraftingDialog, CraftingDialog.OPEN_TO_TAB.CRAFTING, recipeId, multiDiscovery), "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab", string.Empty);
				}
			}
		}
	}
}
