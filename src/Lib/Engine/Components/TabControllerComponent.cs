using System;
using System.Collections.Generic;
using Lib.Core.Components;
using Lib.Core.Logging;
using UnityEngine;

namespace Lib.Engine.Components
{
	/// <summary>
	/// Switches between named tabs: only the content of the current tab is active, and each tab's
	/// button selects it. OnTabEnabling is raised with the new tab's name before the contents
	/// switch, OnTabEnabled after.
	/// </summary>
	[AddComponentMenu("GUI/Tab Controller")]
	public class TabControllerComponent : TaldevexBehaviour
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(TabControllerComponent));

		[Serializable]
		public class TabEntry
		{
			public string Name;
			public UIButton Button;
			public GameObject Content;
		}

		[SerializeField] private List<TabEntry> m_Tabs = new List<TabEntry>();
		[SerializeField] private int m_DefaultTab = 0;

		private int mCurrentTab = -1;

		public event Action<string> OnTabEnabling;
		public event Action<string> OnTabEnabled;

		public int CurrentTabIndex
		{
			get { return mCurrentTab; }
		}

		public string CurrentTabName
		{
			get { return mCurrentTab >= 0 && mCurrentTab < m_Tabs.Count ? m_Tabs[mCurrentTab].Name : string.Empty; }
		}

		private void Awake()
		{
			for (int i = 0; i < m_Tabs.Count; ++i)
			{
				int index = i;
				if (m_Tabs[i].Button != null)
				{
					EventDelegate.Add(m_Tabs[i].Button.onClick, () => SetTab(index));
				}
			}
		}

		private void Start()
		{
			if (mCurrentTab < 0 && m_Tabs.Count > 0)
			{
				SetTab(Mathf.Clamp(m_DefaultTab, 0, m_Tabs.Count - 1));
			}
		}

		public void SetTab(string tabName)
		{
			int index = m_Tabs.FindIndex(t => t.Name == tabName);
			if (index < 0)
			{
				log.Error("No tab named ", tabName, " on ", name);
				return;
			}
			SetTab(index);
		}

		/// <summary>
		/// Shows the tab; selecting the current tab again changes nothing.
		/// </summary>
		public void SetTab(int index)
		{
			if (index < 0 || index >= m_Tabs.Count)
			{
				log.Error("Tab index ", index, " out of range on ", name);
				return;
			}
			if (index == mCurrentTab)
			{
				return;
			}
			string tabName = m_Tabs[index].Name;
			if (OnTabEnabling != null)
			{
				OnTabEnabling(tabName);
			}
			mCurrentTab = index;
			for (int i = 0; i < m_Tabs.Count; ++i)
			{
				if (m_Tabs[i].Content != null)
				{
					m_Tabs[i].Content.SetActive(i == index);
				}
			}
			if (OnTabEnabled != null)
			{
				OnTabEnabled(tabName);
			}
		}

		protected override void OnTaldevexDestroy()
		{
			OnTabEnabling = null;
			OnTabEnabled = null;
			base.OnTaldevexDestroy();
		}
	}
}
