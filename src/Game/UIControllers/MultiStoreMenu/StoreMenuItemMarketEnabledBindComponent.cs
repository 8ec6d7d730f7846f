/*
 * Binds to the enabled flag of each item market category and asks the store menu controller to
 * rebuild its table whenever a bound value updates. The controller supplies both the path list, on
 * each rebuild, and itself as the callback target.
 */
#region Using

using System.Collections.Generic;
using System.Text;

using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

#endregion

namespace Game.UIControllers.MultiStoreMenu
{
    internal class StoreMenuItemMarketEnabledBindComponent : ContextBindComponent
    {
        #region Field

        private StoreMenuDialogController mStoreMenuController;
        private string mBindString;

        #endregion // Fields

        #region Methods

        public StoreMenuDialogController StoreMenuController
        {
            set { this.mStoreMenuController = value; }
        }

        public void SetBindString(List<string> pageContextPaths)
        {
            StringBuilder bindString = new StringBuilder();
            for (int i = 0; i < pageContextPaths.Count; i++)
            {
                // For example, paths "/m.cat.a" and "/m.cat.b" give
                // "[/m.cat.a.enabled][/m.cat.b.enabled]"; an empty list gives an empty bind
                // string.
                bindString.Append('[').Append(pageContextPaths[i]).Append('.').Append("enabled").Append(']');
            }
            mBindString = bindString.ToString();
        }

        public override string GetBindString()
        {
            return mBindString;
        }

        /// <summary>
        /// The updated context is ignored and the whole table is rebuilt, and that rebuild passes a
        /// fresh path list back to SetBindString.
        /// </summary>
        protected override void UpdateValue(Context context)
        {
            if (this.mStoreMenuController != null)
            {
                this.mStoreMenuController.AddEntriesToTaldevexTable();
            }
        }
        #endregion // Methods
    }
}
