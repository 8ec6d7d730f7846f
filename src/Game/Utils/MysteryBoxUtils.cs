/*
 * Turns a tokenized data row into MysteryBoxData and lays that data out in a table.
 * ToMysteryBoxData checks the row, splits its two item columns on ';' and passes each through
 * ConvertItems with one shared topItem reference, so the first item accepted from either list
 * becomes the box's top item. PopulateItemsTable reads the parsed lists, groups random items by
 * roll group, and adds either sectioned rows with subtitles or one flat run of rows before telling
 * the table its data changed.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Utils;

using Lib.Engine.GameData;
using Lib.Engine.Components.GUI;

using Log = Lib.Core.Logging.Log;
using Logger = Lib.Core.Logging.Logger;

namespace Game.Utils
{
    public static class MysteryBoxUtils
    {
        private static Logger log = Log.GetLoggerForClass(typeof(MysteryBoxUtils));

        public static MysteryBoxData ToMysteryBoxData(this string[] tokens)
        {
            // A row with fewer than seven tokens, or whose fifth token is not "1", yields Empty,
            // whose IsValid is false; no other column is read in that case.
            if (tokens.Length < 7 || tokens[4] != "1")
            {
                log.Remote("ERROR.MysteryBoxUtils.ToMysteryBoxData", "Failed to load mystery box data");
                return MysteryBoxData.Empty;
            }
            string name = tokens[3];
            string[] alwaysItems = tokens[5].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string[] randomItems = tokens[6].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string topItem = null;

            // Order matters: the always list is converted first, so its first accepted item wins
            // topItem, and the random list sets it only when no always item was accepted. Example:
            // always "" and random "a:1:3:0;b:2:2:1" give TopItem "a", provided "a" exists under
            // "objects".
            var alwaysList = ConvertItems(alwaysItems, ref topItem);
            var randomList = ConvertItems(randomItems, ref topItem);

            var data = new MysteryBoxData
            {
                Name = name,
                TopItem = topItem,
                AlwaysItems = alwaysList,
                RandomItems = randomList,
            };
            return data;
        }

        /// <summary>
        /// Each entry has the form name:min:max:rollGroup, and parts after the fourth are ignored.
        /// Entries with fewer than four parts or non-integer numbers are logged and skipped; names
        /// with no context under "objects" are skipped without a log. The returned list is never
        /// null and is empty when nothing is accepted.
        /// </summary>
        private static List<MysteryBoxItemData> ConvertItems(string[] items, ref string topItem)
        {
            var list = new List<MysteryBoxItemData>(items.Length);
            var objectsPath = Context.Root.Get("objects"); // for validating that the mystery box objects do exist in the sheet
            var itemPathBuilder = new StringBuilder("objects.");
            int pathPrefix = itemPathBuilder.Length;
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item))
                    continue;
                var tokens = item.Split(':');
                if (tokens.Length < 4)
                {
                    log.Info("Failed to parse item desc: ", item);
                    log.Remote("ERROR.MysteryBoxUtils.ConvertItems", "Failed to parse mystery box item");
                    continue;
                }
                string objectName = tokens[0];
                int min, max;
                if (!int.TryParse(tokens[1], out min) || !int.TryParse(tokens[2], out max))
                {
                    log.Info("Failed to parse mystery box item desc as min(", tokens[1], ") or max(", tokens[2], ") are not integers");
                    log.Remote("ERROR.MysteryBoxUtils.ConvertItems", "Failed to parse mystery box item as min/max are not integers");
                    continue;
                }
                int rollGroup;
                if (!int.TryParse(tokens[3], out rollGroup))
                {
                    log.Info("Failed to parse mystery box roll group as (", tokens[3], ") is not an integer");
                    log.Remote("ERROR.MysteryBoxUtils.ConvertItems", "Failed to parse mystery box item as rollGroup is not an integer");
                    continue;
                }
                var objContext = objectsPath.Exists(objectName) as Context;
                if (objContext == null)
                    continue;
                string contextPath = itemPathBuilder.AppendAndReset(objectName, pathPrefix);
                // Within one list a second entry for the same object is dropped, keeping the first
                // entry's min, max and roll group; the same object can still appear once in each
                // of the two lists.
                if (!list.Exists(data => data.ContextPath == contextPath))
                {
                    var itemData = new MysteryBoxItemData
                    {
                        ItemType = objectName,
                        ContextPath = contextPath,
                        Min = min,
                        Max = max,
                        RollGroup = rollGroup,
                    };
                    list.Add(itemData);
                    if (topItem == null)
                    {
                        topItem = objectName;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Both lists must be non-null, which holds for data from a successful ToMysteryBoxData but
        /// not for Empty. contentsTitle may be null; rows are added either way. Title and subtitle
        /// text come from processing bracketed keys against the box's own "objects.&lt;Name&gt;"
        /// context.
        /// </summary>
        public static void PopulateItemsTable(this MysteryBoxData data, DynamicTaldevexTableComponent table, UILabel contentsTitle)
        {
            bool hasSubtitles = false; // hasSubtitles because we have always items, or random items not from the first roll
            // Ends as the smallest roll group among the random items. Example: groups 2, 1, 2 set
            // it to 2, then to 1 at the second item, which also marks subtitles; the third item
            // compares 2 with 1 and keeps 1.
            int rollZero = 0;
            for (int i = 0; i < data.RandomItems.Count; ++i)
            {
                int itemRollGroup = data.RandomItems[i].RollGroup;
                if (i == 0)
                {
                    rollZero = itemRollGroup;
                }
                else if (itemRollGroup != rollZero)
                {
                    hasSubtitles = true;
                    rollZero = Mathf.Min(rollZero, itemRollGroup);
                }
            }
            // Subtitles are also used whenever both always and random items are present, even if
            // every random item shares one roll group.
            hasSubtitles = hasSubtitles || (data.AlwaysItems.Count != 0 && data.RandomItems.Count != 0);

            var context = Context.Root.Get("objects." + data.Name);
            if (hasSubtitles)
            {
                if (contentsTitle != null)
                {
                    contentsTitle.text = context.Process("[contentsTitleWithSubtitles]");
                }
                // Items in the smallest roll group form the first section; every other roll group
                // is merged into the remaining section.
                var firstGroupItems = new List<MysteryBoxItemData>(data.RandomItems.Count);
                var remainingGroupItems = new List<MysteryBoxItemData>(data.RandomItems.Count);
                foreach (var item in data.RandomItems)
                {
                    if (item.RollGroup == rollZero)
                    {
                        firstGroupItems.Add(item);
                    }
                    else
                    {
                        remainingGroupItems.Add(item);
                    }
                }

                // Sections are added in the order always, first group, remaining, each after its
                // subtitle row; an empty section adds neither.
                if (data.AlwaysItems.Count > 0)
                {
                    table.AddItem(context.Process("[contentsAlwaysSubtitle]"));
                    table.AddItems(data.AlwaysItems, false);
                }
                if (firstGroupItems.Count > 0)
                {
                    table.AddItem(context.Process("[contentsFirstGroupSubtitle]"));
                    table.AddItems(firstGroupItems, false);
                }
                if (remainingGroupItems.Count > 0)
                {
                    table.AddItem(context.Process("[contentsRemainingGroupSubtitle]"));
                    table.AddItems(remainingGroupItems, false);
                }
            }
            else
            {
                if (contentsTitle != null)
                {
                    contentsTitle.text = context.Process("[contentsTitleNormal]");
                }
                // Without subtitles the always items still come first, followed by the random
                // items in their parsed order.
                table.AddItems(data.AlwaysItems, false);
                table.AddItems(data.RandomItems, false);
            }

            table.OnDataUpdated(true);
        }
    }
}
