/*
 * Lists a toggle for each selectable language other than the current chat language, plus an
 * "unknown" row for any other language, to set whether chat in that language is translated. Each
 * toggle starts from Config's per-language flag and writes the flag back at once when switched.
 * Start builds the rows and disables the component; the timeout in Update only hides the loading
 * panel once mWaiting has stayed true longer than TIMEOUT seconds.
 */
using Game.UIControllers.Common;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
  public class SelectTranslateLanguagesPopup : DialogController
  {
    [SerializeField]
    private GameObject ControlPrefab;
    [SerializeField]
    private UIPanel mLoadingPanel;
    [SerializeField]
    private UITable m_ContentTable;
    private readonly int TIMEOUT = 30;
    private float mStartTime;
    private bool mWaiting;

    protected override void Awake()
    {
      NGUITools.SetActive(this.mLoadingPanel.gameObject, false);
      base.Awake();
    }

    protected override void OnTaldevexDestroy()
    {
      if (this.mWaiting)
        this.mWaiting = false;
      base.OnTaldevexDestroy();
    }

    protected virtual void Start()
    {
      this.InitControls();
      this.enabled = false;
    }

    private void InitControls()
    {
      for (int index = 0; index < Config.SelectableLanguageList.Length; ++index)
      {
        // The current chat language gets no row.
        if (!(Singleton<Config>.Inst.ChatLanguage == Config.SelectableLanguageList[index]))
          this.SetupIndividualRow(Config.SelectableLanguageList[index], Config.LanguageDisplay[index]);
      }
      // "unknown" is the catch-all key; its label is resolved from a localization string.
      this.SetupIndividualRow("unknown", Context.Root.Process("[/s.settings_other_language]"));
      // Lays the new rows out immediately instead of waiting for the table's next update.
      this.m_ContentTable.UpdateNow();
    }

    private void SetupIndividualRow(string lang, string display)
    {
      GameObject rowObject = Object.Instantiate<GameObject>(this.ControlPrefab);
      // Passing false keeps the prefab's local position, rotation and scale relative to the table.
      rowObject.transform.SetParent(this.m_ContentTable.transform, false);
      ToggleSwitch component = rowObject.GetComponent<ToggleSwitch>();
      component.Init(display, lang, Call<ToggleSwitch>.Make(new Delegate<ToggleSwitch>(this.OnToggleOption)));
      // The initial state comes from Config, so reopening the popup shows the stored choices.
      component.Set(Singleton<Config>.Inst.ShouldTranslateLanguage(lang));
    }

    private void OnToggleOption(ToggleSwitch ts)
    {
      // Each toggle writes straight to Config; there is no separate confirm or save step here.
      Singleton<Config>.Inst.SetShouldTranslateLanguage(ts.Key, ts.State);
    }

    private void OnFrameworkTimeout()
    {
      NGUITools.SetActive(this.mLoadingPanel.gameObject, false);
    }

    private void Update()
    {
      if (!this.mWaiting)
        return;
      this.mStartTime += Time.deltaTime;
      if (this.mStartTime <= this.TIMEOUT)
        return;
      this.mWaiting = false;
      this.OnFrameworkTimeout();
      this.enabled = false;
    }
  }
}
