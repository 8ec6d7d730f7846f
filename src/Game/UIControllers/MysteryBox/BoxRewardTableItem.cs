#region Using

using Lib.Engine.Components.GUI;

#endregion

namespace Game.UIControllers.MysteryBox
{
    /// <summary>
    /// Table item for displaying an item that can be obtained from a mystery box.
    /// </summary>
    public class BoxRewardTableItem : DynamicTaldevexTableContextOnlyItem
    {
    }
}
