/*
 * Fills the new-player incentive table with every entry in the NewPlayerIncentive modifier list
 * from the CostModifier singleton. Start calls UpdateRows, and the Initialized flag limits it to
 * one run until the object is destroyed, so the rows are not added twice.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Components;
using Game.Data;
using Game.Utils;
using Lib.Core.Data;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using com.belvora.net.proto;
using UnityEngine;

namespace Game.UIControllers.NewPlayerIncentive
{
    public class NewPlayerIncentiveTableController : DynamixTaldevexTableSelectedItemAction
    {
        [SerializeField]
        private DynamicTaldevexTableComponent Table;
        [SerializeField]
        private UIScrollBar Scrollbar;

        private bool Initialized = false;

        private ContextPathComponent mPathComponent;

        public ContextPathComponent PathComponent
        {
            get
            {
                if (mPathComponent == null)
                {
                    mPathComponent = GetComponent<ContextPathComponent>();
                }
                DebugUtils.Assert(mPathComponent != null, "NewPlayerIncentiveTableController: Unable to find path component");

                return mPathComponent;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            // Reset so a later UpdateRows call on this instance would fill the table again.
            Initialized = false;
            base.OnTaldevexDestroy();
        }

        private void Start()
        {
            UpdateRows();
        }

        private void RefreshTable()
        {
            Table.ScrollPosition = Table.ScrollPosition;
            Table.OnDataUpdated(true);
        }

        public void UpdateRows()
        {
            // Guard so repeated calls do not add the same modifiers a second time.
            if (Initialized)
            {
                return;
            }
            Initialized = true;
            var currentModifier = Singleton<CostModifier>.Inst.GetModifierList("NewPlayerIncentive");
            foreach (CostModifier.CurrentModifier incentive in currentModifier)
            {
                Table.AddItem(incentive);
            }
            // After every row is added, the table is told its data changed, then repositioned and
            // scrolled back to the top.
            Table.OnDataUpdated(true);
            this.Table.Reposition();
            this.Table.ScrollPosition = 0;
        }
    }
}
