/*
 * Table row for one ship context path, held as its Data string. It binds its path component to
 * that path before base creation, mirrors selection on an optional multi-state button, and reports
 * clicks to the owning table with the path as both data and path.
 */
using Lib.Engine.Components.GUI;
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;

namespace Game.UIControllers.CoreExtraction.Common
{
	public class CoreExtractionHullItem : DynamicTaldevexTableItem
	{
		[SerializeField] private MultiStateButton m_MultiStateButton;

		public string DataPath { get { return Data as string; } }

		protected override void OnCreate()
		{
			PathComponent.Path = DataPath;
			base.OnCreate();
		}

		protected override void OnReturn()
		{
			base.OnReturn();
		}

		public override void Select()
		{
			if (m_MultiStateButton != null)
			{
				m_MultiStateButton.Selected = true;
			}
			base.Select();
		}

		public override void Deselect()
		{
			if (m_MultiStateButton != null)
			{
				m_MultiStateButton.Selected = false;
			}
			base.Deselect();
		}

		public void OnButtonClicked()
		{
			mTable.OnItemClicked(Data, DataPath);
		}
	}
}
