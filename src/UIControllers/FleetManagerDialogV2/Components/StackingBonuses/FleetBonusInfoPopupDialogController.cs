/*
 * A popup that binds to one fleet bonus context and lists that bonus's applicable items as table
 * rows, one row per distinct item id.
 */
using Lib.Engine.Components.GUI;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Utils;
using UnityEngine;
using System.Collections.Generic;

namespace UIControllers.FleetManagerDialogV2.Components.StackingBonuses
{
    class FleetBonusInfoPopupDialogController : DialogController, IPropertyInitialisableDialog<FleetBonusInfoPopupInitData>
    {
        [SerializeField]
        private ContextPathComponent        m_PathComponent;
        [SerializeField]
        private DynamicTaldevexTableComponent    m_TaldevexTable;
        /// <summary>
        /// Binds the path component, then walks "&lt;ContextPath&gt;.applicableItems" and adds a
        /// row for each entry with a new id and a non-empty type. If the list is missing or the
        /// table isn't set, no rows are added.
        /// </summary>
        public void InitDialog(FleetBonusInfoPopupInitData data)
        {
            if (m_PathComponent    != null) m_PathComponent.Path            = data.ContextPath;
            if (m_TaldevexTable         != null)
            {
                ContextList applicableItems     = Context.Root.Exists(data.ContextPath+".applicableItems") as ContextList;

                
                if (applicableItems != null)
                {
                    List<int> addedItemIDs = new List<int>();

                    foreach (var it in applicableItems.GetKeyValueIterator())
                    {
                        Context currentCtx = it.Value as Context;
                        if (currentCtx != null)
                        {
                            var itType = currentCtx.GetValueOrElse<string>("type", string.Empty);
                            var itID = currentCtx.GetValueOrElse<int>("id", -1);
                            // Entries without an "id" get -1, so only the first of them is kept.
                            // The id is recorded before the type check, so an untyped entry still
                            // blocks later entries with the same id.
                            if (addedItemIDs.Contains(itID))
                            {//discard duplicates
                                continue;
                            }
                            else
                            {
                                addedItemIDs.Add(itID);
                            }

                            // Each entry gets a "redirect" to "/objects.<type>" before its row is
                            // added.
                            currentCtx["redirect"] = ">!/objects." + itType;

                            if (string.IsNullOrEmpty(itType)==false)
                            {
                                // The row path is the list path plus the entry key; for example,
                                // "bonus.x" and key 3 give "bonus.x.applicableItems.3". The table
                                // is refreshed after every add.
                                m_TaldevexTable.AddItem(StringUtil.EmptyStringBuilder.Append(data.ContextPath).Append(".applicableItems.").Append(it.Key).ToString());
                                m_TaldevexTable.OnDataUpdated(false);
                            }
                        }
                        
                    }
                }
            }
        }
    }
}
