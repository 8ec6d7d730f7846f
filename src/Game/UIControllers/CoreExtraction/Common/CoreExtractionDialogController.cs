/*
 * Lists the ships that can be scrapped for one core type and forwards scrap requests from the
 * right panel to the server. Init stores the core type, hooks the base's scrap event and the
 * panel's scrap button, then builds the list. PopulateList filters base ships into mShipContexts,
 * and UpdateList redraws the table after a confirmed scrap removes one entry. OnTaldevexDestroy
 * undoes both subscriptions.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.CoreExtraction.Common
{
	public class CoreExtractionDialogController : DialogController
	{
		[SerializeField] private DynamicTaldevexTableComponent m_Table;
		[SerializeField] private CoreExtractionRightPanel m_RightPanel;

		/// <summary>
		/// Key into the core lookup dictionary, set by Init before the list is built.
		/// </summary>
		private string mCoreType;
		private List<string> mShips;
		private List<string> mShipContexts;

		/// <summary>
		/// Call once per dialog; each call adds the handlers again, and OnTaldevexDestroy removes
		/// only one of each.
		/// </summary>
		public void Init(string coreType)
		{
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				//Update table if scrap ship.
				Singleton<RootView>.Inst.BaseControl.OnShipScrapped += HandleOnShipScrapped;
			}

			m_RightPanel.OnScrapButtonPressed += HandleOnScrapButtonPressed;
			mCoreType = coreType;
			PopulateList();
		}

		/// <summary>
		/// Only confirmed scraps change the list. The key is built as "instances.base." plus the
		/// hull id, so it must equal a FullContextStr stored by PopulateList for an entry to be
		/// removed; the table is rebuilt either way.
		/// </summary>
		private void HandleOnShipScrapped(bool confirmed, string hullId, string category)
		{
			if (confirmed)
			{
				string key = "instances.base." + hullId;
				mShipContexts.Remove(key);
				UpdateList();
			}
		}

		protected override void OnTaldevexDestroy()
		{
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				//Update table if scrap ship.
				Singleton<RootView>.Inst.BaseControl.OnShipScrapped -= HandleOnShipScrapped;
			}
			m_RightPanel.OnScrapButtonPressed -= HandleOnScrapButtonPressed;
			base.OnTaldevexDestroy();
		}

		private void PopulateList()
		{
			mShipContexts = new List<string>();
			// If the core type has no entry, mShipContexts stays empty and an empty table is
			// shown.
			if (Singleton<RootView>.Inst.CoreLookupDictionary().TryGetValue(mCoreType, out mShips))
			{
				List<BaseShipController> baseControllers = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BaseShipController>();
				foreach (BaseShipController baseController in baseControllers)
				{
					// A ship qualifies only when it is available, of a listed type, not in a fleet
					// and at health exactly 1.0; a missing health value reads as 0 and excludes
					// it.
					if (baseController.IsAvailableShip && mShips.Contains(baseController.ShipType) && !baseController.IsInFleet && baseController.CurrentContext.GetValueOrElse("health", 0f) == 1.0f)
					{
						mShipContexts.Add(baseController.FullContextStr);
					}
				}
			}
			mShipContexts = SortList(mShipContexts);
			m_Table.AddItems(mShipContexts, true);
		}

		private void UpdateList()
		{
			m_Table.Clear(true);
			m_Table.AddItems(mShipContexts, true);
		}

		private List<string> SortList(List<string> list)
		{
			// Sorts in place, highest type.sortOrder first, then highest Fleet.index. Orders 3 and
			// 1 put the 3 first; at equal order, an index of 2 comes before a missing index, which
			// reads as -1.
			list.Sort(delegate (string x, string y)
			{
				Context xCtx = Context.Root.Get(x);
				Context yCtx = Context.Root.Get(y);
				int xSortOrder = xCtx.GetValueOrElse("type.sortOrder", 0);
				int ySortOrder = yCtx.GetValueOrElse("type.sortOrder", 0);
				if (xSortOrder != ySortOrder)
				{
					return ySortOrder.CompareTo(xSortOrder);
				}

				int xIndex = xCtx.GetValueOrElse("Fleet.index", -1);
				int yIndex = yCtx.GetValueOrElse("Fleet.index", -1);
				return (yIndex).CompareTo(xIndex);
			});
			return list;
		}

		/// <summary>
		/// Sends the recycle request only when the ship path has a non-empty Id. The table is not
		/// changed here but in HandleOnShipScrapped.
		/// </summary>
		public void HandleOnScrapButtonPressed(string contextPath)
		{
			//Send recycle request.
			string shipId;
			if (Context.Root.TryGetValue(contextPath + ".Id", out shipId))
			{
				if (!string.IsNullOrEmpty(shipId))
				{
					Singleton<RootView>.Inst.BaseComms.RecycleRequest(shipId);
				}
			}
		}
	}
}
