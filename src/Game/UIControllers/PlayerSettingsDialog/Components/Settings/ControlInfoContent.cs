/*
 * Builds the list of input help rows for the active control scheme. The rows come from serialized
 * per-scheme category data. Awake subscribes to the scheme button's update event and loads once.
 * Each reload destroys the old rows and looks up the matching scheme entry. It then creates one
 * category row plus one row per enabled line, anchoring and depth-matching each to the provider
 * widgets. After a rebuild the panel is hidden for a few frames while NGUI lays out the table. The
 * component then re-enables itself so Update can count those frames down and restore the panel.
 */
using System.Collections.Generic;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings.InputHelpLineControllers;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Event;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings
{
	using Logger = Lib.Core.Logging.Logger;
	using Log = Lib.Core.Logging.Log;

	public class ControlInfoContent : TabContent
	{
		[SerializeField]
		private PlayerSettingsButton m_ChangeControlSchemeButton;

		[SerializeField]
		private UIPanel m_Panel;

		[SerializeField]
		private UITable m_Table;

		// m_WidthProviderWidget is the widget whose size we match against when adjusting input lines - typically just the gameobject above this one in the hierarchy.
		[SerializeField]
		protected UIRect m_WidthProviderWidget;

		// m_DepthProviderWidget is the widget whose depth we match against when adjusting input lines - typically just the gameobject with the most specific Panel above this one in the hierarchy.
		[SerializeField]
		protected UIWidget m_DepthProviderWidget;

		[SerializeField]
		private GameObject m_InputCategoryLinePrefab;

		[SerializeField]
		private GameObject m_InputLinePrefab;

		[SerializeField]
		private Transform m_DisabledPoolRoot;

		[SerializeField]
		private ControlSchemeData[] m_Schemes;

		/// <summary>
		/// Every row created by the two factory methods is tracked in these lists so ClearAllRows
		/// can destroy them all.
		/// </summary>
		private List<InputLineController> mActiveLines = new List<InputLineController>();

		private List<InputCategoryController> mActiveCategories = new List<InputCategoryController>();

		/// <summary>
		/// Frames left before the panel is shown again. It is set to 3 by LoadSchemeData and
		/// decremented by Update.
		/// </summary>
		private int mHideFrames;

		private GameInputMap.Scheme mCurrentlyDisplayedScheme;

		[System.Serializable]
		private struct ControlSchemeData
		{
			[SerializeField]
			internal GameInputMap.Scheme ControlScheme;

			[SerializeField]
			internal InputCategoryData[] InputCategories;
		}

		private void Awake()
		{
			// Removing before adding keeps repeated Awake calls from registering the handler
			// twice.
			m_ChangeControlSchemeButton.OnControlSchemeSelectionUpdated -= ReloadDataForCurrentScheme;
			m_ChangeControlSchemeButton.OnControlSchemeSelectionUpdated += ReloadDataForCurrentScheme;

			ReloadDataForCurrentScheme();
		}

		private static Logger log = Log.GetLoggerForClass(typeof(ControlInfoContent));

		private void Update()
		{
			if (m_Panel != null)
			{
				// Yes, NGUI really needs this hack :(
				if (--mHideFrames <= 0)
				{
					enabled = false;
					m_Panel.alpha = 1.0f;
				}
			}
		}

		private GameObject GetNewInputLine()
		{
			GameObject result = NGUITools.AddChild(m_Table.gameObject, m_InputLinePrefab);
			var controller = result.GetComponent<InputLineController>();
			DebugUtils.Assert(controller != null, "Prefab is missing expected controller: InputLineController");
			mActiveLines.Add(controller);

			return result;
		}

		private GameObject GetNewCategoryLine()
		{
			GameObject result = NGUITools.AddChild(m_Table.gameObject, m_InputCategoryLinePrefab);
			var controller = result.GetComponent<InputCategoryController>();
			DebugUtils.Assert(controller != null, "Prefab is missing expected controller: InputLineController");
			mActiveCategories.Add(controller);

			return result;
		}

		private void ClearAllRows()
		{
			foreach (InputLineController line in mActiveLines)
			{
				// Destroy is deferred by Unity, but the lists are cleared at once so new rows are
				// tracked from an empty state.
				Destroy(line.gameObject);
			}
			mActiveLines.Clear();

			foreach (InputCategoryController category in mActiveCategories)
			{
				Destroy(category.gameObject);
			}
			mActiveCategories.Clear();
		}

		private void ReloadDataForCurrentScheme()
		{
			ReloadDataForScheme((GameInputMap.Scheme) InputMap.GetCurrentScheme().schemeId);
		}

		private void ReloadDataForScheme(GameInputMap.Scheme scheme)
		{
			log.Info("Loading data for scheme: ", scheme);

			// A request for the scheme already on screen returns before any rows are cleared.
			if (mCurrentlyDisplayedScheme == scheme)
			{
				return;
			}
			else
			{
				// The scheme is recorded before the lookup, so a missing scheme is logged once and
				// a repeat request for it returns early.
				mCurrentlyDisplayedScheme = scheme;
			}

			ClearAllRows();

			// The first entry whose ControlScheme matches is loaded. Later duplicates are ignored.
			for (int i = 0; i < m_Schemes.Length; ++i)
			{
				if (m_Schemes[i].ControlScheme == scheme)
				{
					LoadSchemeData(m_Schemes[i].InputCategories);
					return;
				}
			}

			log.Remote("ERROR.ControlInfoContent.ReloadDataForScheme", "Invalid control scheme: ", scheme);
		}

		private void FixRowAnchors(UIWidget rowWidget)
		{
			if (rowWidget != null)
			{
				rowWidget.leftAnchor.target = m_WidthProviderWidget.gameObject.transform; // Makes left anchor track parent scroll view's left edge
				// The left edge sits 10 units inside the width provider's left edge, with relative
				// position 0. The right anchor keeps its existing offsets.
				rowWidget.leftAnchor.Set(0, 10.0f);
				rowWidget.rightAnchor.target = m_WidthProviderWidget.gameObject.transform; // Makes right anchor track parent scroll view's right edge
				rowWidget.UpdateAnchors();
			}
		}

		private void LoadSchemeData(InputCategoryData[] inputCategories)
		{
			// Any missing reference aborts the build. Because ClearAllRows has already run, the
			// table is left empty.
			if (inputCategories == null || m_Table == null || m_DepthProviderWidget == null || m_WidthProviderWidget == null || m_InputCategoryLinePrefab == null || m_InputLinePrefab == null)
			{
				return;
			}

			for (int i = 0; i < inputCategories.Length; ++i)
			{
				// Each category gets its own block of a thousand names. Category i=1 gets base
				// 2000, so its header is named "2000-..." and its line j=2 is named "2003-...".
				int rowIndexBase = (i + 1) * 1000;
				InputCategoryData category = inputCategories[i];

				if (category.Disabled)
				{
					continue;
				}

				GameObject goCategory = GetNewCategoryLine();
				goCategory.name = StringUtil.EmptyStringBuilder.Append(rowIndexBase.ToString()).Append('-').Append(category.DebugName).ToString();
				FixRowAnchors(goCategory.GetComponent<UIWidget>());
				NGUITools.AdjustDepth(goCategory, m_DepthProviderWidget.depth);
				InputCategoryController lineCatCtrlr = goCategory.GetComponent<InputCategoryController>();
				lineCatCtrlr.Init(category, string.Empty);

				for (int j = 0; j < category.Lines.Length; ++j)
				{
					InputLineData line = category.Lines[j];

					if (line.Disabled)
					{
						continue;
					}

					GameObject goLine = GetNewInputLine();
					goLine.name = StringUtil.EmptyStringBuilder.Append(rowIndexBase + j + 1).Append('-').Append(line.DebugName).ToString();
					FixRowAnchors(goLine.GetComponent<UIWidget>());
					NGUITools.AdjustDepth(goLine, m_DepthProviderWidget.depth);
					InputLineController lineCtrlr = goLine.GetComponent<InputLineController>();
					lineCtrlr.Init(line);
				}
			}

			// The table is laid out immediately and also flagged to reposition, so the rows are
			// placed both now and on NGUI's next update.
			m_Table.UpdateNow();
			m_Table.repositionNow = true;

			if (m_Panel != null)
			{
				// Yes, NGUI really needs this hack :(
				mHideFrames = 3;
				// The panel is made invisible and Update is re-enabled, so the rows are not seen
				// until three frames have passed.
				m_Panel.alpha = 0;
				enabled = true;
			}
		}
	}
}
