/*
 * Fills a settings tab with values from the framework player settings: an email field with a
 * valid/invalid indicator, notification switches, a "turn off all notifications" switch and
 * generated bool rows for client settings shown in the settings dialog. Awake registers the email
 * change delegate and copies stored values into the controls, or locks the controls when no
 * settings exist. It then hides sections by config or feature flag, builds the generic rows,
 * subscribes to client setting changes and validates the loaded email. The settings table is made
 * invisible while rows are added, then Update relayouts it for two frames before restoring alpha
 * and disabling itself. SaveSettings writes changed values back when the tab is disabled or before
 * customer support opens.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Game.Accounts;
using Game.Descriptor.Framework;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using Lib.Engine.Platform.DHUnion;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
  public class PlayerSettingsContent : TabContent
  {
    private static Logger log = Log.GetLoggerForClass(typeof (PlayerSettingsContent));
    /// <summary>
    /// Built once per instance and used only by IsValidEmail.
    /// </summary>
    private readonly Regex mEmailValidation = StringUtil.CreateEmailValidationRegex();
    public UIStretch mStretch;
    public UIAnchor mAnchor;
    public NotificationSettingsButton[] mSettings;
    public MultiStateButton mTurnOffAllNotifications;
    [SerializeField]
    private UIInput mEmailLabel;
    [SerializeField]
    private GameObject mValidEmailObject;
    [SerializeField]
    private GameObject mInvalidEmailObject;
    [SerializeField]
    private UITable SettingsTable;
    [SerializeField]
    private GameObject AccountLogoutRow;
    [SerializeField]
    private GameObject GenericBoolRowPrefab;
    [SerializeField]
    private UIWidget GenericContainer;
    [SerializeField]
    private UITable GenericContainerTable;
    [SerializeField]
    private UIScrollView ScrollView;
    [SerializeField]
    private GameObject LangaugeSection;
    [SerializeField]
    private GameObject TranslationGroup;
    /// <summary>
    /// Rows created by CreateClientSettingsValues; OnClientSettingValueChanged searches this list
    /// by setting key.
    /// </summary>
    private List<PlayerSettingsButton> mPlayerSettingsButtons = new List<PlayerSettingsButton>();
    private bool mAll;
    /// <summary>
    /// Number of Update frames that still call UpdateTable; set to 2 whenever a relayout is
    /// requested.
    /// </summary>
    private int mRefreshCount;
    private bool mRefreshTable;
    /// <summary>
    /// Kept so the same delegate instance can later be removed from onChange.
    /// </summary>
    private EventDelegate mOnEmailChangedDelegate;

    private void Awake()
    {
      // Update does no work while disabled; the logout-row and generic-row paths below turn the
      // component back on when a relayout is needed.
      this.enabled = false;
      FrameworkPlayerSettingsDescr playerSettings = Singleton<RootView>.Inst.FrameworkPlayerSettings;
      // Removes a delegate left from an earlier call so OnEmailChanged is not registered twice.
      if (this.mOnEmailChangedDelegate != null)
      {
        this.mEmailLabel.onChange.Remove(this.mOnEmailChangedDelegate);
        this.mOnEmailChangedDelegate = null;
      }
      this.mOnEmailChangedDelegate = new EventDelegate(this, "OnEmailChanged");
      this.mEmailLabel.onChange.Add(this.mOnEmailChangedDelegate);
      int length = this.mSettings.Length;
      // Without stored settings the email field and switches are locked, and "turn off all" shows
      // as selected but cannot be pressed.
      if (playerSettings == null)
      {
        if (this.mEmailLabel != null)
          this.mEmailLabel.GetComponent<Collider>().enabled = false;
        for (int index = 0; index < length; ++index)
        {
          if (this.mSettings[index].Switch != null)
            this.mSettings[index].Switch.ButtonEnabled = false;
        }
        if (this.mTurnOffAllNotifications != null)
        {
          this.mTurnOffAllNotifications.ButtonEnabled = false;
          this.mTurnOffAllNotifications.Selected = true;
        }
      }
      else
      {
        if (this.mEmailLabel != null)
          this.mEmailLabel.value = playerSettings.Email;
        int selectedCount = 0;
        for (int index = 0; index < length; ++index)
        {
          NotificationSettingsButton mSetting = this.mSettings[index];
          if (mSetting.Switch != null)
          {
            // Each switch is read from NotificationSettings by its SettingKey, and the number left
            // on is counted.
            mSetting.Switch.Selected = playerSettings.NotificationSettings[mSetting.SettingKey];
            if (mSetting.Switch.Selected)
              ++selectedCount;
          }
        }
        // All switches off means selectedCount is zero; an empty mSettings (length 0) also meets this
        // and runs SwitchAllNotifications.
        if (selectedCount == 0 && this.mTurnOffAllNotifications != null)
        {
          this.mTurnOffAllNotifications.Selected = true;
          // With "turn off all" selected, SwitchAllNotifications sets every switch off, disables
          // it and writes false into the settings.
          this.SwitchAllNotifications();
        }
      }
      if (this.AccountLogoutRow != null)
      {
        this.AccountLogoutRow.SetActive(true);
        // Two frames of UpdateTable let the table account for the newly activated logout row.
        this.mRefreshCount = 2;
        this.mRefreshTable = true;
        this.enabled = true;
      }
      if (Singleton<Config>.Inst.ENFORCE_SINGLE_LANGUAGE && this.LangaugeSection != null)
        this.LangaugeSection.SetActive(false);
      // The translation group stays visible only when the "chat_translation" feature is enabled;
      // Reposition closes the gap it leaves.
      if (!Singleton<RootView>.Inst.BaseControl.GameFeatures.IsEnabled("chat_translation") && this.TranslationGroup != null && this.GenericContainerTable != null)
      {
        this.TranslationGroup.SetActive(false);
        this.GenericContainerTable.Reposition();
      }
      // Rows are created before subscribing so change callbacks can find them; OnEmailChanged runs
      // last so the indicator matches the email just loaded.
      this.CreateClientSettingsValues();
      this.RegisterToClientSettingsManager();
      this.OnEmailChanged();
    }

    protected override void OnTaldevexDestroy()
    {
      this.UnregisterFromClientSettingsManager();
      // OnTabContentDisabled also calls SaveSettings, so pending changes are stored when the tab
      // is destroyed.
      this.OnTabContentDisabled();
      if (this.mOnEmailChangedDelegate != null && this.mEmailLabel != null && this.mEmailLabel.onChange != null)
      {
        this.mEmailLabel.onChange.Remove(this.mOnEmailChangedDelegate);
        this.mOnEmailChangedDelegate = null;
      }
      base.OnTaldevexDestroy();
    }

    private void RegisterToClientSettingsManager()
    {
      // Unsubscribing first keeps a repeated call from adding the handler twice; removing a
      // handler that is not subscribed leaves a C# event unchanged.
      this.UnregisterFromClientSettingsManager();
      Singleton<ClientSettingsManager>.Inst.OnValueChanged += new System.Action<string>(this.OnClientSettingValueChanged);
    }

    private void UnregisterFromClientSettingsManager()
    {
      Singleton<ClientSettingsManager>.Inst.OnValueChanged -= new System.Action<string>(this.OnClientSettingValueChanged);
    }

    private void OnClientSettingValueChanged(string key)
    {
      // Only the first row whose key matches is reloaded.
      foreach (PlayerSettingsButton playerSettingsButton in this.mPlayerSettingsButtons)
      {
        if (playerSettingsButton.ClientSettingsDetails.Key == key)
        {
          playerSettingsButton.LoadGenericSettingsButton();
          break;
        }
      }
    }

    private void CreateClientSettingsValues()
    {
      // If any of these references is missing, no generic rows are built and the container is left
      // as it is.
      if (this.GenericContainerTable == null || this.GenericBoolRowPrefab == null || this.GenericContainer == null)
        return;
      ClientSettingsManager.SettingsDialogDetails[] dialogDetailsArray = Singleton<ClientSettingsManager>.Inst.ValuesVisibleInSettingsDialog;
      // No visible client settings hides the generic container entirely.
      if (dialogDetailsArray == null || dialogDetailsArray.Length <= 0)
      {
        NGUITools.SetActive(this.GenericContainer.gameObject, false);
      }
      else
      {
        UIWidget containerTableWidget = this.GenericContainerTable.GetComponent<UIWidget>();
        if (containerTableWidget == null)
          return;
        UIWidget settingsTableWidget = this.SettingsTable.GetComponent<UIWidget>();
        // The settings table is made invisible until Update restores alpha after the relayout
        // frames.
        if (settingsTableWidget != null)
          settingsTableWidget.alpha = 0.0f;
        this.GenericContainerTable.enabled = false;
        for (int index = 0; index < dialogDetailsArray.Length; ++index)
        {
          // A row is hidden only when it names a feature flag that is not enabled; rows with no
          // flag are always shown. Only bool settings get a row.
          bool hidden = !string.IsNullOrEmpty(dialogDetailsArray[index].HideBehindFlag) && !Singleton<RootView>.Inst.IsFeatureEnabled(dialogDetailsArray[index].HideBehindFlag);
          if (!hidden && dialogDetailsArray[index].ValueType == typeof (bool))
          {
            GameObject rowObject = NGUITools.AddChild(this.GenericContainerTable.gameObject, this.GenericBoolRowPrefab);
            PlayerSettingsButton settingsButton = rowObject.GetComponent<PlayerSettingsButton>();
            settingsButton.ClientSettingsDetails = dialogDetailsArray[index];
            UIWidget rowWidget = settingsButton.GetComponent<UIWidget>();
            if (rowWidget != null)
            {
              rowWidget.leftAnchor.target = this.GenericContainerTable.transform;
              rowWidget.leftAnchor.Set(0.0f, 10f);
              rowWidget.rightAnchor.target = this.GenericContainerTable.transform;
              rowWidget.UpdateAnchors();
              // Rows stack downward: each row is placed 20 units below the container's current
              // height, then the container grows by the row height plus twice padding.y. With
              // height 100, row height 40 and padding.y 5, the row goes to y = -120 and the height
              // becomes 150.
              settingsButton.transform.localPosition = new Vector3(0.0f, (float) (-(double) this.GenericContainer.height - 20.0), 0.0f);
              this.GenericContainer.height = (int) ((double) this.GenericContainer.height + (double) rowWidget.height + (double) this.GenericContainerTable.padding.y * 2.0);
            }
            // Puts the new row above the depth of existing children of the table.
            NGUITools.AdjustDepth(rowObject, NGUITools.CalculateNextDepth(this.GenericContainerTable.gameObject));
            this.mPlayerSettingsButtons.Add(settingsButton);
          }
        }
        NGUITools.SetActive(this.GenericContainer.gameObject, true);
        // Requests two frames of table relayout so the new rows are positioned.
        this.mRefreshCount = 2;
        this.mRefreshTable = true;
        this.enabled = true;
      }
    }

    private void UpdateTable()
    {
      if (this.SettingsTable != null)
      {
        // UpdateNow relayouts immediately, then the scroll view is moved back to its start so the
        // new layout is shown from the top.
        this.SettingsTable.UpdateNow();
        if (this.ScrollView != null)
          this.ScrollView.ResetPosition();
      }
    }

    public void OnLogoutButtonClicked()
    {
      // Ok/cancel buttons whose ids are checked by OnLogoutButtonWarningResult.
      GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2]
      {
        new GenericPopupDialogController.ButtonSetup()
        {
          buttonType = GenericPopupDialogController.ButtonType.GenBlue,
          label = "[/s.ok:U]",
          id = "ok"
        },
        new GenericPopupDialogController.ButtonSetup()
        {
          buttonType = GenericPopupDialogController.ButtonType.GenBlue,
          label = "[/s.contextbutton_cancel:U]",
          id = "cancel"
        }
      };
      Singleton<GameEventManager>.Inst.AddPopupDialog("ACCOUNT_LOGOUT_WARNING", "[/s.dialog_mr_title]", "[/s.logout_warn]", buttons, Call<GameObject>.Make(new Delegate<GameObject>(this.OnLogoutButtonWarningResult)), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);
    }

    private void OnLogoutButtonWarningResult(GameObject obj)
    {
      // Only the "ok" button logs out; a null result or any other button does nothing.
      if (!(obj != null) || !(obj.name == "ok"))
        return;
      Game.Inst.Logout();
    }

    public void OnCustomerSupportButtonClicked()
    {
      // Stores pending changes before the player leaves for customer support.
      this.SaveSettings();
      PlayerSettingsContent.log.Info("OnCustomerSupportButtonClicked dhu: ", Singleton<Config>.Inst.USE_TORVARIO_CUSTOMER_SERVICE);
      if (Singleton<Config>.Inst.USE_TORVARIO_CUSTOMER_SERVICE)
      {
        // Spaces in the player name become underscores, so "Red Fox" is sent as "Red_Fox".
        DHCustomerService.UserInfo info = new DHCustomerService.UserInfo()
        {
          Userid = Singleton<UserAccountManager>.Inst.DH_ID,
          Nickname = Singleton<RootView>.Inst.BaseControl.PlayerInfo.PlayerName.Replace(' ', '_'),
          Level = Singleton<RootView>.Inst.BaseControl.PlayerInfo.PlayerLevel
        };
        DHCustomerService.Launch(info);
      }
      else
        Singleton<UIManager>.Inst.QueueDialog("CSDialog", "UIAssets/Prefabs/CustomerSupport/CustomerSupportForm.prefab", Call<GameObject>.Make(new Delegate<GameObject>(this.OnCustomerSupportDialogLoaded)), RootView.LAYER_PRIMARY_DIALOGS, 0);
    }

    private void OnCustomerSupportDialogLoaded(GameObject obj)
    {
    }

    public void OnLicenseAgreementClicked()
    {
      Singleton<Services>.Inst.WebService.SpawnExternalUrl(Singleton<Config>.Inst.LICENSE_AGREEMENT_URL);
    }

    public void SwitchAllNotifications()
    {
      if (this.mTurnOffAllNotifications == null)
        return;
      // Selected means "all off": every switch is set to the opposite of this value and locked
      // while all are off.
      bool allOff = this.mTurnOffAllNotifications.Selected;
      FrameworkPlayerSettingsDescr playerSettings = Singleton<RootView>.Inst.FrameworkPlayerSettings;
      int length = this.mSettings.Length;
      PlayerSettingsContent.log.Info("Switch All Offline Notifications Clicked!");
      for (int index = 0; index < length; ++index)
      {
        if (this.mSettings[index].Switch != null)
        {
          this.mSettings[index].Switch.Selected = !allOff;
          this.mSettings[index].Switch.ButtonEnabled = !allOff;
          // Each change is also written into the stored notification settings.
          playerSettings.NotificationSettings[this.mSettings[index].name] = !allOff;
          PlayerSettingsContent.log.Info("Switching Offline Notification ", this.mSettings[index].name, " to state ", allOff.ToString());
        }
      }
    }

    public override void OnTabContentDisabled()
    {
      base.OnTabContentDisabled();
      // Closing the tab is the main point where edits are saved.
      this.SaveSettings();
    }

    private bool IsValidEmail()
    {
      // An empty or whitespace-only email counts as valid, so a cleared field shows no error;
      // otherwise the trimmed text must match the regex.
      return string.IsNullOrEmpty(this.mEmailLabel.value.Trim()) || this.mEmailValidation.IsMatch(this.mEmailLabel.value.Trim());
    }

    public void OnEmailChanged()
    {
      bool valid = this.IsValidEmail();
      if (this.mValidEmailObject != null)
        this.mValidEmailObject.SetActive(valid);
      // The two indicator objects are always shown in opposite states.
      if (!(this.mInvalidEmailObject != null))
        return;
      this.mInvalidEmailObject.SetActive(!valid);
    }

    private void SaveSettings()
    {
      FrameworkPlayerSettingsDescr playerSettings = Singleton<RootView>.Inst.FrameworkPlayerSettings;
      // Outside sandbox builds a missing settings object triggers an assert; in every build the
      // method then returns without saving.
      if (Singleton<Config>.Inst.BUILD_ENV != "sandbox")
        DebugUtils.Assert(playerSettings != null, "Player settings are null");
      if (playerSettings == null || this.mSettings == null)
        return;
      bool changed = false;
      string email = this.mEmailLabel != null ? this.mEmailLabel.value.Trim() : string.Empty;
      // The comparison uses the trimmed text, while the untrimmed field value is what gets stored.
      if (email != null && email != playerSettings.Email && this.IsValidEmail())
      {
        changed = true;
        playerSettings.Email = this.mEmailLabel.value;
      }
      int length = this.mSettings.Length;
      for (int index = 0; index < length; ++index)
      {
        NotificationSettingsButton mSetting = this.mSettings[index];
        // Only switches whose state differs from the stored value count as changes.
        if (mSetting.Switch != null && mSetting.Switch.Selected != playerSettings.NotificationSettings[mSetting.SettingKey])
        {
          changed = true;
          playerSettings.NotificationSettings[mSetting.SettingKey] = mSetting.Switch.Selected;
        }
      }
      // SaveFrameworkPlayerSettings runs only when the email or at least one switch changed.
      if (!changed)
        return;
      Singleton<RootView>.Inst.SaveFrameworkPlayerSettings();
    }

    /// <summary>
    /// Runs only after a relayout request re-enabled the component. With mRefreshCount 2,
    /// UpdateTable runs on two consecutive frames; on the second the table becomes visible again
    /// and the component disables itself.
    /// </summary>
    private void Update()
    {
      if (!this.mRefreshTable)
        return;
      this.UpdateTable();
      --this.mRefreshCount;
      if (this.mRefreshCount > 0)
        return;
      UIWidget component = this.SettingsTable.GetComponent<UIWidget>();
      if (component != null)
        component.alpha = 1f;
      this.mRefreshTable = false;
      this.enabled = false;
    }
  }
}
