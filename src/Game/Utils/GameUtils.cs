/*
 * Decides whether an item instance held in a data context has reached its cap, and picks the
 * counters to compare from the instance's type tag. The string overload first resolves a path
 * under the root context; a null context gives false.
 */
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Utils
{
    public static class GameUtils
    {
        public const string RESOURCES_PATH = "Assets/Resources/";
        public const string FX_TEXTURE_PATH = "../export_unity/fxsystem/";
        public const string BUNDLES_PATH = "Assets/Bundles/";
        public static bool IsItemAtMax(Context instanceContext)
        {
            if (instanceContext != null)
            {
                string type = instanceContext.GetValueOrElse("type.tag", string.Empty);
                if (type == "Blueprint")
                {
                    int curPieces = instanceContext.GetValueOrElse("type.instance.curPieces", 0);
                    int pieces = instanceContext.GetValueOrElse("type.pieces", 0);
                    // Missing values read as 0, so a blueprint with no piece data counts as full;
                    // 5 of 5 pieces returns true.
                    return curPieces >= pieces;
                }
                if (type == "Resource")
                {
                    return instanceContext.GetValueOrElse("type.instance.cur", 0) >= instanceContext.GetValueOrElse("type.instance.max", 0);
                }
                if (type == "Consumable")
                {
                    return instanceContext.GetValueOrElse("type.consumableInstance.count", 0) >= instanceContext.GetValueOrElse("type.softCap", 0);
                }
                int quantity = instanceContext.GetValueOrElse("quantity", 0);
                // Other items add the pending quantity and compare with a strict greater-than: cur
                // 8, quantity 2 and max 10 give 10 > 10, which is false; quantity 3 gives true.
                return instanceContext.GetValueOrElse("completedItem.cur", 0) + quantity > instanceContext.GetValueOrElse("completedItem.max", 0);
            }
            return false;
        }

        public static bool IsItemAtMax(string instancePath)
        {
            Context instanceContext = Context.Root.Exists(instancePath) as Context;
            return IsItemAtMax(instanceContext);
        }
    }
}
