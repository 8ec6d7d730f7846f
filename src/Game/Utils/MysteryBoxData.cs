/*
 * Holds one parsed mystery box (its name, a headline top item, and its guaranteed and randomly
 * rolled item lists) and writes the top item's context values for UI text. WriteTopItemContext
 * looks the top item up under the root "objects" context and uses that object's "tag" value to
 * choose both its reference path and a generic label.
 */
using System.Collections.Generic;


using Lib.Core.Utils;
using Lib.Engine.GameData;


using UnityEngine;

namespace Game.Utils
{
    public struct MysteryBoxData
    {
        public string Name;
        public string TopItem;
        public List<MysteryBoxItemData> AlwaysItems;
        public List<MysteryBoxItemData> RandomItems;

#region static

        /// <summary>
        /// A default struct with every field null, so IsValid is false for it.
        /// </summary>
        public static MysteryBoxData Empty { get { return new MysteryBoxData(); } }

#endregion

        /// <summary>
        /// RandomItems may be empty but must be non-null; AlwaysItems is not part of this test.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(TopItem) && RandomItems != null; } }

        public void WriteTopItemContext(Context context)
        {
            string itemPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(TopItem).ToString();
            Context itemContext = Context.Root.Get(itemPath);

            // When the tag yields a non-empty sub-context string, it is appended after a dot, so
            // the reference points at that child of the item's context instead of the item itself.
            string completedItemPath = GameContextUtils.GetCompletedItemSubContextString(itemContext.GetValueOrElse("tag", string.Empty));
            if (!string.IsNullOrEmpty(completedItemPath))
            {
                context["topItem"] = StringUtil.EmptyStringBuilder.Append(">!/").Append(itemPath).Append('.').Append(completedItemPath).ToString();
            }
            else
            {
                context["topItem"] = StringUtil.EmptyStringBuilder.Append(">!/").Append(itemPath).ToString();
            }

            // Any tag other than the three listed, including a missing tag, gets the generic item
            // label.
            switch(itemContext.GetValueOrElse("tag", string.Empty))
            {
                case "Blueprint":
                    context["topItemGenericName"] = "[/s.common_blueprint_piece]";
                    break;
                case "Consumable":
                    context["topItemGenericName"] = "[/s.token]";
                    break;
                case "Hull":
                    context["topItemGenericName"] = "[/s.unity_common_ship]";
                    break;
                default:
                    context["topItemGenericName"] = "[/s.tab_item]";
                    break;
            }
            
        }
    }
}
