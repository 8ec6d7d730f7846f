using System.Collections.Generic;
using Game.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers
{
	/// <summary>
	/// The desktop loot dialog: lists, one row each, the items the given loot tables can give.
	/// </summary>
	public class LootDialogController : DialogController
	{
		[SerializeField]
		private DynamicTaldevexTableComponent m_ItemTable;

		[SerializeField]
		private GenericUIPoolComponent m_ItemPool;

		private List<string> mCurrentLootTables;

		public void Init(List<string> lootTables)
		{
			mCurrentLootTables = lootTables;
			List<string> items = LootHelper.GetLootItems(mCurrentLootTables, true);

			m_ItemTable.Clear(true);
			foreach (string item in items)
			{
				m_ItemTable.AddItem(new TaldevexRowWithItemPool { ContextPath = item, ItemPool = m_ItemPool });
			}
			m_ItemTable.OnDataUpdated(false);
		}
	}
}
