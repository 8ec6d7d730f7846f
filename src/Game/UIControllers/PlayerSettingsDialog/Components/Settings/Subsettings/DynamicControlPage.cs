using System.Collections.Generic;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Game.Entity;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings
{
  /// <summary>
  /// Page that fills a table with one bool row per client setting shown in the settings dialog,
  /// skipping rows behind disabled feature flags. Init runs the base setup, builds the rows and
  /// subscribes to ClientSettingsManager.OnValueChanged; destruction unsubscribes. When a setting
  /// changes elsewhere, the row with that key reloads its value.
  /// </summary>
  public class DynamicControlPage : ControlPage
  {
    [SerializeField]
    protected GameObject m_GenericBoolRowPrefab;
    [SerializeField]
    protected UITable m_Table;
    [SerializeField]
    protected UIRect m_WidthProviderWidget;
    [SerializeField]
    protected UIWidget m_DepthProviderWidget;
    /// <summary>
    /// Rows created by CreateClientSettingsValues, searched by key when a setting changes.
    /// </summary>
    private List<PlayerSettingsButton> mPlayerSettings = new List<PlayerSettingsButton>();

    public override void Init(GameObject stretchContainer)
    {
      base.Init(stretchContainer);
      this.CreateClientSettingsValues();
      this.RegisterToClientSettingsManager();
    }

    protected override void OnTaldevexDestroy()
    {
      this.UnregisterFromClientSettingsManager();
      base.OnTaldevexDestroy();
    }

    private void RegisterToClientSettingsManager()
    {
      // Unsubscribing first means a second Init does not add the handler twice.
      this.UnregisterFromClientSettingsManager();
      Singleton<ClientSettingsManager>.Inst.OnValueChanged += new System.Action<string>(this.OnClientSettingValueChanged);
    }

    private void UnregisterFromClientSettingsManager()
    {
      Singleton<ClientSettingsManager>.Inst.OnValueChanged -= new System.Action<string>(this.OnClientSettingValueChanged);
    }

    /// <summary>
    /// Stretches the row between the left and right edges of the width provider, with the left edge
    /// pushed 10 pixels inward.
    /// </summary>
    protected void FixRowAnchors(UIWidget rowWidget)
    {
      if (!(rowWidget != null))
        return;
      rowWidget.leftAnchor.target = this.m_WidthProviderWidget.gameObject.transform;
      rowWidget.leftAnchor.Set(0.0f, 10f);
      rowWidget.rightAnchor.target = this.m_WidthProviderWidget.gameObject.transform;
      rowWidget.UpdateAnchors();
    }

    /// <summary>
    /// Virtual so subclasses can add handling; only the first row with a matching key is reloaded.
    /// </summary>
    protected virtual void OnClientSettingValueChanged(string key)
    {
      foreach (PlayerSettingsButton playerSetting in this.mPlayerSettings)
      {
        if (playerSetting.ClientSettingsDetails.Key == key)
        {
          playerSetting.LoadGenericSettingsButton();
          break;
        }
      }
    }

    private void CreateClientSettingsValues()
    {
      // Any missing reference means no rows are built and the table is not repositioned.
      if (this.m_Table == null || !(this.m_GenericBoolRowPrefab != null) || (this.m_Table == null || this.m_WidthProviderWidget == null) || this.m_DepthProviderWidget == null)
        return;
      ClientSettingsManager.SettingsDialogDetails[] dialogDetailsArray = Singleton<ClientSettingsManager>.Inst.ValuesVisibleInSettingsDialog;
      if (dialogDetailsArray != null && dialogDetailsArray.Length > 0)
      {
        for (int index = 0; index < dialogDetailsArray.Length; ++index)
        {
          // Rows behind a feature flag appear only when that flag is enabled; only bool settings
          // get a row.
          bool hidden = !string.IsNullOrEmpty(dialogDetailsArray[index].HideBehindFlag) && !Singleton<RootView>.Inst.IsFeatureEnabled(dialogDetailsArray[index].HideBehindFlag);
          if (!hidden && dialogDetailsArray[index].ValueType == typeof (bool))
          {
            PlayerSettingsButton component = NGUITools.AddChild(this.m_Table.gameObject, this.m_GenericBoolRowPrefab).GetComponent<PlayerSettingsButton>();
            // Names rows by 1-based position and key, so index 2 with key "music" becomes
            // "003_music"; zero-padding keeps name order equal to array order if the table sorts
            // its children by name.
            component.gameObject.name = StringUtil.EmptyStringBuilder.Append((index + 1).ToString("000")).Append('_').Append(dialogDetailsArray[index].Key).ToString();
            component.ClientSettingsDetails = dialogDetailsArray[index];
            this.FixRowAnchors(component.GetComponent<UIWidget>());
            // Row depth comes from the depth provider widget so rows draw at that level.
            NGUITools.AdjustDepth(component.gameObject, this.m_DepthProviderWidget.depth);
            this.mPlayerSettings.Add(component);
          }
        }
      }
      // Asks the table to lay out its children on its next update; this runs even when no rows
      // were added.
      this.m_Table.repositionNow = true;
    }
  }
}
