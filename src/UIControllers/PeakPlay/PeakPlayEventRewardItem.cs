/*
 * Opens the matching info view when a reward card is clicked, chosen by the reward's "type.tag"
 * value in its context.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

namespace UIControllers.PeakPlay 
{
    class PeakPlayEventRewardItem : TaldevexBehaviour 
    {
        [SerializeField]
        private ContextPathComponent mPathComponent = null;

        public void OnClick() 
        {
            var cpath = mPathComponent.FullContextPath;
            var con = Context.Root.Exists(cpath) as Context;
            // If the card's path no longer resolves, the same path with "activities" replaced by
            // "completedActivities2" is read instead; Replace changes every occurrence.
            if (con == null) 
            {
                cpath = cpath.Replace("activities", "completedActivities2");
                con = Context.Root.Get(cpath);
            }
            var tag = con.GetValueOrElse("type.tag", string.Empty);
            // MysteryBox also passes the card path, and LootTable opens a loot dialog for the
            // single table named in "type.type". Blueprint and Consumable prefix that value with
            // "objects.", and a missing or unknown tag falls through to the default item popup.
            switch (tag) 
            {
                case "MysteryBox":
                    var mysteryBoxCTX = con.GetValueOrElse("type.type", string.Empty);
                    Singleton<Game.UIControllers.GameEventManager>.Inst.LoadMysteryBoxInfo(mysteryBoxCTX, cpath);
                    break;
                case "LootTable":
                    var lootTableCTX = con.GetValueOrElse("type.type", string.Empty);
                    Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnLootDialog(new List<string>() { lootTableCTX });
                    break;
                case "Blueprint":
                    var blueprintCTX = con.GetValueOrElse("type.type", string.Empty);
                    Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnBlueprintsInfoPopup("objects." + blueprintCTX);
                    break;
                
                case "Consumable":
                    var cat = con.GetValueOrElse("type.invCategory", string.Empty);
                    // Consumables in the "Scrap" inventory category open nothing.
                    if (cat != "Scrap")
                    {
                        var consumableCTX = con.GetValueOrElse("type.type", string.Empty);
                        Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnItemInfoPopup("objects." + consumableCTX);
                    }
                    break;
                default:
                    var itemCTX = con.GetValueOrElse("type.type", string.Empty);
                    Singleton<Game.UIControllers.GameEventManager>.Inst.SpawnItemInfoPopup("objects." + itemCTX);
                    break;
            }
            
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
        }
    }
}
