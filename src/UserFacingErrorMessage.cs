/*
 * Shows a single localized error popup, built from a prefab placed under the game's UI root. Only
 * one dialog can exist at a time. ShowMessage refuses to show a new one until RemoveMessage
 * destroys the old one, and ShowMessage also clears the back-button settings and callback. Because
 * of that, ShowButton and the two setters must be called after ShowMessage. OnBackButtonPress then
 * picks, in order, the button callback, a delayed quit, or the quit popup.
 */
using System;
using System.Runtime.CompilerServices;
using Game;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

/// <summary>
/// Bad Things happen when the user in Intel. Let the user know somehow.
/// </summary>
public class UserFacingErrorMessage : Singleton<UserFacingErrorMessage>
{
    static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof (UserFacingErrorMessage));

    string mDialogPrefabPath = "UIAssets/Prefabs/UI/Popups/UserFacingErrorMessage";
    GameObject mDialog;
    string mCurrentMessage;
    bool mAutoQuitOnBackButton;
    bool mBackButtonTriggersButtonCallback;

    EventDelegate mButtonCallback;

    public bool BackButtonToTriggerDialogButtonCallback
    {
        set { mBackButtonTriggersButtonCallback = value; }
    }

    public bool AutoQuitOnBackButton
    {
        set { mAutoQuitOnBackButton = value; }
    }

    public bool IsActive
    {
        // Unity's bool conversion on GameObject is false for a destroyed object as well as for
        // null.
        get { return mDialog && (mDialog.activeSelf == true); }
    }

    // ShowMessage need not be in Dictonary.en.csv (if it is then Localization will do the right thing)
    public bool ShowMessage(string message, bool logRemote = true)
    {
        log.Info("Show Message: ", message);

        UnityEngine.Object prefab = Resources.Load(mDialogPrefabPath, typeof (GameObject));
        if (prefab == null)
        {
            log.Remote("UserFacingErrorMessage prefab not found", String.Empty);
            return false;
        }
        // Any existing dialog blocks a new one, even an inactive one, until RemoveMessage clears
        // the field.
        if (mDialog != null)
        {
            log.Warn("Dialog is already being shown to player with label: ", mCurrentMessage);
            log.Warn("Returning without showing new dialog");
            return false;
        }

        if (mDialog == null)
        {
            mDialog = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity) as GameObject;
            mDialog.transform.SetParent(Game.Game.Inst.UIRoot.transform, false);
            // Raising the depth above everything already under the UI root keeps the popup drawn
            // on top.
            NGUITools.AdjustDepth(mDialog, NGUITools.CalculateNextDepth(Game.Game.Inst.UIRoot));
        }

        // Saftey-catch
        if (mDialog == null)
        {
            log.Remote("Failed to Instantiate UserFacingErrorMessage", String.Empty); // Writing Errors
            return false;
        }

        mDialog.SetActive(true);

        UILocalize label = mDialog.GetComponentInChildren<UILocalize>();
        if (label == null)
        {
            log.Remote("No UILabel found on UserFacingErrorMessage", String.Empty);
            return false;
        }

        // The message is used as a localization key. Text that has no entry is shown as given.
        label.key = message;
        label.Localize();

        // These resets run on every successful show, so flags or a callback set before this call
        // are lost.
        mAutoQuitOnBackButton = false;
        mBackButtonTriggersButtonCallback = false;
        mButtonCallback = null;

        mCurrentMessage = message;

        if (logRemote)
        {
            log.RemoteGameError("Displayed Error Message to Player", message);
        }

        return true;
    }

    public void RemoveMessage()
    {
        log.Info("UserFacingErrorMessage::RemoveMessage");

        if (mDialog != null)
        {
            UnityEngine.Object.Destroy(mDialog);
        }

        mDialog = null;
    }

    public void ShowButton(string label, EventDelegate callback)
    {
        if (mDialog == null)
        {
            log.Warn("Cannot show button ", label, " mDialog is null");
            return;
        }

        log.Info("ShowButton: ", label);

        try
        {
            // Inactive buttons are included so a hidden button in the prefab can be found. If
            // there is no button, or no UIEventTrigger, the exception is caught below and logged
            // remotely.
            SimpleButton myButton = mDialog.GetComponentsInChildren<SimpleButton>(true)[0];
            myButton.gameObject.SetActive(true);
            var myPButton = myButton.Button;
            var buttonLabel = myButton.GetComponentInChildren<UILocalize>();

            if (buttonLabel != null)
            {
                buttonLabel.key = label;
                buttonLabel.Localize();
            }

            mButtonCallback = callback;
            var trigger = myPButton.gameObject.GetComponent<UIEventTrigger>();
            // onClick.Add appends to the trigger, while mButtonCallback keeps only the latest
            // callback for the back button.
            trigger.onClick.Add(callback);
        }
        catch (Exception err)
        {
            log.Remote("UserFacingErrorMessage Button Create Error", "Cannot setup button. UserFacingErrorMessage prefab setup incorrectly: ",err);
        }
    }

    public bool OnBackButtonPress()
    {
        log.Info("UserFacingErrorMessage::OnBackButtonPress");

        if (mDialog != null && mDialog.activeSelf)
        {
            log.Info("Back Button to trigger Dialog Button Callback - ", mBackButtonTriggersButtonCallback, " callback - ", mButtonCallback, " | AutoQuitOnBackButton - ", mAutoQuitOnBackButton);
            // The button callback wins when both flags are set. With neither flag set, the quit
            // popup is shown.
            if (mBackButtonTriggersButtonCallback && mButtonCallback != null)
            {
                mButtonCallback.Execute();
            }
            else if (mAutoQuitOnBackButton)
            {
                Game.Game.Inst.DelayedGameQuit();
            }
            else
            {
                RootView.Inst.SpawnQuitGamePopup();
            }
            // Returning true tells the caller the back press was consumed by the active dialog.
            // False means no dialog is showing or it is inactive.
            return true;
        }
        return false;
    }
}
