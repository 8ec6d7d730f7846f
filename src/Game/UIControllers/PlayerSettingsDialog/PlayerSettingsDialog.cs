/*
 * Hosts the player settings dialog. Init picks the starting tab and decides from config which of
 * the account-linking and logout buttons are visible. UIManagerHide passes show and hide on to the
 * tab group and the activity feed in a mirrored order. The remaining public members are button
 * handlers that log out, open the account-linking or bookmarks dialog, or reset the scrollbar,
 * plus a getter for the loading panel.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;
using Game.Entity;
using Game.UIControllers.AccountLinking;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.PlayerSettingsDialog.Components.Profile;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings;

namespace Game.UIControllers.PlayerSettingsDialog
{
    public class PlayerSettingsDialog : DialogController
    {

        private static Logger log = Log.GetLoggerForClass(typeof(PlayerSettingsDialog));

        public UIScrollBar mScrollbar;
        public TabGroupManager mTabGroup;

        [SerializeField] private GameObject mAccountLinkingButton;
        [SerializeField] private GameObject mLogoutButton;
        [SerializeField] private UIPanel mLoadingPanel;
        [SerializeField] private CurrentActivitiesFeed mActivityFeed;
	
	    public void Init(string startTab, FeedManager feedManager)
	    {
		    // A null or empty start tab tells the tab group to pick its default tab instead of a
		    // named one.
		    if(string.IsNullOrEmpty(startTab))
		    {
			    this.mTabGroup.SelectDefaultTabBool = true;
		    }
		    else
		    {
			    this.mTabGroup.StartTab = startTab;
		    }

            bool allowAccountLinking = Singleton<Config>.Inst.ALLOW_ACCOUNT_LINKING;
            // Logout stays hidden unless username/password login is forced.
            bool allowLogout = false;

            log.Info("Init  Config.Inst.FORCE_USERNAME_PASSWORD_LOGIN: ", Singleton<Config>.Inst.FORCE_USERNAME_PASSWORD_LOGIN);
            // Forced username/password login swaps the buttons whatever ALLOW_ACCOUNT_LINKING
            // says; for example, ALLOW_ACCOUNT_LINKING true with forced login still ends with
            // linking false and logout true.
            if (Singleton<Config>.Inst.FORCE_USERNAME_PASSWORD_LOGIN)
            {
                allowAccountLinking = false;
                allowLogout = true;
            }

            log.Info("linking: ", allowAccountLinking, ", logout: ", allowLogout);

            NGUITools.SetActive(mLogoutButton, allowLogout);
            NGUITools.SetActive(mAccountLinkingButton, allowAccountLinking);
	    }

	    public override bool UIManagerHide(bool hide)
	    {
            // overriding the show/hide related methods so that we can add some tween events when the dialog is actually showing/hiding
            bool retVal = false;
		    // The order is mirrored. On hide, the feed and the tabs are notified before the base
		    // hide runs. On show, the base show runs first and the tabs and feed are notified
		    // after.
		    if(hide)
		    {
                if( mActivityFeed != null )
                    mActivityFeed.OnLoseFocus();
                mTabGroup.OnHide();
                retVal = base.UIManagerHide(hide);
		    }
		    else
		    {
                retVal = base.UIManagerHide(hide);
			    mTabGroup.OnShow();
                if (mActivityFeed != null)
                    mActivityFeed.OnRegainFocus();
		    }

            return retVal;
        }

        public void ScrollbarToTop()
        {
            // Flip the scrollbar back to top
            mScrollbar.value = 0;
        }

        public void Logout()
        {
            Game.Inst.Logout();
        }

        public void SpawnAccountLinkingDialog()
        {
            Singleton<GameEventManager>.Inst.SpawnAccountLinkingDialog();
        }

        public void OnAccountLinkingDialogLoaded(GameObject go)
        {
            // Expects the loaded object to carry an AccountLinkingDialogController; Unity's bool
            // conversion also treats a destroyed component as false, and in that case only an
            // error is logged.
            AccountLinkingDialogController accountLinkingDialogController = go.GetComponent<AccountLinkingDialogController>();
            if (accountLinkingDialogController)
            {
                // Normal is the link type used for dialogs opened from settings.
                accountLinkingDialogController.Init(AccountLinkType.Normal);
            }
            else
            {
                log.Error("OnAccountLinkingDialogLoaded. Cannot get DialogController");
            }
        }

        public void OnBookmarkButtonPress()
        {
            // An empty start tab is passed to the bookmarks dialog.
            string startTab = string.Empty;
            Singleton<GameEventManager>.Inst.SpawnBookmarksDialog(startTab);
        }

        /// <summary>
        /// Read-only access to the serialized loading panel.
        /// </summary>
        public UIPanel GetLoadingPanel
        {
            get { return mLoadingPanel; }
        }
    }
}
