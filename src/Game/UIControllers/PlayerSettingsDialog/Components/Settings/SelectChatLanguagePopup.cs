/*
 * Shows a radio-button list of selectable languages and records the player's choice in
 * SelectedLanguage, starting from the configured chat language. Awake subscribes to the list and
 * hides the loading panel, Start fills the list and disables the component, and each selection
 * only updates SelectedLanguage. Update holds a timeout that hides the loading panel and selects
 * the default language once mWaiting has stayed true longer than TIMEOUT seconds.
 */
using Game.UIControllers.Common;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
  public class SelectChatLanguagePopup : DialogController
  {
    [SerializeField]
    private GameObject ControlPrefab;
    [SerializeField]
    private RadioButtonList mRadioButtonList;
    [SerializeField]
    private UIPanel mLoadingPanel;
    /// <summary>
    /// Timeout in seconds, compared against the accumulated frame time in Update.
    /// </summary>
    private readonly int TIMEOUT = 30;
    private float mStartTime;
    private bool mWaiting;
    /// <summary>
    /// Readable by other code after the popup closes; starts as the current chat language.
    /// </summary>
    public string SelectedLanguage;

    protected override void Awake()
    {
      this.SelectedLanguage = Singleton<Config>.Inst.ChatLanguage;
      this.mRadioButtonList.OnItemSelected += new System.Action<string>(this.OnRadioButtonSelected);
      NGUITools.SetActive(this.mLoadingPanel.gameObject, false);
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
      // LanguageDisplay and SelectableLanguageList are parallel arrays: entry i pairs a label with
      // its identifier.
      for (int index = 0; index < Config.SelectableLanguageList.Length; ++index)
        this.mRadioButtonList.AddButton(Config.LanguageDisplay[index], Config.SelectableLanguageList[index]);
      // Preselects the current chat language.
      this.mRadioButtonList.SelectButtonByIdentifier(Singleton<Config>.Inst.ChatLanguage);
    }

    private void OnRadioButtonSelected(string identifier)
    {
      Debug.Log("OnRadioButtonSelected: " + identifier);
      this.SelectedLanguage = identifier;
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
      // mStartTime holds seconds elapsed while waiting, not a timestamp; the timeout fires on the
      // first frame it exceeds TIMEOUT.
      this.mStartTime += Time.deltaTime;
      if (this.mStartTime <= this.TIMEOUT)
        return;
      this.mWaiting = false;
      this.OnFrameworkTimeout();
      this.enabled = false;
    }
  }
}
