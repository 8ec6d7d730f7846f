/*
 * When clicked, raises a static event with the linked list item's filter type, so every subscriber
 * in every list receives it.
 */
using UnityEngine;

using Lib.Core.Components;

namespace Game.UIControllers.Common.AccordionList
{
	public class FilterListButton : TaldevexBehaviour
	{
		public delegate void FilterItemsClicked (string filterById);
		public static event FilterItemsClicked OnFilterItemsClicked;
		public AccordionListItem mItem;

		public void OnFilterClick ()
		{
			if (OnFilterItemsClicked != null) {
				OnFilterItemsClicked(mItem.mFilterType);
			}
		}
	}
}
