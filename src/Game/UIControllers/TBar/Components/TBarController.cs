using Game.Controllers.Base;
using Game.UIControllers.ManageModuleDialog;
using UnityEngine;

namespace Game.UIControllers.TBar.Components
{
	/// <summary>
	/// The equipment bar of the module management dialog: the categories, tabs and item list of
	/// the double-I bar, with a scroller of slot groups (one per module) above them. Clicking an
	/// item that sits in a slot is reported to the dialog.
	/// </summary>
	public class TBarController : DoubleiController
	{
		[SerializeField]
		private SlotScrollerManager m_SlotScroller;

		public event Item.ItemClicked OnOccupiedSlotClicked;

		public void Init(ManageModuleController owner)
		{
			Init();

			Item.OnItemClicked -= HandleOnItemClicked;
			Item.OnItemClicked += HandleOnItemClicked;
		}

		protected override void OnTaldevexDestroy()
		{
			Item.OnItemClicked -= HandleOnItemClicked;
			OnOccupiedSlotClicked = null;
			base.OnTaldevexDestroy();
		}

		private void HandleOnItemClicked(Item item, ItemSlot slot)
		{
			if (slot != null && OnOccupiedSlotClicked != null)
			{
				OnOccupiedSlotClicked(item, slot);
			}
		}

		/// <summary>
		/// Adds a module's slot group to the scroller. Like the double-I bar's SetSlotGroup, the
		/// slots fill themselves from the module, so preloadSlotData changes nothing.
		/// </summary>
		public void AddSlotGroup(BaseObjectController controller, GameObject prefab, bool preloadSlotData)
		{
			m_SlotScroller.AddSlotGroup(controller, prefab);
		}

		public SlotGroup GetSlotGroupByControllerId(string controllerId)
		{
			return m_SlotScroller.GetSlotGroupByControllerId(controllerId);
		}

		public void SelectDefaultSlotGroup()
		{
			m_SlotScroller.SelectDefaultSlotGroup();
		}

		public void ScrollToSlotGroup(Transform slotGroup)
		{
			m_SlotScroller.mGroupSelector.CenterOn(slotGroup);
		}

		public void updateAllCategoryContextPaths()
		{
			UpdateAllCategoryContextPaths();
		}
	}
}
