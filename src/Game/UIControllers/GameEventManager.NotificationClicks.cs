namespace Game.UIControllers
{
	#region External Dependencies
using System;
using System.Collections.Generic;
	using Lib.Core.Logging;
	using Lib.Core.Process;
	using Lib.Core.Utils;
	using Lib.Engine.Audio;
	using Lib.Engine.GameData;
	using Lib.Engine.UIManagement;
	using global::Game.Comms.Base;
	using global::Game.Controllers;
	using global::Game.Controllers.Base;
	using global::Game.Entity;
	using global::Game.Entity.Base;
	using global::Game.UIControllers.ResearchDialogV2;
	using global::Game.UIControllers.ResearchDialogV2.InitData;
	using global::Game.UIControllers.PlayerFeed;
	using global::Game.UIControllers.Engagement;
	using global::Game.UIControllers.StoreDialog.Components.Events;
	using global::Game.UIControllers.EventInfoPopup;
	using global::Game.UIControllers.Event.InitData;

	using UnityEngine;
	#endregion

    // Game UI event manager
	public partial class GameEventManager : Singleton<GameEventManager>
	{
        private void CreatePersistentNotifEvent(string[] eventTokens, bool isRead, bool isFeedEvent, float timestamp, long timestampLong)
        {
            int count = 1;
            bool newBp = false;

            // Check for count to see if its a blueprint piece
            // also use batch notifications for consecutive pieces
            if (eventTokens.Length > 7)
            {
                // A present but unparsable count falls back to 2. That still takes the batched
                // "multi" wording below, not the single-item wording.
                if (!int.TryParse(eventTokens[7], out count))
                {
                    count = 2;
                }

                if (eventTokens.Length > 8)
                {
                    // Only the exact string "1" marks a new blueprint. Any other value, or a
                    // missing token, leaves it false.
                    newBp = eventTokens[8] == "1";
                }
            }

            // Token 6 is the base instance id. It is used for the context path, the notification
            // key and the mystery box lookup, so callers must always supply at least 7 tokens.
            string id = eventTokens[6];

            // Base context object should exist
            string baseObjectContextPath = StringUtil.EmptyStringBuilder.Append("/instances.base.").Append(id).ToString();
            Context baseObjectContext = Context.Root.Get(baseObjectContextPath);

            // A missing "type" gives an empty type. The /objects. path then should not exist, and
            // no notification or feed entry is made.
            string objectType = baseObjectContext.GetValueOrElse("type", string.Empty);

            string typeContextPath = StringUtil.EmptyStringBuilder.Append("/objects.").Append(objectType).ToString();

            string notif0 = string.Empty;
            string notif1 = string.Empty;

			bool isBlueprintNotification = false;

            Context context = Context.Root.Exists(typeContextPath) as Context;
            if (context != null)
            {
				string tag = context.GetValueOrElse("tag", string.Empty);
                if (tag == "Blueprint")
                {
					isBlueprintNotification = true;
                    notif0 = context.Process("[/s.notification_EventBlueprintComplete_upper]");
                    notif1 = context.Process("[/s.notification_Blueprint_lower]");
                }
                else
                {
                    notif0 = Context.Root.Process("[/s.notification_EventPrizeWon_upper]");
                    if (count > 1)
                    {
                        // The multi-prize string reads its count and item name from Scratch slots
                        // i0 and s0. Both must be set before Process is called.
                        Context.Scratch["i0"] = count;
                        Context.Scratch["s0"] = context.GetValueOrElse("nameAndLevel", string.Empty);
                        notif1 = Context.Scratch.Process("[/s.notification_EventPrizeWon_lower_multi]");
                    }
                    else
                    {
                        notif1 = context.Process("[/s.notification_Blueprint_lower]");
                    }
                }

                Call auxClickCall = null;

				// Tags not listed here leave auxClickCall null, so the notification and feed entry
				// have no click action.
				switch(tag)
				{
                case "Blueprint":
                    auxClickCall = Call.Make<string>(this.OnBlueprintNotificationClick, StringUtil.EmptyStringBuilder.Append("objects.").Append(context.GetValueOrElse("type", string.Empty)).ToString());
                    break;
                case "MysteryBox":
                    auxClickCall = Call.Make<string, string>(this.SpawnMysteryUnboxingPopup, id, "notification");
                    break;
                case "Consumable":
                    auxClickCall = Call.Make<string>(this.OnCraftingCompleteClick, context.GetValueOrElse("invCategory", string.Empty));
                    break;
                case "Hull":
                    // Take player to repair yard
                    auxClickCall = Call.Make(this.SpawnRepairYard);
                    break;
				}

                if (!isRead)
                {
                    // Keyed "EPReward_" plus the instance id, shown in Base, Planet and Sector
                    // views with priority 2.
                    var notif = this.HUDNotificationManager.AddNotification("Blueprint", StringUtil.EmptyStringBuilder.Append("EPReward_").Append(eventTokens[6]).ToString(), notif0, notif1,
                        true, false, true, false, timestamp, "Base,Planet,Sector", 2, auxClickCall, "UIAssets/Prefabs/UI/HUD/NotificationEventPrize.prefab", typeContextPath);

                    // Without a Workshop the box opens by itself. The notification is attached to
                    // the box controller so it can be cleaned up when the box opens.
                    if (tag == "MysteryBox" && Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("Workshop") == null)
                    {
                        // No workshop so we will skip the generic splash
                        log.Info("Generic splash disabled for mystery box as player does not have a workshop and box will auto-open");

                        // Let's record this notification against the box so it can be cleaned up once the box is opened
                        MysteryBoxController controller = Singleton<RootView>.Inst.BaseControl.FindObj<MysteryBoxController>(id);
                        if (controller.IsAlive())
                        {
                            controller.SetNotification(notif);
                        }
                    }

                    if (newBp && tag == "Blueprint")
                    {
                        // For a newly completed blueprint the splash shows the full piece count
                        // from the type data, not the token count. It defaults to 1.
                        count = context.GetValueOrElse("pieces", 1);
                    }

                    // The splash is shown only for unread events, so replayed read events don't
                    // pop it again.
                    this.DisplayGenericItemSplash(context, typeContextPath, count);
                }

                // Feed entries are added whether or not the event was read, and they reuse the
                // same click action as the notification.
                if (isFeedEvent)
                {
                    if (isBlueprintNotification)
                    {
                        this.FeedManager.AddFeedData("EventPrizeWon", context.Process("[/s.feed_EventPrizeBlueprintComplete]"), timestampLong, auxClickCall, typeContextPath);
                    }
                    else
                    {
                        this.FeedManager.AddFeedData("EventPrizeWon", context.Process("[/s.feed_EventPrizeWon]"), timestampLong, auxClickCall, typeContextPath);
                    }
                }
            }
        }

        public void OnNewActiveEngagement(PurchaseManagerController.ActiveEngagement engagement)
        {
            // If we already have an active engagement notification, close it
            HUDNotificationItem notif = null;
            // Only one notification is kept per engagement Id. A stale one is force-closed before
            // the new one replaces it in the dictionary.
            if (this.mEngagementNotifs.TryGetValue(engagement.Id, out notif) && notif != null)
            {
                this.HUDNotificationManager.ForceCloseItem(notif);
                notif = null;
            }

			string engagementId = StringUtil.EmptyStringBuilder.Append("engagement.").Append(engagement.Id).ToString();
			notif = this.HUDNotificationManager.AddNotification(StringUtil.EmptyStringBuilder.Append("Engagement_").Append(engagement.Id).ToString(), engagementId, null, null, false, false, false, true, Time.time, "Base", 0, Call.Make<PurchaseManagerController.ActiveEngagement>(this.OnClickEngagementNotif, engagement), "UIAssets/Prefabs/UI/HUD/NotificationReEngagement.prefab", engagement.FullContextPath);
            // When the player closes the notification, the dictionary entry is dropped so it holds
            // no closed item.
            notif.OnClose += this.OnActiveEngagementNotifClosed;

            // Make sure we cleanup the notif if our engagement is disposed
            engagement.OnDisposed -= this.OnEngagementDisposed;
            // Removing before adding keeps exactly one subscription, even when the same engagement
            // is announced more than once.
            engagement.OnDisposed += this.OnEngagementDisposed;

            // Keep a reference so we can find it later
            this.mEngagementNotifs[engagement.Id] = notif;
        }

        private void OnEngagementDisposed(string id, PurchaseManagerController.ActiveEngagement engagement)
        {
            HUDNotificationItem notif = null;
            if (this.mEngagementNotifs.TryGetValue(id, out notif))
            {
                this.mEngagementNotifs.Remove(id);
                // Unhook before force-closing so OnActiveEngagementNotifClosed does not run and
                // search for an entry already removed here.
                notif.OnClose -= this.OnActiveEngagementNotifClosed;

                this.HUDNotificationManager.ForceCloseItem(notif);
            }
        }

        private void OnActiveEngagementNotifClosed(HUDNotificationItem notif)
        {
            // Find the notice in our dictionary and clean up
            foreach (var pair in this.mEngagementNotifs)
            {
                if (pair.Value == notif)
                {
                    // Removing while enumerating a Dictionary invalidates the enumerator, so the
                    // loop must stop right after the removal. Only the first entry holding this
                    // item is dropped.
                    this.mEngagementNotifs.Remove(pair.Key);
                    break;
                }
            }
        }

        private void OnClickEngagementNotif(PurchaseManagerController.ActiveEngagement engagement)
        {
            // Lets launch the popup dialog
            if (engagement.IsNullOrDisposed())
            {
                // A click on a disposed engagement is logged and ignored, because the notification
                // outlived its engagement.
                log.Error("Engagment has been disposed but notification has been selected");
                return;
            }

            Singleton<UIManager>.Inst.QueueDialog("EngagementPopup", "UIAssets/Prefabs/Engagement/EngagementInfoPopup.prefab", Call<GameObject>.Make<PurchaseManagerController.ActiveEngagement>(this.OnEngagementInfoPoupDialogLoaded, engagement), RootView.LAYER_PRIMARY_DIALOGS);
        }

        private void OnEngagementInfoPoupDialogLoaded(GameObject go, PurchaseManagerController.ActiveEngagement engagement)
        {
            EngagementPopupDialogController popup = go.GetComponent<EngagementPopupDialogController>();

            // The engagement can be disposed while the prefab loads, so the popup closes itself
            // instead of initialising with dead data.
            if (engagement.IsNullOrDisposed())
            {
                popup.Close();
            }
            else
            {
                popup.Init(engagement);
            }
        }

        public void OnGoldMineReadyForUpgrade(GoldMineController controller, bool isReady)
        {
            // Any earlier upgrade notification is always closed first, so at most one exists. When
            // isReady is false this only clears it.
            this.CloseGoldMineUpgradeNotif();
            if (isReady)
            {
                if (HUDNotificationManager == null)
                {
                    // Logged remotely and not thrown. The previous notification has already been
                    // closed by then.
                    log.Remote("ERROR.GameEventManager.OnGoldMineReadyForUpgrade", "Commerce module ready for upgrade but hud noticiation manuager is null");
                    return;
                }
                if (controller == null || controller.IsDisposed || controller.CurrentContext == null)
                {
                    log.Remote("ERROR.GameEventManager.OnGoldMineReadyForUpgrade", "Requested to create a gold mine notification but controller is disposed");
                    return;
                }
                this.mGoldMineHudNotification = this.HUDNotificationManager.AddNotification("GoldMineUpgrade", "upgrade.goldMine", Context.Root.Process("[/s.notification_GoldModuleUpgrade_upper]"), controller.CurrentContext.Process("[/s.notification_GoldModuleUpgrade_lower]"),
                    true, false, true, false,
                    Time.time, "Base", 12, Call.Make<string>(this.LocateModule, controller.Id));

                if (this.mGoldMineHudNotification != null)
                {
                    // AddNotification may return null. The handler is hooked only to a real item
                    // so the field can be cleared when it closes.
                    this.mGoldMineHudNotification.OnClose += this.OnGoldMineUpgradeAutoClose;
                }
            }
        }

        private void CloseGoldMineUpgradeNotif()
        {
            if (this.mGoldMineHudNotification != null)
            {
                // Unhook before force-closing so OnGoldMineUpgradeAutoClose does not run for an
                // item this method is already clearing.
                this.mGoldMineHudNotification.OnClose -= this.OnGoldMineUpgradeAutoClose;
                this.HUDNotificationManager.ForceCloseItem(this.mGoldMineHudNotification);
                this.mGoldMineHudNotification = null;
            }
        }

        private void OnGoldMineUpgradeAutoClose(HUDNotificationItem callingNotif)
        {
            // Ignores close events from items other than the one currently tracked.
            if (this.mGoldMineHudNotification != null && callingNotif == this.mGoldMineHudNotification)
            {
                this.mGoldMineHudNotification.OnClose -= this.OnGoldMineUpgradeAutoClose;
                this.mGoldMineHudNotification = null;
            }
        }

        private void OnCraftingCompleteClick(string type)
        {
            this.SpawnCraftingDialog(WorkshopController.DetermineWorkshopTab(type), string.Empty);
        }

        private void OnResearchCompleteClick(string controllerId)
        {
            // We get an id for the object which completed the work, but we need to verify that it is still valid, working
            // and that they are not the same module!
            Context ourContext = Context.Root.Get("/instances.base." + controllerId);     // dummy context, just so that we don't have to get our values through the controller directly - we may be disposed
            // Defaults of 0 mean a missing health or powered value counts as unhealthy or
            // unpowered, and the click does nothing.
            float healthForModule = 0f;
            int poweredForModule = 0;
            string otherAction = string.Empty;

            ourContext.TryGetValue("health", out healthForModule);
            ourContext.TryGetValue("powered", out poweredForModule);

            ModuleController build = BaseController.GetCurrentBuildingModule("build");
            ModuleController refit = BaseController.GetCurrentBuildingModule("edit");

            if (build != null && build.Id == controllerId)
            {
                otherAction = "building";
            }
            if (refit != null && refit.Id == controllerId)
            {
                otherAction = "refitting";
            }

            // Health must be at least 1 (for example, 0.99 is rejected) and powered must be
            // exactly 1. A module being built or refitted is also skipped.
            if (healthForModule < 1f || poweredForModule != 1 || !otherAction.Equals(string.Empty))
            {
                // not healthy, not powered or is busy - do nothing.  The notification hangs, but we have new notifications that are supersede it, so this one is obsolete. Or
                // if the base module is busy - they will need to wait, so we shouldn't send them to it.
                return;
            }
            else if (this.CurrentViewType == RootView.ViewType.Base && this.CurrentView is BaseView)
            {
                this.SpawnResearchDialog(controllerId);
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonresearch"));
            }
            else if (BaseInCombat)
            {
                this.AddPopupDialog("buap", "/dialog.messagebox.buap");
            }
            else
            {
                // After the return to base, the same click runs again so all checks are repeated
                // against the base state at that time.
                this.SpawnConfirmBaseReturnDialog(Call.Make<string>(this.OnResearchCompleteClick, controllerId));
            }
        }

        // This only gets wired to the Call if the click is afte we found the module, but there's no way to jump to it on the planet/sector
        private void OnClosePlayerSettingsAndLocateModule(string id)
        {
            if (Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Base && Singleton<RootView>.Inst.CurrentView is BaseView)
            {
                // Only needed if settings is open (otherwise dialog tag won't match and function will do nothing and return explicity)
                Singleton<UIManager>.Inst.CloseDialogWithTag("PlayerSettings");
            }
            this.LocateModule(id);
        }

        public void LocateModule(string id)
        {
            if (Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.Base && Singleton<RootView>.Inst.CurrentView is BaseView)
            {
                BaseView bView = Singleton<RootView>.Inst.CurrentView as BaseView;
                // A null result means no live controller has this id, so the player gets an error
                // popup instead of a camera move.
                BaseObjectController objectController = Singleton<RootView>.Inst.BaseControl.FindObj<BaseObjectController>(id);
                if (objectController == null)
                {
                    // Our controller may have somehow been disposed, open an error popup
                    GenericPopupDialogController.ButtonSetup[] buttonSetup = new GenericPopupDialogController.ButtonSetup[1];
                    buttonSetup[0] = new GenericPopupDialogController.ButtonSetup();
                    buttonSetup[0].buttonType = GenericPopupDialogController.ButtonType.Red;
                    buttonSetup[0].label = "[/s.ok:U]";
                    buttonSetup[0].id = "ok";
                    buttonSetup[0].contextpath = string.Empty;
                    this.AddErrorPopupDialog("locatemodulefail", "[/s.locate_module_failed]", "[/s.locate_module_failed_body]", buttonSetup,
                        Call<GameObject>.Make(this.OnAcceptMissingModuleClick),
                        true);
                }
                else
				{
					BaseObject bObj = (BaseObject)bView.GetEntityFromController(objectController);
                    if (bObj != null)
                    {
                        // This moves the camera to the new module, all other logic/popups to be done by caller
                        bView.ScrollToBaseObject(bObj, 1f);

                        // If it's a module, and the button already had a context menu, and we want to open it - which we will since we were only called when either the module or settings (we close settings) were originally for a previous click
                        Module module = bObj as Module;
                        if (module != null && Singleton<RootView>.Inst.ContextMenu != null)
                        {
                            // When the module is already the context target, deselecting and
                            // selecting it again refreshes its menu instead of toggling it off.
                            if (!Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget(objectController))
                            {
                                // open the context menu no matter what, don't want to keep the old settings popup open
                                module.ModuleSelect();
                            }
                            else
                            {
                                // already the context target, so select it again
                                module.Deselect();
                                module.Select();
                            }
                        }

                        // However the case below should be handled already in BaseView's ScrollToBaseObject
                        // Close the context menu if we locate a station - WOULD HAVE OPENED onto one of the buttons...
                        BonusNode bonusNode = bObj as BonusNode;
                        if (bonusNode != null && Singleton<RootView>.Inst.ContextMenu != null)
                        {
                            // Sends the context input to a bonus node so it handles its own
                            // context menu.
                            bonusNode.BaseInput(StandardInputId.InputBtnContext);
                        }
                    }
                    else
                    {
                        log.Error("Base object not found!!!");
                    }
                }
            }
            else if (BaseInCombat)
            {
                this.AddPopupDialog("buap", "/dialog.messagebox.buap");
            }
            else
            {
                // Retries LocateModule with the same id after the player confirms the return home.
                this.SpawnConfirmBaseReturnDialog(Call.Make<string>(this.LocateModule, id));
            }
        }

        private void OnAcceptMissingModuleClick(GameObject g)
        {
            // Do Nothing!
        }

        private void OnConstructionCompleteClick()
        {
            // Opens the Repair / Shipyard dialog
            if ((this.CurrentViewType == RootView.ViewType.Base && this.CurrentView is BaseView) ||
               (this.CurrentViewType == RootView.ViewType.Planet && this.CurrentView is PlanetView) ||
              (this.CurrentViewType == RootView.ViewType.Sector && this.CurrentView is SectorView))
            {
                // We spawn at the active fleet if this is from a notification, and thus there's no object context..
                // Mostly used for notifications
                Singleton<GameEventManager>.Inst.SpawnRepairYardAtFleet(string.Empty);
                // Spawned with an empty id so the repair yard opens at the active fleet, because a
                // notification click has no object context.
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonfleet"));
            }
            else if (this.BaseInCombat)
            {
                this.AddPopupDialog("buap", "/dialog.messagebox.buap");
            }
            else
            {
                // The retry Call points back to this same method so the view checks run again
                // after the return.
                this.SpawnConfirmBaseReturnDialog(Call.Make(this.OnConstructionCompleteClick));
            }
        }
        private void OnConstructionCompleteFeedClick()
        {
            // Opens the Repair / Shipyard dialog
            if ((this.CurrentViewType == RootView.ViewType.Base && this.CurrentView is BaseView) ||
               (this.CurrentViewType == RootView.ViewType.Planet && this.CurrentView is PlanetView) ||
               (this.CurrentViewType == RootView.ViewType.Sector && this.CurrentView is SectorView))
            {
                // We spawn at the active fleet if this is from a notification, and thus there's no object context..
                // Mostly used for notifications
                Singleton<GameEventManager>.Inst.SpawnRepairYardAtFleet(string.Empty);
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonfleet"));
            }
            else if (this.BaseInCombat)
            {
                this.AddPopupDialog("buap", "/dialog.messagebox.buap");
            }
            else
            {
                this.SpawnConfirmBaseReturnDialog(Call.Make(this.OnConstructionCompleteFeedClick));
            }
        }
        private void OpenBattleLogWithId(string id)
        {
            this.BaseComms.RequestBattleLogDetails(id);
        }

        private void OnBattleNotificationDismiss(HUDNotificationItem callingNotif)
        {
            // also disconnect the close method (in case it cam from here, in which case we should be in same state)
            this.mBaseBattleHudNotification.OnClose -= this.OnBattleNotificationDismiss;
            this.mBaseBattleHudNotification = null;
        }
        private void OnDailyMissionNotificationClose(HUDNotificationItem callingNotif)
        {
            // also disconnect the close method (in case it cam from here, in which case we should be in same state)
            if (this.mDailyMissionNotification != null)
            {
                // The unhook is guarded because the field may already be cleared by
                // CloseDailyMissionNotification.
                this.mDailyMissionNotification.OnClose -= this.OnDailyMissionNotificationClose;
            }
            this.mDailyMissionNotification = null;
        }
        public void ShowTimedMissionNotification(string timedMissionType, string missionId)
        {
            if (timedMissionType == "DailyMission")
            {
                // close and forget any currently active daily mission notification
                this.CloseDailyMissionNotification();

                string notifMissionTag = MissionsController.GetMissionStringKey(BaseController, missionId);
                // Builds a key like "[/s.missions_<tag>_name]". Processing it turns it into the
                // localized mission name.
                string notifDescription = StringUtil.EmptyStringBuilder.Append("[/s.missions_").Append(notifMissionTag).Append("_name]").ToString();
                string missionName = Context.Root.Process(notifDescription);

                // add the note
                this.mDailyMissionNotification = this.HUDNotificationManager.AddNotification("DailyMission", "DailyMission",
                    Context.Root.Process("[/s.notification_DailyMission_upper]"), missionName,
                    true, false, true, false,
                    Time.time, "Base,Planet,Sector", 4, Call.Make<string>(this.OnNewDailyMissionClick, missionId));

                if (this.mDailyMissionNotification != null)
                {
                    this.mDailyMissionNotification.OnClose += this.OnDailyMissionNotificationClose;
                }
            }
        }
        public void CloseDailyMissionNotification()
        {
            if (this.mDailyMissionNotification != null)
            {
                this.mDailyMissionNotification.OnClose -= this.OnDailyMissionNotificationClose;
                this.HUDNotificationManager.ForceCloseItem(this.mDailyMissionNotification);
                this.mDailyMissionNotification = null;
            }
        }
        private void OnNewDailyMissionClick(string missionId)
        {
            // kind of unnecessary, but we don't want to be taking anyone to different views for this
            if ((this.CurrentViewType == RootView.ViewType.Base && this.CurrentView is BaseView) ||
               (this.CurrentViewType == RootView.ViewType.Planet && this.CurrentView is PlanetView) ||
               (this.CurrentViewType == RootView.ViewType.Sector && this.CurrentView is SectorView))
            {
                this.SpawnMissionsDialog(missionId);
            }
        }

        private void OnMissionCompleteClick(string missionId)
        {
            // check current view type and spawn dialog
            if ((this.CurrentViewType == RootView.ViewType.Base && this.CurrentView is BaseView) ||
               (this.CurrentViewType == RootView.ViewType.Planet && this.CurrentView is PlanetView) ||
               (this.CurrentViewType == RootView.ViewType.Sector && this.CurrentView is SectorView))
            {
                this.SpawnMissionsDialog(missionId);
            }

            // Disable the notification since we are currently not going to allow multiples over time when some are completed before others
            string noteString = StringUtil.EmptyStringBuilder.Append("Mission").Append(missionId).ToString();
            // Only the first matching entry is removed from the tracking list. The HUD item itself
            // is not force-closed here.
            for (int i = 0; i < this.mMissionItems.Count; i++)
            {
                if (this.mMissionItems[i].NoteType == noteString)
                {
                    this.mMissionItems.RemoveAt(i);
                    break;
                }
            }
        }

        public void RemoveMissionNotification(string missionId)
        {
            // Disable the notification since we are currently not going to allow multiples over time when some are completed before others
            string noteString = StringUtil.EmptyStringBuilder.Append("Mission").Append(missionId).ToString();
            // The loop walks backwards so RemoveAt does not shift entries that have not been
            // checked yet. It stops after the first match.
            for (int i = this.mMissionItems.Count - 1; i >= 0; i--)
            {
                if (this.mMissionItems[i].NoteType == noteString)
                {
                    this.HUDNotificationManager.ForceCloseItem(this.mMissionItems[i]);
                    this.mMissionItems.RemoveAt(i);
                    break;
                }
            }
        }

        private void OnBluePrintPieceClicked(string blueprintId)
        {
            if (this.CurrentViewType == RootView.ViewType.Base && this.CurrentView is BaseView)
            {
                (this.CurrentView as BaseView).SpawnStoreDialogAtTab("blueprints", blueprintId);
            }
            else if (this.BaseInCombat)
            {
                this.AddPopupDialog("buap", "/dialog.messagebox.buap");
            }
            else
            {
                this.SpawnConfirmBaseReturnDialog(Call.Make<string>(this.OnBluePrintPieceClicked, blueprintId));
            }
        }

        private void OnBlueprintNotificationClick(string controllerId)
        {
            // The dialog is blocked only when the base is in combat and its full data has not
            // loaded yet.
            if (Singleton<RootView>.Inst.BaseInCombat && !Singleton<RootView>.Inst.HasFullBaseDataLoaded)
            {
                this.AddPopupDialog("buabp", "/dialog.messagebox.buabp");
                return;
            }
            
            Singleton<UIManager>.Inst.QueueDialog(
                new global::Game.UIControllers.Blueprints.DynamicBlueprintsDialog.BlueprintsInitData
                {
                    TargetBlueprintContextPath = controllerId
                }
            );
        }

        public const string ALLIANCE_NOTIFICATION_PAGE_INVITES = AllianceDialog.AllianceDialogController.TAB_INVITATIONS;

        /// <summary>
        /// Opens the research dialog of the given lab.
        /// </summary>
        public void SpawnResearchDialog(string labId)
        {
            Singleton<UIManager>.Inst.QueueDialog(new ResearchDialogV2.InitData.ResearchDialogInitData(labId));
        }

        public void OnAllianceNotificationClick(string tab)
        {
            this.SpawnAllianceDialog(tab);
        }

        public void OnFriendsNotificationClick(string tab)
        {
            this.SpawnSocialFriendsDialog(tab);
        }

        // This is in-between dialog to de-obfuscate it.  It checks whether the yes/no coniditons go to the base and nearby, and if so,
        // then it closes both viewable dialogs, then creates a new call with an added parameter for the init result from MoveToHome - so the passed
        // callback is run after the move, and at this point we should be close enough to the viewable base
        public void SpawnConfirmBaseReturnDialog(Call callbackOnReturnConfirm)
        {
            GenericPopupDialogController.ButtonSetup[] baseReturnButtons = new GenericPopupDialogController.ButtonSetup[2];
            baseReturnButtons[0] = new GenericPopupDialogController.ButtonSetup();
            baseReturnButtons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            baseReturnButtons[0].label = "[/s.proceed]";
            // The confirm action checks this "ok" id to tell acceptance apart from cancel.
            baseReturnButtons[0].id = "ok";                 // this ID is used to determine whether the accept button was pressed
            baseReturnButtons[0].contextpath = string.Empty;
            baseReturnButtons[1] = new GenericPopupDialogController.ButtonSetup();
            baseReturnButtons[1].buttonType = GenericPopupDialogController.ButtonType.Red;
            baseReturnButtons[1].label = "[/s.contextbutton_cancel:U]";
            baseReturnButtons[1].id = "cancel";
            baseReturnButtons[1].contextpath = string.Empty;
            // The device back button maps to cancel, so it never starts the return home.
            baseReturnButtons[1].isBackButtonDefault = true;

            // this is the generic popup dialog:
            this.AddPopupDialog("returntobaseconfirm", "[/s.common_confirm]", "[/s.proceed_to_base]", baseReturnButtons,
                // yes/no action: the passed Call is bound as the extra argument of the confirm action
                Call<GameObject>.Make<Call>(Singleton<RootView>.Inst.OnReturnToBaseConfirmAction, callbackOnReturnConfirm),
                true,
                false
            );
        }

        public void SpawnEventDialog(string eventId)
        {
            // A null controller means the event is gone, so no dialog is queued.
            DestroyCargoEventController controller = DestroyCargoEventController.GetControllerForId(eventId);

            if (controller == null)
            {
                log.Error("Unable to open event dialog as event controller is disposed");
                return;
            }

            Singleton<UIManager>.Inst.QueueDialog(new EventInitData(controller));
        }

        public void SpawnEventItemInfoPopup(String itemContext, int layer=RootView.LAYER_PRIMARY_DIALOGS, int subPriority = 0)
        {
            Singleton<UIManager>.Inst.QueueDialog("EventPopup", "UIAssets/Prefabs/UI/Popups/EventItemPopup.prefab", Call<GameObject>.Make<string>(OnEventItemPopupLoad, itemContext), layer, subPriority);
        }
        public void SpawnItemInfoPopup(String itemContext, int layer = RootView.LAYER_PRIMARY_DIALOGS, int subPriority = 0)
        {
            Singleton<UIManager>.Inst.QueueDialog("EventPopup", "UIAssets/Prefabs/Platforms/HandheldDevice/Popups/Handheld-ItemPopup.prefab", Call<GameObject>.Make<string>(OnEventItemPopupLoad, itemContext), layer, subPriority);
        }
        private void OnEventItemPopupLoad(GameObject obj, string itemContext)
        {
            EventPopupDialog popup = obj.GetComponent<EventPopupDialog>();
            // The popup is initialised only when the prefab carries an EventPopupDialog, and is
            // left untouched otherwise.
            if (popup != null)
            {
                popup.Init(itemContext);
            }
        }

        public void SpawnEventInfoPopup(DestroyCargoEventController controller)
        {
            Singleton<UIManager>.Inst.QueueDialog("EventInfoPopup",
                "UIAssets/Prefabs/UI/Popups/EventInfoPopup.prefab",
                Call<GameObject>.Make<DestroyCargoEventController>(this.OnEventInfoPopupLoaded, controller),
                RootView.LAYER_WARNING_DIALOGS);
        }
        private void OnEventInfoPopupLoaded(GameObject go, DestroyCargoEventController controller)
        {
            go.GetComponent<EventInfoPopupDialog>().Init(controller);
        }

        public void SpawnStoreDialog(String tab, String blueprintId = "")
        {
            GameFeatureController gfeatures = this.BaseController.GameFeatures;
            // When the events feature is off or GameFeatures is null, an informational popup is
            // shown and the store does not open.
            if (gfeatures != null && gfeatures.IsEnabled("events"))
            {
                // The store cannot open while the base is in combat, so a message box is shown
                // instead.
                if (this.BaseInCombat)
                {
                    this.AddPopupDialog("buas", "/dialog.messagebox.buas");
                }
                else
                {
                    // Layer 50 with sub-priority 10. The tab and blueprint id are passed through
                    // to Init once the prefab loads.
                    Singleton<UIManager>.Inst.QueueDialog("Store", "UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab", Call<GameObject>.Make<string, string>(this.OnStoreDialogLoaded, tab, blueprintId), RootView.LAYER_PRIMARY_DIALOGS, 10);
                }
            }
            else
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog("eventdisabled", "[/s.dialog_mr_title]", "[/s.events_disabled_click]", GenericPopupDialogController.OkButtonSetup(), null);
            }
        }

        private void OnStoreDialogLoaded(GameObject dialog, String tab, String blueprintId)
        {
            global::Game.UIControllers.StoreDialog.StoreDialogController controller = dialog.GetComponent<global::Game.UIControllers.StoreDialog.StoreDialogController>();

            controller.Init(tab, blueprintId);
        }

        public void SpawnConstructDialog()
        {
            Singleton<UIManager>.Inst.QueueDialog("Store", "UIAssets/Prefabs/Platforms/HandheldDevice/ConstructModule/Handheld-ConstructModuleDialog.prefab", Call<GameObject>.Make(this.OnSpawnConstructDialog), RootView.LAYER_PRIMARY_DIALOGS, 10);
        }
	}
}
