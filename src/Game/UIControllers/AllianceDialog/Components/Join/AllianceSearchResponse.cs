/*
 * Holds one parsed window of alliance search results. Index is the absolute rank of Rows[0],
 * TotalNumRows is the size of the full result set, and NumRows is the length of Rows, which the
 * constructor builds from the raw results string via AllianceSearchResult.GenerateSearchResults.
 * WriteToContext takes an index into Rows, not an absolute rank.
 */
using System;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.Common;
using Game.UIControllers.AllianceDialog.Components.Join;

namespace Game.UIControllers.AllianceDialog.Components.Join
{
    public class AllianceSearchResponse
        : Lib.Core.SyviTia
    {
        public int NumRows { get { return Rows.Length; } }
        public string SearchKey { get; protected set; }
        public int Index { get; protected set; }
        public int TotalNumRows { get; protected set; }
        public Controllers.AllianceSearchResult[] Rows { get; private set; }

        public AllianceSearchResponse(string searchKey, int index, int totalNumRows, string results)
        {
            SearchKey = searchKey;
            Index = index;
            TotalNumRows = totalNumRows;

            Rows = Controllers.AllianceSearchResult.GenerateSearchResults(results);
        }

        public void WriteToContext(int index, Context context)
        {
            Rows[index].WriteToContext(context);
        }
    }
}
