/*
 * Turns one persisted server event into client-side feed entries, HUD notifications, toasts and
 * sounds. CreatePersistentNotification chooses a path from the event type in eventTokens[2]. Each
 * case looks up game data in the Context tree and writes values into a template context, such as
 * dialog.notificationController.feedBuilder or Context.Scratch, before it processes string
 * templates, so those writes must come before the Process calls. A case then posts to FeedManager
 * when the persist record allows feed display, and to HUDNotificationManager when the event is
 * newer than the last feed read time. Sounds and toasts also wait on
 * mInitialPersistentEventsReceived, and several event types hand their work to helper methods
 * elsewhere in the class.
 */
#pragma warning disable 183, 219, 282, 436, 464, 472, 621, 660, 661, 692, 693, 1570, 1571, 1572, 1573, 1574, 1584, 1591, 1610, 1634, 1692, 1712, 1717

using System;
using UnityEngine;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.Crafting;
using Game.UIControllers.Crafting.Web;

namespace Game.UIControllers
{
    public partial class GameEventManager : Lib.Core.Utils.Singleton<GameEventManager>
    {
        /// <summary>
        /// Expects persistTokens to hold a timestamp at index 1 and a feed flag at index 2, and
        /// eventTokens to hold the confirm token at index 1 and the event type at index 2. Each
        /// case reads further indices of its own. persistTokens[1] must be a whole number that fits
        /// in a long, because long.Parse throws otherwise. An event type that matches no case
        /// passes through the switch and produces nothing.
        /// </summary>
        public void CreatePersistentNotification(string[] persistTokens, string[] eventTokens)
        {
          // confirmToken is bound into the click callbacks of the research, upgrade and module
          // cases, so those handlers receive this token when the entry is clicked.
          string confirmToken = eventTokens[1]; // persist token is the same as the confirm token (they have to match on the server side so we can remove them on the client when the server sends its confirmation)
          // If either manager is missing, the whole event is dropped without a log line. That
          // includes cases such as fleet return, which post to neither manager.
          if(HUDNotificationManager != null && FeedManager != null)
          {
            // The same raw token is converted twice. The float from ServerTimeStampToFloat is the
            // HUD notification timestamp, and the long is the feed timestamp and the value
            // compared against the last read time.
            float persistTimeStamp = ServerTimeStampToFloat(persistTokens[1]);
            long persistTimeStampLong = long.Parse(persistTokens[1]);
            // An event at or before the last feed read time counts as read. With LastFeedReadTime
            // 1000, a token of "1000" is read and "1001" is unread. In every case that checks this
            // flag, a read event gets no HUD notification, toast or sound, but it can still reach
            // the feed.
            bool alreadyRead = persistTimeStampLong <= BaseController.LastFeedReadTime;
            // Any value other than exactly "0" allows feed entries. This flag and alreadyRead are
            // checked separately, so an event can raise a HUD notification without a feed line, or
            // the reverse.
            bool showInFeed = persistTokens[2] != "0";
            // Cases are matched on the raw type string. Named constants and a few literal strings
            // are mixed, and two constants share one handler at the end.
            switch(eventTokens[2]) //event type
            {
              // Level-up writes the new level into the shared feedBuilder context. An unread event
              // then raises a HUD notification, an optional toast, guest level tracking and a
              // user-info update, and the feed line is added separately when showInFeed is set.
              case EVENT_LEVELUP:
                // Several cases fetch this same feedBuilder path, and each overwrites the keys its
                // templates read before calling Process.
                var levelUpCtx = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                var newLevel = eventTokens[3];
                int newLevelInt;
                // TryParse leaves newLevelInt at 0 when the token is not an integer. The raw
                // string is still shown in the text; only the guest callback receives the 0.
                int.TryParse(newLevel, out newLevelInt);
                log.Info("CreatePersistentNotification: EVENT_LEVELUP - New Level - ", newLevel, " | isRead - ", alreadyRead);
                // level is cleared and then set, so the templates processed below read this
                // event's value.
                levelUpCtx.ClearData("level");
                levelUpCtx["level"] = newLevel;
                if(!alreadyRead)
                {
                  // The upper line is processed against Root with no event data, while the lower
                  // line uses levelUpCtx so the level can be substituted. The notification appears
                  // only in Base, with importance 15.
                  HUDNotificationManager.AddNotification("Player", 
                    "levelup", 
                    Lib.Engine.GameData.Context.Root.Process("[/s.notification_LevelUp_upper]"),
                    levelUpCtx.Process("[/s.notification_LevelUp_lower]"),
                    true, // continuous
                    true, // sparkles
                    true, // indicator
                    false, // bluePrintTint
                    persistTimeStamp, // timestamp
                    "Base", // uiLocations
                    15, // importance
                    null, // onClick
                    "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab");
                  // While mInitialPersistentEventsReceived is false, an unread level-up still adds
                  // its HUD notification but queues no toast.
                  if(mInitialPersistentEventsReceived)
                  {
                    Lib.Core.Utils.Singleton<Lib.Engine.UIManagement.UIManager>.Inst.QueueSimpleToast("LEVEL UP", "UIAssets/Prefabs/Toasts/ToastAnimations/LevelUpToast", 5, null, true, 0.1f); 
                  }
                  log.Info("Previous recorded level: ", PreviousLevel, " | Is Guest: ", IsGuest());
                  // PreviousLevel of -1 marks a level that has not been recorded yet. On that
                  // first event the old level is taken from eventTokens[4], and int.Parse throws
                  // if that token is not an integer. The guest callback then runs only if that
                  // token exists. If eventTokens[4] is absent, PreviousLevel stays -1 and no guest
                  // callback happens for this event. This method never sets PreviousLevel to the
                  // new level.
                  if(PreviousLevel == -1)
                  {
                    if(eventTokens.Length > 4)
                    {
                      int oldLevel = int.Parse(eventTokens[4]);
                      PreviousLevel = oldLevel;
                      
                      if(IsGuest())
                      {
                        OnGuestLevelUp(newLevelInt);
                      }
                    }
                  }
                  else
                  {
                    // Once a previous level has been recorded, each unread level-up of a guest
                    // calls OnGuestLevelUp with the parsed new level.
                    if(IsGuest())
                    {
                      OnGuestLevelUp(newLevelInt);
                    }
                  }
                  // This runs for every unread level-up, for guests and non-guests alike.
                  DHUtils.SetGameUserInfo("LEVEL_UP");
                }
                // The feed check ignores alreadyRead, so a level-up that was already read still
                // adds a feed line when showInFeed is set.
                if(showInFeed)
                {
                  FeedManager.AddFeedData("Player", // category
                    levelUpCtx.Process("[/s.feed_BaseLevel]"), //feed text
                    persistTimeStampLong //feed timestamp
                    );
                }
                break;
              // Level-up rewards produce only a feed line, never a HUD notification. The line
              // needs showInFeed, a non-null BaseController, the level_up_rewards feature enabled,
              // and a reward object that resolves to a Context.
              case EVENT_LEVELUP_REWARDS:
                if(showInFeed)
                {
                  var levelUpRewardExpInst = BaseController == null ? null : BaseController.GameFeatures;
                  if(levelUpRewardExpInst != null && levelUpRewardExpInst.IsEnabled("level_up_rewards"))
                  {
                    // The reward id comes from eventTokens[4], while the level comes from
                    // eventTokens[3]. The path starts with a slash and is looked up with Exists.
                    var levelupRewardPath = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                                            .Append("/objects.").Append(eventTokens[4])
                                            .ToString();
                    // The as cast yields null when the lookup result is not a Context, and in that
                    // case the whole feed step is skipped.
                    var reward = Lib.Engine.GameData.Context.Root.Exists(levelupRewardPath) as Lib.Engine.GameData.Context;
                    Lib.Core.Process.Call onClick = null;
                    if(reward != null)
                    {
                      var rewardTag = reward.GetValueOrElse("tag", String.Empty);
                      var newLevelStr = eventTokens[3];
                      int newLvlInt;
                      int.TryParse(newLevelStr, out newLvlInt);
                      // Scratch is a shared context, so i0, s0 and i1 are written immediately
                      // before the templates that read them. Other cases in this method also
                      // overwrite s0 and i0.
                      Lib.Engine.GameData.Context.Scratch["i0"] = newLvlInt;
                      var rewardDescStr = String.Empty;
                      // count defaults to 1 and is replaced only when eventTokens[5] exists. A
                      // failed TryParse sets it to 0, which selects the single template. For
                      // example, "3" gives the multiple template with i1 = 3, while "1", "0" or
                      // "x" give the single template.
                      var count = 1;
                      if(eventTokens.Length > 5)
                      {
                        int.TryParse(eventTokens[5], out count);
                      }
                      Lib.Engine.GameData.Context.Scratch["s0"] = reward.GetValueOrElse("nameAndLevel", String.Empty);
                      if(count > 1)
                      {
                        Lib.Engine.GameData.Context.Scratch["i1"] = count;
                        rewardDescStr = Lib.Engine.GameData.Context.Scratch.Process("[/s.feed_levelUpReward_multiple]");
                      }
                      else
                      {
                        rewardDescStr = Lib.Engine.GameData.Context.Scratch.Process("[/s.feed_levelUpReward]");
                      }
                      // Only rewards tagged Hull get a click handler, OnConstructionCompleteClick.
                      // Every other reward passes a null onClick to the feed.
                      if(rewardTag == "Hull")
                      {
                        onClick = Lib.Core.Process.Call.Make(OnConstructionCompleteClick);
                      }
                      log.Info("CreatePersistentNotification: EVENT_LEVELUP_REWARDS - New Level - ", newLevelStr, " | isRead - ", alreadyRead);
                      FeedManager.AddFeedData("Player", // category
                        rewardDescStr, //feed text
                        persistTimeStampLong, //feed timestamp
                        onClick, // feed onclick
                        null  // document ref.
                        );
                    }
                  }
                }
                break;
              // Coin purchases read the amount with int.Parse from eventTokens[3], which throws on
              // a non-integer. The amount is stored in the purchaseCoinsEvt context before either
              // text template is processed.
              case EVENT_PURCHASED_COINS:
                var coinsEvent = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.purchaseCoinsEvt");
                coinsEvent["amount"] = (int.Parse(eventTokens[3]));
                if (!alreadyRead)
                {
                    string notifText = coinsEvent.Process("[/s.unity_purchased_coins_event_line1]");
                    string packName = coinsEvent.Process("[/s.unity_purchased_coins_event_line2]");
                    // The coin notification uses its own prefab and appears in Base, Planet and
                    // Sector. The three trailing arguments are passed as they stand.
                    HUDNotificationManager.AddNotification("PurchaseCoins",
                        "purchasedCoins",
                        notifText,
                        packName,
                        true, // continuous
                        true, // sparkles
                        true, // indicator
                        false, // bluePrintTint
                        persistTimeStamp, // timestamp
                        "Base,Planet,Sector", // uiLocations
                        15, // importance
                        null, // onClick
                        "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemPurchaseCoins.prefab",
                        String.Empty,
                        String.Empty,
                        true);
                    // The collect sound plays only for an unread event, and only after
                    // mInitialPersistentEventsReceived is set.
                    if (mInitialPersistentEventsReceived)
                    {
                        Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(
                            Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uicollect", null));
                    }
                  }
                  // The coin feed line is added whenever showInFeed is set, whether or not the
                  // event was read.
                  if (showInFeed)
                  {
                    FeedManager.AddFeedData("PurchaseCoins", // category
                        coinsEvent.Process("[/s.unity_purchased_coins_feed]"),
                        persistTimeStampLong //feed timestamp
                        );
                  }
                
                break;
              // Research completion builds the key objects.<id>.researchItem with no leading slash
              // and uses Get instead of Exists. If that yields null, the case adds nothing.
              case EVENT_RESEARCHCOMPLETE:
                var problemKeyBuilder = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
                // Length is reset to zero before appending, so the key holds only this event's
                // parts even if the builder from EmptyStringBuilder still holds text.
                problemKeyBuilder.Length = 0;
                var problemKey = problemKeyBuilder.Append("objects.").Append(eventTokens[3]).Append(".researchItem").ToString();
                var researchItem = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>(problemKey);
                if (researchItem != null)
                {
                    var techType = researchItem.GetValueOrElse("techType", String.Empty);
                    var feedKey = String.Empty;
                    // When the item has no techType of its own, the one from finalItemType is
                    // used. For example, an item without techType whose final item has "TAL" files
                    // under ResearchTech.
                    if (String.IsNullOrEmpty(techType))
                    {
                        techType = researchItem.GetValueOrElse("finalItemType.techType", String.Empty);
                    }
                    if (techType == "NAL")
                    {
                        feedKey = "ResearchShip";
                    }
                    else if (techType == "TAL")
                    {
                        feedKey = "ResearchTech";
                    }
                    else if (techType == "WEL")
                    {
                        feedKey = "ResearchWeapon";
                    }
                    else
                    {
                        // An empty or unmatched techType falls back to the plain Research feed
                        // category.
                        feedKey = "Research";
                    }

                    if(showInFeed)
                    {
                      // The feed entry and the HUD notification each build their own Call to
                      // OnResearchCompleteClick, and both carry confirmToken.
                      FeedManager.AddFeedData(feedKey, // category
                        researchItem.Process("[/s.feed_ResearchComplete]"), //feed text
                        persistTimeStampLong, //feed timestamp
                        Lib.Core.Process.Call.Make<string>(OnResearchCompleteClick, confirmToken), // feed onclick
                        String.Empty
                      );
                    }

                    if(!alreadyRead)
                    {
                      // The notification id is research.<id> with importance 20, and the research
                      // sound plays only once mInitialPersistentEventsReceived is set.
                      HUDNotificationManager.AddNotification("Research", // category
                        "research." + eventTokens[3], // id
                        researchItem.Process("[/s.notification_ResearchComplete_upper]"), //upper text
                        researchItem.Process("[/s.notification_ResearchComplete_lower]"), //lower text
                        true, // continuous
                        true, // sparkles
                        true, // indicator
                        false, // bluePrintTint
                        persistTimeStamp, // timestamp
                        "Base", // uiLocations
                        20, // importance
                        Lib.Core.Process.Call.Make<string>(OnResearchCompleteClick, confirmToken) // onClick
                        );
                        if (mInitialPersistentEventsReceived) Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst
                            .Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uiresearchcomplete", null));
                    }
                }
                break;
              case EVENT_UPGRADECOMPLETE:
                // Two lookups share one id: the tag as a string, then the object as a Context.
                // Each builder chain calls ToString before the next chain starts appending.
                var upgradeType = Lib.Engine.GameData.Context.Root.GetValueOrElse(
                  Lib.Core.Utils.StringUtil.EmptyStringBuilder
                  .Append("objects.").Append(eventTokens[3]).Append(".tag")
                  .ToString(), String.Empty);
                var upgradeModule = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>(
                  Lib.Core.Utils.StringUtil.EmptyStringBuilder
                  .Append("objects.").Append(eventTokens[3])
                  .ToString());
                if(upgradeModule != null)
                {
                  // Only the tag Outpost selects the bridge upgrade text. Any other tag, including
                  // a missing tag read as empty, selects the module upgrade text.
                  var feedDesc = upgradeType != "Outpost" ? upgradeModule.Process("[/s.feed_UpgradeComplete]") : upgradeModule.Process("[/s.feed_BridgeUpgradeComplete]");
                  if (showInFeed)
                  {
                    // The feed click goes to OnClosePlayerSettingsAndLocateModule, while the HUD
                    // click below goes to LocateModule. Both receive confirmToken.
                    FeedManager.AddFeedData("UpgradeModule", // category
                       feedDesc, //feed text
                       persistTimeStampLong, //feed timestamp
                       Lib.Core.Process.Call.Make<string>(OnClosePlayerSettingsAndLocateModule, confirmToken), // feed onclick
                       String.Empty
                     );
                  }
                  // The upper line comes from Root with no module data; only the lower line uses
                  // the upgraded module's context.
                  if (!alreadyRead)
                  {
                    HUDNotificationManager.AddNotification("Building", // category
                       "upgrade." + eventTokens[3], // id
                       Lib.Engine.GameData.Context.Root.Process("[/s.notification_UpgradeComplete_upper]"), //upper text
                       upgradeModule.Process("[/s.notification_UpgradeComplete_lower]"), //lower text
                       true, // continuous
                       true, // sparkles
                       true, // indicator
                       false, // bluePrintTint
                       persistTimeStamp, // timestamp
                       "Base", // uiLocations
                       20, // importance
                        Lib.Core.Process.Call.Make<string>(LocateModule, confirmToken) // onClick
                       );
                    if (mInitialPersistentEventsReceived) Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst
                        .Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uimoduleupgradecomplete", null));
                  }
                }
                break;
              case EVENT_MODULECOMPLETE:
                // Module completion resolves the display name by processing the template
                // [objects.<id>.name] against Root, then stores the result as name in feedBuilder
                // for both texts.
                var moduleCtx = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                moduleCtx.ClearData("name");
                moduleCtx["name"] = Lib.Engine.GameData.Context.Root.Process(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("[objects.").Append(eventTokens[3]).Append(".name]").ToString());
                if(showInFeed)
                {
                  FeedManager.AddFeedData("BuildModule", // category
                    moduleCtx.Process("[/s.feed_ConstructionComplete]"), //feed text
                    persistTimeStampLong, //feed timestamp
                    Lib.Core.Process.Call.Make<string>(OnClosePlayerSettingsAndLocateModule, confirmToken), // feed onclick
                    String.Empty
                    );
                }
                if (!alreadyRead)
                {
                  // The notification id is construct.<id> with importance 6, and the click locates
                  // the module through confirmToken.
                  HUDNotificationManager.AddNotification("Building", // category
                    "construct." + eventTokens[3], // id
                    Lib.Engine.GameData.Context.Root.Process("[/s.notification_ConstructionComplete_upper]"), //upper text
                    moduleCtx.Process("[/s.notification_ConstructionComplete_lower]"), //lower text
                    true, // continuous
                    true, // sparkles
                    true, // indicator
                    false, // bluePrintTint
                    persistTimeStamp, // timestamp
                    "Base", // uiLocations
                    6, // importance
                    Lib.Core.Process.Call.Make<string>(LocateModule, confirmToken) // onClick
                    );
                  if (mInitialPersistentEventsReceived) Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst
                       .Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uimodulebuildcomplete", null));
                }
                break;
              case EVENT_MODULEEDITCOMPLETE:
                // Module edits resolve the name the same way as module completion but add no feed
                // line. The HUD notification reuses the construct.<id> id and the construction
                // lower template, and only the upper template differs.
                var moduleName = Lib.Engine.GameData.Context.Root.Process(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("[objects.").Append(eventTokens[3]).Append(".name]").ToString());
                var editctx = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                editctx.ClearData("name");
                editctx["name"] = moduleName;
                if (!alreadyRead)
                {
                  HUDNotificationManager.AddNotification("Building", // category
                    "construct." + eventTokens[3], // id
                    Lib.Engine.GameData.Context.Root.Process("[/s.notification_ModuleConfigComplete_upper]"), //upper text
                    editctx.Process("[/s.notification_ConstructionComplete_lower]"), //lower text
                    true, // continuous
                    true, // sparkles
                    true, // indicator
                    false, // bluePrintTint
                    persistTimeStamp, // timestamp
                    "Base", // uiLocations
                    6, // importance
                    Lib.Core.Process.Call.Make<string>(LocateModule, confirmToken) // onClick
                    );
                  if (mInitialPersistentEventsReceived) Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst
                      .Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uimodulebuildcomplete", null));
                }
                break;
              // A blueprint piece uses the key objects.<id> both to look up the object and as the
              // argument passed to OnBlueprintNotificationClick by the feed and HUD clicks.
              case EVENT_BLUEPRINTPIECE:
                var bpProblemKeyBuilder = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
                bpProblemKeyBuilder.Length = 0;
                var bpProblemKey = bpProblemKeyBuilder.Append("objects.").Append(eventTokens[3]).ToString();
                var bpProblem = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>(bpProblemKey);
                if(bpProblem != null)
                {
                  if(showInFeed)
                  {
                    FeedManager.AddFeedData("Blueprint", // category
                      bpProblem.Process("[/s.feed_BlueprintFound]"), //feed text
                      persistTimeStampLong, //feed timestamp
                      Lib.Core.Process.Call.Make<string>(OnBlueprintNotificationClick, bpProblemKey), // feed onclick
                      String.Empty
                      );
                  }
                  if(!alreadyRead)
                  {
                    // Blueprint notifications have sparkles off and appear in Base, Planet and
                    // Sector with importance 20.
                    HUDNotificationManager.AddNotification("Blueprint", // category
                      "blueprintPiece." + eventTokens[3], // id
                      Lib.Engine.GameData.Context.Root.Process("[/s.notification_BlueprintPiece_upper]"), //upper text
                      bpProblem.Process("[/s.notification_Blueprint_lower]"), //lower text
                      true, // continuous
                      false, // sparkles
                      true, // indicator
                      false, // bluePrintTint
                      persistTimeStamp, // timestamp
                      "Base,Planet,Sector", // uiLocations
                      20, // importance
                      Lib.Core.Process.Call.Make<string>(OnBlueprintNotificationClick, bpProblemKey)  // onClick
                      );
                    if (mInitialPersistentEventsReceived)
                    {
                      // Time.time is recorded only when the piece sound actually plays. The
                      // blueprint-complete case compares against this value to space out the two
                      // sounds.
                      mBlueprintAcquiredTime = UnityEngine.Time.time;
                      Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uiblueprintpiece", null));
                    }
                  }
                }
                break;
              case EVENT_BLUEPRINTCOMPLETE:
                // Blueprint completion builds its key in the same way as a blueprint piece, but
                // its notification id starts with blueprint. instead.
                var bpCmpltKeyBuilder = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
                bpCmpltKeyBuilder.Length = 0;
                var bpCmpltKey = bpCmpltKeyBuilder.Append("objects.").Append(eventTokens[3]).ToString();
                var bpCmplt = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>(bpCmpltKey);
                if(bpCmplt != null)
                {
                  if(showInFeed)
                  {
                    FeedManager.AddFeedData("Blueprint", // category
                      bpCmplt.Process("[/s.feed_BlueprintComplete]"), //feed text
                      persistTimeStampLong, //feed timestamp
                      Lib.Core.Process.Call.Make<string>(OnBlueprintNotificationClick, bpCmpltKey), // feed onclick
                      String.Empty
                      );
                  }
                  if(!alreadyRead)
                  {
                    HUDNotificationManager.AddNotification("Blueprint", // category
                      "blueprint." + eventTokens[3], // id
                      Lib.Engine.GameData.Context.Root.Process("[/s.notification_BlueprintComplete_upper]"), //upper text
                      bpCmplt.Process("[/s.notification_Blueprint_lower]"), //lower text
                      true, // continuous
                      false, // sparkles
                      true, // indicator
                      false, // bluePrintTint
                      persistTimeStamp, // timestamp
                      "Base,Planet,Sector", // uiLocations
                      20, // importance
                      Lib.Core.Process.Call.Make<string>(OnBlueprintNotificationClick, bpCmpltKey)  // onClick
                      );
                    if(mInitialPersistentEventsReceived)
                    {
                      var sound = Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uiblueprintcomplete", null);
                      // The delay is raised only when the last piece sound played under 0.1
                      // seconds ago. With a piece at 10.00 and completion at 10.05, the gap of
                      // 0.05 triggers the delay; at 10.20 the sound plays as fetched. This works
                      // only when the piece event is handled before the completion event.
                      if((UnityEngine.Time.time - mBlueprintAcquiredTime) < 0.1f)
                      {
                        sound.DelayIncrease = 3; //If a player recieves the last blueprint update unity will play this blueprint sound directly on top of the piece sound, this increases the delay to be pan out
                      }
                      Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(sound);
                    }
                  }
                }
                break;
              // The ship type is resolved in two steps. First comes /objects.<persistTokens[3]>,
              // used only when the persist record has at least four entries. Otherwise, or when
              // that lookup fails, the type child of instances.base.<eventTokens[3]> is used.
              case EVENT_CONSTRUCTIONCOMPLETE:
                var compShipTypeKey = String.Empty;
                if (persistTokens.Length >= 4)
                {
                    compShipTypeKey = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                        .Append("/objects.").Append(persistTokens[3]).ToString();
                }
                
                Lib.Engine.GameData.Context newShipType = null;
                if (!String.IsNullOrEmpty(compShipTypeKey)) 
                {
                    newShipType = Lib.Engine.GameData.Context.Root.Exists(compShipTypeKey) as Lib.Engine.GameData.Context;
                }

                if (newShipType == null)
                {
                    var baseObjPath = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                        .Append("instances.base.").Append(eventTokens[3]).ToString();
                    var fallbackCtx = Lib.Engine.GameData.Context.Root.Exists(baseObjPath) as Lib.Engine.GameData.Context;
                    if (fallbackCtx != null)
                    {
                        newShipType = fallbackCtx.Get<Lib.Engine.GameData.Context>("type");
                    }
                }

                // The case adds nothing when no type resolves or when the type has no name.
                if (newShipType != null)
                {
                    var shipTypeName = newShipType.GetValueOrElse("name", String.Empty);
                    if (!String.IsNullOrEmpty(shipTypeName))
                    {
                        if (showInFeed)
                        {
                          // The feed click goes to OnConstructionCompleteFeedClick and the HUD
                          // click to OnConstructionCompleteClick, and neither takes an argument.
                          FeedManager.AddFeedData("Ship", // category
                            newShipType.Process("[/s.feed_ShipComplete]"), //feed text
                            persistTimeStampLong, //feed timestamp
                            Lib.Core.Process.Call.Make(OnConstructionCompleteFeedClick)
                            );
                         }
                        if(!alreadyRead)
                        {
                         // The notification id is shipComplete.<id>, which the ship and token
                         // offer cases below also use.
                         HUDNotificationManager.AddNotification("Ship", // category
                            "shipComplete." + eventTokens[3], // id
                            Lib.Engine.GameData.Context.Root.Process("[/s.notification_ShipComplete_upper]"), //upper text
                            newShipType.Process("[/s.notification_ShipComplete_lower]"), //lower text
                            true, // continuous
                            true, // sparkles
                            true, // indicator
                            false, // bluePrintTint
                            persistTimeStamp, // timestamp
                            "Base", // uiLocations
                            20, // importance
                            Lib.Core.Process.Call.Make(OnConstructionCompleteClick)
                            );
                           if (mInitialPersistentEventsReceived) Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst
                               .Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uishipcomplete", null));
                        }
                    }
                }
                break;
              // Hull offers resolve the ship type in the same two steps as ship construction. The
              // count is read from eventTokens[4] only when persistTokens has at least four
              // entries and eventTokens has more than four; int.Parse throws on a non-integer. If
              // the persist record is shorter, the count stays 1 even when eventTokens[4] exists.
              case EVENT_OFFER_HULL_RECEIVED:
                var offerShipTypeKey = String.Empty;
                var offerShipTypeCount = 1;
                if (persistTokens.Length >= 4)
                {
                    if (eventTokens.Length > 4)
                    {
                        offerShipTypeCount = int.Parse(eventTokens[4]);
                    }

                    offerShipTypeKey = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                        .Append("/objects.").Append(persistTokens[3]).ToString();
                }
                
                Lib.Engine.GameData.Context offerNewShipType = null;
                if (!String.IsNullOrEmpty(offerShipTypeKey)) 
                {
                    offerNewShipType = Lib.Engine.GameData.Context.Root.Exists(offerShipTypeKey) as Lib.Engine.GameData.Context;
                }

                if (offerNewShipType == null)
                {
                    var offerBaseObjPath = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                        .Append("instances.base.").Append(eventTokens[3]).ToString();
                    var offerFallbackCtx = Lib.Engine.GameData.Context.Root.Exists(offerBaseObjPath) as Lib.Engine.GameData.Context;
                    if (offerFallbackCtx != null)
                    {
                        offerNewShipType = offerFallbackCtx.Get<Lib.Engine.GameData.Context>("type");
                    }
                }

                if (offerNewShipType != null)
                {
                    // The name value is processed in the ship type's own context before it goes to
                    // Scratch as s0, and the count goes in as i0. A count of 2 or more selects the
                    // three _multi templates, and 1 selects the single ones.
                    Lib.Engine.GameData.Context.Scratch["s0"] = offerNewShipType.Process(offerNewShipType.GetValueOrElse("name", String.Empty));
                    Lib.Engine.GameData.Context.Scratch["i0"] = offerShipTypeCount;
                    string feedText = String.Empty;
                    string notifUpperText = String.Empty;
                    string notifLowerText = String.Empty;
                    if (offerShipTypeCount > 1)
                    {
                        notifUpperText = Lib.Engine.GameData.Context.Scratch.Process("[/s.notif_ship_acquired_upper_multi]");
                        notifLowerText = Lib.Engine.GameData.Context.Scratch.Process("[/s.notif_ship_acquired_lower_multi]");
                        feedText = Lib.Engine.GameData.Context.Scratch.Process("[/s.feed_ship_acquired_multi]");
                    }
                    else
                    {
                        notifUpperText = Lib.Engine.GameData.Context.Scratch.Process("[/s.notif_ship_acquired_upper]");
                        notifLowerText = Lib.Engine.GameData.Context.Scratch.Process("[/s.notif_ship_acquired_lower]");
                        feedText = Lib.Engine.GameData.Context.Scratch.Process("[/s.feed_ship_acquired]");
                    }

                    // The feed click goes to OnConstructionCompleteFeedClick and the HUD click to
                    // OnConstructionCompleteClick, as in ship construction.
                    if (showInFeed)
                    {
                      FeedManager.AddFeedData("Ship", // category
                            feedText, //feed text
                            persistTimeStampLong, //feed timestamp
                            Lib.Core.Process.Call.Make(OnConstructionCompleteFeedClick)
                            );
                     }
                    if(!alreadyRead)
                    {
                     HUDNotificationManager.AddNotification("Ship", // category
                        "shipComplete." + eventTokens[3], // id
                        notifUpperText, //upper text
                        notifLowerText, //lower text
                        true, // continuous
                        true, // sparkles
                        true, // indicator
                        false, // bluePrintTint
                        persistTimeStamp, // timestamp
                        "Base", // uiLocations
                        20, // importance
                        Lib.Core.Process.Call.Make(OnConstructionCompleteClick)
                        );
                    }
                }
                break;
              // Token offers follow the same resolution and count rules as hull offers, but they
              // put nameAndLevel into s0 and use the generic acquired templates. Feed and HUD
              // entries still use the Ship category.
              case EVENT_OFFER_TOKEN_RECIEVED:
                var offerTokenTypeKey = String.Empty;
                var offerTokenTypeCount = 1;
                if (persistTokens.Length >= 4)
                {
                    if (eventTokens.Length > 4)
                    {
                        offerTokenTypeCount = int.Parse(eventTokens[4]);
                    }

                    offerTokenTypeKey = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                        .Append("/objects.").Append(persistTokens[3]).ToString();
                }
                
                Lib.Engine.GameData.Context offerNewTokenType = null;
                if (!String.IsNullOrEmpty(offerTokenTypeKey)) 
                {
                    offerNewTokenType = Lib.Engine.GameData.Context.Root.Exists(offerTokenTypeKey) as Lib.Engine.GameData.Context;
                }

                if (offerNewTokenType == null)
                {
                    var offerBaseObjPath = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                        .Append("instances.base.").Append(eventTokens[3]).ToString();
                    var offerFallbackCtx = Lib.Engine.GameData.Context.Root.Exists(offerBaseObjPath) as Lib.Engine.GameData.Context;
                    if (offerFallbackCtx != null)
                    {
                        offerNewTokenType = offerFallbackCtx.Get<Lib.Engine.GameData.Context>("type");
                    }
                }

                if (offerNewTokenType != null)
                {
                    Lib.Engine.GameData.Context.Scratch["s0"] = offerNewTokenType.Process(offerNewTokenType.GetValueOrElse("nameAndLevel", String.Empty));
                    Lib.Engine.GameData.Context.Scratch["i0"] = offerTokenTypeCount;
                    string feedText = String.Empty;
                    string notifUpperText = String.Empty;
                    string notifLowerText = String.Empty;
                    if (offerTokenTypeCount > 1)
                    {
                        notifUpperText = Lib.Engine.GameData.Context.Scratch.Process("[/s.notif_generic_acquired_upper_multi]");
                        notifLowerText = Lib.Engine.GameData.Context.Scratch.Process("[/s.notif_generic_acquired_lower_multi]");
                        feedText = Lib.Engine.GameData.Context.Scratch.Process("[/s.feed_generic_acquired_multi]");
                    }
                    else
                    {
                        notifUpperText = Lib.Engine.GameData.Context.Scratch.Process("[/s.notif_generic_acquired_upper]");
                        notifLowerText = Lib.Engine.GameData.Context.Scratch.Process("[/s.notif_generic_acquired_lower]");
                        feedText = Lib.Engine.GameData.Context.Scratch.Process("[/s.feed_generic_acquired]");
                    }

                    // One Call is built here and given to both the feed entry and the HUD
                    // notification. It opens the crafting dialog on the tab that
                    // WorkshopController picks for this type, with an empty string argument.
                    var spawnDialog = Lib.Core.Process.Call.Make<Crafting.Web.CraftingDialog.OPEN_TO_TAB, string>(SpawnCraftingDialog, 
                        WorkshopController.DetermineWorkshopTab(offerNewTokenType), string.Empty);
                    
                    if (showInFeed)
                    {
                      FeedManager.AddFeedData("Ship", // category
                            feedText, //feed text
                            persistTimeStampLong, //feed timestamp
                            spawnDialog
                            );
                     }
                    if(!alreadyRead)
                    {
                     HUDNotificationManager.AddNotification("Ship", // category
                        "shipComplete." + eventTokens[3], // id
                        notifUpperText, //upper text
                        notifLowerText, //lower text
                        true, // continuous
                        true, // sparkles
                        true, // indicator
                        false, // bluePrintTint
                        persistTimeStamp, // timestamp
                        "Base", // uiLocations
                        20, // importance
                        spawnDialog
                        );
                    }
                }
                break;
              // Timed sale purchases add only a feed line. The object is looked up with the
              // non-generic Get, and the click opens the repair yard with an empty string.
              case EVENT_PURCHASED_TIMED_SALE:
                if(showInFeed)
                {
                  var ctx = Lib.Engine.GameData.Context.Root.Get("objects." + eventTokens[3]);
                  FeedManager.AddFeedData("TimedSale", // category
                    ctx.Process("[/s.feed_shippack_purchased]"), //feed text
                    persistTimeStampLong, //feed timestamp
                    Lib.Core.Process.Call.Make<string>(Lib.Core.Utils.Singleton<RootView>.Inst.SpawnRepairYardAtFleetRoot, String.Empty)
                    );
                }
                break;
              // Fleet returns create no feed line and no notification. An unread event only plays
              // a sound, and only when mInitialPersistentEventsReceived is set and the current
              // view is a BaseView.
              case EVENT_FLEETRETURN:
                if(!alreadyRead)
                {
                  // The fleet id is eventTokens[1], the same token used as confirmToken above.
                  var fleetId = eventTokens[1]; 
                  var returningFleet = Lib.Core.Utils.Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);
                  // The assert reports a failed fleet lookup, and the result is then passed to the
                  // sound lookup as it stands.
                  Lib.Core.Utils.DebugUtils.Assert(returningFleet != null, "Unable to find returning fleet id: ", fleetId);
                  if(mInitialPersistentEventsReceived && CurrentView is BaseView)
                  {
                    var sound = Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uifleetreturned", returningFleet);
                    // The sound is placed at the listener's position before it plays.
                    sound.SetPos(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.ListenerPosition);
                    Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(sound);
                  }
                }
                break;
              // Battle reports read the base instance at instances.base.<eventTokens[3]>, and
              // nothing is added if it is missing. The template keys start as the lose pair, so an
              // outcome that matches no case keeps the lose wording with the name key cleared.
              case EVENT_FEEDBATTLEREPORT:
                var winnerKeyBuilder = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
                winnerKeyBuilder.Length = 0;
                var winnerKey = winnerKeyBuilder.Append("instances.base.").Append(eventTokens[3]).ToString();
                var winner = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>(winnerKey);
                if (winner != null)
                {
                    var upperText = "[/s.notification_BattleReport_lose_upper]";
                    var lowerText = "[/s.notification_BattleReport_lose_lower]";

                    var feedCtx = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                    //clear
                    feedCtx.ClearData("name");
                    var playerCid = String.Empty;
                    var enemyCid = String.Empty;
                    var outcomeStr = "-1";
                    var loserName = String.Empty;
                    var winnerName = String.Empty;
                    var notificationTargetId = String.Empty;
                    winner.TryGetValue("winnerId", out notificationTargetId);
                    winner.TryGetValue("outcome", out outcomeStr);
                    winner.TryGetValue("winnerId", out playerCid);
                    notificationTargetId = playerCid;

                    // Outcome "0", "1" and "2" each pick their own template pair and copy a name
                    // from the winner or loser field into feedBuilder. Which field is copied
                    // depends on whether playerCid equals enemyCid. Underscores in the copied name
                    // become spaces, so "Red_Fleet" becomes "Red Fleet".
                    switch (outcomeStr)
                    {
                        case "0": //lost
                            upperText = "[/s.notification_BattleReport_lose_upper]";
                            lowerText = "[/s.notification_BattleReport_lose_lower]";
                            if (playerCid == enemyCid)
                            {
                                winner.TryGetValue("loser", out loserName);
                                winner.TryGetValue("loserId", out notificationTargetId);
                            }
                            else
                            {
                                winner.TryGetValue("winner", out loserName);
                            }
                            loserName = loserName.Replace('_', ' ');
                            feedCtx["name"] = loserName;
                            break;
                        case "1": //victory
                            upperText = "[/s.notification_BattleReport_win_upper]";
                            lowerText = "[/s.notification_BattleReport_win_lower]";
                            if (playerCid == enemyCid)
                            {
                                winner.TryGetValue("winner", out winnerName);
                            }
                            else
                            {
                                winner.TryGetValue("loser", out winnerName);
                                winner.TryGetValue("loserId", out notificationTargetId);
                            }
                            winnerName = winnerName.Replace('_', ' ');
                            feedCtx["name"] = winnerName;
                            break;
                        case "2": //draw
                            upperText = "[/s.notification_BattleReport_draw_upper]";
                            lowerText = "[/s.notification_BattleReport_draw_lower]";
                            if (playerCid == enemyCid)
                            {
                                winner.TryGetValue("winner", out loserName);
                            }
                            else
                            {
                                winner.TryGetValue("loser", out loserName);
                                winner.TryGetValue("loserId", out notificationTargetId);
                            }
                            loserName = loserName.Replace('_', ' ');
                            feedCtx["name"] = loserName;
                            break;
                        default:
                            // An unexpected outcome is logged with the base id, and the case still
                            // posts the entries built from the default templates.
                            log.Error($"Failed processing battle result [{ eventTokens[3] }] -> invalid outcome: { outcomeStr }");
                            break;
                    }
                    if (showInFeed)
                    {
                        // The feed text is the processed upper and lower templates joined by one
                        // space. The base instance key goes in as the document reference, and the
                        // click opens the battle log for eventTokens[3].
                        FeedManager.AddFeedData("BattleReport", //category
                            $"{ feedCtx.Process(upperText) } { feedCtx.Process(lowerText) }", //feed text
                            persistTimeStampLong, //feed timestamp
                            Lib.Core.Process.Call.Make(OpenBattleLogWithId, eventTokens[3]), // feed onclick
                            winnerKey // document ref
                            );
                     }
                    if (!alreadyRead)
                    {
                         // Every battle report uses the fixed id battleReport with its own prefab,
                         // in Base, Planet and Sector.
                         HUDNotificationManager.AddNotification("BattleReport", // category
                             "battleReport", // id
                             feedCtx.Process(upperText), //upper text
                             feedCtx.Process(lowerText), //lower text
                             true, // continuous
                             false, // sparkles
                             true, // indicator
                             false, // bluePrintTint
                             persistTimeStamp, // timestamp
                             "Base,Planet,Sector", // UI locations
                             20, // importance
                             Lib.Core.Process.Call.Make(OpenBattleLogWithId, eventTokens[3]), // onClick
                             "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemBattleReport.prefab"
                             );
                    }
                }
                break;
              // The braces give this case its own scope. Switch sections share one declaration
              // space, so without them this case and the forced case could not both declare
              // relocateName.
              case EVENT_RELOCATE_NOTIFICATION:
              {
                var relocateName = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                // name is set directly without ClearData, and the raw eventTokens[3] is used with
                // underscores kept.
                relocateName["name"] = eventTokens[3];
                if (showInFeed)
                {
                  // Both the feed click and the HUD click are no-op lambdas, not null.
                  FeedManager.AddFeedData("Base", //category
                    relocateName.Process("[/s.feed_RelocateSuccessful]"), //feed text
                    persistTimeStampLong, //feed timestamp
                    Lib.Core.Process.Call.Make(() => {}), // feed onclick
                    String.Empty
                    );
                }

                //Added relocation notification
                if (!alreadyRead)
                {
                  HUDNotificationManager.AddNotification("Base", 
                    "relocate", 
                    Lib.Engine.GameData.Context.Root.Process("[/s.notification_Relocate_upper]"),
                    relocateName.Process("[/s.notification_Relocate_lower]"),
                    true, // continuous
                    false, // sparkles
                    true, // indicator
                    true, // blueprint tint
                    persistTimeStamp, // timestamp
                    "Base,Planet,Sector", // uiLocations
                    20, // importance
                    Lib.Core.Process.Call.Make(() => {}), // onclick
                    "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab");
                }
              }
              break;
              // Forced relocation passes the comma-joined feed category string as it stands, with
              // a null feed click. Its HUD notification uses the Sybil01 category, the character
              // prefab and importance 1, and its click hands eventTokens[3] to
              // OnForcedRelocateNoteClick.
              case EVENT_RELOCATE_FORCED:
              {
                var relocateName = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder"); //feed
                relocateName["name"] = eventTokens[3];
                if (showInFeed)
                {
                  FeedManager.AddFeedData("Base,Official", //category
                    relocateName.Process("[/s.feed_forcedrelocate]"), //feed text
                    persistTimeStampLong, //feed timestamp
                    null, // feed onclick
                    String.Empty // document ref
                    );
                }

                //Added relocation notification
                if (!alreadyRead)
                {
                  HUDNotificationManager.AddNotification("Sybil01", 
                    "relocate", 
                    Lib.Engine.GameData.Context.Root.Process("[/s.notification_forcedrelocate_upper:U]"),
                    relocateName.Process("[/s.notification_forcedrelocate_lower]"),
                    true, // continuous
                    false, // sparkles
                    true, // indicator
                    true, // blueprint tint
                    persistTimeStamp, // timestamp
                    "Base,Planet,Sector", // uiLocations
                    1, // importance
                    Lib.Core.Process.Call.Make<string>(OnForcedRelocateNoteClick,  eventTokens[3]), // onclick
                    "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemCharacter.prefab");
                }
              }
              break;
              // Alliance creation reads the tag and name from persistTokens[3] and
              // persistTokens[4], not from eventTokens, so the persist record needs at least five
              // entries. Both the feed click and the HUD click open the alliance overview.
              case EVENT_ALLIANCE_CREATED:
                var allicreate = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                allicreate["tag"] = persistTokens[3];
                allicreate["name"] = persistTokens[4];
                if (showInFeed)
                {
                  FeedManager.AddFeedData("Alliance",
                    allicreate.Process("[/s.feed_alliance_PlayerCreatedAlliance]"), //feed text
                    persistTimeStampLong, //feed timestamp
                    Lib.Core.Process.Call.Make<string>(OnAllianceNotificationClick, "overview")
                    );
                }
                if(!alreadyRead)
                {
                  HUDNotificationManager.AddNotification("Alliance", // category
                    "allicreate", // id
                    allicreate.Process("[/s.notification_alliance_CreateAlliance_upper]"), //upper text
                    allicreate.Process("[/s.notification_alliance_Name_lower]"), //lower text
                    true, // continuous
                    true, // sparkles
                    true, // indicator
                    true, // blueprint tint
                    persistTimeStamp, // timestamp
                    "Base,Planet,Sector", // uiLocations
                    2, // importance
                    Lib.Core.Process.Call.Make<string>(OnAllianceNotificationClick, "overview") // onclick
                    );
                }
                break;
              // The "j" case has the same shape as alliance creation, with joined templates and
              // the id allijoin. Its upper line is processed against Root, not the alliance
              // context.
              case "j":
                var allijoined = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                allijoined["tag"] = persistTokens[3];
                allijoined["name"] = persistTokens[4];
                if (showInFeed)
                {
                  FeedManager.AddFeedData("Alliance",
                    allijoined.Process("[/s.feed_alliance_PlayerJoinedAlliance]"), //feed text
                    persistTimeStampLong, //feed timestamp
                    Lib.Core.Process.Call.Make<string>(OnAllianceNotificationClick, "overview")
                    );
                }
                if(!alreadyRead)
                {
                  HUDNotificationManager.AddNotification("Alliance", // category
                    "allijoin", // id
                    Lib.Engine.GameData.Context.Root.Process("[/s.notification_alliance_JoinedAlliance_upper]"), //upper text
                    allijoined.Process("[/s.notification_alliance_Name_lower]"), //lower text
                    true, // continuous
                    true, // sparkles
                    true, // indicator
                    true, // blueprint tint
                    persistTimeStamp, // timestamp
                    "Base,Planet,Sector", // uiLocations
                    2, // importance
                    Lib.Core.Process.Call.Make<string>(OnAllianceNotificationClick, "overview") // onclick
                    );
                }
                break;
              // A kick reads the same two persist tokens but attaches no click to either the feed
              // entry or the notification.
              case EVENT_ALLIANCE_KICKED:
                var allikicked = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                allikicked["tag"] = persistTokens[3];
                allikicked["name"] = persistTokens[4];
                if(showInFeed)
                {
                  FeedManager.AddFeedData("Alliance",
                    allikicked.Process("[/s.feed_alliance_PlayerKickedAlliance]"), //feed text
                    persistTimeStampLong //feed timestamp
                    );
                }
                if(!alreadyRead)
                {
                  HUDNotificationManager.AddNotification("Alliance", // category
                    "allikicked", // id
                    Lib.Engine.GameData.Context.Root.Process("[/s.notification_alliance_KickedFromAlliance_upper]"), //upper text
                    allikicked.Process("[/s.notification_alliance_Name_lower]"), //lower text
                    true, // continuous
                    true, // sparkles
                    true, // indicator
                    true, // blueprint tint
                    persistTimeStamp, // timestamp
                    "Base,Planet,Sector", // uiLocations
                    2, // importance
                    null // onclick
                    );
                }
                break;
              // Leaving an alliance matches the kick case except for its templates and the id
              // allileft.
              case EVENT_ALLIANCE_LEFT:
                var allileft = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder");
                allileft["tag"] = persistTokens[3];
                allileft["name"] = persistTokens[4];
                if(showInFeed)
                {
                  FeedManager.AddFeedData("Alliance",
                    allileft.Process("[/s.feed_alliance_PlayerLeftAlliance]"), //feed text
                    persistTimeStampLong //feed timestamp
                    );
                }
                if(!alreadyRead)
                {
                  HUDNotificationManager.AddNotification("Alliance", // category
                    "allileft", // id
                    Lib.Engine.GameData.Context.Root.Process("[/s.notification_alliance_LeftAlliance_upper]"), //upper text
                    allileft.Process("[/s.notification_alliance_Name_lower]"), //lower text
                    true, // continuous
                    true, // sparkles
                    true, // indicator
                    true, // blueprint tint
                    persistTimeStamp, // timestamp
                    "Base,Planet,Sector", // uiLocations
                    2, // importance
                    null // onclick
                    );
                }
                break;
              // The "acp" case processes against the allianceController feedBuilder and writes no
              // fields into it. Any eventTokens[3] other than "0" selects the received texts,
              // while "0" selects the revoked texts. Both clicks open the roster, with importance
              // 3.
              case "acp":
                var allianceFeedCtx = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.allianceController.feedBuilder");
                var revokePermit = eventTokens[3] != "0";
                if(showInFeed)
                {
                  FeedManager.AddFeedData("Alliance",
                    allianceFeedCtx.Process(revokePermit ? "[/s.feed_captain_permit_received]" : "[/s.feed_captain_permit_revoked]"), //feed text
                    persistTimeStampLong, //feed timestamp
                    Lib.Core.Process.Call.Make<string>(OnAllianceNotificationClick, "roster")
                    );
                }
                if(!alreadyRead)
                {
                  HUDNotificationManager.AddNotification("Alliance", // category
                    "allirankuser", // id
                    allianceFeedCtx.Process("[/s.notification_captain_permit]"), //upper text
                    allianceFeedCtx.Process(revokePermit ? "[/s.received]" : "[/s.revoked]"), //lower text
                    true, // continuous
                    true, // sparkles
                    true, // indicator
                    true, // blueprint tint
                    persistTimeStamp, // timestamp
                    "Base,Planet,Sector", // uiLocations
                    3, // importance
                    Lib.Core.Process.Call.Make<string>(OnAllianceNotificationClick, "roster") // onclick
                    );
                }
                break;
              case "frd":
                // Needs at least ten event tokens and an integer status in eventTokens[4] that is
                // nonzero with magnitude under 4. That admits only -3 to -1 and 1 to 3: "2"
                // passes, while "0" and "4" are rejected.
                if(   eventTokens.Length > 9
                   && int.TryParse(eventTokens[4], out var relationshipStatus)
                   && relationshipStatus != 0 && Math.Abs(relationshipStatus) < 4)
                {
                  //we should recieve this event in our role (user), in addition we should recieve it in other players role (player)
                  //we're interested in "user" role to create feed notification
                  //we're interested in "player" role to create onscreen notification
                  bool userRole = Lib.Core.Utils.Singleton<Config>.Inst.USER_ID == eventTokens[3];
                  var feedCtx = Lib.Engine.GameData.Context.Root.Get<Lib.Engine.GameData.Context>("dialog.notificationController.feedBuilder"); //feed
                  feedCtx.ClearData("name");
                  //+7: property 6 contains the nickname means 7 is the property value
                  feedCtx["name"] = eventTokens[6].Replace('_', ' ');
                  //+8: property 7 contains the avatar id, which means 8 is the value
                  //>8? should be present only if actual cid is present
                  string[] avatarIdTargetCid = eventTokens[7].Split(',');
                  if (avatarIdTargetCid.Length > 1)
                  {
                    feedCtx["tag"] = avatarIdTargetCid[1];
                  }

                  // feedCategory starts as Social and is changed only by the Friends status. It is
                  // reused below as the HUD category.
                  string feedCategory = "Social";
                  if(showInFeed)
                  {
                    string feedDesc = String.Empty;
                    // A status that no case matches leaves feedDesc empty. For the user role,
                    // DeclinedExpectedRequest also maps to an empty string.
                    switch((DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus)relationshipStatus)
                    {
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.Friends:
                        if (userRole)
                        {
                          feedDesc = "[/s.feed_friendship_request_sent]";
                          feedCategory = "FriendSend";
                        }
                        else
                        {
                          feedDesc = "[/s.feed_friendship_request_received]";
                          feedCategory = "FriendReceive";
                        }
                        break;
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.FriendsAcceptedExpectationRequest:
                        feedDesc = userRole ? "[/s.feed_friendship_received_request_accepted]" : "[/s.feed_friendship_sent_request_accepted]";
                        break;
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.DeclinedExpectingRequest:
                        feedDesc = userRole ? "[/s.feed_friendship_remove]" : "[/s.feed_friendship_received_request_canceled]";
                        break;
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.DeclinedExpectedRequest:
                        feedDesc = userRole ? string.Empty : "[/s.feed_friendship_sent_declined]";
                        break;
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.NoRelationshipExpectingRequest:
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.NoRelationshipExpectedRequest:
                        feedDesc = userRole ? "[/s.feed_friendship_remove]" : "[/s.feed_friendship_canceled_by_other]";
                        break;
                    }
                    // An empty description skips the feed entry, so those statuses produce no feed
                    // line.
                    if(feedDesc.Length > 0)
                    {
                      FeedManager.AddFeedData(feedCategory,
                        feedCtx.Process(feedDesc), //feed text
                        persistTimeStampLong, //feed timestamp
                        Lib.Core.Process.Call.Make<string>(OnFriendsNotificationClick, "recent")
                      );
                     }
                  }
                  if(!alreadyRead && userRole == false)//since we'll only recieve userRole == true on bulk update we don't need to create notifications
                  {
                    var notifDesc = String.Empty;
                    // For the non-user role, Friends sets the category to FriendReceive. Every
                    // other status keeps Social, because the feed switch above changes the
                    // category only for Friends.
                    switch((DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus)relationshipStatus)
                    {
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.Friends:
                        notifDesc = "[/s.notification_friendship_request_received]";
                        feedCategory = "FriendReceive";
                        break;
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.FriendsAcceptedExpectationRequest:
                        notifDesc = "[/s.notification_friendship_sent_request_accepted]";
                        break;
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.DeclinedExpectingRequest:
                        notifDesc = "[/s.feed_friendship_received_request_canceled]";
                        break;
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.DeclinedExpectedRequest:
                        notifDesc = "[/s.notification_friendship_sent_declined]";
                        break;
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.NoRelationshipExpectingRequest:
                      case DH.Controllers.Friends.NicknameFriendsController.RelationshipStatus.NoRelationshipExpectedRequest:
                        notifDesc = "[/s.notification_friendship_cancelled_by_other]";
                        break;
                    }
                    // The upper line always comes from the same friends template, and the click
                    // opens the recent tab of the friends view.
                    if(notifDesc.Length > 0)
                    {
                      HUDNotificationManager.AddNotification(feedCategory, // category
                        "friends", // id
                        Lib.Engine.GameData.Context.Root.Process("[/s.notification_friends]"), //upper text
                        feedCtx.Process(notifDesc), //lower text
                        true, // continuous
                        true, // sparkles
                        true, // indicator
                        false, // blueprint tint
                        persistTimeStamp, // timestamp
                        "Base,Planet,Sector", // uiLocations
                        3, // importance
                        Lib.Core.Process.Call.Make<string>(OnFriendsNotificationClick, "recent") // onclick
                        );
                    }
                  }
                }
                break;
              // Reads the season from eventTokens[3], the week through int.Parse from
              // eventTokens[4] (which throws on a non-integer), the prize from eventTokens[5] and
              // an optional eventTokens[6].
              case EVENT_FWR_PRIZE_COLLECTED:
                var seasonID = eventTokens[3];
                var week = int.Parse(eventTokens[4]);
                var prizeID = eventTokens[5];
                string desktopSmooshTestId = String.Empty;
                if (eventTokens.Length >= 7)
                {
                    desktopSmooshTestId = eventTokens[6];
                }
                // The instance key is FWRReward_<prize>_<token6>. Without a seventh token it ends
                // in an underscore: prize p7 gives "FWRReward_p7_", and with "t2" it gives
                // "FWRReward_p7_t2".
                var prizeInstanceVarKey = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                                        .Append("FWRReward_").Append(prizeID).Append('_').Append(desktopSmooshTestId)
                                        .ToString();
                // The template keys go to the generic claimed helper together with the read and
                // feed flags, both timestamps and the prize data. The single and blueprint second
                // lines use the same key.
                var strings = new FeedAndNotifGenericClaimedStrings
                {
                    NotifFirstLine = "[/s.notification_PriceClaimed_upper]",
                    NotifSecondLineMulti = "[/s.feed_PrizeWon_quantity]",
                    NotifSecondLineSingle = "[/s.notification_Blueprint_lower]",
                    NotifSecondLineBlueprint = "[/s.notification_Blueprint_lower]",
                    FeedCoins = "[/s.feed_EventPrizeWon_quantity]",
                    FeedBlueprintComplete = "[/s.feed_PrizeBlueprintComplete]",
                    FeedBlueprintPiece = "[/s.feed_PrizeBlueprintPiece]",
                    FeedBlueprintPieces = "[/s.feed_PrizeBlueprintPieces]",
                    FeedMulti = "[/s.feed_PrizeWon_quantity]",
                    FeedSingle = "[/s.feed_PrizeWon]",
                };
                CreatePersistentNotifGenericClaimed(alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong, seasonID,
                    week, prizeID, prizeInstanceVarKey, strings, "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemFWR.prefab");
                break;
              case EVENT_MISSION_PRIZE_SHIP_AWARDED:
                // The ship reference /objects.<eventTokens[3]> is used by the notification and the
                // feed, both of which share one click Call and the processed title text.
                var shipRef = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                    .Append("/objects.").Append(eventTokens[3])
                    .ToString();
                var shipAwardOnClick = Lib.Core.Process.Call.Make(OnConstructionCompleteClick);
                var shipAwardText = Lib.Engine.GameData.Context.Root.Process("[/s.dialog_firstweekrewards_shipawarded_visual_title_value]");
                if (!alreadyRead)
                {
                    // The notification id is FWRReward_<id>, the second text is empty, and the
                    // ship reference goes in as the last argument. It shows only in Base, with
                    // importance 2.
                    HUDNotificationManager.AddNotification("Reward", // category
                    "FWRReward_" + eventTokens[3], // id
                    shipAwardText, // notification Text
                    string.Empty, // feedbackText
                    true, // continuous
                    false, // sparkles
                    true, // indicator
                    false, // blueprint tint
                    persistTimeStamp, // timestamp
                    "Base", // uiLocations
                    2, // importance
                    shipAwardOnClick, // onclick
                    "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemFWR.prefab",
                    shipRef
                    );
                }
                //feed vaurca scout
                if (showInFeed)
                {
                    // The feed line needs the referenced object to exist and have a name. A
                    // missing object is logged as an error, while an object without a name adds
                    // nothing silently. The feed text is "<title>: <name>".
                    var vaurcaScoutCtx = Lib.Engine.GameData.Context.Root.Exists(shipRef) as Lib.Engine.GameData.Context;
                    if (vaurcaScoutCtx == null)
                    {
                        log.Error("prize ref doesn't exist in context: ", shipRef);
                    }
                    else if (vaurcaScoutCtx.TryGetValue("name", out string objName))
                    {
                        objName = vaurcaScoutCtx.Process(objName);
                        var feedText = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                            .Append(shipAwardText).Append(": ")
                            .Append(objName)
                            .ToString();
                        FeedManager.AddFeedData("FirstWeekRetention", // category
                            feedText, // text
                            persistTimeStampLong, //feed timestamp
                            shipAwardOnClick,
                            shipRef
                            );
                    }
                }
                break;
              case "u":
                if (showInFeed)
                {
                    // This break leaves the whole switch, so with fewer than four persist tokens
                    // no feed line is built.
                    if (persistTokens.Length < 4) break;
                    var shipUpgradePrizeKey = Lib.Core.Utils.StringUtil.EmptyStringBuilder
                        .Append("/objects.").Append(persistTokens[3])
                        .ToString();
                    var bsUpgradeOnClick = Lib.Core.Process.Call.Make(OnConstructionCompleteClick);
                    // The "u" case adds only a feed line, and only when
                    // /objects.<persistTokens[3]> resolves to a Context.
                    var bsUpgradeCtx = Lib.Engine.GameData.Context.Root.Exists(shipUpgradePrizeKey) as Lib.Engine.GameData.Context;
                    if (bsUpgradeCtx != null)
                    {
                        var feedText = bsUpgradeCtx.Process("[/s.feed_blackMarketShipUpgrade]");
                        FeedManager.AddFeedData("Ship", // category
                           feedText, // text
                           persistTimeStampLong, //feed timestamp
                           bsUpgradeOnClick,
                           null
                           );
                    }
                }
                break;
              case "pss":
                // The "pss" case is handled entirely by the helper, which receives the event
                // tokens, both flags and both timestamps.
                CreatePersistentNotifBlackMarket(eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
              case "myc":
                // The "myc" case adds only a feed line, with no click. persistTokens[3] is read
                // before showInFeed is checked.
                var ycRewardPrize = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("/objects.").Append(persistTokens[3]).ToString();
                var ycRewardCtx = Lib.Engine.GameData.Context.Root.Exists(ycRewardPrize) as Lib.Engine.GameData.Context;
                if(ycRewardCtx != null && showInFeed)
                {
                  FeedManager.AddFeedData("Base",
                    ycRewardCtx.Process("[/s.feed_mysteryBox_claim]"), // text
                    persistTimeStampLong //feed timestamp
                    );
                }
                break;
              case "myf":
                // The "myf" case mirrors "myc" but uses the refund template.
                var ycRefundRef = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("/objects.").Append(persistTokens[3]).ToString();
                var ycRefundCtx = Lib.Engine.GameData.Context.Root.Exists(ycRefundRef) as Lib.Engine.GameData.Context;
                if(ycRefundCtx != null && showInFeed)
                {
                  FeedManager.AddFeedData("Base",
                    ycRefundCtx.Process("[/s.feed_mysteryBox_refund]"), // text
                    persistTimeStampLong //feed timestamp
                    );
                }
                break;
              case "mbrc":
                // This guard returns from the whole method, not just the case, after sending a
                // remote log line.
                if (null == eventTokens || eventTokens.Length < 4)
                {
                    log.Remote("ERROR.GameEventManager.CreatePersistentNotification",
                        "Missing event tokens for mystery box ready to claim");
                    return;
                }
                var readyObjectId = eventTokens[3];
                // The box controller is looked up by eventTokens[3]. A null or disposed controller
                // yields an empty type and skips the notification, and the type BOX_MISS_01 is
                // also skipped.
                var mysteryBoxController = BaseController.FindObj<MysteryBoxController>(readyObjectId);
                var mysteryType = Lib.Core.Process.Disposable.IsNullOrDisposed(mysteryBoxController) ? String.Empty : mysteryBoxController.CurrentContext.GetValueOrElse("type", String.Empty);
                if (!Lib.Core.Process.Disposable.IsNullOrDisposed(mysteryBoxController) && mysteryType!= "BOX_MISS_01")
                {
                    // Goes straight to RootView's NotificationManager, with the key as the first
                    // argument. It uses the local Time.time instead of the server timestamp and
                    // checks neither alreadyRead nor showInFeed. The click opens the unboxing
                    // popup for this object with the source notification.
                    var notif = Lib.Core.Utils.Singleton<RootView>.Inst.NotificationManager.AddNotification(
                        "MysteryBoxReadyClaim_" + readyObjectId, //key
                        "MysteryBoxReadyClaim", // category
                        Lib.Engine.GameData.Context.Root.Process("[/s.loot_box_acquired]"), //upper text
                        mysteryBoxController.CurrentContext.Process("[type.name]"), //lower text
                        true, // continuous
                        false, // sparkles
                        true, // indicator
                        false, // bluePrintTint
                        UnityEngine.Time.time, // timestamp
                        "Base,Planet,Sector", // uiLocations
                        20, // importance
                        Lib.Core.Process.Call.Make<string, string>(SpawnMysteryUnboxingPopup, readyObjectId, "notification"), // onClick
                        "GameAssets/UI/Prefabs/Shared/Notifications/LootItemNotification.prefab",
                        "/objects." + mysteryBoxController.CurrentContext.GetValueOrElse("type.type", String.Empty),
                        String.Empty,
                        true
                   );
                   //set on notification controller
                   mysteryBoxController.SetNotification(notif);
                }
                break;
              case "crf":
                // The "crf" case looks up the recipe at /objects.<persistTokens[3]>, while its
                // notification id below uses eventTokens[3]. craftTag is empty when the recipe is
                // missing.
                var recipeRef = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("/objects.").Append(persistTokens[3]).ToString();
                var recipeCtx = Lib.Engine.GameData.Context.Root.Exists(recipeRef) as Lib.Engine.GameData.Context;
                var craftTag = recipeCtx == null ? String.Empty : recipeCtx.GetValueOrElse("tag", String.Empty);
                if (recipeCtx != null && showInFeed)
                {
                    
                    // Hull recipes click through to OnConstructionCompleteFeedClick. Every other
                    // recipe opens crafting on its invCategory value, which is empty if the recipe
                    // has none.
                    if (craftTag == "Hull")
                    {
                        FeedManager.AddFeedData("Crafting",
                            recipeCtx.Process("[/s.feed_ItemCrafted]"), // text
                            persistTimeStampLong, //feed timestamp
                            Lib.Core.Process.Call.Make(OnConstructionCompleteFeedClick)
                        );
                    }
                    else
                    {
                        FeedManager.AddFeedData("Crafting",
                            recipeCtx.Process("[/s.feed_ItemCrafted]"), // text
                            persistTimeStampLong, //feed timestamp
                            Lib.Core.Process.Call.Make<string>(OnCraftingCompleteClick, recipeCtx.GetValueOrElse("invCategory", String.Empty))
                        );
                    }
                }
                
                if (recipeCtx != null && !alreadyRead)
                {
                    // The lower line shows the inventory category name by default. It switches to
                    // nameAndLevel when the filter is Core or the tag is Hull, so a Hull recipe
                    // always shows nameAndLevel whatever its filter.
                    var nameKey = "[invCategoryData.name]";
                    if(recipeCtx.GetValueOrElse("filter", String.Empty) == "Core" || recipeCtx.GetValueOrElse("tag", String.Empty) == "Hull")
                      nameKey = "[nameAndLevel]";

                    if (craftTag == "Hull")
                    {
                        HUDNotificationManager.AddNotification("Crafting", // category
                        "crafting." + eventTokens[3], // id
                        Lib.Engine.GameData.Context.Root.Process("[/s.notification_item_crafted]"), //upper text
                        recipeCtx.Process(nameKey), //lower text
                        true, // continuous
                        true, // sparkles
                        true, // indicator
                        false, // bluePrintTint
                        persistTimeStamp, // timestamp
                        "Base,Planet,Sector", // uiLocations
                        20, // importance
                        Lib.Core.Process.Call.Make(OnConstructionCompleteFeedClick)
                        );
                    }
                    else
                    {
                        HUDNotificationManager.AddNotification("Crafting", // category
                        "crafting." + eventTokens[3], // id
                        Lib.Engine.GameData.Context.Root.Process("[/s.notification_item_crafted]"), //upper text
                        recipeCtx.Process(nameKey), //lower text
                        true, // continuous
                        true, // sparkles
                        true, // indicator
                        false, // bluePrintTint
                        persistTimeStamp, // timestamp
                        "Base,Planet,Sector", // uiLocations
                        20, // importance
                        Lib.Core.Process.Call.Make<string>(OnCraftingCompleteClick, recipeCtx.GetValueOrElse("invCategory", String.Empty))
                        );
                    }

                    // The crafting sound plays only for an unread recipe once
                    // mInitialPersistentEventsReceived is set.
                    if (mInitialPersistentEventsReceived) Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst
                           .Play(Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uicompletedcraft", null));
                }
                break;
              case EVENT_EVENT_PRIZE_WON_SIMPLE:
                // Each helper below receives the event tokens, alreadyRead, showInFeed and both
                // timestamps, and applies its own checks.
                CreatePresistentNotifEventSimple(eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
              case EVENT_ACCEPTED_ENGAGEMENT_CONTENT:
                CreatePersistentNotifClaimedEngagementContent(eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
              case EVENT_CLAIMED_LICENSED_CONTENT:
                CreatePresistentNotifClaimedLicensedContentSimple(eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
              case EVENT_EVENT_PRIZE_WON:
                CreatePersistentNotifEvent(eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
              case EVENT_MARKET_ITEM_PURCHASED:
                CreatePersistentNotifMarketItemPurchased(eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
              case EVENT_MARKET_PACK_PURCHASED:
                CreatePersistentNotifMarketPackagePurchased(eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
              case SOCIAL_INVTE_PRIZE_AWARDED_SIMPLE:
                CreatePresistentNotifPrizeClaimedSimple(eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
              // Single and multiple recipe discovery share one helper, which also receives
              // persistTokens.
              case EVENT_DISCOVER_RECIPE:
              case EVENT_DISCOVER_MULTI_RECIPE:
                CreatePersistentNotifRecipeDiscovered(persistTokens, eventTokens, alreadyRead, showInFeed, persistTimeStamp, persistTimeStampLong);
                break;
            }
          }
        }

        
    }
}
