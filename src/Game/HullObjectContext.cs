/*
 * Describes hulls as an ObjectContext named "hull-object" and also implements IParseCustom to fill
 * derived keys. The four static key lists are plain literals with no CommonProps arrays, and their
 * passive bonuses use "passive..." names rather than the "passiveBonus_" names of the component
 * contexts. CustomParse reads "refundConsumable" from the raw data and "type" from values already
 * stored on this context, then writes path strings of the form ">!/objects.<name>" into
 * "refundConsumableType", "finalItemType" and "completedItem", plus a fallback for "upgradeInfo".
 */
using System;
using System.Collections.Generic;
using Game.Data;
using Game.Data.GameState;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game
{
	public class HullObjectContext : ObjectContext, IParseCustom
	{
		public HullObjectContext() : base() { }
        public HullObjectContext(string n) : base(n) { }
        public HullObjectContext(NOOP noop) : base(noop) { }

		private static string[] stringKeys = new string[]
		{
			"name",
			"tag",
			"type",
			"race",
			"filter",
			"rootPath",
			"dependsOn",
            "descriptor",
            "techType",
            "category",
			"description",
			"skin",
			"prefab",
			"shortDescription",
			"slots",
			"damageThreshold",
			"metadescriptor",
			"aiMode",
            "blueprintType",
			"sizeCategory",
			"turretArc",
			"iconAtlas",
			"iconSprite",
			"blueprinticonSprite",
            "miniIconSprite",
            "stats",
            "hiddenEquipment",
			"hullCategory",
            "keyStats",
            "commonStats",
			"bonusStats",
            "nameAndLevel",
            "carrierBoost",
			"equipCategory",
			"layoutPath",
			"uiCategory",
			"refundConsumable",
			"upgradeTo",
			"faction",
            "invCategory",
			"coreHullRef",
			"voiceType",
			"sectorParams",
			"launchSlots",
			"encounterType",
			"stackingBonusType",
        };

		private static string[] intKeys = new string[]
		{
			"level",
			"objectorder",
			"mass",
			"max",
			"rarity",
			"health",
            "healthMin",
            "healthMax",
			"speed",
			"turnSpeed",
			"mapSpeed",
			"maxMass",
			"cargo_capacity",
			"scannerBattleRange",
			"scannerMetaRange",
			"sectorSpeed",
			"numSlots",
			"turret",
			"broadside",
			"forward",
			"hangar",
			"hidden",
			"crewSize",
			"length",
			"collisionHeight",
			"shieldRadius",
			"accel",
			"turretslots",
			"armorslots",
			"shieldslots",
			"specialslots",
			"xp",
			"hangarslots",
			"resistanceslots",
			"noRecycle",
			"flagship",
			"carrierBoostRange",
			"tier",
			"refundConsumableNum",
			"sortOrder",
			"markLevel",
			"isAllianceFlagship",
			"megaslots",
			"noWarp",
			"stackingBonusCount"
        };

		private static string[] floatKeys = new string[]
		{
			"sidespeed",
			"rearspeed",
			"turretRangeModifier",
			"collisionRadius",
			"passiveThrusterBoost",
			"passiveArmorBoost",
			"passiveDPSBoost",
			"passiveModuleDamageBoost",
			"passiveShipDamageBoost",
			"passivePercentSpeedBoostMass",
			"passivePercentWeaponMass",
			"passivePercentArmorMass",
			"passivePercentShieldMass",
			"passivePercSpecBoost",
			"passivePercGravBoost",
			"passivePercPyroBoost",
			"passivePercIonBoost",
			"passivePercPhasedBoost",
			"passivePercRepairTime",
            "passivePercSpecResist",
            "passivePercGravResist",
            "passivePercPyroResist",
            "passivePercAlienResist",
            "passivePercPlasmaResist",
            "passivePercWarpResist",
            "passivePercVoidDmgResist",
            "passivePercStasisResist",
            "passivePercDamageCorvette",
            "passivePercDamageFrigate",
            "passivePercDamageCruiser",
            "passivePercDamageDestroyer",
            "passivePercDamageBattleship",
            "passivePercDamageCutter",
            "passivePercDamageCarrier",
			"passiveSquadronDamageBoost",
            "passiveMultiTargetAmount"
        };

		/// <summary>
		/// "refundConsumableType", "upgradeInfo" and "finalItemType" are among the keys CustomParse
		/// fills.
		/// </summary>
		private static string[] contextKeys = new string[]
		{
			"cost",
			"refund",
            "cur",
            "cb",
            "rarityType",
			"factionType",
            "consumableContext",
            "passiveBoostStats",
            "invCategoryData",
			"refundConsumableType",
			"upgradeInfo",
            "creatorType",
            "intenalSlotsCount",
            "mark1Type",
            "finalItemType",
            "repair",
            "resist",
            "stackingBonuses",
        };

		public override string ObjectType 
		{
			get { return "hull-object"; }
		}

		public override string[] StringKeys
		{
			get
			{
				return stringKeys;
			}
		}

		public override string[] IntKeys
		{
			get
			{
				return intKeys;
			}
		}

		public override string[] FloatKeys
		{
			get
			{
                return floatKeys;
			}
		}

		public override string[] ContextKeys
		{
			get 
			{
				return contextKeys;
			}
		}

        /// <summary>
        /// Reads "type" through GetValueOrElse on this context rather than from data, so it sees
        /// only what is already stored here when it runs.
        /// </summary>
        public void CustomParse(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            object o;
            // Only a non-empty string under "refundConsumable" yields a reference; a missing key,
            // null, non-string or empty value leaves "refundConsumableType" unset. Example: "kitA"
            // sets ">!/objects.kitA".
            if (data.TryGetValue("refundConsumable", out o) && o != null && o is string && !string.IsNullOrEmpty((string)o))
            {
                this["refundConsumableType"] = ">!/objects." + o;
            }

            // Sets the fallback reference only when Exists reports null for "upgradeInfo", so a
            // value already present is kept.
            if (this.Exists("upgradeInfo") == null)
            {
                this["upgradeInfo"] = ">!/shipUpgrades.NOUPGRADE";
            }

            // Both keys get the same path built from "type": with type "hullX" each becomes
            // ">!/objects.hullX", and with no type stored each becomes ">!/objects." with nothing
            // after the dot.
            this["finalItemType"] = ">!/objects." + GetValueOrElse<string>("type", string.Empty);
            this["completedItem"] = ">!/objects." + GetValueOrElse<string>("type", string.Empty); 
        }
	}
}
