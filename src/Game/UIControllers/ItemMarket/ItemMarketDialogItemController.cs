using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ItemMarket
{
	/// <summary>
	/// A store front or item row of the item market table, and the panel beside the table that
	/// shows the chosen one. A click on a row chooses it in the dialog.
	/// </summary>
	public class ItemMarketDialogItemController : DynamicTaldevexTableItem
	{
		[SerializeField]
		private GameObject m_SelectedHighlight;

		private string mCategoryId = string.Empty;
		private string mTargetId = string.Empty;
		private bool mIsStoreFront;

		public ItemMarketRowData ItemData
		{
			get { return Data as ItemMarketRowData; }
		}

		public override string GetDataType()
		{
			return ItemData != null ? ItemData.DisplayType.ToString() : DEFAULT_TYPE;
		}

		protected override void OnCreate()
		{
			base.OnCreate();
			ItemMarketRowData data = ItemData;
			if (data == null)
			{
				return;
			}

			Init(data.ContextPath, data.DisplayType != ItemMarketDisplayType.Item, data.CategoryId, data.TargetId);
			ShowSelected(false);
		}

		/// <summary>
		/// Binds the row or panel to the store front or item at the context path.
		/// </summary>
		public void Init(string contextPath, bool isStoreFront, string categoryId, string targetId)
		{
			mIsStoreFront = isStoreFront;
			mCategoryId = categoryId ?? string.Empty;
			mTargetId = targetId ?? string.Empty;

			if (PathComponent != null)
			{
				PathComponent.Path = contextPath;
			}

			if (!string.IsNullOrEmpty(contextPath))
			{
				Context context = PathComponent != null ? Context.Root.Get(PathComponent.FullContextPath) : Context.Root.Get(contextPath);
				context["isStoreFront"] = isStoreFront ? 1 : 0;
			}
		}

		public void ShowSelected(bool selected)
		{
			if (m_SelectedHighlight != null)
			{
				m_SelectedHighlight.SetActive(selected);
			}
		}

		/// <summary>
		/// NGUI click: an outside store front opens its category, anything else is chosen.
		/// </summary>
		public void OnClick()
		{
			ItemMarketRowData data = ItemData;
			if (data == null)
			{
				return;
			}

			ItemMarketDialogController dialog = GetComponentInParent<ItemMarketDialogController>();
			if (dialog == null)
			{
				return;
			}

			if (data.DisplayType == ItemMarketDisplayType.StorefrontExternal)
			{
				dialog.OnPanelClick(data.CategoryId);
			}
			else
			{
				dialog.OnItemSelected(data.ContextPath, mIsStoreFront, mCategoryId, mTargetId);
			}
		}
	}
}
