/*
 * Declares the enums shared by the bar components and maps slot types and item restrictions to tab
 * categories. TabGroupFromSlotType feeds the slot priority in SlotGroup, and DetermineTabGroup
 * reads a context's equipSlotRestriction string.
 */
using Lib.Core;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using System;

namespace Game.UIControllers.TBar.Components {
    public class TBarHelper : SyviTia {

        /// <summary>
        /// Members take implicit sequential values, so Hanger is 21 and Cutter is 23. Inserting or
        /// moving a member renumbers every later one.
        /// </summary>
        public enum CATEGORY_FILTERS {
            None,
            Weapons,
            Armor,
            Shields,
            Special,
            Base_Weapon,
            Ship_Weapon,
            Ship_Shield,
            Ship_Special,
            Ship_Armor,
            Base_Shield,
            Base_Special,
            Base_Armor,
            Hull,
            Cargo,
            Corvette,
            Frigate,
            Cruiser,
            Destroyer,
            Battleship,
            Artillery,
            Hanger, 
            _LastDoNotUse,
            Cutter,
            Carrier,
            Upgrade,
            Fuse,
            Resistance,
            Mega,
            Defender
        }

        public enum SLOT_TYPE {
            None,
            AM,
            SP,
            HI,
            BW,
            FL,
            AR,
            LB,
            DP,
            Research,
            Hull,
            _LastDoNotUse,
            DC,
            SC,
            RU,
            HA,
            EX,
            MG,

        }

        /// <summary>
        /// First is 0, so default(FLEET_SLOTS) is First rather than None, which is 6.
        /// </summary>
        public enum FLEET_SLOTS {
            First, 
            Second,
            Third,
            Forth,
            Fifth,
            Sixth,
            None,
            _LastDoNotUse
        }

        public enum RESEARCH_LAB {
            None,
            Arms,
            Tech,
            Ship,
            _LastDoNotUse
        }

        public enum TECH_TYPE {
            None,
            Explosive,
            Projectile,
            Energy,
            _LastDoNotUse
        }

        /// <summary>
        /// Only six slot types map to their own category; every other type, including None and
        /// Hull, falls back to Weapons.
        /// </summary>
        public static CATEGORY_FILTERS TabGroupFromSlotType(SLOT_TYPE type) {
            switch (type) {
                case SLOT_TYPE.AM: return CATEGORY_FILTERS.Armor;
                case SLOT_TYPE.HI: return CATEGORY_FILTERS.Shields;
                case SLOT_TYPE.SP: return CATEGORY_FILTERS.Special;
                case SLOT_TYPE.HA: return CATEGORY_FILTERS.Hanger;
                case SLOT_TYPE.EX: return CATEGORY_FILTERS.Resistance;
                case SLOT_TYPE.MG: return CATEGORY_FILTERS.Mega;
                default: return CATEGORY_FILTERS.Weapons;
            }
        }

        public static CATEGORY_FILTERS DetermineTabGroup(Context c) {
            string slot;
            c.TryGetValue("equipSlotRestriction", out slot);
            // A missing or empty restriction yields None rather than Weapons.
            if (slot != string.Empty && slot != null) {
                // Codes are checked as substrings in a fixed order and the first hit wins, so a
                // restriction containing both HI and AM gives Armor. A value matching none of them
                // gives Weapons.
                if (slot.Contains("AM")) {
                    return CATEGORY_FILTERS.Armor;
                } else if (slot.Contains("SP")) {
                    return CATEGORY_FILTERS.Special;
                } else if (slot.Contains("HI")) {
                    return CATEGORY_FILTERS.Shields;
                } else if (slot.Contains("HA")) {
                    return CATEGORY_FILTERS.Hanger;
                } else if (slot.Contains("EX")) {
                    return CATEGORY_FILTERS.Resistance;
                } else if (slot.Contains("MG")) {
                    return CATEGORY_FILTERS.Mega;
                } else {
                    return CATEGORY_FILTERS.Weapons;
                }
            }
            return CATEGORY_FILTERS.None;
            
        }
    }
}
