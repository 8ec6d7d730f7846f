/*
 * Opens dialogs and popups in response to game events, and runs the anti-addiction and mini-event
 * timers. Each dialog is queued through UIManager with a tag, a prefab path and a bound Call. When
 * the prefab loads, that Call's handler finds the controller component on the spawned GameObject
 * and initialises it with the bound arguments. The anti-addiction flow is a chain:
 * CreateTimerForAntiAddictionNotification schedules SpawnAntiAddictionNotification, which starts
 * the kick countdown and then calls RenewAntiAddictionNotification, which reschedules itself.
 * Every method that sets mAntiAddiction or mAntiAddictionNotif disposes the old process first, so
 * each field holds at most one live scheduled process.
 */
namespace Game.UIControllers
{
    using com.belvora.net.proto;
    using global::Game.Controllers;
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using global::Game.UIControllers.Common;
    using Lib.Core.Logging;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine;
    using Lib.Engine.Audio;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;
    using Lib.Engine.Graphics;
    using Lib.Engine.UIManagement;
    using System.Linq;
    using UnityEngine;

    public partial class GameEventManager : Singleton<GameEventManager>
    {
        /// <summary>
        /// Forwards a market item selection to the open dialog tagged "MarketItem". If that dialog
        /// is missing, disposed, has a disposed package or is not an ItemMarketDialogController,
        /// nothing happens.
        /// </summary>
        public void ItemMarketPanelSelected(string fullContextStr, bool isStoreFront, string categoryId, string targetId)
        {
            DialogPackage dialogPackageWithTag = Singleton<UIManager>.Inst.GetDialogPackageWithTag("MarketItem");
            if ((dialogPackageWithTag != null) && (!dialogPackageWithTag.IsDisposed && ((dialogPackageWithTag.Dialog != null) && !dialogPackageWithTag.Dialog.IsDisposed)))
            {
                if (dialogPackageWithTag.Dialog is ItemMarket.ItemMarketDialogController)
                {
                    ItemMarket.ItemMarketDialogController dialog = dialogPackageWithTag.Dialog as ItemMarket.ItemMarketDialogController;
                    dialog.OnItemSelected(fullContextStr, isStoreFront, categoryId, targetId);
                }
            }
        }

        public void OnMultiContentItemInfoClick(string contextPath, string key)
        {
            // contextPath and key are bound into the Call and reach OnMultiOfferPopupLoaded once
            // the prefab has loaded.
            Singleton<UIManager>.Inst.QueueDialog("ItemMarketMultiPopup", "GameAssets/UI/Prefabs/Desktop/ItemMarketV2/ItemMarketOffer-Dialog.prefab", Call<GameObject>.Make<string, string>(new Delegate<GameObject, string, string>(this.OnMultiOfferPopupLoaded), contextPath, key), RootView.LAYER_PRIMARY_SUB_DIALOGS, 8);
        }

        private void OnMultiOfferPopupLoaded(GameObject dialog, string contextPath, string key)
        {
            ItemMarket.PackageDetailPopupDialog component = dialog.GetComponent<ItemMarket.PackageDetailPopupDialog>();
            // A popup disposed before loading finished is skipped, so Init never runs on a dead
            // controller; the market passed in comes from BaseController, not from the caller.
            if ((component != null) && !component.IsDisposed)
            {
                component.Init(contextPath, key, this.BaseController.ItemMarket);
            }
        }

        public void SpawnSocialFriendsDialog(string tab)
        {
            Singleton<UIManager>.Inst.QueueDialog("SocialFriends", "GameAssets/UI/Prefabs/Desktop/SocialFriends/SocialFriends.prefab", Call<GameObject>.Make<string>(new Delegate<GameObject, string>(this.OnSocialFriendsDialogLoaded), tab), RootView.LAYER_PRIMARY_DIALOGS, 10);
        }

        private void OnSocialFriendsDialogLoaded(GameObject dialog, string tab)
        {
            SocialFriends.SocialFriendsDialogController component = dialog.GetComponent<SocialFriends.SocialFriendsDialogController>();
            if (component != null)
            {
                component.Init(tab);
            }
        }

        public void SpawnBookmarksDialog(string id = "")
        {
            // While the base is in combat, a "buabm" warning popup is shown instead and no
            // bookmarks dialog is queued.
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                this.AddPopupDialog("buabm", "/dialog.messagebox.buabm", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
            }
            else
            {
                Singleton<UIManager>.Inst.QueueDialog("Bookmarks", "GameAssets/UI/Prefabs/Desktop/Bookmarks/BookmarksDialog.prefab", Call<GameObject>.Make<string>(new Delegate<GameObject, string>(this.OnBookmarksDialogLoaded), id), RootView.LAYER_PRIMARY_DIALOGS, 10);
            }
        }

        private void OnBookmarksDialogLoaded(GameObject dialog, string id)
        {
            Bookmarks.BookmarkDialogController component = dialog.GetComponent<Bookmarks.BookmarkDialogController>();
            if (component != null)
            {
                component.Init(id);
                // The sound plays only after a controller was found and initialised, so a prefab
                // without one opens silently.
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibuttonbasebookmarks", null));
            }
        }

        public void SpawnEditBookmarkDialog(BaseBookmarkController controller)
        {
            // Uses the same combat guard as SpawnBookmarksDialog. Every branch queues the same
            // prefab with the same tag; on iPad it goes on the primary dialog layer with 8,
            // elsewhere on the sub-dialog layer with 10.
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                this.AddPopupDialog("buabm", "/dialog.messagebox.buabm", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
            }
            else if (Singleton<GfxQualitySettings>.Inst.CurrentDevice != DeviceTypes.DT_IPAD)
            {
                Singleton<UIManager>.Inst.QueueDialog("RenameBookmark", "GameAssets/UI/Prefabs/Desktop/Bookmarks/RenameBM.prefab", Call<GameObject>.Make<BaseBookmarkController>(new Delegate<GameObject, BaseBookmarkController>(this.OnBookmarkEditorOpen), controller), RootView.LAYER_PRIMARY_SUB_DIALOGS, 10);
            }
            else
            {
                Singleton<UIManager>.Inst.QueueDialog("RenameBookmark", "GameAssets/UI/Prefabs/Desktop/Bookmarks/RenameBM.prefab", Call<GameObject>.Make<BaseBookmarkController>(new Delegate<GameObject, BaseBookmarkController>(this.OnBookmarkEditorOpen), controller), RootView.LAYER_PRIMARY_DIALOGS, 8);
            }
        }

        public void RemoveFromWhitelist(string playerId)
        {
            // With no FriendsController under BaseController, the call is silently dropped.
            FriendsController controller = this.BaseController.FindFirstObj<FriendsController>();
            if (controller != null)
            {
                controller.RemoveFromWhitelist(playerId);
            }
        }

        private void OnBookmarkEditorOpen(GameObject obj, BaseBookmarkController controller)
        {
            Bookmarks.RenameBookmarkController component = obj.GetComponent<Bookmarks.RenameBookmarkController>();
            if (component != null)
            {
                component.Init(controller);
            }
        }

        public void SpawnAntiAdditionCountdownPopup()
        {
            log.Trace("SpawnAntiAdditionCountdownPopup", new object[0]);
            // Called at each renew step of the anti-addiction chain that still has time left.
            this.AddPopupDialog("aadcs", "/dialog.messagebox.aadcs", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
        }

        public void SpawnAntiAddictionNotification(long timeUntilKick, long timeRepeatNotif, long maxPlayTime)
        {
            // Replaces any running countdown with one that lasts the whole remaining kick time,
            // drives the "dialog.antiaddiction.timer" context and ends in
            // CloseAntiAddictionNotification.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose<ProgressProcess>(ref this.mAntiAddiction);
            log.Trace("ANTI-ADDICTION: Spawn Anti Addiction Notification to display kick time: ", new object[] { timeUntilKick });
            Context context = Context.Root.Get("dialog.antiaddiction");
            Context timer = context.Get("timer");
            ProgressProcess process = new ProgressProcess();
            // The duration is timeUntilKick scaled by 1/1000, so 150000 becomes 150.
            process.Init(Call.Make(new Delegate(this.CloseAntiAddictionNotification)), timeUntilKick / 1000f, 0f, timer);
            this.mAntiAddiction = process;
            Singleton<Scheduler>.Inst.Register(this.mAntiAddiction);
            this.RenewAntiAddictionNotification(timeUntilKick, timeRepeatNotif, maxPlayTime);
        }

        /// <summary>
        /// Shows the warning now and schedules itself for the next one, so the chain stops once
        /// timeUntilKick reaches 0. timeRepeatNotif must be nonzero, because it is used as a
        /// modulus.
        /// </summary>
        public void RenewAntiAddictionNotification(long timeUntilKick, long timeRepeatNotif, long maxPlayTime)
        {
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose<Process>(ref this.mAntiAddictionNotif);
            if (timeUntilKick > 0L)
            {
                // The first gap is the remainder, so that later warnings land on whole periods
                // before the kick. With kick 150000 and period 60000, the gap is 30000, leaving
                // 120000. Next, 120000 % 60000 is 0, so the full 60000 is used, leaving 60000.
                // Then 60000 leaves 0, and the call with 0 schedules nothing.
                long untilNextNotif = ((timeUntilKick % timeRepeatNotif) == 0L) ? timeRepeatNotif : (timeUntilKick % timeRepeatNotif);
                Context context = Context.Root.Get("dialog.antiaddiction");
                // Time already played, scaled by 1/1000; a max of 180000 and a kick of 150000 give
                // 30.
                context["played"] = ((maxPlayTime - timeUntilKick) / 1000f);
                Process process = new Process();
                process.Init(Call.Make<long, long, long>(new Delegate<long, long, long>(this.RenewAntiAddictionNotification), timeUntilKick - untilNextNotif, timeRepeatNotif, maxPlayTime), untilNextNotif / 1000f, 0f);
                this.mAntiAddictionNotif = process;
                Singleton<Scheduler>.Inst.Register(this.mAntiAddictionNotif);
                // The popup and the notification fire when this call runs, not when the newly
                // scheduled process ends.
                this.TriggerAntiAddictionPupupAndNotif();
            }
            log.Trace("ANTI-ADDICTION: Renew popup " + timeUntilKick + " " + timeRepeatNotif, new object[0]);
        }

        private void TriggerAntiAddictionPupupAndNotif()
        {
            // Adds the "aa" notification, stamped with the current Time.time and the scope string
            // "Base,Planet,Sector", using the anti-addiction notification prefab.
            Singleton<RootView>.Inst.NotificationManager.AddNotification("aa", string.Empty, string.Empty, string.Empty, false, false, true, true, Time.time, "Base,Planet,Sector", 0, null, "GameAssets/UI/Prefabs/Desktop/AntiAddiction/AntiAddictionNotif.prefab", string.Empty, string.Empty, false);
            this.SpawnAntiAdditionCountdownPopup();
        }

        public void CloseAntiAddictionNotification()
        {
            // Ends only the kick countdown; the repeat process in mAntiAddictionNotif is left
            // running.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose<ProgressProcess>(ref this.mAntiAddiction);
            log.Trace("ANTI-ADDICTION: Closing notification", new object[0]);
        }

        /// <summary>
        /// Starts the chain. After timeUntilNotif (scaled by 1/1000), it calls
        /// SpawnAntiAddictionNotification with the kick time left at that moment; for example, kick
        /// 600000 and notif 450000 fire after 450 and pass on 150000.
        /// </summary>
        public void CreateTimerForAntiAddictionNotification(long timeUntilKick, long timeUntilNotif, long timeRepeatNotif, long maxPlayTime)
        {
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose<ProgressProcess>(ref this.mAntiAddiction);
            Context context = Context.Root.Get("dialog.antiaddiction");
            Context timer = context.Get("timer");
            ProgressProcess process = new ProgressProcess();
            process.Init(Call.Make<long, long, long>(new Delegate<long, long, long>(this.SpawnAntiAddictionNotification), timeUntilKick - timeUntilNotif, timeRepeatNotif, maxPlayTime), timeUntilNotif / 1000f, 0f, timer);
            this.mAntiAddiction = process;
            Singleton<Scheduler>.Inst.Register(this.mAntiAddiction);
            log.Trace("ANTI-ADDICTION: Kick timer set, notification in: ", new object[] { timeUntilNotif, " and kick in ", timeUntilKick });
        }

        public void SpawnCivilWarPrizeDialog(string type, string id)
        {
            Singleton<UIManager>.Inst.QueueDialog("WarPrize", "UIAssets/Prefabs/CivilWar/CivilWarPrizeDialog.prefab", Call<GameObject>.Make<string, string>(new Delegate<GameObject, string, string>(this.OnWarPrizeDialogLoaded), type, id), RootView.LAYER_PRIMARY_DIALOGS, 5);
        }

        private void OnWarPrizeDialogLoaded(GameObject dialog, string type, string id)
        {
            CivilWar.WarPrizeDialogController component = dialog.GetComponent<CivilWar.WarPrizeDialogController>();
            // If the prefab has no live WarPrizeDialogController, the same arguments go to a
            // WarPrizeTableDialogController, so one handler serves both prefab layouts.
            if ((component != null) && !component.IsDisposed)
            {
                component.Init(type, id);
            }
            else
            {
                CivilWar.WarPrizeTableDialogController tableController = dialog.GetComponent<CivilWar.WarPrizeTableDialogController>();
                tableController.Init(type, id);
            }
        }

        public void SpawnLeaderboardDialog(string section)
        {
            // Only versions 0 (the Leaderboard prefab) and 1 (the InfiniteLeaderboard prefab) open
            // anything. Each branch closes an open "Leaderboard" dialog first, so the new one
            // replaces it.
            if (LEADERBOARD_VERSION == 0)
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("Leaderboard");
                Singleton<UIManager>.Inst.QueueDialog("Leaderboard", "UIAssets/Prefabs/Leaderboard/Leaderboard.prefab", Call<GameObject>.Make(delegate (GameObject g) {
                    g.GetComponent<LeaderboardController>().Init(section);
                }), RootView.LAYER_PRIMARY_DIALOGS, DialogTags.LEADERBOARD_SUBPRIORITY);
            }
            else if (LEADERBOARD_VERSION == 1)
            {
                Singleton<UIManager>.Inst.CloseDialogWithTag("Leaderboard");
                Singleton<UIManager>.Inst.QueueDialog("Leaderboard", "UIAssets/Prefabs/InfiniteLeaderboard/InfiniteLeaderboardDialog.prefab", Call<GameObject>.Make(delegate (GameObject g) {
                    g.GetComponent<InfiniteLeaderboard.InfiniteLeaderboardDialog>().Init(section);
                }), RootView.LAYER_PRIMARY_DIALOGS, DialogTags.LEADERBOARD_SUBPRIORITY);
            }
        }

        public void SpawnCivilWarLeaderboard(string section, CivilWarController warController)
        {
            // Shares the "Leaderboard" tag, so it closes and replaces a regular leaderboard.
            Singleton<UIManager>.Inst.CloseDialogWithTag("Leaderboard");
            Singleton<UIManager>.Inst.QueueDialog("Leaderboard", "UIAssets/Prefabs/InfiniteLeaderboard/CivilWar/CWInfiniteLeaderboardDialog.prefab", Call<GameObject>.Make(delegate (GameObject g) {
                g.GetComponent<CivilWar.Leaderboard.CivilWarLeaderboard>().Init(section, warController);
            }), RootView.LAYER_PRIMARY_DIALOGS, DialogTags.LEADERBOARD_SUBPRIORITY);
        }

        public void SpawnMissionsResourceFullConfirmationDialog(string amount)
        {
            // amount is bound into the popup's callback, which goes to
            // OnMissionResourcesFullConfirmation.
            this.AddPopupDialog("nesmiss", "/dialog.messagebox.nesmiss", Call<GameObject>.Make<string>(new Delegate<GameObject, string>(this.OnMissionResourcesFullConfirmation), amount), string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
        }

        /// <summary>
        /// Scales a numeric string by 1/1000, so "1500" gives 1.5. Input that is null, empty,
        /// unparsable or "0" gives 0, because TryParse leaves count at 0 when it fails.
        /// </summary>
        public static float ServerTimeStampToFloat(string timeStamp)
        {
            long count = 0L;
            long.TryParse(timeStamp, out count);
            if (count == 0L)
            {
                return 0f;
            }
            return count / 1000f;
        }

        public void SetVSecTimer()
        {
            // The old timer is disposed even when the "gameflags.vsecEvent" context is missing, in
            // which case no new one is made.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose<ProgressProcess>(ref this.mVSecTimer);
            string path = StringUtil.EmptyStringBuilder.Append("gameflags").Append(".vsecEvent").ToString();
            Context context = Context.Root.Exists(path) as Context;
            if (context != null)
            {
                int endTime = context.GetValueOrElse("endTime", 0);
                long utcTime = OSTime.GetUTCTime();
                // The remaining time is endTime minus the UTC time cast to int; 1000 and 940 give
                // 60. The active flag is raised here only for a positive result, and
                // OnVsecMiniEventEnd clears it.
                int time = endTime - ((int) utcTime);
                if (time > 0)
                {
                    this.mVSecEventActive = true;
                }
                Context progressCtx = context.Get("eventTimer");
                ProgressProcess process = new ProgressProcess();
                process.Init(Call.Make(new Delegate(this.OnVsecMiniEventEnd)), time, 0f, progressCtx);
                this.mVSecTimer = process;
                Singleton<Scheduler>.Inst.Register(this.mVSecTimer);
            }
        }

        /// <summary>
        /// Runs when the event timer finishes. It plays the inactive sound, removes every
        /// "MiniEvent" notification, disposes the timer and clears the active flag.
        /// </summary>
        private void OnVsecMiniEventEnd()
        {
            Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uivsecinactive", null));
            this.RemoveAllNotificationsByType("MiniEvent");
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose<ProgressProcess>(ref this.mVSecTimer);
            this.mVSecEventActive = false;
        }

        public void ShowMinVersionDialog(Call minVersionSkipCallback)
        {
            Singleton<RootView>.Inst.DisableLoadingScreen();
            // The accept button and the quit-on-back behaviour are set up only when ShowMessage
            // returns true.
            if (Singleton<UserFacingErrorMessage>.Inst.ShowMessage("pre_new_version_details", false))
            {
                Singleton<UserFacingErrorMessage>.Inst.ShowButton("pre_accept", new EventDelegate(new EventDelegate.Callback(this.GoToApplicationUpdatePage)));
                Singleton<UserFacingErrorMessage>.Inst.AutoQuitOnBackButton = true;
            }
        }

        private void OnMinVersionSkipped(GameObject go, Call callback)
        {
            log.Info("OnMinVersionSkipped. response: ", new object[] { go.name });
            // The branch is chosen by the pressed button's GameObject name. "ok" runs the callback
            // if one was given, "update" opens the store page, and any other name is only logged.
            if (go.name == "ok")
            {
                if (callback != null)
                {
                    callback.Process();
                }
            }
            else if (go.name == "update")
            {
                this.GoToApplicationUpdatePage();
            }
        }

        private void GoToApplicationUpdatePage()
        {
            log.Info("GoToApplication", new object[0]);
            log.Info("Open URL - ", new object[] { Singleton<Config>.Inst.STORE_URL });
            // Opens the configured store URL and then asks the application to quit.
            Application.OpenURL(Singleton<Config>.Inst.STORE_URL);
            Application.Quit();
        }
    }
}
