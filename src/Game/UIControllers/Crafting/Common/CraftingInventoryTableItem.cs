using Lib.Engine.Components.GUI;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using UnityEngine;

namespace Game.UIControllers.Crafting.Common
{
	/// <summary>
	/// Inventory or recipe table row; Data is either a full inventory path or a recipe key.
	/// </summary>
	public class CraftingInventoryTableItem : DynamicTaldevexTableItem
	{
		[SerializeField] private MultiStateButton m_MultiStateButton;

		public string DataPath { get { return Data as string; } }

		/// <summary>
		/// DataPath must not be null here, or Contains throws.
		/// </summary>
		protected override void OnCreate()
		{
			/* The crafting related dialogs may pass different data objects. In the case of the crafting menu, the item will be a path to the recipe generally,
			 * in the case of the workshop view the object will be the full path from root so we need this logic to set the path correctly.
			 */
			if (DataPath.Contains("objects"))
			{
				//This path to handle a full contextpath from the inventory, we do not need to glue type onto the end in this case
				PathComponent.Path = DataPath;
			}
			else
			{
				//This path handles a standard lookup path from the recipe holder.
				PathComponent.Path = DataPath + ".type";
			}

			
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


		public virtual void OnInventoryItemPressed()
		{
			// Sends the resolved full path, not the raw data, so the panel gets the same path as
			// the row.
			mTable.OnItemClicked(Data, PathComponent.FullContextPath);
		}

		public void OnInventoryItemPressed_MysteryBox()
		{
			Context context = Context.Root.Get(DataPath);
			// A missing Id gives "-1", which finds no box, and nothing happens.
			MysteryBoxController mysteryBoxController = Singleton<RootView>.Inst.BaseControl.FindObj<MysteryBoxController>(context.GetValueOrElse("Id", -1).ToString());
			if (mysteryBoxController != null)
			{
				Singleton<RootView>.Inst.OnNewMysteryBox(mysteryBoxController);
			}
		}

		public void OnInventoryItemPressed_Consumable()
		{
			//Not used with new bulk purchasing system, but keep as placeholder for consumable specific method call in the right panel
		}
	}
}
