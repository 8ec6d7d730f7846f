/*
 * Immutable description of one store page entry: its type, the context paths for the page and its
 * theme, the prefab to load, the market category, the sort order, the analytics dialog tag,
 * whether amber is required, and an optional dialog-open override. The constructor fixes every
 * value, and read-only properties expose them.
 */
using Lib.Core;

using Game.UIControllers;

namespace Game.UIControllers.MultiStoreMenu
{
    public class StorePageItemData : SyviTia
    {
        private string pageItemType;
        private string pageContextPath;
        private string themeContextPath;
        private string prefabPath;
        private string marketCategory;
        private int sortOrder;
        private string dialogTag;
        private bool requiresAmber;
        private string dialogOpenOverride;

        /// <summary>
        /// Arguments are stored exactly as passed, with no null, empty or range checks, so callers
        /// own validation; the parameters map onto the properties in the same order.
        /// </summary>
        public StorePageItemData(string type, string pagePath, string themePath, string prefab, string category, int order, string tag, bool amber, string openOverride)
            : base()
        {
            pageItemType = type;
            pageContextPath = pagePath;
            themeContextPath = themePath;
            prefabPath = prefab;
            marketCategory = category;
            sortOrder = order;
            dialogTag = tag;
            requiresAmber = amber;
            dialogOpenOverride = openOverride;
        }

        public string Type
        {
            get { return pageItemType; }
        }

        public string PageContextPath
        {
            get { return pageContextPath; }
        }

        public string ThemeContextPath
        {
            get { return themeContextPath; }
        }

        public string Prefab
        {
            get { return prefabPath; }
        }

        public string MarketCategory
        {
            get { return marketCategory; }
        }

        /// <summary>
        /// Returned as given; nothing in this type sorts or compares entries by it.
        /// </summary>
        public int SortOrder
        {
            get { return sortOrder; }
        }

        public string DialogTag
        {
            get { return dialogTag; }
        }

        public bool RequiresAmber
        {
            get { return requiresAmber; }
        }

        public string DialogOpenOverride
        {
            get { return dialogOpenOverride; }
        }
    }
}
