/*
 * Gives equipment tabs a sorting key made of a fixed number for the filter's category, then an
 * underscore, then the filter name, so tabs group by category first.
 */
using Game.UIControllers.TBar;
using Game.UIControllers.TBar.Components;
using System;
using System.Linq;
using System.Text;
using Lib.Core.Utils;

namespace Game.UIControllers.ShipFactory.Components {
	public class EquipItemsTabManager : TabManager {
		private int mArmor = 200;
		private int mCargo = 500;
		private int mShield = 300;
		private int mSpecial = 400;
		private int mWeapons = 100;
		private int mResistance = 600;
		private int mMega = 700;

		protected override string SetSlotSortingName(CategoryFilterTab tab) {
			string filter = tab.Filter.ToString();

			StringBuilder sb = StringUtil.EmptyStringBuilder;
			// Checks run in this order and the first substring match wins. Example: a filter of
			// "Shield" gives "300_Shield". "Hanger" reuses the weapons number, so those tabs sort
			// next to weapon tabs, and a filter that matches nothing gets just "_" plus its name.
			if (filter.Contains("Armor")) {
				sb.Append(mArmor);
			} else if (filter.Contains("Cargo")) {
				sb.Append(mCargo);
			} else if (filter.Contains("Shield")) {
				sb.Append(mShield);
			} else if (filter.Contains("Special")) {
				sb.Append(mSpecial);
			} else if (filter.Contains("Weapon")) {
				sb.Append(mWeapons);
			} else if (filter.Contains("Hanger")) {
				sb.Append(mWeapons);
			} else if (filter.Contains("Resistance")) {
				sb.Append(mResistance);
			} else if (filter.Contains("Mega")) {
				sb.Append(mMega);
			}
			
			sb.Append('_');
			sb.Append(filter);
			return sb.ToString();
		}
	}
}
