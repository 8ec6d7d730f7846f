/*
 * Builds a help table of input hints under the control page: a header row for each enabled
 * category, then a row for each enabled input line in it. A category uses its alternate line set
 * when its boolean client setting is on. ReloadLines destroys the rows it made last time, rebuilds
 * them and asks the table to reposition. It runs on Init and again when a client setting named by
 * an enabled category changes. During a rebuild the panel is made transparent, and Update,
 * re-enabled for this, counts down frames before it restores full alpha and disables itself again.
 */
using Game.Entity;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings.InputHelpLineControllers;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings
{
    public class DynamicControlPageWithInputHelp : DynamicControlPage
    {

        [SerializeField] private UIPanel m_Panel;
        [SerializeField] private GameObject m_InputCategoryLinePrefab;
        [SerializeField] private GameObject m_InputLinePrefab;
        [SerializeField] private InputCategoryData[] m_InputCategories;

        /// <summary>
        /// Every row this page created, so the next reload destroys exactly those. Entries that
        /// were already destroyed fail the null check and are skipped.
        /// </summary>
        private List<GameObject> mAllLines = new List<GameObject>();
        /// <summary>
        /// Countdown used by Update. Each reload sets it to 3 when a panel is present.
        /// </summary>
        private int mSkipFrameCount;

        private static Logger log = Log.GetLoggerForClass(typeof (DynamicControlPageWithInputHelp));

        public override void Init(GameObject stretchContainer)
        {
            base.Init(stretchContainer);

            ReloadLines();
        }

        protected override void OnClientSettingValueChanged(string key)
        {
            base.OnClientSettingValueChanged(key);

            // A change triggers at most one reload, even when several categories name the same
            // setting, because the loop returns after the first match.
            foreach (InputCategoryData catData in m_InputCategories)
            {
                if (!String.IsNullOrEmpty(catData.AlternateOnClientSetting) && key == catData.AlternateOnClientSetting && !catData.Disabled)
                {
                    log.Info("Reloading help UI as client setting has changed: ", key);
                    ReloadLines();
                    return;
                }
            }
        }
        
        private void ReloadLines()
        {
            foreach (GameObject line in mAllLines)
            {
                if (line != null)
                {
                    Destroy(line);
                }
            }

            mAllLines.Clear();

            // Example: the count starts at 3, the first Update leaves 2, the second leaves 1, and
            // the third reaches 0, restores alpha 1 and disables the component. The new rows
            // become visible on the third Update after the reload.
            if (m_Panel!=null)
            {
                m_Panel.alpha = 0f;
                enabled = true;
                mSkipFrameCount = 3;
            }

            if (m_Table != null
                && m_DepthProviderWidget != null
                && m_WidthProviderWidget != null
                && m_InputCategoryLinePrefab != null
                && m_InputLinePrefab != null
                && m_InputCategories != null)
            {
                for (int catInx = 0; catInx < m_InputCategories.Length; catInx++)
                {
                    int baseI = (catInx + 1) * 1000;
                    InputCategoryData category = m_InputCategories[catInx];
                    if (category.Disabled)
                    {
                        continue;
                    }

                    GameObject categoryLine = NGUITools.AddChild(m_Table.gameObject, m_InputCategoryLinePrefab);
                    mAllLines.Add(categoryLine);
                    categoryLine.name = StringUtil.EmptyStringBuilder.Append(baseI.ToString()).Append('-').Append(category.DebugName).ToString();
                    FixRowAnchors(categoryLine.GetComponent<UIWidget>());
                    NGUITools.AdjustDepth(categoryLine, m_DepthProviderWidget.depth);

                    categoryLine.GetComponent<InputCategoryController>().Init(category, category.AlternateOnClientSetting);

                    InputLineData[] input = category.Lines;

                    // The alternate set is used only when the category names a setting and that
                    // setting reads true. A setting that is not set counts as false.
                    if (!String.IsNullOrEmpty(category.AlternateOnClientSetting) && Singleton<ClientSettingsManager>.Inst.GetSettingOrElse(category.AlternateOnClientSetting, false))
                    {
                        input = category.AlternateLines;
                    }

                    for (int lineInx = 0; lineInx < input.Length; lineInx++)
                    {
                        InputLineData line = input[lineInx];
                        if (line.Disabled)
                        {
                            continue;
                        }

                        GameObject inputLine = NGUITools.AddChild(m_Table.gameObject, m_InputLinePrefab);
                        mAllLines.Add(inputLine);
                        inputLine.name = StringUtil.EmptyStringBuilder.Append(baseI + lineInx + 1).Append('-').Append(line.DebugName).ToString();
                        FixRowAnchors(inputLine.GetComponent<UIWidget>());
                        NGUITools.AdjustDepth(inputLine, m_DepthProviderWidget.depth);

                        inputLine.GetComponent<InputLineController>().Init(line);
                    }
                }
            }

            // The reposition is requested even when the guards above skipped the build, so the
            // table lays out again after rows are only cleared.
            if (m_Table != null)
            {
                m_Table.repositionNow = true;
            }
        }

        protected void Update()
        {
            if (m_Panel != null)
            {
                if (--mSkipFrameCount <= 0)
                {
                    m_Panel.alpha = 1f;
                    enabled = false;
                }
            }

        }
    }
}
