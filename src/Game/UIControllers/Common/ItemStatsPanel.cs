/*
 * Whenever a new context path is assigned, the panel stores it on its context path component and
 * then builds its stats list from that same path.
 */
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.Common
{
    public class ItemStatsPanel : DetailsPanel
    {
        public StatsList mStats;

        public override void SetContext(string context)
        {
            mContextPath.Path = context;

            mStats.InitStatsList(context);
        }
    }
}
