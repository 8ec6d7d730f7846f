/*
 * Adds category header rows and blueprint rows to an accordion list, naming each GameObject with a
 * key built from the category number. Category rows get the number, "0000" and the name. Blueprint
 * rows get the number, "1000" and the name, so category 3 gives "30000Hulls" and "31000Frigate".
 */
using UnityEngine;
using System.Text;
using Game.UIControllers.Common.AccordionList;
using Lib.Core.Utils;
using Game.Controllers.Base;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintAccordionListManager : AccordionListManager
    {
        public GameObject mCategoryPrefab;

        public void AddCategory(int category, string context, string name)
        {
            AccordionListItem item = AddListItem(mCategoryPrefab, context, name);
            StringBuilder sb = StringUtil.EmptyStringBuilder;
            sb.Append(category);
            sb.Append("0000");
            sb.Append(name);
            item.gameObject.name = sb.ToString();
        }

        public void AddBlueprint(int category, string context, string name, global::Game.Controllers.Base.BlueprintController controller)
        {
            AccordionListItem item = AddListItem(context, name);
            // A null controller disables the row's button, but the row still gets a filter type
            // and a name.
            if (controller == null)
            {
                item.mMenuItemButton.ButtonEnabled = false;
            }
            else
            {
                (item as BlueprintAccordionListItem).Controller = controller;
            }

            (item as BlueprintAccordionListItem).InitFilterType();

            StringBuilder sb = StringUtil.EmptyStringBuilder;
            sb.Append(category);
            sb.Append("1000");
            sb.Append(name);
            item.gameObject.name = sb.ToString();
        }
    }
}
