/*
 * Right-hand panel for the core extraction table that shows a paper doll of the selected ship's
 * hull and raises OnScrapButtonPressed with the current path. Each selection destroys the old doll
 * and starts an asynchronous prefab load tagged with the requested ship. OnPaperDollLoaded ignores
 * any result whose ship is no longer mRequestedShip, so a quick reselection does not show an
 * outdated hull.
 */
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Engine.GameData;
using System;
using UnityEngine;
using Game.UIControllers.Common;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.ShipFactory.Components;
using Game.Controllers.Base;
using Game.Entity;

namespace Game.UIControllers.CoreExtraction.Common
{
	public class CoreExtractionRightPanel : RightHandPanelComponent
	{
		public event Action<string> OnScrapButtonPressed;

		[SerializeField] private UIWidget m_PaperDollContainer;
		[SerializeField] private float m_PaperDollLayoutImageAlpha;
		[SerializeField] private GameObject m_EquipItemPrefab;
		[SerializeField] private TabGroupManager m_StatTabManager;
		[SerializeField] private GameObject mLoadingIcon;

		private GameObject mCurrentPaperDoll;
		private HullSlotGroup mLoadingGroup;
		/// <summary>
		/// Ship whose layout load is pending or shown; OnPaperDollLoaded compares against it to
		/// drop outdated loads.
		/// </summary>
		private BaseShipController mRequestedShip;

		public override void OnItemSelected(object newObject, string path)
		{
			base.OnItemSelected(newObject, path);
			if (m_StatTabManager != null)
			{
				m_StatTabManager.SelectDefaultTab();
			}
			LoadPaperDoll();
		}

		private void LoadPaperDoll()
		{
			if (mCurrentPaperDoll != null)
			{
				GameObject.Destroy(mCurrentPaperDoll);
				mCurrentPaperDoll = null;
			}
			// Clearing the requested ship first means a load still in flight is discarded if the
			// new path has no hull type or ship.
			mRequestedShip = null;
			EnableLoadingIcon(false);

			string hullType;
			if (Context.Root.TryGetValue(Path + ".type.type", out hullType))
			{
				if (!string.IsNullOrEmpty(hullType))
				{
					// The ship is looked up by the Id under the path; a missing Id is looked up as
					// "-1".
					BaseShipController ship = Singleton<RootView>.Inst.BaseControl.FindObj<BaseShipController>(Context.Root.GetValueOrElse(Path + ".Id", -1).ToString());
					if (ship != null)
					{
						mRequestedShip = ship;
						EnableLoadingIcon(true);

						Singleton<DataManager>.Inst.Load<BaseShipController>("GameAssets/UI/Prefabs/Shared/HullLayouts/Flipped/" + hullType + ".prefab", OnPaperDollLoaded, ship);
					}
				}
			}
		}

		private void OnPaperDollLoaded(object obj, BaseShipController baseShipController)
		{
			if (baseShipController != mRequestedShip)
			{
				return;
			}
			GameObject prefab = obj as GameObject;

			DebugUtils.Assert(obj != null, "OnHullLoaded: obj is null");
			if (mCurrentPaperDoll != null)
			{
				GameObject.Destroy(mCurrentPaperDoll);
			}
			// The doll is parented to the container, and its widget depths are shifted by the
			// container's depth.
			GameObject paperDollObject = NGUITools.AddChild(m_PaperDollContainer.gameObject, prefab);
			NGUITools.AdjustDepth(paperDollObject, m_PaperDollContainer.depth);
			mCurrentPaperDoll = paperDollObject;
			mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();
			if (mLoadingGroup != null)
			{
				if (mLoadingGroup.LayoutImage != null)
				{
					mLoadingGroup.LayoutImage.alpha = m_PaperDollLayoutImageAlpha;
				}
				mLoadingGroup.PaperDoll = true;
				mLoadingGroup.NextAvailDepth = NGUITools.CalculateNextDepth(gameObject);
				mLoadingGroup.InitPaperDollSlots(baseShipController, m_EquipItemPrefab);
				// Removing before adding keeps a single SetSlotContent handler if the same group
				// is initialised again. Slot contents are filled only after InitPaperDollSlots
				// reports completion.
				mLoadingGroup.OnInitComplete -= SetSlotContent;
				mLoadingGroup.OnInitComplete += SetSlotContent;
			}
			EnableLoadingIcon(false);
		}

		private void SetSlotContent()
		{
			if (mLoadingGroup != null)
			{
				mLoadingGroup.SetPaperDollsSlotsContent(m_EquipItemPrefab);
			}
		}

		private void EnableLoadingIcon(bool enableLoading)
		{
			if (mLoadingIcon != null)
			{
				mLoadingIcon.SetActive(enableLoading);
			}
		}

		public void OnScrapPressed()
		{
			if (OnScrapButtonPressed != null)
			{
				OnScrapButtonPressed(Path);
			}
		}
	}
}
