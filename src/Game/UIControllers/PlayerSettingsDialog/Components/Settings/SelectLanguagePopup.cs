/*
 * Lets the player choose the UI language from a radio list that starts on the default displayable
 * language. Picking any other language opens a confirmation popup; cancel selects the default
 * again, while ok shows a loading panel, starts a timer and sends the choice to the server. If
 * TIMEOUT seconds pass while still waiting, Update hides the panel, selects the default again and
 * disables itself. Start disables the component, so Update only runs after a confirmation enables
 * it.
 */
using Game.UIControllers.Common;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
  public class SelectLanguagePopup : DialogController
  {
    [SerializeField]
    private GameObject ControlPrefab;
    [SerializeField]
    private RadioButtonList mRadioButtonList;
    [SerializeField]
    private UIPanel mLoadingPanel;
    /// <summary>
    /// Seconds to wait for the server before giving up.
    /// </summary>
    private readonly int TIMEOUT = 30;
    private float mStartTime;
    private bool mWaiting;

    protected override void Awake()
    {
      this.mRadioButtonList.OnItemSelected += new System.Action<string>(this.OnRadioButtonSelected);
      this.mLoadingPanel.gameObject.SetActive(false);
      base.Awake();
    }

    protected override void OnTaldevexDestroy()
    {
      this.mRadioButtonList.OnItemSelected -= new System.Action<string>(this.OnRadioButtonSelected);
      if (this.mWaiting)
        this.mWaiting = false;
      base.OnTaldevexDestroy();
    }

    protected virtual void Start()
    {
      this.InitControls();
      this.enabled = false;
    }

    public string GetSelectedItem()
    {
      return this.mRadioButtonList.SelectedItem;
    }

    private void InitControls()
    {
      for (int index = 0; index < Config.SelectableLanguageList.Length; ++index)
        this.mRadioButtonList.AddButton(Config.LanguageDisplay[index], Config.SelectableLanguageList[index]);
      // The list always starts on the default language rather than on a previous choice.
      this.mRadioButtonList.SelectButtonByIdentifier(Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE);
    }

    private void OnRadioButtonSelected(string identifier)
    {
      // Choosing the default language opens no prompt; if the revert selections below raise
      // OnItemSelected, this check also stops them from reopening the popup.
      if (!(identifier != Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE))
        return;
      GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2]
      {
        new GenericPopupDialogController.ButtonSetup()
        {
          buttonType = GenericPopupDialogController.ButtonType.GenBlue,
          id = "ok",
          label = "[/s.ok:U]"
        },
        new GenericPopupDialogController.ButtonSetup()
        {
          buttonType = GenericPopupDialogController.ButtonType.Red,
          id = "cancel",
          label = "[/s.contextbutton_cancel:U]",
          isBackButtonDefault = true
        }
      };
      Singleton<GameEventManager>.Inst.AddPopupDialog("LOCALE_CONFIRMATION", "[/s.settings_choose_language:U]", "[/s.settings_langauge_confirmation]", buttons, Call<GameObject>.Make(new Delegate<GameObject>(this.OnLocaleConfirmed)), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);
    }

    private void OnLocaleConfirmed(GameObject obj)
    {
      // Any result other than "ok" puts the selection back to the default language.
      if (!(obj.name == "ok"))
      {
        this.mRadioButtonList.SelectButtonByIdentifier(Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE);
      }
      else
      {
        string selectedItem = this.GetSelectedItem();
        // With nothing selected, no request is sent and no loading panel is shown.
        if (string.IsNullOrEmpty(selectedItem))
          return;
        NGUITools.SetActive(this.mLoadingPanel.gameObject, true);
        // The component is enabled and the timer reset before the request, so each confirmation
        // gets a full TIMEOUT window.
        this.mWaiting = true;
        this.enabled = true;
        this.mStartTime = 0.0f;
        Game.Inst.SaveLanguageToServer(selectedItem);
      }
    }

    private void OnFrameworkTimeout()
    {
      NGUITools.SetActive(this.mLoadingPanel.gameObject, false);
      this.mRadioButtonList.SelectButtonByIdentifier(Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE);
    }

    private void Update()
    {
      if (!this.mWaiting)
        return;
      this.mStartTime += Time.deltaTime;
      // The check is "less than or equal", so at exactly 30.0 seconds it is still waiting; at 60
      // frames per second the timeout fires after about 1800 frames.
      if (this.mStartTime <= this.TIMEOUT)
        return;
      this.mWaiting = false;
      this.OnFrameworkTimeout();
      this.enabled = false;
    }
  }
}
