/*
 * Turns the game's JSON data into a shared tree of Context nodes under Context.Root, then derives
 * lookup lists and cross-references from it. LoadObjectList fetches a manifest whose "gamestate"
 * file list OnObjectLoadListLoaded queues, and LoadNextFile loads those files one at a time
 * through LoadData, OnDataLoaded and ParseData. LoadStaticLists is attached to the manifest's
 * callback. It filters the "objects" node into static arrays and runs ordered passes in which
 * later ones read fields that earlier ones wrote. LoadABTestOverrides reloads chosen files with
 * value modifiers, SetupAllStaticCosts turns time costs into coin prices, and Serialize copies the
 * static state between client and server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Game.Controllers;
using Game.Data;
using Game.Entity;
using Game.Controllers.Managers;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Newtonsoft.Json;
using UnityEngine;


namespace Game
{

    /// <summary>
    /// Most loaded state lives in static fields and in Context.Root, so every GameState instance
    /// sees the same lists. The instance fields hold only the cost formula settings, the discount
    /// switch and the free-time threshold. Reset clears both the static fields here and the static
    /// data of the context classes this class fills.
    /// </summary>
    public class GameState : SyviTia {

        /// <summary>
        /// Stored as the "cb" field of the shared default consumable type in InitStaticContextData;
        /// ParseObjects separately sets "cb" to 0 on each node it parses.
        /// </summary>
        private const int CAN_BUILD_DEFAULT = 0;

        private const string REFUND_KEY = "refund";
        private const string COST_KEY = "cost";
        private const string REPAIR_KEY = "repair";
        private const string OBJECT_PREFIX = "objects.";
        /// <summary>
        /// Prefix for values that point one node at another: OBJECT_REFERENCE + "." + name gives
        /// e.g. "&gt;!/objects.HullA". Later passes read through such values with dotted paths like
        /// "finalItemType.rootPath" or "creatorType.tag".
        /// </summary>
        private const string OBJECT_REFERENCE = ">!/objects";
        /// <summary>
        /// ParseProperty prefixes "upgradeStats" values with this, pointing them at entries that
        /// ParseData loads from the "dialog.stats" section.
        /// </summary>
        private const string UPGRADE_STATS_REFERENCE = ">!/dialog.stats";
        private const string INSTANCE_REFERENCE = ">!/instances.base";
        /// <summary>
        /// Field holding a comma-separated list of "objects.&lt;id&gt;" paths built by
        /// AddToDependencyList. ParseObject clears it before an entry's dependsOn items are added,
        /// so the latest definition replaces earlier ones.
        /// </summary>
        public const string DEPENDSON_KEY = "dependsOn";
        /// <summary>
        /// Attribute names inside each item of a cost, repair, refund, dependsOn or damage-type
        /// array. ParseIDAmountData reads both, AddToDependencyList only the id.
        /// </summary>
        private const string AMOUNT_KEY = "@amount";
        private const string ID_KEY = "@id";
        /// <summary>
        /// A property whose value is a dictionary containing this key is treated by ParseObject as
        /// an array of id/amount items. GetObjectList accepts either a single item or a list under
        /// it. ParseData also uses it as the id key for "missionItems".
        /// </summary>
        private const string ITEM_ARRAY_KEY = "item";
        /// <summary>
        /// File names such as this are appended to a descriptor directory. A descriptor of
        /// "ships/a" yields "ships/a/descriptor.txt" under the "descriptor" key, replacing the
        /// directory, which GenerateExtraFields keeps under "rootPath".
        /// </summary>
        private const string DESCRIPTOR_NAME = "descriptor.txt";
        private const string LAYOUT_SLOT_MAP_NAME = "layoutslotmap.txt";
        private const string LAYOUT_SLOT_MAP_KEY = "layoutslotmap";
        /// <summary>
        /// Modules and hulls store different icon files under the same LAYOUT_SLOT_MAP_IMAGE_KEY:
        /// module descriptors get vis_layouticon.txt, hull descriptors layouticon.txt.
        /// </summary>
        private const string LAYOUT_SLOT_MAP_IMAGE_NAME = "vis_layouticon.txt";
        private const string LAYOUT_SLOT_MAP_IMAGE_HULL_NAME = "layouticon.txt";
        private const string LAYOUT_SLOT_MAP_IMAGE_KEY = "layoutimage";
        private const string ICON_ATLAS = "iconAtlas";
        private const string LARGE_ICON_ATLAS = "largeIconAtlas";
        private const string ICON_SPRITE = "iconSprite";
        private const string BLUEPRINT_ICON_SPRITE = "blueprinticonSprite";
        private const string LARGE_ICON_SPRITE = "largeIconSprite";
        private const string ICON_MINI_SPRITE = "miniIconSprite";
        private const string LEVELICON_KEY = "levelicon";
        private const string DESCRIPTOR_KEY = "descriptor";
        private const string ROOT_PATH_KEY = "rootPath";
        private const string UPGRADES_TO_KEY = "upgradesTo";
        private const string UPGRADE_STATS = "upgradeStats";
        private const string GENERIC_STATS = "stats";
        private const string TYPE_KEY = "type";
        private const string ROTATED_DESCRIPTOR_KEY = "rotateddescriptor";
        /// <summary>
        /// Root-level key holding a comma-separated list of weapon object paths. AddToList appends
        /// to it when ParseObject meets a Weapon tag.
        /// </summary>
        private const string WEAPON_LIST_KEY = "objects.weaponList.all.list";
        private const string MODULE_LIST_KEY = "objects.moduleList.all.list";

        /// <summary>
        /// ParseProperty rewrites this property into a reference under damage.matrix. That lets
        /// GenerateHullSlotCounts read override differences such as
        /// "weaponBoost_damageMatrix.strikers_diffBase" through it.
        /// </summary>
        private const string WEAPON_BOOST_DAMAGE_MATRIX = "weaponBoost_damageMatrix";
        /// <summary>
        /// ParseProperty splits showMeta values into fleetShowType and fleetShowTarget rather than
        /// storing them as given.
        /// </summary>
        private const string SHOW_META_KEY = "showMeta";
        private const string BOOST_TYPE_KEY = "boostType";

        /// <summary>
        /// Modules get "infopanelurl" set to this file inside their descriptor directory through
        /// MODULE_DATA_PROPERTIES.
        /// </summary>
        private const string INFO_PANEL_URL = "infopanel.txt";
        private const string INFO_PANEL_KEY = "infopanelurl";

        public const string EMPTY_MODULE_SLOT = "EmptyModuleComponent";
        public const string EMPTY_HULL_SLOT = "EmptyHullComponent";

        public const string TAG_RESOURCE = "Resource";
        public const string TAG_COINS = "Coins";
        public const string TAG_TURRET_INFO = "TurretInfo";
        public const string TAG_MODULE = "Module";
        public const string TAG_MINEFIELD = "Minefield";
        public const string TAG_PRODUCTION = "Production";
        public const string TAG_GOLD_MINE = "GoldMine";
        public const string TAG_OUTPOST = "Outpost";
        public const string TAG_REPAIR_YARD = "RepairYard";
        public const string TAG_SHIP_FACTORY = "ShipFactory";
        public const string TAG_RESEARCH = "Research";
        public const string TAG_MODIFIER = "Modifier";
        public const string TAG_COMPONENT = "Component";
        public const string TAG_PERSISTENT_COMPONENT = "PersistentComponent";
        public const string TAG_PERSISTENT_WEAPON = "PersistentWeapon";
        public const string TAG_HULL = "Hull";
        public const string TAG_BLUEPRINT = "Blueprint";
        public const string TAG_FORMATION = "Formation";
        public const string TAG_WEAPON = "Weapon";
        public const string TAG_DESTROY_CARGO_EVENT = "DestroyCargoEvent";
        public const string TAG_NPC_ATTACK_BASE_EVENT = "NPCAttackPlayerBaseEvent";
        public const string TAG_CIVIL_WAR_EVENT = "CivilWarEvent";
        public const string TAG_TECH = "Tech";
        public const string TAG_BATTLERESULT = "BattleResult";
        public const string TAG_BOOKMARK = "Bookmark";
        public const string TAG_TIMED_SALE = "TimedSale";
        public const string TAG_DEPENDENCY = "Dependency";
        public const string TAG_CONSUMABLE = "Consumable";
        public const string TAG_RECIPE = "Recipe";
        public const string TAG_MYSTERY_BOX = "MysteryBox";
        public const string TAG_WORKSHOP = "Workshop";
        public const string TAG_FLEETTEMPLATE = "FleetTemplate";
        public const string TAG_RETENTION_REWARD = "RetentionReward";
        public const string TAG_FLEET = "Fleet";
        public const string TAG_LOOT_TABLE = "LootTable";
        public const string TAG_SHIP_TEMPLATE_DEFINITION = "ShipTemplateDef";

        /// <summary>
        /// Root context key mirroring FreeTimeSeconds; InitStaticContextData sets it and the
        /// property setter keeps it in step.
        /// </summary>
        public const string FREE_TIME_SECONDS_CONTEXT = "dialog.freeTimeSeconds";

        public const string TAG_STACKING_BONUS = "StackingBonus";

        public const string TAG_STORE_PAGE = "StorePage";
        public const string TAG_DAMAGE_TYPE = "DamageType";
        /// <summary>
        /// CreateObject maps both tags to EventObjectContext and also sets hasFactionSelector to 0
        /// for them.
        /// </summary>
        public static readonly string[] ALL_EVENT_TAGS = {
            TAG_DESTROY_CARGO_EVENT, TAG_NPC_ATTACK_BASE_EVENT
        };

        /// <summary>
        /// Names of the per-type slot counters that GenerateHullSlotCounts writes onto hulls;
        /// GenerateModuleSlotCounts writes the first five of them onto modules.
        /// </summary>
        public static readonly string[] SLOT_COUNT_CONTEXTS = {
            "turretslots", "armorslots", "shieldslots", "specialslots", "hangarslots", "resistanceslots", "megaslots"
        };

        /// <summary>
        /// ParseObject parses the item arrays of these properties as floats into a
        /// DamageTypeContext instead of treating them as plain values. GenerateHullSlotCounts later
        /// reads entries such as "damageResist_resistance.spec" from these nodes.
        /// </summary>
        public static readonly string[] DAMAGE_TYPE_KEYS = {
            "damageResist_resistance", "armor_resistance", "shield_damageratio", "passiveBonus_boost"
        };

        /// <summary>
        /// Accepts one or more ASCII letters, digits, underscores or dashes and nothing else, so
        /// dots, spaces and empty strings fail; ValidateKey only logs a failure.
        /// </summary>
        private static readonly Regex ID_KEY_VALIDATION = new Regex("^[A-Za-z0-9_-]+$");

        /// <summary>
        /// Maps a test name to a map of variant or command name to data file. It is filled from the
        /// manifest's "testData" block and read by LoadABTestOverrides, and an "Ops" entry names
        /// the operations file. It is null until ResetStaticData or a manifest with "testData"
        /// assigns it, and LoadABTestOverrides needs it assigned.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> mABTestOverrideFiles;

        /// <summary>
        /// These getters hand out the static arrays themselves, not copies, so changes made through
        /// them alter the shared lists. They return null after ResetStaticData until
        /// LoadStaticLists or a deserialize fills them.
        /// </summary>
        public string[] ShipEquipmentList { get { return mShipEquipmentList; } }
        public string[] HullList { get { return mHullList; } }
        public string[] ModuleComponentList { get { return mModuleComponentList; } }
        public string[] ModuleList { get { return mModuleList; } }
        public string[] ResearchList { get { return mResearchList; } }
        public string[] ResearchListNAL { get { return mResearchListNAL; } }
        public string[] ResearchListWEL { get { return mResearchListWEL; } }
        public string[] ResearchListTAL { get { return mResearchListTAL; } }
        public string[] BlueprintsList { get { return mBlueprintsList; } }
        public string[] EventBlueprintsList { get { return mEventBlueprints; } }
        public string[] BlueprintLootTables { get { return mBlueprintLootTables; } }
        public string[] FormationList { get { return mFormationList; } }
        public List<global::Game.Data.FleetLevelRange> AttackableFleetLevels { get { return mAttackableFleetLevelData; } }
        public string[] RecipeList { get { return mRecipeList; } }
        public string[] TurretList { get { return mTurretList; } }
        /// <summary>
        /// Maps each refundConsumable value to the hull types that name it, built by
        /// GenerateCoreLookup.
        /// </summary>
        public Dictionary<string,List<string>> CoreLookupDictionary { get { return mCoreLookupDictionary; } }
        /// <summary>
        /// Maps a base hull type to its upgrade chain in order, base first, built by
        /// GenerateHullMarkLookup.
        /// </summary>
        public Dictionary<string, List<string>> HullMarkLookupDictionary { get { return mHullMarkLookupDictionary; } }

        private readonly KeyValuePair<string, string>[] EXTRA_FIELDS =
        {new KeyValuePair<string, string>(DESCRIPTOR_KEY, DESCRIPTOR_NAME)};

        /// <summary>
        /// Extra descriptor files for Hull objects, added by GenerateTypePropertyData. With a
        /// descriptor of "ships/a", "shipcard" becomes "ships/a/shipcard.txt".
        /// </summary>
        private readonly KeyValuePair<string, string>[] HULL_DATA_PROPERTIES =
        {
            new KeyValuePair<string, string>(LAYOUT_SLOT_MAP_KEY, LAYOUT_SLOT_MAP_NAME),
            new KeyValuePair<string, string>(LAYOUT_SLOT_MAP_IMAGE_KEY, LAYOUT_SLOT_MAP_IMAGE_HULL_NAME),
            new KeyValuePair<string, string>("cardpopupimage", "cardpopupicon.txt"),
            new KeyValuePair<string, string>("cardpopupslotmap", "cardpopupslotmap.txt"),
            new KeyValuePair<string, string>("cardpopupdialog", "cardpopupdialog.txt"),
            new KeyValuePair<string, string>("shipcard", "shipcard.txt"),

        };

        private readonly KeyValuePair<string, string>[] WEAPON_DATA_PROPERTIES =
        {
            new KeyValuePair<string, string>("turretfire", "turretfire.txt"),
            new KeyValuePair<string, string>("broadsidefire", "broadsidefire.txt")
        };

        /// <summary>
        /// Empty, so components get no extra descriptor files; GenerateTypePropertyData still adds
        /// their level icon.
        /// </summary>
        private readonly KeyValuePair<string, string>[] COMPONENT_DATA_PROPERTIES =
        {
            
        };

        private readonly KeyValuePair<string, string>[] MODULE_DATA_PROPERTIES =
        {
            new KeyValuePair<string, string>(LAYOUT_SLOT_MAP_KEY, LAYOUT_SLOT_MAP_NAME),
            new KeyValuePair<string, string>(LAYOUT_SLOT_MAP_IMAGE_KEY, LAYOUT_SLOT_MAP_IMAGE_NAME),
            new KeyValuePair<string, string>(INFO_PANEL_KEY, INFO_PANEL_URL)
        };

        /// <summary>
        /// Properties whose text must be exactly "no" or "yes"; ParseProperty stores 0 or 1 and
        /// logs anything else.
        /// </summary>
        private readonly string[] mYNKeysDictionary =
        {
            "fireAtWill",
            "expTargetRange"
        };

        /// <summary>
        /// Properties parsed with bool.TryParse and stored as 1 or 0. Text such as "yes" fails, is
        /// logged, and leaves the previous value.
        /// </summary>
        private readonly string[] mBoolKeysDictionary =
        {
            "sequentialPrizes",
            "consumePoints",
            "splitPoints",
            "showInfoPopup",
            "repeatable",
            "showBreadcrumbOnModule",
            "contextMenuIconIgnoresModuleRestriction",
            "useGenericName"
        };

        /// <summary>
        /// Properties stored as ints after int.TryParse. ParseProperty checks the yes/no, bool and
        /// float lists before this one, so a key also listed in an earlier list is never parsed as
        /// an int. A value with a decimal point fails here and is logged.
        /// </summary>
        private readonly string[] mIntKeysDictionary = 
        {
            "cb",
            "rarity",
            "objectorder",
            "startingAmount",
            "globalStorage",
            "globalAmberStorage",
            "numSlots",
            "nodeAmount",
            "cargo_capacity",
            "bonusNodes",
            "fleets",
            "rate",
            "mass",
            "max",
            "max1",
            "max2",
            "max3",
            "max4",
            "max5",
            "power",
            "aoeSize",
            "minModuleLevel",
            "techVersion",
			"equipToIcon",
            "moduleVersion",
            "canStackSpecial",
            "rangeProj",
            "deviation",
            "expProximity",
            // Modifier keys
            "shield_health",
            "shield_rechargeRate",
            "shield_rechargeDelay",
            "shield_overloadHits",
            "shield_overloadTime",
            "shield_overloadedDuration",

            "speedBoost_speed",
            "speedBoost_sideSpeed",
            "speedBoost_rearSpeed",
            "speedBoost_accel",
            "speedBoost_rotation",

            "weaponBoost_rangeMin",
            "weaponBoost_rangeMax",
            "weaponBoost_speed",
            "weaponBoost_delayBeforeFire",
            "weaponBoost_delayAfterFire",
            "weaponBoost_shotsPerBurst",
            "weaponBoost_burstDuration",
            "weaponBoost_aoeSize",
            "weaponBoost_deviation",

            "carrierBoost_rangeMax",

            "jumpBoost_escortLimit",
            "jumpBoost_minJumpRange",
            "jumpBoost_delayBeforeJump",
            "jumpBoost_delayAfterJump",
            "jumpBoost_delayBeforeSectorJump",
            "jumpBoost_delayAfterSectorJump",
            "jumpBoost_sectorJump",
            "jumpBoost_escortFlagshipMinLevel",


            "stasisAmount",
            // End Modifier Keys
            "pieces",
            "cost",
            "combatSpeed",
            "mapSpeed",
            "turnSpeed",
            "health",
            "healthMin",
            "healthMax",
            "armour",
            "shields",
            "dps",
            "cargo",
            "basemass",
            "currHealth",
            "accel",
            "speed",
            "level",
            "maxFleetMass",
            "maxMass",
            "accelall",
            "armor_health",
            "discountAmount",
            "version",
            "order",
            "Rads",
            "Ore",
            "Zyn",
            "Void",
            "Amber",
            "Coins",
            "Scrap",
            "ok",
            "cancel",
            "speedUp",
            "yes",
            "no",
            "showPreviewOnlyBanner",
            // fleet context data
            "turret",
            "broadside",
            "forward",
            "hangar",
            "hidden",
            "crewSize",
            "length",
            "collisionHeight",
            "shieldRadius",
            "scannerBattleRange",
            "scannerMetaRange",
            "sectorSpeed",
            "noRecycle",
            "flagship",
            "carrierBoostRange",
            "tier",
            "refundConsumableNum",
            "sortOrder",
			"markLevel",
            "isAllianceFlagship",
            "noWarp",
            "aoeDamage",
            "instantOnlyCost",
            "requiredUpgradePoints",
            "xp",
            "attackThreshold",
            "moreMedalsAttackThreshold",
            "index",
            "maxClaim",
            "numPerClaim",
            "minPlayerLevel",
            "playerFleetMinLevel",
            "playerFleetMaxLevel",
            "targetMinOffset",
            "targetMaxOffset",
            "showScriptButton",
            "characterIdx",
            //Timed sale keys
            "dispPercDiscount",
            "dispOrigCost",
            "chainAmount",
            "piercingAmount",
            "purchasable",
			"softCap",
            "sortOrder",
            "deprecated",
            "showProprietor",
            "productNum",
            "isActive",
            "isRead",
            "unreadActivities",
            "showNotification",
            "notifLinksActivitySpecificDialog",
            "notifDismissable",
            "adminPanelBox",
            "showBanner",
            "rank",
            "isDefault",
            "useNormalBackground",
            "showConsumableCost",
            "usePremiumBackground",
            "supportsMultipleItems",
            "minFleetLevel",
            "overrideId",
            "playerIdOverride",
            "maxAssistingPlayers",
            "minimumProgressRequired",
            "isForLootTableOverride",
            "blueprintVersion",
            "maxVersion",
            // stacking bonuses
            "bonusMinStacks",
            "bonusMaxStacks",
            // damage resist keys
            "requiresAmber",
            "damageTypeVersion",
            "wideAspect",
            "stackingBonusCount",
        };

        /// <summary>
        /// Properties stored as floats. They are parsed with NumberStyles.Float and the invariant
        /// culture, so "1.5" reads the same under any device locale, and this list is checked
        /// before the int list.
        /// </summary>
        private readonly string[] mFloatKeysDictionary =
        {
            //Unit modifier keys
            "sidespeed",
            "rearspeed",
            "turretRangeModifier",
            "speedBoost_rotationPercent",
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
            "passiveSquadronDamageBoost",
            "passiveMultiTargetAmount",
            "passivePercDamageCorvette",
            "passivePercDamageFrigate",
            "passivePercDamageCruiser",
            "passivePercDamageDestroyer",
            "passivePercDamageBattleship",
            "passivePercDamageCutter",
            "passivePercDamageCarrier",
            "burstDuration",
            "damagePerShot",
            "shotsPerBurst",
            "delayBeforeFire",
            "delayAfterFire",    
            "expRadiusModifier", 
            // end Unit modifier keys
    
            "speedBoost_speedPercent",  
            "speedBoost_sideSpeedPercent",
            "speedBoost_rearSpeedPercent",
            "speedBoost_accelPercent",    	
                                             
            "weaponBoost_damagePerShot",  
            "weaponBoost_rangeMinPercent",
            "weaponBoost_rangeMaxPercent",
            "weaponBoost_speedPercent",   
            "weaponBoost_damagePerShotPercent",
            "weaponBoost_delayBeforeFirePercent",
            "weaponBoost_delayAfterFirePercent",
            "weaponBoost_shotsPerBurstPercent",
            "weaponBoost_burstDurationPercent",
            "weaponBoost_aoeSizePercent",       
            "weaponBoost_deviationPercent",  
            "weaponBoost_penetrationMod",

            "passiveBonus_rangeBoost",
            "passiveBonus_thrusterBoost",
            "passiveBonus_armorBoost",
            "passiveBonus_dpsBoost",
            "passiveBonus_moduleDamageBoost",
            "passiveBonus_shipDamageBoost",
            "passiveBonus_percentSpeedBoostMass",
            "passiveBonus_percentWeaponMass",
            "passiveBonus_percentArmorMass",
            "passiveBonus_percentShieldMass",
            "passiveBonus_ionBoost",
            "passiveBonus_phasedBoost",
            "passiveBonus_repairTime",
            "passiveBonus_bonusDmg_corvette",
            "passiveBonus_bonusDmg_frigate",
            "passiveBonus_bonusDmg_cruiser",
            "passiveBonus_bonusDmg_destroyer",
            "passiveBonus_bonusDmg_battleship",
            "passiveBonus_bonusDmg_cutter",
            "passiveBonus_bonusDmg_carrier",
            "passiveBonus_multiTargetAmount",
            "passiveBonus_shieldBoost",


            "damageResist_stasisResist",

            "statusEffect_stasisAmountSpeed",
            "statusEffect_stasisAmountSideSpeed",
            "statusEffect_stasisAmountRearSpeed",
            "statusEffect_stasisAmountTurnSpeed",
            "statusEffect_statusDuration",

            "collisionRadius",
            "dpsRatio",
            "stealRatio",
            "arc",
            "rangeMin",
            "rangeMax",

            "direction",
            "predictiveFire",
            "rangeModifier",

            "bonusRes_bonusHelium",
            "bonusRes_bonusOre",
            "bonusRes_bonusAntimatter",

            "deathEffect_damageModifierPerThousand",

            "spec",
            "grav",
            "pyro",
            "alien",
            "plasma",
            "warp",
            "voiddmg",
        };
        #region Static Data
        /// <summary>
        /// Derived by LoadStaticLists or restored by SerializeStaticData; static, so shared by all
        /// GameState instances.
        /// </summary>
        private static string[] mHullList;
        private static string[] mShipEquipmentList;
        private static string[] mModuleList;
        private static string[] mModuleComponentList;
        private static string[] mResearchList;
        private static string[] mResearchListNAL;
        private static string[] mResearchListWEL;
        private static string[] mResearchListTAL;
        private static string[] mBlueprintsList;
        private static string[] mEventBlueprints;
        private static string[] mBlueprintLootTables;
        private static string[] mFormationList;
        private static List<FleetLevelRange> mAttackableFleetLevelData;
        private static string[] mRecipeList;
        private static string[] mTurretList;
        private static Dictionary<string, List<string>> mCoreLookupDictionary;
        private static Dictionary<string, List<string>> mHullMarkLookupDictionary;

        static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof (GameState));

        /// <summary>
        /// Leaves the arrays null and the dictionaries empty rather than null, because
        /// SerializeStaticData reads their Count and adds into them.
        /// </summary>
        public static void ResetStaticData() {
            mABTestOverrideFiles = new Dictionary<string, Dictionary<string, string>>();
            mShipEquipmentList = null;
            mHullList = null;
            mModuleComponentList = null;
            mModuleList = null;
            mResearchList = null;
            mResearchListTAL = null;
            mResearchListWEL = null;
            mResearchListNAL = null;
            mBlueprintsList = null;
            mEventBlueprints = null;
            mBlueprintLootTables = null;
            mAttackableFleetLevelData = null;
            mFormationList = null;
            mRecipeList = null;
            mTurretList = null;
            mCoreLookupDictionary = new Dictionary<string, List<string>>();
            mHullMarkLookupDictionary = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// One method both writes and reads. With a writer the current values are emitted; with a
        /// reader each call returns the stored value and the fields are replaced. Field order must
        /// therefore match on both sides, and a new field must go into the same position for both.
        /// </summary>
        public static void SerializeStaticData(ISerializer serializer) {
            // The count comes first; when reading, the returned count drives the loop. Reading
            // adds with Dictionary.Add, so the dictionary must be empty beforehand or a repeated
            // key throws, which is why Serialize calls ResetStaticData first.
            int overrideDictCount = serializer.SerializeInt(mABTestOverrideFiles.Count);
            if (serializer.IsReader()) {
                for (int i = 0; i < overrideDictCount; i++) { 
                    string key = serializer.SerializeString(null);
                    Dictionary<string, string> values = serializer.SerializeDictionary((Dictionary<string, string>)null);
                    mABTestOverrideFiles.Add(key, values);
                }
            } else {
                foreach (KeyValuePair<string, Dictionary<string, string>> overrideKVP in mABTestOverrideFiles) {
                    serializer.SerializeString(overrideKVP.Key);
                    serializer.SerializeDictionary(overrideKVP.Value);
                }
            }

            // The serializer handles each array and the fleet level list in one call, in this
            // fixed order.
            mResearchList = serializer.SerializeArrayOfString(mResearchList);
            mResearchListNAL = serializer.SerializeArrayOfString(mResearchListNAL);
            mResearchListWEL = serializer.SerializeArrayOfString(mResearchListWEL);
            mResearchListTAL = serializer.SerializeArrayOfString(mResearchListTAL);
            mShipEquipmentList = serializer.SerializeArrayOfString(mShipEquipmentList);
            mHullList = serializer.SerializeArrayOfString(mHullList);
            mModuleComponentList = serializer.SerializeArrayOfString(mModuleComponentList);
            mModuleList = serializer.SerializeArrayOfString(mModuleList);
            mBlueprintsList = serializer.SerializeArrayOfString(mBlueprintsList);
            mEventBlueprints = serializer.SerializeArrayOfString(mEventBlueprints);
            mBlueprintLootTables = serializer.SerializeArrayOfString(mBlueprintLootTables);
            mFormationList = serializer.SerializeArrayOfString(mFormationList);
            mAttackableFleetLevelData = serializer.SerializeList(mAttackableFleetLevelData);
            mRecipeList = serializer.SerializeArrayOfString(mRecipeList);
            mTurretList = serializer.SerializeArrayOfString(mTurretList);

            // Same count-then-pairs layout as the override table, here for the core lookup.
            int lookupCount = serializer.SerializeInt(mCoreLookupDictionary.Count);
            if (serializer.IsReader())
            {
                for (int i = 0; i < lookupCount; i++)
                {
                    string key = serializer.SerializeString(null);
                    List<string> values = serializer.SerializeBasicList((List<string>)null);
                    mCoreLookupDictionary.Add(key, values);
                }
            }
            else
            {
                foreach (KeyValuePair<string, List<string>> overrideKVP in mCoreLookupDictionary)
                {
                    serializer.SerializeString(overrideKVP.Key);
                    serializer.SerializeBasicList(overrideKVP.Value);
                }
            }

            // The same layout again for the hull mark lookup; on read, both dictionaries rely on
            // ResetStaticData having emptied them.
            int markLookupCount = serializer.SerializeInt(mHullMarkLookupDictionary.Count);
            if (serializer.IsReader())
            {
                for (int i = 0; i < markLookupCount; i++)
                {
                    string key = serializer.SerializeString(null);
                    List<string> values = serializer.SerializeBasicList((List<string>)null);
                    mHullMarkLookupDictionary.Add(key, values);
                }
            }
            else
            {
                foreach (KeyValuePair<string, List<string>> overrideKVP in mHullMarkLookupDictionary)
                {
                    serializer.SerializeString(overrideKVP.Key);
                    serializer.SerializeBasicList(overrideKVP.Value);
                }
            }
        }

        /// <summary>
        /// Clears the static data of the base context classes, this class, and the object, string
        /// and int contexts, so a full reload starts from empty state.
        /// </summary>
        public static void Reset() {
            ContextNode.ResetStaticDataNode();
            Context.ResetStaticDataContext();
            ResetStaticData();
            ObjectContext.ResetStaticData();
            StringsContext.ResetStaticData();
            IntContext.ResetStaticData();
        }
        #endregion Static Data

        //Serializer serializes the data for use in Client/Server
        public void Serialize(ISerializer serializer) {
            // On read, each block is reset just before it is deserialized, so stale entries from
            // an earlier load cannot merge with incoming ones and dictionary adds do not collide.
            // Blocks go in the same order in both directions: this class, ObjectContext,
            // StringsContext, IntContext, then the whole root context, which replaces
            // Context.Root.
            if (serializer.IsReader()) {
                ResetStaticData();
            }
            SerializeStaticData(serializer);

            if (serializer.IsReader()) {
                ObjectContext.ResetStaticData();
            }
            ObjectContext.SerializeStaticData(serializer);

            if (serializer.IsReader()) {
                StringsContext.ResetStaticData();
            }
            StringsContext.SerializeStaticData(serializer);

            if (serializer.IsReader()) {
                IntContext.ResetStaticData();
            }
            IntContext.SerializeStaticData(serializer);

            Context.SetRootContext(
                (Context)serializer.SerializeClass(Context.Root));
        }

        /// <summary>
        /// Creates a MultiStageCallback whose final call is LoadStaticLists with onComplete, then
        /// asks DataManager for the manifest using a child stage of it. OnObjectLoadListLoaded
        /// creates one further child per listed data file from that stage, so LoadStaticLists is
        /// tied to the manifest and to those files.
        /// </summary>
        public void LoadObjectList(string url, MultiStageCallback onComplete, string debugInfo)
        {
            string LoadFileAction =url;
            using (var callback = MultiStageCallback.Create(LoadFileAction, Call.Make(LoadStaticLists,
                onComplete)))
            {
                Singleton<DataManager>.Inst.Load(url, OnObjectLoadListLoaded,
                    callback.CreateChildCall(LoadFileAction),
                    debugInfo);
            }
        }

        /// <summary>
        /// Runs once the data files have been parsed into Context.Root. It builds the static lists
        /// by substring filters on object fields, then runs the derivation passes in an order that
        /// matters. ProcessCreatorValues must come before SetupShipUpgrades and
        /// GenerateComponentHullRestriction, which read creatorType. SetupConsumableFinalContext
        /// must come before SetupRarities, which reads finalItemType, and SetupShipUpgrades before
        /// GenerateHullMarkLookup, which follows upgradeInfo. Validation runs last, on the finished
        /// state.
        /// </summary>
        public void LoadStaticLists(MultiStageCallback onComplete) {
            using (onComplete) {
                
                // Setup the data we need post load 
                Stopwatch postLoadTimer = new Stopwatch();

                postLoadTimer.Start();

                List<string> allObjects = GetObjects();

                // With an empty filter name, FilterObjects matches on the "filter" field by
                // substring, so any object whose filter text contains "Technology" counts as tech.
                List<string> allTech = FilterObjects(allObjects, "Technology", string.Empty);
                List<string> allBlueprints = FilterObjects(allObjects, TAG_BLUEPRINT, string.Empty);
                // Blueprints with "Event" in their filter go to mEventBlueprints and the rest to
                // mBlueprintsList.
                mBlueprintsList = ExcludeObjects(allBlueprints, "Event").ToArray();
                mEventBlueprints = FilterObjects(allBlueprints, "Event", string.Empty).ToArray();

                // Research entries are tech objects whose filter does not mention Blueprint, split
                // further by the text found in their techType field.
                List<string> researchBlueprints = ExcludeObjects(allTech, TAG_BLUEPRINT);
                mResearchList = researchBlueprints.ToArray();
                mResearchListWEL = FilterObjects(researchBlueprints, "WEL", "techType").ToArray();
                mResearchListNAL = FilterObjects(researchBlueprints, "NAL", "techType").ToArray();
                mResearchListTAL = FilterObjects(researchBlueprints, "TAL", "techType").ToArray();

                // ExcludeObjects keeps only objects that have a non-empty filter, so objects
                // without one drop out here, unlike in allObjects.
                List<string> nonTechObjects = ExcludeObjects(allObjects, "Technology");
                List<string> equipment = FilterObjects(nonTechObjects, "Equipment", string.Empty);
                // Ship equipment is equipment whose race field contains "Rebel".
                mShipEquipmentList = FilterObjects(equipment, "Rebel", "race").ToArray();
                mModuleComponentList = FilterObjects(nonTechObjects, TAG_COMPONENT, string.Empty).ToArray();
                

                // Hulls, formations and turrets match on the "tag" field by substring, while later
                // passes compare tag == TAG_HULL exactly.
                mHullList = FilterObjects(allObjects, TAG_HULL, "tag").ToArray();
                mModuleComponentList = FilterObjects(nonTechObjects, TAG_COMPONENT, string.Empty).ToArray();

                // Sorting happens in place on the static arrays, so the getters return them in
                // sorted order.
                SortObjectContextStrings(mHullList, "sortOrder", "objectorder");
                SortObjectContextStrings(mShipEquipmentList, "sortOrder", "objectorder");
                SortObjectContextStrings(mModuleComponentList, "sortOrder", "objectorder");


                // Modules and recipes are filtered on the "filter" field, formations and turrets
                // on "tag". mRecipeList must be set before SetupShipUpgrades and SetupRarities,
                // which loop over it.
                mModuleList = FilterObjects(allObjects, TAG_MODULE, string.Empty).ToArray();
                mFormationList = FilterObjects(allObjects, TAG_FORMATION, "tag").ToArray();
                mRecipeList = FilterObjects(allObjects, TAG_RECIPE, string.Empty).ToArray();
                mTurretList = FilterObjects(allObjects, TAG_TURRET_INFO, "tag").ToArray();
                
                ParseAttackableFleetLevels();

                // These passes read parsed data and add derived fields. ProcessCreatorValues
                // writes the creatorType links that SetupShipUpgrades and
                // GenerateComponentHullRestriction read further down.
                GenerateCoreLookup();
                GenerateHullSlotCounts();
                GenerateModuleSlotCounts();
                GenerateStackingBonusRedirects();
                FindBlueprintLootTables();
                ProcessCreatorValues();
                GenerateComponentHullRestriction();
                // Resolves finalItemType for consumables, recipes and mystery boxes before
                // SetupRarities copies recipe names from the final item.
                SetupConsumableFinalContext(new List<string>
                {
                    TAG_CONSUMABLE, TAG_RECIPE, TAG_MYSTERY_BOX
                });
                SetupCategoryPaths();
                SetupRarities();

                SetupFactions();
                SetupModifiers();
                SetupStackingBonuses();
                SetupStackingBonusesPassiveStats();
                SetupDamageTypeRedirects();
                // Computes healthMin and healthMax for object families that have _01 to _05
                // variants.
                SetupMinMaxRangeValues<int>("health"); 

                SetupShipUpgrades();

                // Each call passes equipment whose category contains the given text; the
                // comparison is case-sensitive.
                SetupComponentAbilities(FilterObjects(mShipEquipmentList, "jumpBoost", "category"));
                SetupComponentAbilities(FilterObjects(mShipEquipmentList, "speedboost", "category"));
                SetupComponentAbilities(FilterObjects(mShipEquipmentList, "carrierboost", "category"));
                ProcessEffects(FilterObjects(mShipEquipmentList, "reactor", "specialCategory"));
                GenerateHullMarkLookup();

                postLoadTimer.Stop();
                log.Info("Finished generating post load data. Total Time: ", postLoadTimer.ElapsedMilliseconds, " milliseconds");

                // Validation sees the state only after every pass above has run.
                GameStateValidation.RunValidation();
            }
        }

        /// <summary>
        /// Sorts in place, ascending, by the int at "&lt;key&gt;.sortOrder", falling back to
        /// "&lt;key&gt;.objectorder" and then 0. Example: A with sortOrder 5 and B with only
        /// objectorder 2 sort as B, A. Array.Sort is not stable, and objectorder restarts at 0 in
        /// each ParseObjects call, so values from different files can tie.
        /// </summary>
        private void SortObjectContextStrings(string[] contextStr, string sortContextKey, string backupContextKey) {
            Context objContext = Context.Root.Get("objects");

            Array.Sort(contextStr, delegate (string a, string b) {
                int aValue = objContext.GetValueOrElse(a + "." + sortContextKey, objContext.GetValueOrElse(a + "." + backupContextKey, 0));
                int bValue = objContext.GetValueOrElse(b + "." + sortContextKey, objContext.GetValueOrElse(b + "." + backupContextKey, 0));
                return aValue.CompareTo(bValue);
            });
        }

        /// <summary>
        /// Builds shipUpgrades.&lt;hull&gt; entries that link a hull to the hull it upgrades to, to
        /// the Upgrade token that performs it, and, when found, to the recipe producing that token
        /// and the research creating the recipe. Runs after SetupCategoryPaths, so an invCategory
        /// such as "Upgrade:X" has already been cut down to "Upgrade".
        /// </summary>
        private void SetupShipUpgrades() {
            Context shipUpgradeContext = Context.Root.Get("shipUpgrades");
            Context objContext = Context.Root.Get("objects");


            List<string> hullTypes = new List<string>();
            List<string> tokenTypes = new List<string>();
            foreach (string key in objContext.Keys) {
                Context context = objContext.Get(key);
                string tag = context.GetValueOrElse("tag", string.Empty);
                if (tag == TAG_HULL) {
                    hullTypes.Add(key);
                } else if (tag == TAG_CONSUMABLE && context.GetValueOrElse("invCategory", string.Empty) == "Upgrade") {
                    tokenTypes.Add(key);
                }
            }

            // A shared entry with all three flags at 0, stored under shipUpgrades.NOUPGRADE.
            Context noUpgradeList = shipUpgradeContext.Get("NOUPGRADE", () => new ContextList("NOUPGRADE"));
            // Getting "NEW" with a factory appends a new element to a ContextList. On a fresh list
            // it becomes element 0, which is why GenerateHullMarkLookup reads
            // "upgradeInfo.0.hasUpgrade".
            Context noUpgradeContext = noUpgradeList.Get("NEW", () => new ShipUpgradeObjectContext());
            noUpgradeContext["hasUpgrade"] = 0;
            noUpgradeContext["hasUpgradeRecipe"] = 0;
            noUpgradeContext["hasUpgradeResearch"] = 0;

            foreach (string hull in hullTypes) {
                Context hullContext = objContext.Get(hull);
                string upgradeHull = hullContext.GetValueOrElse("upgradeTo", string.Empty);
                if (!string.IsNullOrEmpty(upgradeHull)) {
                    // Hulls that have an upgradeTo but no matching token get no entry and no
                    // upgradeInfo.
                    string token = FindTokenForHullUpgrade(tokenTypes, hull, upgradeHull);
                    if (!string.IsNullOrEmpty(token)) {
                        
                        Context hullList = shipUpgradeContext.Get(hull, () => new ContextList(hull));
                        Context hullUpgradeContext = hullList.Get("NEW", () => new ShipUpgradeObjectContext());
                        hullUpgradeContext["hasUpgrade"] = 1;
                        hullUpgradeContext["upgradesFrom"] = OBJECT_REFERENCE + "." + hull;
                        hullUpgradeContext[UPGRADES_TO_KEY] = OBJECT_REFERENCE + "." + upgradeHull;
                        hullUpgradeContext["tokenType"] = OBJECT_REFERENCE + "." + token;

                        Context hullObject = objContext.Get(hull);
                        // The hull points at its list, which gives the path
                        // "upgradeInfo.0.upgradesTo" that GenerateHullMarkLookup walks.
                        hullObject["upgradeInfo"] = ">!/shipUpgrades." + hull;

                        string recipeType = string.Empty;
                        // The first recipe in mRecipeList order whose product type is the token
                        // wins. recipeType keeps the "/objects.<recipe>" form so it serves both as
                        // a root lookup path and, with ">!" in front, as a reference.
                        foreach (string recipe in mRecipeList) {
                            Context recipeContext = objContext.Get(recipe);
                            if (recipeContext.GetValueOrElse("productType.type", string.Empty) == token) {
                                hullUpgradeContext["hasUpgradeRecipe"] = 1;
                                recipeType = "/objects." + recipe; // this is just used in the if below, don't leave with a +=
                                hullUpgradeContext["recipeType"] = ">!" + recipeType;
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(recipeType)) {
                            Context recipeContext = Context.Root.Get(recipeType);
                            // creatorType exists on the recipe only if ProcessCreatorValues found
                            // a blueprint or tech whose completedItem is this recipe.
                            Context researchContext = recipeContext.Exists("creatorType") as Context;

                            if (researchContext != null) {
                                hullUpgradeContext["hasUpgradeResearch"] = 1;
                                hullUpgradeContext["upgradeResearchType"] = ">!/objects." + researchContext.GetValueOrElse(TYPE_KEY, string.Empty);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Marks which abilities each listed component grants. The "effects" text is split on ';',
        /// and the name before '(' in each part becomes a key in the component's "abilities" map
        /// with hasAbility 1. Example: "jumpBoost(a);carrierBoost(b)" yields abilities.jumpBoost
        /// and abilities.carrierBoost. Each part must contain '(' or Substring throws. Each of the
        /// three calls rewrites the shared defaults at the top with the same values.
        /// </summary>
        private void SetupComponentAbilities(List<string> componentList) {
            // A map whose _default entry points at static.defaultAbility, whose hasAbility is 0.
            // Each component's ability map gets the same _default after its entries.
            ContextMapWithDefault abilityContext = (ContextMapWithDefault) Context.Root.Get("static.fleetAbilityComp.abilities",()=>new ContextMapWithDefault());
            abilityContext["_default"] = ">!/static.defaultAbility";
            Context defaultAbilityContext = Context.Root.Get("static.defaultAbility");
            defaultAbilityContext["hasAbility"] = 0;

            Context objContext = Context.Root.Get("objects");

            foreach (string component in componentList) {
                Context context = objContext.Get(component);
                string type = context.GetValueOrElse("effects", string.Empty);
                if (!string.IsNullOrEmpty(type)) {
                    ContextMapWithDefault abilityList = (ContextMapWithDefault)context.Get("abilities", () => new ContextMapWithDefault());
                    string[] effects = type.Split(';');
                    foreach (string effect in effects) {
                        string abilityType = effect.Substring(0, effect.IndexOf('('));
                        Context abilityContextNode = abilityList.Get(abilityType);
                        abilityContextNode["hasAbility"] = 1;
                        abilityContextNode["_inherits"] = ">!/static.defaultAbility";

                        // HACK!
                        if (abilityType == "carrierBoost") {
                            // Carrier boosts also get the name of the object named by
                            // carrierBoost_type and a reference to that object. The range comes
                            // from the component's own carrierBoost_rangeMax, else the boost
                            // object's, else 0.
                            string boostType = context.GetValueOrElse("carrierBoost_type", string.Empty);
                            Context carrierBoostObjectConext = Context.Root.Get(OBJECT_PREFIX + boostType);
                            context["carrierBoost"] = carrierBoostObjectConext.GetValueOrElse("name", string.Empty);
                            context["carrierBoostRange"] = context.GetValueOrElse("carrierBoost_rangeMax", carrierBoostObjectConext.GetValueOrElse("carrierBoost_rangeMax", 0));
                            context["carrierBoostItem"] = OBJECT_REFERENCE + "." + boostType;
                        }
                    }
                    abilityList["_default"] = ">!/static.defaultAbility";
                }
            }
        }

        /// <summary>
        /// For each reactor component, a non-empty deathEffect_spawnOnShipDeath that names an
        /// existing object gets a companion "deathEffect_spawnOnShipDeathType" reference to it.
        /// Names with no matching object are left without one.
        /// </summary>
        private void ProcessEffects(List<string> componentList) {
            string[] keysToProcess = {                    
                "deathEffect_spawnOnShipDeath",
            };
            foreach (string component in componentList) {
                Context context = Context.Root.Get(OBJECT_PREFIX + component);
                foreach (string keyToProcess in keysToProcess) {
                    string deathEffect;
                    if (context.TryGetValue(keyToProcess, out deathEffect)) {
                        if (!string.IsNullOrEmpty(deathEffect)) {
                            Context deathEffectObjectConext = Context.Root.Exists(OBJECT_PREFIX + deathEffect) as Context;
                            if (deathEffectObjectConext != null) {                            
                                context[keyToProcess + "Type"] = OBJECT_REFERENCE + "." + deathEffect;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear search for the first token whose part1Type.type is the source hull and whose
        /// finalItemType.type is the target. Returns an empty string when none matches, which the
        /// caller treats as no upgrade.
        /// </summary>
        private string FindTokenForHullUpgrade(List<string> tokenCollection, string from, string to) {
            Context objContext = Context.Root.Get("objects");
            
            foreach (string token in tokenCollection) {
                Context tokenContext = objContext.Get(token);

                string hullFrom = tokenContext.GetValueOrElse("part1Type.type", string.Empty);
                string hullTo = tokenContext.GetValueOrElse("finalItemType.type", string.Empty);
                if (hullFrom == from && hullTo == to) {
                    return token;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies each child of attackThresholds.attackableFleetLevel into a FleetLevelRange,
        /// skipping without a log any child that lacks one of the four int fields. ParseData keys
        /// the children by playerFleetMaxLevel, so two rows with the same maximum merge into one.
        /// The static list is replaced even when it ends up empty.
        /// </summary>
        private void ParseAttackableFleetLevels() {
            List<FleetLevelRange> attackableFleetLevels = new List<FleetLevelRange>();
            Context attackableFleetLevelContext = Context.Root.Get("attackThresholds.attackableFleetLevel");
            if (attackableFleetLevelContext != null) {
                foreach (string key in attackableFleetLevelContext.Keys) {
                    int playerFleetMinLevel, playerFleetMaxLevel, targetMinOffset, targetMaxOffset;
                    Context fleetLevelContext = attackableFleetLevelContext.Get(key);
                    if (fleetLevelContext != null &&
                        fleetLevelContext.TryGetValue("playerFleetMinLevel", out playerFleetMinLevel) &&
                        fleetLevelContext.TryGetValue("playerFleetMaxLevel", out playerFleetMaxLevel) &&
                        fleetLevelContext.TryGetValue("targetMinOffset", out targetMinOffset) &&
                        fleetLevelContext.TryGetValue("targetMaxOffset", out targetMaxOffset))
                    {
                        FleetLevelRange fleetLevelData = new FleetLevelRange()
                        {
                            playerFleetMinLevel = playerFleetMinLevel,
                            playerFleetMaxLevel = playerFleetMaxLevel,
                            targetMinOffset = targetMinOffset,
                            targetMaxOffset = targetMaxOffset
                        };
                        attackableFleetLevels.Add(fleetLevelData);   
                    }
                }
            }
            mAttackableFleetLevelData = attackableFleetLevels;
        }

        /// <summary>
        /// Streams the manifest JSON token by token and acts on two property names anywhere in it.
        /// Each string in the "gamestate" array becomes a queued file together with a child stage
        /// of onComplete, created now, before any file loads. "testData" maps a test name to an
        /// object of command to file: {"T": {"A": "a.json", "Ops": "o.json"}} gives
        /// mABTestOverrideFiles["T"] = {A: a.json, Ops: o.json}. A repeated test or command name
        /// makes Add throw.
        /// </summary>
        private void OnObjectLoadListLoaded(object data, MultiStageCallback onComplete, string debugInfo) {
            using (onComplete) {
                Queue<KeyValuePair<string, MultiStageCallback>> remainingFiles = new Queue<KeyValuePair<string, MultiStageCallback>>();
                using (MemoryStream stream = new MemoryStream(data as byte[])) {
                    NewStreamReader streamReader = new NewStreamReader(stream);
                    JsonReader reader = new NewJsonTextReader(streamReader);
                    while (reader.Read()) {
                        if (reader.TokenType == JsonToken.PropertyName) {
                            switch (reader.Value.ToString()) {
                                case "gamestate":
                                    reader.Read();
                                    if (reader.TokenType == JsonToken.StartArray) {
                                        // Non-string entries in the array are stepped over.
                                        while (reader.TokenType != JsonToken.EndArray) {
                                            if (reader.TokenType == JsonToken.String) {
                                                string file = reader.Value.ToString();
                                                remainingFiles.Enqueue(new KeyValuePair<string, MultiStageCallback>(file, onComplete.CreateChildCall(file)));
                                            }
                                            reader.Read();
                                        }
                                    }
                                    break;
                                case "testData":
                                    // A "testData" block replaces any table built earlier instead
                                    // of merging into it.
                                    mABTestOverrideFiles = new Dictionary<string, Dictionary<string, string>>();
                                    reader.Read();
                                    if (reader.TokenType == JsonToken.StartObject) {
                                        while (reader.TokenType != JsonToken.EndObject) {
                                            if (reader.TokenType == JsonToken.PropertyName) {
                                                string key = reader.Value.ToString();
                                                Dictionary<string, string> testFiles = new Dictionary<string, string>();

                                                reader.Read();
                                                if (reader.TokenType == JsonToken.StartObject) {
                                                    string command = string.Empty;
                                                    string file = string.Empty;
                                                    // A property name is remembered until the next
                                                    // string value pairs with it. Values of other types
                                                    // are passed over, and the name is then replaced by
                                                    // the next one.
                                                    while (reader.TokenType != JsonToken.EndObject) {
                                                        if (reader.TokenType == JsonToken.PropertyName) {
                                                            command = reader.Value.ToString();
                                                        } else if (reader.TokenType == JsonToken.String) {
                                                            file = reader.Value.ToString();
                                                            if (command.Length > 0) {
                                                                testFiles.Add(command, file);
                                                            }
                                                            command = file = string.Empty;
                                                        }
                                                        reader.Read();
                                                    }

                                                }
                                                mABTestOverrideFiles.Add(key, testFiles);
                                            }
                                            reader.Read();
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
                Stopwatch timer = new Stopwatch();
                
                timer.Start();

                LoadNextFile(remainingFiles, debugInfo, timer);
            }
        }

        /// <summary>
        /// Loads the next queued file and passes itself as that file's completion call. Files are
        /// therefore parsed strictly one at a time in manifest order, and a later file can add to
        /// or overwrite nodes an earlier file created. An empty queue ends the chain and logs the
        /// time since the timer started.
        /// </summary>
        private void LoadNextFile(Queue<KeyValuePair<string, MultiStageCallback>> remainingFiles, string debugInfo, Stopwatch timer) {
            if (remainingFiles.Count == 0) {
                timer.Stop();
                log.Info("Finished loading all sequential files. Total time: ", timer.ElapsedMilliseconds, " milliseconds");
                return;
            }

            KeyValuePair<string, MultiStageCallback> file = remainingFiles.Dequeue();
            log.Info("Load File: ", file.Key, ", Remaining: ", remainingFiles.Count, ", Reason: ", debugInfo);
            LoadData(file.Key, file.Value, Call.Make<Queue<KeyValuePair<string, MultiStageCallback>>, string, Stopwatch>(LoadNextFile, remainingFiles, debugInfo, timer));
        }

        /// <summary>
        /// Writes fixed default and placeholder nodes into Context.Root. Each ImmutableContextMap
        /// is filled and then locked, so its fields must be set before Lock; nodes built as
        /// ordinary contexts stay writable. Several defaults point at each other through "&gt;!/"
        /// references.
        /// </summary>
        public void InitStaticContextData() {
            Context.Root["meta.emptyFleet.activity.type"] = "idle";
            Context.Root["meta.emptyFleet.name"] = string.Empty;
            Context.Root["meta.emptyFleet.health.cur"] = 0;
            Context.Root["meta.emptyFleet.cargo.cur"] = 0;
            Context.Root["meta.emptyFleet.cargo.max"] = 1;
            Context.Root["meta.emptyFleet.warpcooldown.rem"] = 0;
            Context.Root["meta.emptyFleet.timer.rem"] = 0;
            Context.Root["meta.emptyFleet.map.isPlanet"] = 0;
            Context.Root["meta.emptyFleet.escort.state"] = 0;
            Context.Root["meta.emptyFleet.escort.isTarget"] = 0;
            Context.Root["meta.emptyFleet.escort.fleet.activity.type"] = "idle";

            // Replaceable object names
            Context.Root["objects.Fleet.name"] = "[/s.fleet_object_name]";


            // Set default context data
            Context.Root["dialog.baseInCombat"] = 0;
            Context.Root["objects.BaseAllianceIncomingInvite.cur"] = 0;
            Context.Root["hud.currentView"] = "none";
            Context.Root["meta.homePlanetView"] = 0;
            Context.Root["contextMenu.isVisible"] = 0;

            Context platformInfoContext = Context.Root.Get("platformInfo");
            platformInfoContext["device"] = "unknown";
            platformInfoContext["authPlatform"] = "unknown";
            platformInfoContext["authPlatformStr"] = string.Empty;
            Context timedMissionDefaultContext = Context.Root.Get("hud.timedMissionDefault");
            timedMissionDefaultContext["timedMission.timer.rem"] = 0;
            timedMissionDefaultContext["state"] = "claim";
            Context.Root["hud.timedMission"] = ">!/hud.timedMissionDefault";
            // Copies the current FreeTimeSeconds, which is 300 unless it was set earlier.
            Context.Root[FREE_TIME_SECONDS_CONTEXT] = FreeTimeSeconds;
            Context.Root["hud.unreadmissions"] = 0;
            Context.Root["hud.missionstocollect"] = 0;
            Context.Root["hud.numInventoryItems"] = 0;
            Context.Root["hud.onlinemembers"] = 0;
            Context.Root["hud.bookmarks.lastTarget.template"] = string.Empty;

            // SetupRarities builds level tags of the form "[/returnKey.<level>:L]", which read
            // through this node.
            Context.Root.Get("returnKey", () => new ContextKeyAsValue("returnKey"));

            // Scratch gets three float, three int and three string slots, named f0-f2, i0-i2 and
            // s0-s2.
            for (int i = 0; i < 3; i++)
            {
                Context.Scratch["f" + i] = 0.0f;
                Context.Scratch["i" + i] = 0;
                Context.Scratch["s" + i] = string.Empty;
            }

            // The scriptAction button expects these objects to exist and will hide or show the 'satisfied' animation.
            Context.Root["dialog.scriptActive"] = 0;
            Context.Root["dialog.tutorialState"] = RootView.TutorialStateType.Unknown.ToString();

            #region Context Setup

            #region Consumable
            // The consumable instance and its type refer to each other: the instance's type points
            // at static.consumableType, and the type's consumableInstance points back.
            // CreateObject points the consumableContext of hulls, components and weapons at this
            // instance.
            ImmutableContextMap contextConsumableOverride = (ImmutableContextMap)Context.Root.Get("static.consumable", () => new ImmutableContextMap("static.consumable"));
            contextConsumableOverride["count"] = 0;
            contextConsumableOverride["displayCount"] = 0;
            contextConsumableOverride["usedCount"] = 0;
            contextConsumableOverride["Id"] = -1;

            // The default type stays unlocked. It starts with "cb" at CAN_BUILD_DEFAULT and with
            // empty dependency, product and filter fields.
            Context consumableContext = Context.Root.Get("static.consumableType", () => new ConsumableObjectContext("DEFAULT"));
            consumableContext[DEPENDSON_KEY] = string.Empty;
            consumableContext["product"] = string.Empty;
            consumableContext["productType"] = string.Empty;
            consumableContext["filter"] = string.Empty;
            consumableContext["cb"] = CAN_BUILD_DEFAULT;
            consumableContext["cur"] = 0;
            consumableContext["softCap"] = 0;

            consumableContext["consumableInstance"] = ">!/static.consumable";
            contextConsumableOverride[TYPE_KEY] = ">!/static.consumableType";
            contextConsumableOverride.Lock();

            #endregion Consumable

            #region Module State
            // Module timer defaults: zero duration and times, no instant cost, and helped set to
            // -1.
            ImmutableContextMap contextModuleStateOverride = (ImmutableContextMap)Context.Root.Get("static.moduleState", () => new ImmutableContextMap("static.moduleState"));

            contextModuleStateOverride["tag"] = "NONE";
            contextModuleStateOverride["duration"] = 0.0f;
            contextModuleStateOverride["cur"] = 0.0f;
            contextModuleStateOverride["rem"] = 0.0f;
            contextModuleStateOverride["elapsed"] = 0.0f;
            contextModuleStateOverride["instCost"] = 0;
            contextModuleStateOverride["timeUntilFree"] = 0.0f;
            contextModuleStateOverride["helped"] = -1;
            contextModuleStateOverride["helpTime"] = 0;
            contextModuleStateOverride["helpTimePercent"] = 0.0f;
            contextModuleStateOverride.Lock();
            #endregion Module State

            #region Blueprint
            ImmutableContextMap contextBlueprintOverride = (ImmutableContextMap)Context.Root.Get("static.blueprint", () => new ImmutableContextMap("static.blueprint"));
            contextBlueprintOverride["curPieces"] = 0;
            contextBlueprintOverride.Lock();
            #endregion Blueprint

            #region Cost
            // Zero amounts for each currency and for Time, under objects.EmptyCost.
            ImmutableContextMap contextResourceCostOverride = (ImmutableContextMap)Context.Root.Get("objects.EmptyCost.cost", () => new ImmutableContextMap(COST_KEY));
            contextResourceCostOverride["Rads"] = 0;
            contextResourceCostOverride["Ore"] = 0;
            contextResourceCostOverride["Zyn"] = 0;
            contextResourceCostOverride["Void"] = 0;
            contextResourceCostOverride["Amber"] = 0;
            contextResourceCostOverride["Time"] = 0;
            contextResourceCostOverride[TAG_COINS] = 0;
            contextResourceCostOverride.Lock();
            #endregion Cost

            #region Event Faction Default
            ImmutableContextMap contextEventFactionDefault = (ImmutableContextMap)Context.Root.Get("static.eventfactiondefault", () => new ImmutableContextMap("static.eventfactiondefault"));
            contextEventFactionDefault["name"] = string.Empty;
            contextEventFactionDefault["description"] = string.Empty;
            contextEventFactionDefault["selectionImage"] = string.Empty;
            contextEventFactionDefault["bannerImgPath"] = string.Empty;
            contextEventFactionDefault.Lock();
            #endregion Event Faction Default

            #region Resource
            ImmutableContextMap contextResourceOverride = (ImmutableContextMap)Context.Root.Get("static.resource", () => new ImmutableContextMap("static.resource"));
            contextResourceOverride["Id"] = -1;
            contextResourceOverride["cur"] = 0;
            contextResourceOverride["max"] = 0;
            contextResourceOverride.Lock();
            #endregion Resource

            #region Empty Base Fleet
            // Defaults for an empty fleet slot, with state "empty", level 1 and no flagship.
            ImmutableContextMap contextEmptyFleetOverride = (ImmutableContextMap)Context.Root.Get("static.emptyBaseFleet", () => new ImmutableContextMap("emptyBaseFleet"));
            contextEmptyFleetOverride["Id"] = -1;
            contextEmptyFleetOverride["index"] = -1;
            contextEmptyFleetOverride["hasFlagship"] = 0;
            contextEmptyFleetOverride["hasAllianceFlagship"] = 0;
            contextEmptyFleetOverride["name"] = string.Empty;
            contextEmptyFleetOverride["level"] = 1;
            contextEmptyFleetOverride["health"] = 0;
            contextEmptyFleetOverride["meta"] = 0;
            contextEmptyFleetOverride["miid"] = "0:0";
            contextEmptyFleetOverride["launch"] = -2;
            contextEmptyFleetOverride["state"] = "empty";
            contextEmptyFleetOverride.Lock();
            #endregion Empty Base Fleet

            #region Empty Target
            ImmutableContextMap contextEmptyTarget = (ImmutableContextMap)Context.Root.Get("objects.emptyTarget", () => new ImmutableContextMap("emptyTarget"));
            contextEmptyTarget["id"] = "-1";
            contextEmptyTarget.Lock();
            #endregion Empty Target

            #region FleetObject
            // A writable default fleet type; the fleetType of static.fleetTemplate points here.
            Context contextFleetObjectOverride = Context.Root.Get("static.fleetObject", () => new FleetObjectContext("DEFAULT"));
            contextFleetObjectOverride[TYPE_KEY] = "DEFAULT";
            contextFleetObjectOverride["tag"] = TAG_FLEET;
            contextFleetObjectOverride[DESCRIPTOR_KEY] = string.Empty;
            contextFleetObjectOverride[ROOT_PATH_KEY] = string.Empty;
            contextFleetObjectOverride["uiIconPath"] = string.Empty;
            contextFleetObjectOverride["uiIcon"] = string.Empty;
            #endregion FleetObject

            #region FleetTemplate
            Context contextFleetTemplateOverride = Context.Root.Get("static.fleetTemplate", () => new FleetTemplateObjectContext("DEFAULT"));
            contextFleetTemplateOverride[TYPE_KEY] = "DEFAULT";
            contextFleetTemplateOverride["tag"] = TAG_FLEETTEMPLATE;
            contextFleetTemplateOverride["iconType"] = string.Empty;
            contextFleetTemplateOverride["loot"] = string.Empty;
            contextFleetTemplateOverride["name"] = string.Empty;
            contextFleetTemplateOverride["nameContext"] = string.Empty;
            contextFleetTemplateOverride["description"] = string.Empty;
            contextFleetTemplateOverride["defeatedDescription"] = string.Empty;
            contextFleetTemplateOverride["missionKey"] = string.Empty;
            contextFleetTemplateOverride["generalLoot"] = string.Empty;
            contextFleetTemplateOverride["encounterType"] = string.Empty;
            contextFleetTemplateOverride["fleetType"] = ">!/static.fleetObject";
            contextFleetTemplateOverride["theme"] = ">!/fleetThemes.standard_resource_fleet_theme";
            contextFleetTemplateOverride["maxAssistingPlayer"] = 0;
            contextFleetTemplateOverride["victoryMessage"] = string.Empty;
            contextFleetTemplateOverride["findTargetOverride"] = string.Empty;
            #endregion FleetTemplate

            #region Empty Meta Fleet
            // Default meta fleet. Get on this map creates the nested nodes activity, health,
            // warpcooldown, jumpcooldown, cargo and map, all filled before the final Lock. Health
            // starts at 1 of 1, and both cooldowns show 1 elapsed of 1.
            ImmutableContextMap contextEmptyMetaFleetOverride = (ImmutableContextMap)Context.Root.Get("static.emptyMetaFleet", () => new ImmutableContextMap("emptyMetaFleet"));
            contextEmptyMetaFleetOverride["playerbattle"] = 0;
            contextEmptyMetaFleetOverride["playerId"] = "1";
            contextEmptyMetaFleetOverride["isLocalPlayer"] = 0;
            contextEmptyMetaFleetOverride["level"] = 0;
            contextEmptyMetaFleetOverride["typeName"] = string.Empty;
            contextEmptyMetaFleetOverride["player"] = string.Empty;
            contextEmptyMetaFleetOverride["playerLevel"] = 1;
            contextEmptyMetaFleetOverride["guardBase"] = "0";
            contextEmptyMetaFleetOverride["homePlanet"] = string.Empty;
            contextEmptyMetaFleetOverride["homeSector"] = -1;
            contextEmptyMetaFleetOverride["isInHomeSector"] = 0;
            contextEmptyMetaFleetOverride["allianceId"] = "0";
            contextEmptyMetaFleetOverride["allianceTag"] = "0";
            contextEmptyMetaFleetOverride["fleetType"] = string.Empty;
            contextEmptyMetaFleetOverride["battle.state"] = "none";
            Context currentData = contextEmptyMetaFleetOverride.Get("activity");
            currentData["rem"] = 0.0f;
            currentData["cur"] = 0.0f;
            currentData["show"] = 0.0f;
            contextEmptyMetaFleetOverride["timer.rem"] = -1.0f;
            contextEmptyMetaFleetOverride["name"] = string.Empty;
            currentData = contextEmptyMetaFleetOverride.Get("health");
            currentData["cur"] = 1.0f;
            currentData["max"] = 1.0f;
            currentData = contextEmptyMetaFleetOverride.Get("warpcooldown");
            currentData["rem"] = 0.0f;
            currentData["elapsed"] = 1.0f;
            currentData["duration"] = 1.0f;
            currentData = contextEmptyMetaFleetOverride.Get("jumpcooldown");
            currentData["rem"] = 0.0f;
            currentData["elapsed"] = 1.0f;
            currentData["duration"] = 1.0f;
            currentData = contextEmptyMetaFleetOverride.Get("cargo");
            currentData["cur"] = 0;
            currentData["max"] = 0;
            currentData["percent"] = 0;
            currentData = contextEmptyMetaFleetOverride.Get("map");
            currentData["visible"] = 0;
            currentData["isPlanet"] = 0;
            currentData["id"] = 0;
            // The escort field takes FleetEscortManager's empty escort value.
            contextEmptyMetaFleetOverride["escort"] = FleetEscortManager.EMPTY_ESCORT_CONTEXT;
            contextEmptyMetaFleetOverride["escortRemaining"] = 0;
            contextEmptyMetaFleetOverride["escortPinned"] = 0;
            contextEmptyMetaFleetOverride["aggressionState"] = -1;
            contextEmptyMetaFleetOverride["aggressionTarget"] = "unset";
            contextEmptyMetaFleetOverride["thief"] = 0;
            contextEmptyMetaFleetOverride["blackMarketDock"] = 0;
            contextEmptyMetaFleetOverride["blackMarketId"] = string.Empty;
            contextEmptyMetaFleetOverride["blackMarketType"] = string.Empty;
            contextEmptyMetaFleetOverride["flagshipType"] = string.Empty;
            // The redirect fields point at objects.EmptyHull, static.fleetAbilityComp and
            // static.fleetTemplate.
            contextEmptyMetaFleetOverride["flagshipTypeRedirect"] = ">/objects.EmptyHull";
            contextEmptyMetaFleetOverride["abilityCompType"] = string.Empty;
            contextEmptyMetaFleetOverride["abilityCompRedirect"] = ">/static.fleetAbilityComp";
            contextEmptyMetaFleetOverride["fleetTemplate"] = ">/static.fleetTemplate";
            contextEmptyMetaFleetOverride["modifiersEnabled"] = 0;
            contextEmptyMetaFleetOverride.Lock();
            #endregion Empty Meta Fleet

            #region Empty Combat Instance
            // A combat placeholder whose player and co-op leader both point at the empty meta
            // fleet.
            ImmutableContextMap emptyCombatInstance = (ImmutableContextMap)Context.Root.Get("static.emptyCombatInstance", () => new ImmutableContextMap("emptyCombatInstance"));
            emptyCombatInstance["numParticipants"] = 0;
            emptyCombatInstance["totalSlotsAvailable"] = 0;
            emptyCombatInstance["playerFleet"] = ">/static.emptyMetaFleet";
            emptyCombatInstance["coopLeader"] = ">/static.emptyMetaFleet";
            #endregion Empty Combat Instance

            #region Empty Modifier Context
            ImmutableContextMap emptyModifier = (ImmutableContextMap)Context.Root.Get("static.emptyModifier", () => new ImmutableContextMap("emptyModifier"));
            emptyModifier["rem"] = 0;
            emptyModifier["duration"] = 0;
            emptyModifier.Lock();
            #endregion Empty Modifier Context

            #region Empty Default Activity Context
            ImmutableContextMap emptyDefaultActivity = (ImmutableContextMap)Context.Root.Get("static.defaultActivity", () => new ImmutableContextMap("defaultActivity"));
            emptyDefaultActivity["Id"] = "None";
            emptyDefaultActivity["theme"] = ">!/static.defaultActivityTheme";
            emptyDefaultActivity.Lock();
            #endregion Empty Default Activity Context

            #region Empty Default Activity Theme Context
            Context emptyDefaultActivityTheme = Context.Root.Get("static.defaultActivityTheme", () => new PeakPlaySectorActivityThemeObjectContext("DEFAULT"));
            emptyDefaultActivityTheme[TYPE_KEY] = "DEFAULT";
            emptyDefaultActivityTheme["activityName"] = "[/s.peak_play_default_activity]";
            #endregion Empty Default Activity Theme Context

            #region Empty Timed Encounter
            ImmutableContextMap emptyTimedEncounter = (ImmutableContextMap)Context.Root.Get("static.emptyTimedEncounter", () => new ImmutableContextMap("emptyTimedEncounter"));
            emptyTimedEncounter["Id"] = -1;
            emptyTimedEncounter["lockAlliance"] = 0;
            emptyTimedEncounter["lockRelocate"] = 0;
            emptyTimedEncounter.Lock();
            #endregion Empty Timed Encounter

            #region Empty Civil War Encounter
            ImmutableContextMap emptyCivilWarEncounter = (ImmutableContextMap) Context.Root.Get("static.civilWarEncounter", () => new ImmutableContextMap("civilWarEncounter"));
            // Inherits the timed encounter defaults through _inherits and points its type at
            // objects.CIVIL_WAR_DEFAULT.
            emptyCivilWarEncounter["_inherits"] = ">!/static.emptyTimedEncounter";
            emptyCivilWarEncounter[TYPE_KEY] = ">!/objects.CIVIL_WAR_DEFAULT";
            emptyCivilWarEncounter.Lock();
            #endregion Empty Civil War Encounter

            #region Empty Modifier Value
            // Multipliers of 1 for time and cost, with empty description and type.
            ImmutableContextMap emptyModifierValue = (ImmutableContextMap) Context.Root.Get("static.emptyModifierValue", () => new ImmutableContextMap("emptyModifierValue"));
            emptyModifierValue["time"] = 1.0f;
            emptyModifierValue[COST_KEY] = 1.0f;
            emptyModifierValue["desc"] = string.Empty;
            emptyModifierValue["modType"] = string.Empty;
            emptyModifierValue.Lock();
            #endregion Empty Modifier Value

            #region Empty ModifierSubCat
            // The _default entry names static.emptyModifierValue.
            ImmutableContextMapWithDefault emptyModifierSubCat =
                (ImmutableContextMapWithDefault) Context.Root.Get("static.defaultModifierSubCat", () => new ImmutableContextMapWithDefault("defaultModifierSubCat"));
            emptyModifierSubCat["_default"] = ">!/static.emptyModifierValue";
            emptyModifierSubCat.Lock();
            #endregion Empty ModifierSubCat

            #region Empty Vip Rank
            ImmutableContextMapWithDefault emptyVipRank =
                (ImmutableContextMapWithDefault)Context.Root.Get("static.defaultVIPRank", () => new ImmutableContextMapWithDefault("defaultVIPRank"));
            emptyVipRank["name"] = string.Empty;
            emptyVipRank["rank"] = 0;
            emptyVipRank["points"] = 0;
            emptyVipRank["modGroups"] = ">!/static.emptyModifierValue";
            emptyVipRank.Lock();
            #endregion Empty Vip Rank

            #region Empty Escort
            ImmutableContextMap emptyEscort = (ImmutableContextMap) Context.Root.Get("static.emptyEscort", () => new ImmutableContextMap("emptyEscort"));
            // The field values come from FleetEscortManager.WriteDefaultsToContext before locking.
            FleetEscortManager.WriteDefaultsToContext(emptyEscort);
            emptyEscort.Lock();
            #endregion Empty Escort

            #region Empty Escort Status
            // Four escort status presets pair a state with isTarget. Only the target preset has
            // isTarget Yes, while the enemy preset shares the Target state with No.
            ImmutableContextMap emptyEscortStatus = (ImmutableContextMap) Context.Root.Get("static.emptyEscortStatus", () => new ImmutableContextMap("emptyEscortStatus"));
            emptyEscortStatus["state"] = (int)Escort.State.Empty;
            emptyEscortStatus["isTarget"] = (int)Escort.TargetCandidate.No;
            emptyEscortStatus.Lock();

            ImmutableContextMap escortTargetStatus = (ImmutableContextMap)Context.Root.Get("static.escortTargetStatus", () => new ImmutableContextMap("escortTargetStatus"));
            escortTargetStatus["state"] = (int)Escort.State.Target;
            escortTargetStatus["isTarget"] = (int)Escort.TargetCandidate.Yes;
            escortTargetStatus.Lock();

            ImmutableContextMap escortPendingStatus = (ImmutableContextMap)Context.Root.Get("static.escortPendingStatus", () => new ImmutableContextMap("escortPendingStatus"));
            escortPendingStatus["state"] = (int)Escort.State.Pending;
            escortPendingStatus["isTarget"] = (int)Escort.TargetCandidate.No;
            escortPendingStatus.Lock();

            ImmutableContextMap escortEnemyStatus = (ImmutableContextMap) Context.Root.Get("static.escortEnemyStatus", () => new ImmutableContextMap("escortEnemyStatus"));
            escortEnemyStatus["state"] = (int)Escort.State.Target;
            escortEnemyStatus["isTarget"] = (int)Escort.TargetCandidate.No;
            escortEnemyStatus.Lock();
            #endregion Empty Escort Status

            #region Empty Progress Process
            // The defaults come from ProgressProcess.WriteDefaultData; static.baseEncounterEvent
            // refers to this node for its warp gate counter.
            ImmutableContextMap emptyProcess = (ImmutableContextMap) Context.Root.Get("static.emptyProcess", () => new ImmutableContextMap("emptyProcess"));
            ProgressProcess.WriteDefaultData(emptyProcess);
            emptyProcess.Lock();
            #endregion Empty Progress Process

            #region Empty Alliance Rank Link
            ImmutableContextMap allianceRankLink = (ImmutableContextMap)Context.Root.Get("static.allianceRankLink", () => new ImmutableContextMap("allianceRankLink"));
            // The nested permissions map is created inside the rank link, and both are locked once
            // its stance is set.
            ImmutableContextMap permissions = (ImmutableContextMap)allianceRankLink.Get("permissions", () => new ImmutableContextMap("permissions"));
            permissions["stance"] = 0;
            allianceRankLink.Lock();
            permissions.Lock();
            #endregion Empty Alliance Rank Link

            #region Empty Base Enocunter Event
            ImmutableContextMap baseEncounter = (ImmutableContextMap)Context.Root.Get("static.baseEncounterEvent", () => new ImmutableContextMap("baseEncounterEvent"));
            baseEncounter["Id"] = "None";
            baseEncounter["warpGateClose"] = 0;
            baseEncounter["targetSector"] = 0;
            baseEncounter["warpGateCloseCounter"] = ">!/static.emptyProcess";
            baseEncounter.Lock();
            #endregion Empty Base Enocunter Event

            #endregion Context Setup
        }

        /// <summary>
        /// Requests the file and parses it as game data in OnDataLoaded. onCompleteCall, when
        /// given, runs after parsing, which is how LoadNextFile chains files. modifiers come from
        /// an operations file during A/B loads.
        /// </summary>
        public void LoadData(string url, MultiStageCallback onComplete, Call onCompleteCall = null, Dictionary<string, Func<object,object>> modifiers = null) {
            Singleton<DataManager>.Inst.Load(url,OnDataLoaded, url, onComplete,
                onCompleteCall, modifiers, false);
        }

        /// <summary>
        /// Same request, but flagged as locale data so that OnDataLoaded sends it to ParseGameText.
        /// </summary>
        public void LoadLocaleData(string url, MultiStageCallback onComplete, Call onCompleteCall = null, Dictionary<string, Func<object, object>> modifiers = null) {
            Singleton<DataManager>.Inst.Load(url, OnDataLoaded, url, onComplete, onCompleteCall, modifiers, true);
        }

        /// <summary>
        /// Decodes the bytes as text, deserializes them with MiniJSON into a dictionary, and parses
        /// that as game data or as strings. onComplete is disposed before onCompleteCall runs, so
        /// this file's stage ends before the next file in the chain is requested. A payload that is
        /// not a JSON object gives null, which both branches skip.
        /// </summary>
        private void OnDataLoaded(object data, string url, MultiStageCallback onComplete, Call onCompleteCall, Dictionary<string, Func<object, object>> modifiers, bool isLocaleData) {
            using (onComplete) {
                log.Info("Loading: Game state data: ", url);
                Dictionary<string, object> jsonData;
                using (MemoryStream stream = new MemoryStream(data as byte[])) {
                    using (TextReader reader = new StreamReader(stream)) {
                        jsonData = MiniJSON.Json.Deserialize(reader.ReadToEnd()) as Dictionary<string, object>;
                    }
                }
                if (isLocaleData) {
                    if (jsonData != null) {
                        ParseGameText(jsonData, modifiers);
                    }
                } else {
                    ParseData(jsonData, modifiers);
                }
                
                log.Info("Completed: Game state data: ", url);
            }
            if (onCompleteCall != null) {
                onCompleteCall.Process();
            }
        }

        /// <summary>
        /// For each test name and chosen variant in abTestConfigs, looks up the variant's file in
        /// the manifest table. If the test also lists "Ops", that operations file is loaded first
        /// and turned into modifiers applied while the variant file is parsed. Otherwise the
        /// variant file is parsed plainly. Unknown tests or variants are ignored, and each load
        /// gets its own child stage of onComplete.
        /// </summary>
        public void LoadABTestOverrides(Dictionary<string, string> abTestConfigs, MultiStageCallback onComplete) {
            using (onComplete) {
                foreach(KeyValuePair<string,string> config in abTestConfigs) {
                    if (mABTestOverrideFiles.ContainsKey(config.Key)) {
                        Dictionary<string, string> abtestData = mABTestOverrideFiles[config.Key];
                        if (abtestData.ContainsKey(config.Value)) {
                            string abDataToLoad = abtestData[config.Value];
                            if (abtestData.ContainsKey("Ops")) { 
                                string operationDataToLoad = abtestData["Ops"];   
                                log.Info("Loading: ", operationDataToLoad);
                                Singleton<DataManager>.Inst.Load(operationDataToLoad, OnABTestDataOperationsLoaded, abDataToLoad, onComplete.CreateChildCall(operationDataToLoad));
                            } else {
                                LoadData(abDataToLoad, onComplete.CreateChildCall(abDataToLoad));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds modifiers from the operations file, then parses the variant file with them under
        /// a child stage created from this one.
        /// </summary>
        private void OnABTestDataOperationsLoaded(object data, string abDataToLoad, MultiStageCallback onComplete) {
            using(onComplete) {
                Dictionary<string, Func<object, object>> modifiers = LoadModifiers(data as byte[]);
                
                LoadData(abDataToLoad, onComplete.CreateChildCall(abDataToLoad), null, modifiers);
            }
        }

        /// <summary>
        /// Builds value modifiers from an operations file. Under an "objects" property holding one
        /// object or an array, each object names a "type", a "command" and arguments. Example:
        /// {"objects":[{"type":"X","command":"Multiply","arg1":"1.5"}]} gives modifiers["X"], a
        /// multiply by 1.5. The key is matched against data values: ParseProperty,
        /// ParseIDAmountData and ParseGlobalVars apply it when a value equals "X". A repeated type
        /// makes Add throw.
        /// </summary>
        private Dictionary<string, Func<object, object>> LoadModifiers(byte[] data) {
            Dictionary<string, Func<object, object>> modifiers = new Dictionary<string, Func<object, object>>();
            using (MemoryStream stream = new MemoryStream(data)) {
                NewStreamReader streamReader = new NewStreamReader(stream);
                JsonReader jr = new NewJsonTextReader(streamReader);

                {
                    string type = null;
                    string command = null;
                    Dictionary<string, string> args = new Dictionary<string, string>();

                    // Reads one object up to its EndObject, reusing the outer type, command and
                    // args after clearing them. The command is handled once both type and command
                    // are known, and retried after each later property until arg1 has been read,
                    // so keys may come in any order. parsed stops further handling once a modifier
                    // has been added or rejected.
                    Action PopulateModifier = () => {
                        type = null;
                        command = null;
                        args.Clear();
                        bool parsed = false;

                        while (jr.TokenType != JsonToken.EndObject) {
                            if (!parsed && jr.TokenType == JsonToken.PropertyName) {
                                string key = jr.Value.ToString();
                                jr.Read();
                                if (jr.TokenType == JsonToken.String) {
                                    switch (key) {
                                        case TYPE_KEY:
                                            type = jr.Value.ToString();
                                            break;
                                        case "command":
                                            command = jr.Value.ToString();
                                            break;
                                        default:
                                            if (!args.ContainsKey(key)) {
                                                args.Add(key, jr.Value.ToString());
                                            }
                                            break;
                                    }
                                }
                                if (type != null && command != null) {
                                    switch (command) {      
                                        case "MultiplyAndRound":
                                            if (args.ContainsKey("arg1")) {
                                                float mult = 0;
                                                // arg1 is parsed with the invariant culture. An
                                                // unparseable value is logged and no modifier is
                                                // added for that type.
                                                if (float.TryParse(args["arg1"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mult)) {
                                                    modifiers.Add(type, ABTestDataModifier_MultiplyAndRound(mult));
                                                } else {
                                                    log.Error("Failed parsing modifier: ", type, ". Arg was not a valid float: ", args["arg1"]);
                                                }
                                                parsed = true;
                                            }
                                            break;
                                        case "Multiply":
                                            if (args.ContainsKey("arg1")) {
                                                float mult = 0;
                                                if (float.TryParse(args["arg1"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mult)) {
                                                    modifiers.Add(type, ABTestDataModifier_Multiply(mult));
                                                } else {
                                                    log.Error("Failed parsing modifier: ", type, ". Arg was not a valid float: ", args["arg1"]);
                                                }
                                                parsed = true;
                                            }
                                            break;
                                        default:
                                            // Unknown commands are logged, and the object's
                                            // remaining properties are then skipped.
                                            log.Error("Unknown modifier command: ", command);
                                            parsed = true;
                                            break;
                                    }
                                }
                            }
                            jr.Read();


                        }

                    };


                    while (jr.Read()) {

                        // Only an "objects" property matters; everything else in the file is read
                        // past.
                        if (jr.TokenType == JsonToken.PropertyName && jr.Value.ToString() == "objects") {
                            jr.Read();

                            if (jr.TokenType == JsonToken.StartObject) {
                                PopulateModifier();
                            } else if (jr.TokenType == JsonToken.StartArray) {
                                jr.Read();

                                // After PopulateModifier the reader sits on the object's
                                // EndObject, which the else branch steps past.
                                while (jr.TokenType != JsonToken.EndArray) {
                                    if (jr.TokenType == JsonToken.StartObject) {
                                        PopulateModifier();
                                    } else {
                                        jr.Read();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return modifiers;
        }

        /// <summary>
        /// Returns a function that multiplies and rounds to a whole number, keeping the input kind:
        /// a float gives a rounded float, an int gives an int, and anything else is parsed as text
        /// and returned as text. Mathf rounding sends halves to the even neighbour, so 7 * 1.5 =
        /// 10.5 gives 10 and "3" * 1.5 = "4.5" gives "4".
        /// </summary>
        private Func<object, object> ABTestDataModifier_MultiplyAndRound(float mult) {
            return delegate (object value) { 
                if (value is float) {
                    return Mathf.Round((float) value * mult);
                } else if (value is int) {
                    return Mathf.RoundToInt((int) value * mult);
                } else { 
                    return Mathf.Round(float.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture) * mult).ToString(System.Globalization.CultureInfo.InvariantCulture); 
                }
            };
        }

        /// <summary>
        /// Like the rounding variant, but floats and text keep their fractions while ints are still
        /// rounded. 3 * 0.5 = 1.5 gives 2, 3.0f gives 1.5f, and "2.5" * 2 gives "5".
        /// </summary>
        private Func<object, object> ABTestDataModifier_Multiply(float mult) {
            return delegate (object value) {
                if (value is float) {
                    return (float) value * mult ;
                } else if (value is int) {
                    return Mathf.RoundToInt((int) value * mult);
                } else {
                    return (float.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture) * mult).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            };
        }

        /// <summary>
        /// Normalises a section so callers can loop over it. A missing key gives an empty list, a
        /// list is returned as is, and a single value is wrapped, so a JSON file may give either
        /// one object or an array.
        /// </summary>
        private List<object> GetObjectList(Dictionary<string, object> data, string key) {
            if (!data.ContainsKey(key)) {
                return new List<object>();
            }
            object list = data[key];
            if (list is List<object>) {
                return list as List<object>;
            }
            return new List<object> { list };

        }

        /// <summary>
        /// Dispatches each recognised section under the file's "root" object to a parser, along
        /// with the factory for new nodes, the context prefix they go under, and the field naming
        /// each entry. A null document is skipped, but a document without a "root" object throws.
        /// Sections absent from a file are left alone, so each file can carry any subset of them.
        /// </summary>
        private void ParseData(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {

            if (data == null) {
                return;
            }

            Dictionary<string, object> root = data["root"] as Dictionary<string, object>;
            if (root.ContainsKey("objects")) {
                // Game objects go under objects.<type>, with CreateObject choosing the context
                // class from each entry's tag.
                this.ParseObjects(CreateObject, GetObjectList(root, "objects"), modifiers, "objects", TYPE_KEY);
                
            }
            if (root.ContainsKey("damage.matrix")) {
                this.ParseDamageMatrix("damage.matrix", GetObjectList(root, "damage.matrix"), modifiers);
            }
            if (root.ContainsKey("global.vars")) {
                this.ParseGlobalVars("global.vars", GetObjectList(root, "global.vars"), modifiers);
            }
            if (root.ContainsKey("dialog.messagebox")) {
                this.ParseObjects(CreateDialogObject, GetObjectList(root, "dialog.messagebox"), modifiers, "dialog.messagebox", "id");
            }
            if (root.ContainsKey("dialog.coinStoreMsg")) {
                this.ParseObjects(CreateDialogObject, GetObjectList(root, "dialog.coinStoreMsg"), modifiers, "dialog.coinStoreMsg", "id");
            }
            if (root.ContainsKey("dialog.bragMessages")) {
                this.ParseObjects(CreateDialogObject, GetObjectList(root, "dialog.bragMessages"), modifiers, "dialog.bragMessages", "id");
            }
            if (root.ContainsKey("dialog.stats")) {
                this.ParseObjects(CreateDialogStatsObject, GetObjectList(root, "dialog.stats"), modifiers, "dialog.stats", "tag");
            }
            if (root.ContainsKey("dialog.statsCategories")) {
                this.ParseObjects(CreateStatsCategoryObject, GetObjectList(root, "dialog.statsCategories"), modifiers, "dialog.statsCategories", "key");
            }
            if (root.ContainsKey("eventfactions")) {
                this.ParseObjects(CreateObject, GetObjectList(root, "eventfactions"), modifiers, "eventfactions", TYPE_KEY);
            }
            if (root.ContainsKey("missions")) {
                this.ParseMissions(GetObjectList(root, "missions"), modifiers);
            }
            if (root.ContainsKey("coinStorePackVis")) {
                // Here and in several cases below, the JSON section name differs from the context
                // prefix: coinStorePackVis goes to dialog.coinStorePackVis.
                this.ParseObjects(CreateCoinStorePackVisObject, GetObjectList(root, "coinStorePackVis"), modifiers, "dialog.coinStorePackVis", TYPE_KEY);
            }
			
            if (root.ContainsKey("coinStoreSaleTheme")) {
                this.ParseObjects(CreateCoinStoreThemeObject, GetObjectList(root, "coinStoreSaleTheme"), modifiers, "dialog.coinStoreSaleTheme", TYPE_KEY);
            }
            if (root.ContainsKey("coinStoreSaleNotificationTheme")) {
                this.ParseObjects(CreateCoinStoreNotificationThemeObject, GetObjectList(root, "coinStoreSaleNotificationTheme"), modifiers,
                    "dialog.coinStoreSaleNotificationTheme", TYPE_KEY);
            }
            if (root.ContainsKey("firstWeekRetentionTheme")) {
                this.ParseObjects(CreateFirstWeekRetentionThemeObject, GetObjectList(root, "firstWeekRetentionTheme"), modifiers,
                    "dialog.firstWeekRetentionTheme", TYPE_KEY);
            }
            if (root.ContainsKey("civilWarPrizeTheme")) {
                this.ParseObjects(CreateCivilWarPrizeThemeObject, GetObjectList(root, "civilWarPrizeTheme"), modifiers,
                    "dialog.civilWarPrizeTheme", TYPE_KEY);
            }
            if (root.ContainsKey("civilWarPrizeTextTheme")) {
                this.ParseObjects(CreateTypeObjectContext<CivilWarPrizeTextThemeObjectContext>, GetObjectList(root, "civilWarPrizeTextTheme"), modifiers,
                    "dialog.civilWarPrizeTextTheme", TYPE_KEY);
            }
            if (root.ContainsKey("metaEscalationTextThemes")) {
                this.ParseObjects(CreateTypeObjectContext<MetaEscalationTextThemeObjectContext>, GetObjectList(root, "metaEscalationTextThemes"), modifiers,
                    "themes.metaEscalation.textThemes", TYPE_KEY);
            }
            if (root.ContainsKey("metaEscalationPhaseThemes")) {
                this.ParseObjects(CreateTypeObjectContext<MetaEscalationTextThemeObjectContext>, GetObjectList(root, "metaEscalationPhaseThemes"), modifiers,
                    "themes.metaEscalation.phaseThemes", TYPE_KEY);
            }
            if (root.ContainsKey("saleTags")) {
                this.ParseObjects(CreateSaleTagThemeObject, GetObjectList(root, "saleTags"), modifiers, "dialog.saleTagThemes", TYPE_KEY);
            }
            if (root.ContainsKey("marketItemTheme")) {
                this.ParseObjects(CreateItemMarketItemThemeObject, GetObjectList(root, "marketItemTheme"), modifiers, "dialog.marketItemTheme", TYPE_KEY);
            }
            if (root.ContainsKey("marketItemPurchTheme")) {
                this.ParseObjects(CreateItemMarketItemPurchasedThemeObject, GetObjectList(root, "marketItemPurchTheme"), modifiers, "dialog.marketItemPurchTheme", TYPE_KEY);
            }
            if (root.ContainsKey("consumableCostTheme")) {
                this.ParseObjects(CreateItemConsumableCostThemeObject, GetObjectList(root, "consumableCostTheme"), modifiers, "dialog.consumableCostTheme", TYPE_KEY);
            }
            if (root.ContainsKey("marketCategoryThemes")) {
                this.ParseObjects(CreateItemMarketCategoryThemeObject, GetObjectList(root, "marketCategoryThemes"), modifiers, "dialog.marketCategoryThemes", TYPE_KEY);
            }
            if (root.ContainsKey("missionItems")) {
                this.ParseObjects(CreateMissionItemObject, GetObjectList(root, "missionItems"), modifiers, "missionItems", ITEM_ARRAY_KEY);
            }
            if (root.ContainsKey("levels")) {
                this.ParseObjects(CreateLevelObject, GetObjectList(root, "levels"), modifiers, "gamelevels", "level");
            }
            if (root.ContainsKey("fleetlevels")) {
                this.ParseObjects(CreateLevelObject, GetObjectList(root, "fleetlevels"), modifiers, "fleetlevels", "level");
            }
            if (root.ContainsKey("thresholds")) {
                // Thresholds are a single object parsed straight into attackThresholds, not a list
                // of entries.
                this.ParseObject(Context.Root.Get("attackThresholds"), "attackThresholds", root["thresholds"] as Dictionary<string, object>, modifiers);
            }
            if (root.ContainsKey("attackableFleetLevel")) {
                // Each row is keyed by its playerFleetMaxLevel value and read later by
                // ParseAttackableFleetLevels.
                this.ParseObjects(CreateAttackableFleetLevelObject, GetObjectList(root, "attackableFleetLevel"), modifiers, "attackThresholds.attackableFleetLevel", "playerFleetMaxLevel");
            }
            if (root.ContainsKey("loot")) {
                ParseLoot(Context.Root.Get("lootTables"), root["loot"] as Dictionary<string, object>, modifiers);
            }
            if (root.ContainsKey("lootTableProperties")) {
                ParseLootProperties(Context.Root.Get("lootTables"), GetObjectList(root, "lootTableProperties"), modifiers);
            }
            if (root.ContainsKey("boxloot")) {
                // Box contents are checked against boxes already under objects, which "objects"
                // above fills first, so the boxes must come from this file or an earlier one.
                ParseMysteryBoxLoot(root["boxloot"] as Dictionary<string, object>, modifiers);
            }
            if (root.ContainsKey("prize")) {
                ParsePrizes("prizes", root["prize"] as Dictionary<string, object>, modifiers);
            }
            if (root.ContainsKey("scriptTriggers")) {
                ParseScriptTriggers("scriptTriggers", root["scriptTriggers"] as List<object>, modifiers);
            }
            // Timed sales are parsed twice: once generically into objects.<type>, then by
            // ParseTimedSaleData for the fields derived from their ship strings.
            if (root.ContainsKey("timedSales")) {
                List<object> timedSales = GetObjectList(root, "timedSales");
                ParseObjects(CreateTimedSalesObject, timedSales, modifiers, "objects", TYPE_KEY);
                ParseTimedSaleData("objects", timedSales, modifiers);
            }
            if (root.ContainsKey("rarities")) {
                this.ParseObjects(CreateRarityObject, GetObjectList(root, "rarities"), modifiers, "rarities", "level");
            }
            if (root.ContainsKey("factions")) {
                this.ParseObjects(CreateFactionObject, GetObjectList(root, "factions"), modifiers, "factions", "id");
            }
            if (root.ContainsKey("categories")) {
                this.ParseObjects(CreateCategoryObject, GetObjectList(root, "categories"), modifiers, "categories", "id");
            }
            if (root.ContainsKey("researchCategories")) {
                this.ParseObjects(CreateResearchCategoryObject, GetObjectList(root, "researchCategories"), modifiers, "researchCategories", "id");
            }
            if (root.ContainsKey("peakPlaySectorActivityTheme")) {
                this.ParseObjects(CreatePeakPlaySectorActivityThemeObjectContext, GetObjectList(root, "peakPlaySectorActivityTheme"), modifiers, "dialog.peakPlaySectorActivityTheme", TYPE_KEY);
            }
            if (root.ContainsKey("peakPlayLootDescription")) {
                this.ParseObjects(CreatePeakPlayLootDescriptionObjectContext, GetObjectList(root, "peakPlayLootDescription"), modifiers, "dialog.peakPlayLootDescription", TYPE_KEY);
            }
            if (root.ContainsKey("peakPlayLootType")) {
                this.ParseObjects(CreatePeakPlayLootTypeObjectContext, GetObjectList(root, "peakPlayLootType"), modifiers, "dialog.peakPlayLootType", TYPE_KEY);
            }
            if (root.ContainsKey("fleetTheme")) {
                // fleetTheme, fleetIcon and fleetDefaultOverride share the fleetThemes prefix. An
                // entry whose type already exists from one of the others is merged into that node,
                // and only the first of them creates it, with its own class.
                this.ParseObjects(CreateFleetThemeTypeObjectContext, GetObjectList(root, "fleetTheme"), modifiers, "fleetThemes", TYPE_KEY);
            }
            if (root.ContainsKey("fleetIcon")) {
                this.ParseObjects(CreateFleetIconTypeObjectContext, GetObjectList(root, "fleetIcon"), modifiers, "fleetThemes", TYPE_KEY);
            }
            if (root.ContainsKey("fleetDefaultOverride")) {
                this.ParseObjects(CreateFleetOverrideTypeObjectContext, GetObjectList(root, "fleetDefaultOverride"), modifiers, "fleetThemes", TYPE_KEY);
            }
            if (root.ContainsKey("releaseNoteTheme")) {
                this.ParseObjects(CreateReleaseNoteThemeTypeObjectContext, GetObjectList(root, "releaseNoteTheme"), modifiers, "dialog.releaseNoteTheme", TYPE_KEY);
            }
            if (root.ContainsKey("maintNotifTheme")) {
                // CreateTypeObjectContext builds nodes with the parameterless constructor and
                // ignores the entry's id.
                this.ParseObjects(CreateTypeObjectContext<MaintenanceNotificationThemeObjectContext>, GetObjectList(root, "maintNotifTheme"), modifiers, "themes.maint.notif", TYPE_KEY);
            }
            if (root.ContainsKey("maintPopupTheme")) {
                this.ParseObjects(CreateTypeObjectContext<MaintenancePopupThemeObjectContext>, GetObjectList(root, "maintPopupTheme"), modifiers, "themes.maint.popup", TYPE_KEY);
            }
            if (root.ContainsKey("eventCurrency")) {
                this.ParseObjects(CreateTypeObjectContext<EventCurrencyObjectContext>, GetObjectList(root, "eventCurrency"), modifiers, "themes.evt.currencies", TYPE_KEY);
            }
            if (root.ContainsKey("eventImageTheme")) {
                this.ParseObjects(CreateTypeObjectContext<EventImageThemeObjectContext>, GetObjectList(root, "eventImageTheme"), modifiers, "themes.evt.imageThemes", TYPE_KEY);
            }
            if (root.ContainsKey("eventTextTheme")) {
                this.ParseObjects(CreateTypeObjectContext<EventTextThemeObjectContext>, GetObjectList(root, "eventTextTheme"), modifiers, "themes.evt.textThemes", TYPE_KEY);
            }
            if (root.ContainsKey("eventSoundThemes")) {
                this.ParseObjects(CreateTypeObjectContext<EventSoundThemeObjectContext>, GetObjectList(root, "eventSoundThemes"), modifiers, "themes.evt.soundThemes", TYPE_KEY);
            }
            if (root.ContainsKey("eventPrizeSubheading")) {
                this.ParseObjects(CreateTypeObjectContext<NameObjectContext>, GetObjectList(root, "eventPrizeSubheading"), modifiers, "themes.evt.prizeSubheadings", TYPE_KEY);
            }
            if (root.ContainsKey("eventPrizeGroupDescription")) {
                this.ParseObjects(CreateTypeObjectContext<DescriptionObjectContext>, GetObjectList(root, "eventPrizeGroupDescription"), modifiers, "themes.evt.prizeGroupDescriptions", TYPE_KEY);
            }
            if (root.ContainsKey("eventInfoPopup")) {
                this.ParseObjects(CreateTypeObjectContext<EventInfoPopupObjectContext>, GetObjectList(root, "eventInfoPopup"), modifiers, "themes.evt.infoPopups", TYPE_KEY);
            }
            if (root.ContainsKey("engagementImg")) {
                this.ParseObjects(CreateEngagementImageThemeObjectContext, GetObjectList(root, "engagementImg"), modifiers, "dialog.engagementImageTheme", TYPE_KEY);
            }
            if (root.ContainsKey("engagementTxt")) {
                this.ParseObjects(CreateEngagementTextThemeObjectContext, GetObjectList(root, "engagementTxt"), modifiers, "dialog.engagementTextTheme", TYPE_KEY);
            }
            if (root.ContainsKey("itemTitle")) {
                this.ParseObjects(CreateItemTitleObject, GetObjectList(root, "itemTitle"), modifiers, "dialog.itemTitle", TYPE_KEY);
            }
            if (root.ContainsKey("itemPackDescription")) {
                this.ParseObjects(CreateItemPackDescriptionObject, GetObjectList(root, "itemPackDescription"), modifiers, "dialog.itemPackDescription", TYPE_KEY);
            }
            if (root.ContainsKey("storePages")) {
                this.ParseObjects(CreateTypeObjectContext<StorePageObjectContext>, GetObjectList(root, "storePages"), modifiers, "dialog.storePages", TYPE_KEY);
            }
            if (root.ContainsKey("damageTypes")) {
                this.ParseObjects(CreateTypeObjectContext<DamageTypeObjectContext>, GetObjectList(root, "damageTypes"), modifiers, "damageTypes", TYPE_KEY);
            }
        }

        //Timed Sales have and store a list of components and ships as a string of key pairs,
        //  this just populates all of the needed data in a way that's easier to then iterate over
        private void ParseTimedSaleData(string rootPath, List<object> data, Dictionary<string, Func<object, object>> modifiers) {
            // Ship strings are read from the keys ship0, ship1 and so on, up to the first missing
            // or null key. Each has an optional "<count>*" prefix; without one, or with '*' first,
            // the entry counts as 1. Only ship0 is split further. Example: ship0
            // "3*HullA,T1:GunX,T2:GunY" gives shipCount 3, leadShip ">!/objects.HullA" and
            // equippedList "GunX,GunY".
            string shipKey = "ship";
            StringBuilder keyBuilder = new StringBuilder(shipKey, shipKey.Length + 1);

            foreach (object obj in data) {
                Dictionary<string, object> dataNode = (Dictionary<string, object>)obj;
                // type must be present; it is trimmed and validated like other ids.
                string type = ((string)dataNode[TYPE_KEY]).Trim();
                GameState.ValidateKey(type);
                Context saleContext = CreateTimedSalesObject(dataNode, Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(rootPath).Append('.').Append(type).ToString(), TYPE_KEY);
                keyBuilder.Length = shipKey.Length;
                int totalShipCount = 0;
                // Parse for the first ship format Ship_Na,La*Ch:Cl -> "ship" or "ship1" where Na is the name, La is the level, Ch is the cost and Cl is the value to totalShips in a context
                // Parse for the remander of the ships Ship_Na,La*Ch:Cl... -> "ship2" or "ship3" or "ship4":
                {
                    object shipData;
                    // keyBuilder holds "ship" with the index appended, and its length is cut back
                    // to four after each pass.
                    for (int i = 0; dataNode.TryGetValue(keyBuilder.Append(i).ToString(), out shipData) && shipData != null; i++) {
                        string shipString = shipData.ToString().Trim();
                        if (shipString.Length > 0) {
                            int starIndex = shipString.IndexOf('*');
                            int stringStart = starIndex + 1;

                            // Parse the first ship item
                            if (starIndex > 0) {
                                // The count prefix must be an integer or Int32.Parse throws.
                                totalShipCount += Int32.Parse(shipString.Substring(0, starIndex));
                            } else {
                                totalShipCount++;
                                stringStart = 0;
                            }

                            // Parse the leadShip and equipped items
                            if (i == 0) {
                                int comma = shipString.IndexOf(',');
                                // ship0 must contain a comma; without one IndexOf returns -1 and
                                // Substring throws. An equipped part without ':' is kept whole.
                                saleContext["leadShip"] = OBJECT_REFERENCE + "." + shipString.Substring(stringStart, comma - stringStart);
                                string[] equippedItemKeys = shipString.Substring(comma + 1).Split(',');
                                for (int j = 0; j < equippedItemKeys.Length; j++) {
                                    equippedItemKeys[j] = equippedItemKeys[j].Substring(equippedItemKeys[j].IndexOf(':') + 1);
                                }
                                saleContext["equippedList"] = string.Join(",", equippedItemKeys);
                            }
                        }
                        keyBuilder.Length = shipKey.Length;
                    }
                }

                // Create the total ship count data
                saleContext["shipCount"] = totalShipCount;
            }
        }

        /// <summary>
        /// Creates or updates a ScriptTriggerObjectContext for each trigger whose "enabled" value
        /// parses as true. Disabled triggers are not created at all, and an "enabled" value that
        /// bool.Parse rejects throws. minVersion and maxVersion are written after the generic
        /// parse, from the raw entry, defaulting to 0 and int.MaxValue.
        /// </summary>
        private void ParseScriptTriggers(string rootPath, List<object> data, Dictionary<string, Func<object, object>> modifiers) {
            Context scriptTriggerContext = Context.Root.Get(rootPath);
            foreach (object obj in data) {
                Dictionary<string, object> dataNode = (Dictionary<string, object>)obj;
                bool isEnabled = bool.Parse(dataNode["enabled"].ToString());
                if (isEnabled) {
                    string typeName = (string)dataNode[TYPE_KEY];
                    GameState.ValidateKey(typeName);
                    ParseObject(scriptTriggerContext.Get(typeName, () => new ScriptTriggerObjectContext(typeName)), typeName, dataNode, modifiers);

                    Context newContext = scriptTriggerContext.Get(typeName);
                    newContext["minVersion"] = dataNode.GetValueOrElse("minVersion", 0);
                    newContext["maxVersion"] = dataNode.GetValueOrElse("maxVersion", int.MaxValue);
                }
            }
        }

        /// <summary>
        /// Each key under "prize" is a group holding a list of prizes. Each prize node, keyed by
        /// its "index", is created with an empty subHeading and with maxClaim and numPerClaim at 1,
        /// which the entry's own fields may then override. "index" and "instanceType" are required,
        /// and instanceType is rewritten after the generic parse into a reference to that object.
        /// </summary>
        private void ParsePrizes(string rootPath, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            Context prizeContext = Context.Root.Get(rootPath);
            foreach (KeyValuePair<string, object> kvp in data) {
                GameState.ValidateKey(kvp.Key);
                Context prizesContext = prizeContext.Get(kvp.Key);
                string basePath = rootPath + "." + kvp.Key;
                foreach (Dictionary<string, object> individualPrizes in kvp.Value as List<object>) {
                    string prizeIndex = individualPrizes["index"].ToString();
                    Context prize = prizesContext.Get(prizeIndex, () => {
                        PrizeObjectContext newPrize = new PrizeObjectContext(prizeIndex);
                        newPrize["subHeading"] = string.Empty;
                        newPrize["maxClaim"] = 1;
                        newPrize["numPerClaim"] = 1;
                        return newPrize;
                    });
                    ParseObject(prize, basePath + "." + prizeIndex, individualPrizes, modifiers);
                    string instanceType = individualPrizes["instanceType"].ToString();
                    prize["instanceType"] = OBJECT_REFERENCE + "." + instanceType;
                }
            }
        }

        /// <summary>
        /// Rebuilds the contents list of each named box that exists under objects with tag
        /// MysteryBox; other keys are ignored. The contents are cleared first. Then each item type
        /// that exists under objects is added once, in first-seen order. Example: items A, B, A and
        /// a missing Z give contents A, B.
        /// </summary>
        private void ParseMysteryBoxLoot(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            Context objectContext = Context.Root.Get("objects");

            foreach (KeyValuePair<string, object> kvp in data) {
                // do not parse mystery boxes for admin panel
                Context dataContext = objectContext.Exists(kvp.Key) as Context;
                if (dataContext!=null && dataContext.GetValueOrElse("tag",string.Empty)==TAG_MYSTERY_BOX && 
                    dataContext.GetValueOrElse("adminPanelBox", 0)==0)
                {
                    ContextList contentsContext = (ContextList) dataContext.Get("contents", () => new ContextList("contents"));
                    contentsContext.ClearData("CLEARALL");

                    // group items so we don't add the same item to a box twice
                    List<object> boxLootItems = (List<object>) kvp.Value;
                    List<string> itemPaths = new List<string>(boxLootItems.Count);
                    foreach (object element in boxLootItems) {
                        Dictionary<string, object> boxLootData = (Dictionary<string, object>) element;
                        string type = (string)boxLootData[TYPE_KEY];                        
                        if (!itemPaths.Contains(type)) {
                            if (objectContext.Exists(type) != null) {
                                itemPaths.Add(type);
                            }
                        }
                    }

                    // add items paths to mystery box contents
                    foreach(string path in itemPaths) {
                        contentsContext["NEW"] = OBJECT_REFERENCE + "." + path;
                    }
                }
            }
        }

        /// <summary>
        /// Creates or updates a LootObjectContext for each table under lootTables; the value may be
        /// a list of items or a single item object. Type, tag and rarity are reset on each load.
        /// rootPath, iconName, tableTitle and the two int flags get defaults only when absent, so
        /// values from ParseLootProperties survive in either load order. Items are appended, so
        /// loading the same table twice extends its list.
        /// </summary>
        private void ParseLoot(Context rootContext, Dictionary<string, object> data, Dictionary<string, Func<object,object>> modifiers) {
            foreach (KeyValuePair<string, object> kvp in data) {
                GameState.ValidateKey(kvp.Key);
                Context contextNode = rootContext.Get(kvp.Key, () => new LootObjectContext(kvp.Key));
                List<object> items = kvp.Value as List<object>;
                if (items == null && kvp.Value is Dictionary<string, object>) {
                    items = new List<object>();
                    items.Add(kvp.Value);
                }
                contextNode[TYPE_KEY] = kvp.Key;
                contextNode["tag"] = TAG_LOOT_TABLE;
                contextNode["rarity"] = 0;

                string rootPath;
                // A table named T with no rootPath gets "dialog/blueprint/T".
                if (!contextNode.TryGetValue(ROOT_PATH_KEY, out rootPath) || string.IsNullOrEmpty(rootPath)) {
                    contextNode[ROOT_PATH_KEY] = "dialog/blueprint/" + kvp.Key;
                }

                // setup properties that can be overriden by loot table properties
                string iconName;
                if (!contextNode.TryGetValue("iconName", out iconName)) {
                    contextNode["iconName"] = string.Empty;                    
                }

                string tableTitle;                
                if (!contextNode.TryGetValue("tableTitle", out tableTitle)) {
                    contextNode["tableTitle"] = string.Empty;
                }

                int minimumProgressRequired;
                if (!contextNode.TryGetValue("minimumProgressRequired", out minimumProgressRequired)) {
                    contextNode["minimumProgressRequired"] = 0;
                }

                int isForLootTableOverride;
                if (!contextNode.TryGetValue("isForLootTableOverride", out isForLootTableOverride)) {
                    contextNode["isForLootTableOverride"] = 0;
                }

                Context itemList = contextNode.Get("items", () => new ContextList("items"));
                foreach (object obj in items) {
                    Dictionary<string, object> objectData = obj as Dictionary<string, object>;
                    string s = objectData[TYPE_KEY] as string;
                    // Each item stores a reference to its object, version bounds defaulting to 0
                    // and int.MaxValue, a tier defaulting to 0, and a category only when one is
                    // given.
                    Context newContext = itemList.Get("NEW", () => new LootItemObjectContext(s));
                    newContext[TYPE_KEY] = ">!/objects." + s;
                    newContext["minVersion"] = objectData.GetAsTypeOrElse("minVersion", 0);
                    newContext["maxVersion"] = objectData.GetAsTypeOrElse("maxVersion", int.MaxValue);
                    newContext["tier"] = objectData.GetAsTypeOrElse("tier", 0);
                    string category = objectData.GetAsTypeOrElse("category", string.Empty);
                    if (!string.IsNullOrEmpty(category)) {
                        newContext["category"] = category;
                    }
                }                
            }
        }

        /// <summary>
        /// Overrides the five display fields of named loot tables, keeping the current value of any
        /// field the entry omits. A table not loaded yet is created here, so ParseLoot later finds
        /// these values. Entries without a type are skipped.
        /// </summary>
        private void ParseLootProperties(Context rootContext, List<object> data, Dictionary<string, Func<object,object>> modifiers) {
            foreach (object obj in data) {
                Dictionary<string, object> subData = obj as Dictionary<string, object>;
                if (subData != null) {
                    string name = subData.GetAsTypeOrElse(TYPE_KEY, string.Empty);
                    if (!string.IsNullOrEmpty(name)) {
                        GameState.ValidateKey(name);
                        Context contextNode = rootContext.Get(name, () => new LootObjectContext(name));
                        contextNode["minimumProgressRequired"] = subData.GetAsTypeOrElse("minimumProgressRequired", contextNode.GetValueOrElse("minimumProgressRequired", 0));
                        contextNode["isForLootTableOverride"] = subData.GetAsTypeOrElse("isForLootTableOverride", contextNode.GetValueOrElse("isForLootTableOverride", 0));
                        contextNode["tableTitle"] = subData.GetAsTypeOrElse("tableTitle", contextNode.GetValueOrElse("tableTitle", string.Empty));
                        contextNode["iconName"] = subData.GetAsTypeOrElse("iconName", contextNode.GetValueOrElse("iconName", string.Empty));
                        contextNode[ROOT_PATH_KEY] = subData.GetAsTypeOrElse(ROOT_PATH_KEY, contextNode.GetValueOrElse(ROOT_PATH_KEY, string.Empty));
                    }
                }
            }
        }

        /// <summary>
        /// Creates the node for a new object, picking its context class from "tag" and writing
        /// defaults that the following ParseObject call may overwrite with the entry's own fields.
        /// The factory passed to Get runs only when the path is missing, which ParseObjects has
        /// already checked.
        /// </summary>
        private Context CreateObject(Dictionary<string, object> data, string contextPath, string idKey) {

            object tagValue = null;

            if (data.TryGetValue("tag", out tagValue)) {
                Context newObject;
                string tag = tagValue as string;
                string name = data[idKey] as string;

                switch (tag) {
                    case TAG_FLEETTEMPLATE :
                        newObject = new FleetTemplateObjectContext(name);
                        break;
                    case TAG_FLEET:
                        newObject = new FleetObjectContext(name);
                        break;
                    case TAG_HULL:
                        newObject = new HullObjectContext(name);
                        // consumableContext points at the shared static.consumable instance set up
                        // in InitStaticContextData.
                        newObject["consumableContext"] = ">!/static.consumable";
                        newObject["intenalSlotsCount"] = 0;
                        break;
                    case TAG_TURRET_INFO:
                        newObject = new TurretObjectContext(name);
                        break;
                    case TAG_RESOURCE:
                        newObject = new ResourceObjectContext(name);
                        newObject["instance"] = ">!/static.resource";
                        // Resources get an instance link to static.resource and a finalItemType
                        // pointing at themselves.
                        newObject["finalItemType"] = OBJECT_REFERENCE + "." + name;
                        break;
                    case TAG_BLUEPRINT:
                        newObject = new BlueprintObjectContext(name);
                        
                        // The completed item is named by the blueprint's type minus its first four
                        // characters, so a blueprint "abcdFoo" completes ">!/objects.Foo". A name
                        // shorter than four characters makes Substring throw.
                        string completedItemValue = OBJECT_REFERENCE + "." + name.Substring(4);                        
                        newObject["completedItem"] = completedItemValue;
                        //Hack to make it simpler for generic fields that use finalItemType
                        newObject["finalItemType"] = completedItemValue;

                        object blueprintType;
                        //get the blueprintType to assign the string for use with casting objects and research objects
                        data.TryGetValue("blueprintType", out blueprintType); //object must have field so don't bother checking return value
                        // blueprintType must be present and at least 23 characters long, because
                        // four characters from offset 19 become blueprintTypeStr.
                        newObject["blueprintTypeStr"] = blueprintType.ToString().Substring(19, 4);
                        newObject["instance"] = ">!/static.blueprint";
                        break;
                    case TAG_PERSISTENT_COMPONENT:
                    case TAG_COMPONENT:
                        // Components get a specialised context class chosen by the first four
                        // characters of their type name; other names get the plain
                        // ComponentObjectContext.
                        if (name.StartsWith("SHI_"))
                        {
                            newObject = new ShieldComponentObjectContext(name);
                        }
                        else if (name.StartsWith("ARM_"))
                        {
                            newObject = new ArmorComponentObjectContext(name);
                        }
                        else if (name.StartsWith("TAC_"))
                        {
                            newObject = new BoostComponentObjectContext(name);
                        }
                        else if (name.StartsWith("JMP_"))
                        {
                            newObject = new JumpComponentObjectContext(name);
                        }
                        else
                        {
                            newObject = new ComponentObjectContext(name);
                        }
                        // Components start with no copies equipped or free and point finalItemType
                        // and completedItem at themselves.
                        newObject["consumableContext"] = ">!/static.consumable";
                        newObject["numEquipped"] = 0;
                        newObject["numFree"] = 0;
                        newObject["finalItemType"] = OBJECT_REFERENCE + "." + name;
                        newObject["completedItem"] = OBJECT_REFERENCE + "." + name;
                        // Persistent components get invCategory "Persistent" when none is set yet,
                        // and a max of 100.
                        if (tag == TAG_PERSISTENT_COMPONENT) {
                            if (string.IsNullOrEmpty(newObject.GetValueOrElse("invCategory", string.Empty))) {
                                newObject["invCategory"] = "Persistent";
                            }
                            newObject["max"] = 100;
                        }
                        break;
                    case TAG_TECH:
                        newObject = new TechObjectContext(name);
                        break;
                    case TAG_PERSISTENT_WEAPON:
                        newObject = new PersistentWeaponObjectContext(name);
                        newObject["consumableContext"] = ">!/static.consumable";
                        newObject["numEquipped"] = 0;
                        newObject["numFree"] = 0;
                        newObject["finalItemType"] = OBJECT_REFERENCE + "." + name;
                        newObject["completedItem"] = OBJECT_REFERENCE + "." + name;    
                        newObject["max"] = 100;
                        if (string.IsNullOrEmpty(newObject.GetValueOrElse("invCategory", string.Empty))) {
                            newObject["invCategory"] = "Persistent";
                        }
                        break;
                    case TAG_WEAPON:
                        newObject = new WeaponObjectContext(name);                    
                        ((WeaponObjectContext)newObject)["consumableContext"] = ">!/static.consumable";        
                        break;
                    case TAG_DESTROY_CARGO_EVENT:
                    case TAG_NPC_ATTACK_BASE_EVENT:
                        newObject = new EventObjectContext(name);
                        newObject["hasFactionSelector"] = 0;
                        break;
                    case TAG_CIVIL_WAR_EVENT:
                        newObject = new CivilWarObjectContext(name);
                        break;
                    case TAG_BOOKMARK:
                    case TAG_MODULE:
                    case TAG_SHIP_FACTORY:
                    case TAG_REPAIR_YARD:
                    case TAG_OUTPOST:
                    case TAG_RESEARCH:
                    case TAG_WORKSHOP:
                        newObject = new ModuleObjectContext(name);
                        if(tag != TAG_BOOKMARK) { // bookmarks can froggyback of the Module tag. it gives them everything we want, except for max modules. so we just make sure it isn't set to 1 as it might have been before
                            newObject["max"] = 1;
                        }
                        break;
                    case TAG_GOLD_MINE:
                        newObject = new CommerceModuleObjectContext(name);
                        newObject["max"] = 1;
                        break;
                    case TAG_PRODUCTION:
                        newObject = new ProductionObjectContext(name);
                        newObject["max"] = 1;
                        break;
                    case TAG_TIMED_SALE:
                        newObject = new TimedSaleObjectContext(name);
                        break;
                    case TAG_DEPENDENCY:
                        newObject = new DependencyObjectContext(name);
                        newObject["cur"] = 0;
                        newObject["cb"] = 0;
                        break;
                    case TAG_CONSUMABLE:
                        newObject = new ConsumableObjectContext(name);
                        newObject["description"] = "[description@finalItemType]";
                        break;
                    case TAG_RECIPE:
                        newObject = new RecipeObjectContext(name);
                        break;
                    case TAG_MYSTERY_BOX:
                        newObject = new MysteryBoxObjectContext(name);
                        newObject["cur"] = 0;        
                        newObject["contentsTitleNormal"] = "[/s.mystery_box_contents_title]";
                        newObject["contentsTitleWithSubtitles"] = "[/s.mystery_box_contents_title_with_subtitles]";
                        newObject["contentsAlwaysSubtitle"] = "[/s.mystery_box_will_contain]";
                        newObject["contentsFirstGroupSubtitle"] = "[/s.mystery_box_first_group_title]";
                        newObject["contentsRemainingGroupSubtitle"] = "[/s.mystery_box_remaining_group_title]";
                        break;
                    case TAG_SHIP_TEMPLATE_DEFINITION:
                        newObject = new ShipTemplateDefObjectContext(name);
                        break;
                    case TAG_RETENTION_REWARD:
                        newObject = new FWRRewardObjectContext(name);
                        break;
                    case TAG_MODIFIER:
                        newObject = new ModifierObjectContext(name);
                        break;
                    case TAG_STACKING_BONUS:
                        newObject = new StackingBonusesObjectContext(name);
                        break;
                    default:
                        //everything else has no special context, just use context map
                        newObject = new ContextMap(name);
                        break;
                }

                return Context.Root.Get(contextPath, () => newObject);
            } else {
                // Without a tag no class can be chosen, so Get returns the existing or default
                // node for the path.
                return Context.Root.Get(contextPath);
            }
        }

        /// <summary>
        /// Like the factories below, wraps Context.Root.Get with a constructor that runs only if
        /// the path is new, naming the node by the entry's id field.
        /// </summary>
        private Context CreateStatsCategoryObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new StatCategoryObject(data[idKey] as string));
        }

        private Context CreateDialogStatsObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ContextStaticStringList(data[idKey] as string, "row", 1));
        }

        private Context CreateLevelObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new LevelObjectContext(data[idKey] as string));
        }

        private Context CreateAttackableFleetLevelObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new AttackableFleetLevelContext(data[idKey] as string));
        }

        private Context CreateMissionItemObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new MissionItemObjectContext(data[idKey] as string));
        }

        private Context CreateDialogObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new DialogObjectContext(data[idKey] as string));
        }

        private Context CreateRarityObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new RarityObjectContext(data[idKey] as string));
        }

        private Context CreateFactionObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new FactionObjectContext(data[idKey] as string));
        }

        private Context CreateCategoryObject(Dictionary<string, object> data, string contextPath, string idKey) {
            // New categories start with an empty typeDescription.
            return Context.Root.Get(contextPath, () => {
                CategoryObjectContext category = new CategoryObjectContext(data[idKey] as string);
                category["typeDescription"] = string.Empty;
                return category;
            });
        }

        private Context CreateResearchCategoryObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ResearchCategoryObjectContext(data[idKey] as string));
        }

        private Context CreateTimedSalesObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new TimedSaleObjectContext(data[idKey] as string));
        }

        private Context CreateCoinStorePackVisObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new CoinStorePackVisualObjectContext(data[idKey] as string));
        }

        private Context CreateCoinStoreThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new CoinStoreSaleThemeObjectContext(data[idKey] as string));
        }

        private Context CreateSaleTagThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new SaleTagThemeObjectContext(data[idKey] as string));
        }

        private Context CreateItemMarketItemThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ItemMarketItemThemeObjectContext(data[idKey] as string));
        }

        private Context CreateItemMarketItemPurchasedThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ItemMarketItemPurchasedThemeObjectContext(data[idKey] as string));
        }

        private Context CreateItemTitleObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ItemTitleObjectContext(data[idKey] as string));
        }
        private Context CreateItemPackDescriptionObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ItemPackDescriptionObjectContext(data[idKey] as string));
        }

        private Context CreateItemConsumableCostThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ConsumableCostThemeObjectContext(data[idKey] as string));
        }

        private Context CreateItemMarketCategoryThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ItemMarketCategoryThemeObjectContext(data[idKey] as string));
        }

        private Context CreateCoinStoreNotificationThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            // New notification themes start with an empty title, description and timerDescription.
            return Context.Root.Get(contextPath, () => {
                CoinStoreNotificationThemeObjectContext theme = new CoinStoreNotificationThemeObjectContext(data[idKey] as string);
                theme["title"] = string.Empty;
                theme["description"] = string.Empty;
                theme["timerDescription"] = string.Empty;
                return theme;
            });
        }

        private Context CreateFirstWeekRetentionThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new FirstWeekRetetionThemeObjectContext(data[idKey] as string));
        }

        private Context CreateCivilWarPrizeThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new CivilWarPrizeThemeObjectContext(data[idKey] as string));
        }

        private Context CreateCivilWarPrizeTextThemeObject(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new CivilWarPrizeTextThemeObjectContext(data[idKey] as string));
        }

        private Context CreatePeakPlaySectorActivityThemeObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new PeakPlaySectorActivityThemeObjectContext(data[idKey] as string));
        }

        private Context CreatePeakPlayLootDescriptionObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new PeakPlayLootDescriptionThemeObjectContext(data[idKey] as string));
        }

        private Context CreatePeakPlayLootTypeObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new PeakPlayLootTypeThemeObjectContext(data[idKey] as string));
        }

        private Context CreateFleetThemeTypeObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new FleetThemeObjectContext(data[idKey] as string));
        }

        private Context CreateFleetIconTypeObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new FleetIconObjectContext(data[idKey] as string));
        }

        private Context CreateFleetOverrideTypeObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new FleetOverrideDefaultObjectContext(data[idKey] as string));
        }

        /// <summary>
        /// Ignores data and idKey; the node is built with T's parameterless constructor.
        /// </summary>
        private Context CreateTypeObjectContext<T>(Dictionary<string, object> data, string contextPath, string idKey) where T : ObjectContext, new() {
            return Context.Root.Get(contextPath, () => new T());
        }

        private Context CreateReleaseNoteThemeTypeObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new ReleaseNoteTypeThemeObjectContext(data[idKey] as string));
        }

        private Context CreateEngagementImageThemeObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new EngagementImageThemeObjectContext(data[idKey] as string));
        }

        private Context CreateEngagementTextThemeObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new EngagementTextThemeObjectContext(data[idKey] as string));
        }

        private Context CreateStorePageObjectContext(Dictionary<string, object> data, string contextPath, string idKey) {
            return Context.Root.Get(contextPath, () => new EngagementTextThemeObjectContext(data[idKey] as string));
        }

        /// <summary>
        /// Logs keys that are not made only of letters, digits, '_' and '-', but does not stop
        /// parsing, so an invalid key is still used in the context path. A null key makes
        /// Regex.IsMatch throw ArgumentNullException.
        /// </summary>
        public static void ValidateKey(string key) {
            if (!ID_KEY_VALIDATION.IsMatch(key)) {
                string error = "Invalid format of key. Alpha Numeric, underscores and dashes only: " + key;
                log.Error(error);
            }

        }

        /// <summary>
        /// Stores each text entry under s.&lt;key&gt;. In values that contain '[', characters above
        /// code 127 are dropped while inside a bracketed span and kept elsewhere, and ASCII is
        /// always kept. Example: "[abé] é" becomes "[ab] é". empty_str is set on each call, so it
        /// exists even if no file defines it.
        /// </summary>
        private void ParseGameText(Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            Context stringContext = Context.Root.Get("s", () => new global::Game.Data.StringsContext("s"));
            stringContext["empty_str"] = string.Empty;
            
            foreach (KeyValuePair<string, object> kvp in data) {

                GameState.ValidateKey(kvp.Key);

                string original = kvp.Value.ToString();
                if (original.IndexOf('[') != -1) {
                    StringBuilder sb = Lib.Core.Utils.StringUtil.EmptyStringBuilder;
                    bool skip = false;
                    for (int i = 0; i < original.Length; i++) {
                        if (original[i] == '[') {
                            skip = true;
                        }
                        if (original[i] == ']') {
                            skip = false;
                        }

                        // The ']' resets skip before this test, and the bracket characters
                        // themselves are ASCII, so both brackets survive.
                        if (!skip || original[i] <= 127) {
                            sb.Append(original[i]);
                        }
                    }

                    stringContext[kvp.Key] = sb.ToString();
                } else {
                    stringContext[kvp.Key] = original;
                }
            }
        }

        /// <summary>
        /// Parses a list of entries into nodes at &lt;contextPrefix&gt;.&lt;id&gt;. A missing node
        /// is created by onNew after "objectorder" is added to the entry, counting from 0 within
        /// this call. An existing node, from this or an earlier file, keeps its first order and is
        /// updated in place. Nodes implementing IParseCustom then receive the raw entry as well.
        /// </summary>
        private void ParseObjects(Func<Dictionary<string, object>, string, string, Context> onNew, 
            List<object> data, Dictionary<string, Func<object, object>> modifiers, 
            string contextPrefix = "objects", string idKey = "type")
        {

            int order = 0;
            foreach (object obj in data) {
                Dictionary<string, object> currentData = obj as Dictionary<string, object>;
                // The id field must exist and be a string; surrounding spaces are trimmed.
                string type = (currentData[idKey] as string).Trim();

                ValidateKey(type);

                string contextPath = contextPrefix + "." + type;
                contextPath = contextPath.Trim();
                Context contextNode = Context.Root.Exists(contextPath)as Context;
                if (contextNode == null) {
                    // The incoming entry is modified here, so it must not already contain
                    // "objectorder", or Add throws.
                    currentData.Add("objectorder", order++);
                    contextNode = onNew.Invoke(currentData, contextPath, idKey);
                }
                
                ParseObject(contextNode, contextPath, currentData, modifiers);
                contextNode["cb"] = 0;   // show it on the catalogue

                if (contextNode is global::Game.Data.GameState.IParseCustom) {
                    ((global::Game.Data.GameState.IParseCustom)contextNode).CustomParse(currentData, modifiers);
                }
            }
        }

        /// <summary>
        /// Copies one entry's properties onto a node. A property whose value is a dictionary
        /// containing "item" is routed by name to the cost, repair, refund, dependency or
        /// damage-type parsers. Any other property goes to ParseProperty as trimmed text, and the
        /// tag also feeds ProcessTagProperty first. Clearing dependsOn up front makes a
        /// redefinition replace the list rather than extend it.
        /// </summary>
        private void ParseObject(Context context, string key, Dictionary<string, object> obj, Dictionary<string, Func<object, object>> modifiers)
        {
            if (obj.ContainsKey(DEPENDSON_KEY))
            {
                context[DEPENDSON_KEY] = string.Empty;
            }
            
            foreach(KeyValuePair<string, object> prop in obj)
            {
                Dictionary<string, object> propData = prop.Value as Dictionary<string, object>;
                if (propData != null && propData.ContainsKey(ITEM_ARRAY_KEY)) {
                    
                    switch (prop.Key)
                    {
                        case COST_KEY:
                            {
                                // Builds the discount path from the tag. Module tags above level 1
                                // add ".upgrade", recipes ".craft", and objects with a techType
                                // ".research<techType>", followed by ".<costSubCats>" or ".NONE".
                                // A recipe without costSubCats gives "/modifiers.craft.NONE", and
                                // an entry with no tag keeps "/modifiers". Module tags require a
                                // "level" field.
                                string discountValue = "/modifiers";
                                if (obj.ContainsKey("tag"))
                                {
                                    string tagValue = obj["tag"].ToString();
                                    if (BaseController.IsModuleTag(tagValue) && obj["level"].ToString() != "1")
                                    {
                                        discountValue += ".upgrade";
                                    }
                                    else if (tagValue == TAG_RECIPE)
                                    {
                                        discountValue += ".craft";
                                    }
                                    else if (obj.ContainsKey("techType"))
                                    {
                                        discountValue += ".research" + obj["techType"].ToString();
                                    }

                                    if (obj.ContainsKey("costSubCats"))
                                    {
                                        discountValue += "." + obj["costSubCats"].ToString();
                                    }
                                    else
                                    {
                                        discountValue += ".NONE";
                                    }
                                }
                                context["discount"] = discountValue;
                                // A new cost node starts with Time 0 and carries the discount
                                // path.
                                ParseIDAmountData<int>(context, key, GetObjectList(propData, ITEM_ARRAY_KEY), COST_KEY, modifiers, () => { var newCostContext = new CostMulContext(COST_KEY, discountValue); newCostContext["Time"] = 0; return newCostContext; });
                            }
                            continue;
                        case REPAIR_KEY:
                            ParseIDAmountData<int>(context, key, GetObjectList(propData, ITEM_ARRAY_KEY), REPAIR_KEY, modifiers, () => new TimeOnlyCostContext(REPAIR_KEY));
                            continue;
                        case REFUND_KEY:
                            ParseIDAmountData<int>(context, key, GetObjectList(propData, ITEM_ARRAY_KEY), REFUND_KEY, modifiers, () => new CostContext(REFUND_KEY));
                            continue;
                        case DEPENDSON_KEY:
                            AddToDependencyList(context, key, GetObjectList(propData, ITEM_ARRAY_KEY), modifiers);
                            continue;
                        default:
                            if (DAMAGE_TYPE_KEYS.Contains(prop.Key))
                            {
                                ParseIDAmountData<float>(context, key, GetObjectList(propData, ITEM_ARRAY_KEY), prop.Key, modifiers, () => new DamageTypeContext(key));
                                continue;
                            }
                            break;
                    }
                }
                // The tag value is passed, so ProcessTagProperty can add tagged objects such as
                // weapons to their lists.
                if (prop.Key == "tag") {
                    // Handled before ParseProperty stores the tag, so a Weapon entry joins the
                    // weapon list on each parse.
                    ProcessTagProperty(prop.Value.ToString().Trim(), obj, modifiers);
                }
                ParseProperty(context, key, prop.Key, prop.Value.ToString().Trim(), obj, modifiers);
            }
        }

        private void ParseIDAmountData<T>(Context context, string rootKey, List<object> data, string type, Dictionary<string, Func<object, object>> modifiers, Func<Context> newNodeFunction) {

            foreach (object obj in data) {

                Dictionary<string, object> currentData = obj as Dictionary<string, object>;
                string id = currentData[ID_KEY].ToString();
                string amount = currentData[AMOUNT_KEY].ToString();

                Context costContext = context.Get(type, newNodeFunction);
                if (modifiers != null && modifiers.ContainsKey(amount)) {
                    amount = Convert.ToString(modifiers[amount].Invoke(costContext.GetValueOrElse(id, 0)), System.Globalization.CultureInfo.InvariantCulture);
                }
                try {
                    // Conversion uses the invariant culture. A FormatException, such as "1.5" for
                    // an int, is rethrown naming the amount, id and object.
                    costContext[id] = (T) Convert.ChangeType(amount, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                } catch (FormatException) {
                    throw new Exception(string.Format("Failed parsing \"{0}\" for key {1} in object {2}", amount, id, rootKey));
                }
            }
        }

        /// <summary>
        /// Missions are stored at the path missions.&lt;missionId&gt;.&lt;enableVersion&gt;, so the
        /// same mission with two enable versions gives two nodes. Unlike ParseObjects, this does
        /// not reset cb.
        /// </summary>
        private void ParseMissions(List<object> data, Dictionary<string, Func<object, object>> modifiers) {
            int order = 0;
            foreach (object obj in data) {
                Dictionary<string, object> currentData = obj as Dictionary<string, object>;
                string type = (currentData["missionId"] as string).Trim();

                GameState.ValidateKey(type);

                string missionName = type + "." + currentData["enableVersion"];
                string contextPath = "missions." + missionName;
                contextPath = contextPath.Trim();
                Context contextNode = Context.Root.Exists(contextPath) as Context;
                if (contextNode == null) {
                    currentData.Add("objectorder", order++);

                    contextNode = Context.Root.Get(contextPath, () => new MissionObjectContext(missionName));
                }

                ParseObject(contextNode, contextPath, currentData, modifiers);
                
                if (contextNode is global::Game.Data.GameState.IParseCustom) {
                    ((global::Game.Data.GameState.IParseCustom)contextNode).CustomParse(currentData, modifiers);
                }
            }
        }

        /// <summary>
        /// Appends "objects.&lt;id&gt;" for each item to the comma-separated dependsOn field. The
        /// duplicate check is a text search of the whole list, so adding "Gun" twice gives one
        /// entry.
        /// </summary>
        private void AddToDependencyList(Context context, string rootKey, List<object> data, Dictionary<string, Func<object, object>> modifiers)
        {
            foreach (object obj in data)
            {
                string value = (obj as Dictionary<string, object>)[ID_KEY].ToString();
                string list = context[DEPENDSON_KEY] as string;
                int index = -1;
                if (list == null || list.Length == 0)
                {
                    list = string.Empty;
                }
                else
                {
                    index = list.IndexOf(value);
                }

                if (index < 0)
                {
                    if (list.Length > 0)
                    {
                        list += ",";
                    }
                    list += OBJECT_PREFIX+value;
                    context[DEPENDSON_KEY] = list;
                }

            }
        }

        /// <summary>
        /// Weapon entries are added to the weapon list; Module and other tags do nothing here.
        /// </summary>
        private void ProcessTagProperty(string tag, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            switch (tag) {
                case TAG_WEAPON:
                    AddToList(WEAPON_LIST_KEY, data);
                    break;
                case TAG_MODULE:
                    break;
            }
        }

        /// <summary>
        /// Appends "&lt;parent&gt;&lt;type&gt;" to the comma list at the root-level listKey, but
        /// only for entries that have a descriptor and whose type text is not already in the list.
        /// The parent defaults to "objects.".
        /// </summary>
        private void AddToList(string listKey, Dictionary<string, object> obj, string objParentPath = "") {
            if (objParentPath.Length == 0) {
                objParentPath = OBJECT_PREFIX;
            }
            string value = obj[TYPE_KEY].ToString();
            string list = Context.Root[listKey] as string;
            int index = -1;
            if (list == null || list.Length == 0) {
                list = string.Empty;
            } else {
                index = list.IndexOf(value);
            }

            if (index < 0 && obj.ContainsKey(DESCRIPTOR_KEY)) {
                if (list.Length > 0) {
                    list += ",";
                }

                list += (objParentPath + value);
                Context.Root[listKey] = list;
            }
        }

        /// <summary>
        /// Stores one property. A modifier keyed by the value text is applied first to the stored
        /// value, or to the text itself when nothing is stored, so a stored 100 with a 1.5 Multiply
        /// becomes "150". Some keys become references or paths. The rest are typed by list
        /// membership, checking yes/no, bool, float and int in that order, else kept as text.
        /// </summary>
        private void ParseProperty(Context context, string key, string prop, string propValue, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            if (modifiers != null && modifiers.ContainsKey(propValue)) {
                //May need extra handling for different types but string/int/float cast should happen automatically
                propValue = Convert.ToString(modifiers[propValue].Invoke(context.GetValueOrElse(prop, propValue)), System.Globalization.CultureInfo.InvariantCulture);
            }

            switch (prop) {
                case UPGRADES_TO_KEY:
                    string newValue = OBJECT_REFERENCE + "." + propValue;
                    context[prop] = newValue;
                    break;
                case UPGRADE_STATS:
                    string upgradeStatsValue = UPGRADE_STATS_REFERENCE + "." + propValue;
                    context[prop] = upgradeStatsValue;
                    break;
                case GENERIC_STATS:
                    context[prop] = propValue;
                    break;
                // The descriptor text is not stored as given; GenerateExtraFields turns it into
                // rootPath and file paths.
                case DESCRIPTOR_KEY :
                    GenerateExtraFields(context, key, propValue, data, modifiers);
                    break;
                case ROTATED_DESCRIPTOR_KEY:
                    context[ROTATED_DESCRIPTOR_KEY] = propValue + "/" + DESCRIPTOR_NAME;
                    break;
                case WEAPON_BOOST_DAMAGE_MATRIX:
                    context[prop] = ">!/damage.matrix." + propValue;
                    break;
                case SHOW_META_KEY:
                    // "type:N" gives fleetShowType "type" and fleetShowTarget N, and plain "type"
                    // gives target 0. N must be an integer or int.Parse throws, and parts after a
                    // second ':' are ignored. An empty value writes nothing.
                    if (propValue.Length > 0) {
                        if (propValue.Contains(":")) {
                            string[] index = propValue.Split(':');
                            if (index.Length > 1) {
                                context["fleetShowTarget"] = int.Parse(index[1]);
                                context["fleetShowType"] = index[0];
                            }
                        } else {
                            context["fleetShowTarget"] = 0;
                            context["fleetShowType"] = propValue;
                        }
                    }
                    break;
                case BOOST_TYPE_KEY:
                    string boostTypeValue = OBJECT_REFERENCE + "." + propValue;
                    context[BOOST_TYPE_KEY] = boostTypeValue;
                    break;
                default:
                    //Check here if this is a skip prop
                    if (Array.IndexOf(ObjectContext.ignoreKeys, prop) >= 0) {
                        break;
                    }
                    if (Array.IndexOf(mYNKeysDictionary, prop) >= 0) {
                        string[] yesNoValues = { "no", "yes" };  // this array is shared between yes no bool variables.
                            // Matching is exact and case-sensitive, so "Yes" fails, is logged, and
                            // leaves the previous value.
                            int value = Array.IndexOf(yesNoValues, propValue);
                            if (value == -1) {
                                string errorString = string.Format("Failed to Y/N bool key value. Key=\"{0}\", Property=\"{1}\", Property Value=\"{2}\"", key, prop, propValue);
                                log.Error(errorString);
                            } else {
                                context[prop] = value;
                            }
                    } else if (Array.IndexOf(mBoolKeysDictionary, prop) >= 0) {
                        bool value = false;
                        if (!bool.TryParse(propValue, out value)) {
                            string errorString = string.Format("Failed to parse bool key value. Key=\"{0}\", Property=\"{1}\", Property Value=\"{2}\"", key, prop, propValue);
                            log.Error(errorString);
                        } else {
                            context[prop] = (value ? 1 : 0);
                        }
                    } else if (Array.IndexOf(mFloatKeysDictionary, prop) >= 0) {
                        float value = 0;
                        if (!float.TryParse(propValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) {
                            string errorString = string.Format("Failed to parse float key value. Key=\"{0}\", Property=\"{1}\", Property Value=\"{2}\"", key, prop, propValue);
                            log.Error(errorString);
                        } else {
                            context[prop] = value;
                        }
                    } else if (Array.IndexOf(mIntKeysDictionary, prop) >= 0) {
                        int value = 0;
                        if (!int.TryParse(propValue, out value)) {
                            string errorString = string.Format("Failed to parse int key value. Key=\"{0}\", Property=\"{1}\", Property Value=\"{2}\"", key, prop, propValue);
                            log.Error(errorString);
                        } else {
                            context[prop] = value;
                        }
                    } else {
                        //otherwise just put the string value in
                        context[prop] = propValue;
                    }
                    
                    break;
            }
        }

        private void LoadAdditonalFieldsToContext(Context context, string rootKey, string propValue, KeyValuePair<string, string>[] fields) {
            string dirPath = propValue + "/";
            foreach (KeyValuePair<string, string> kvp in fields) {
                context[kvp.Key] = dirPath + kvp.Value;
            }
        }

        /// <summary>
        /// Expands a descriptor directory into paths: rootPath keeps the directory, "descriptor"
        /// becomes its descriptor.txt, and the tag adds type-specific files and icon names.
        /// Example: "module/refinery" on a Module gives layoutslotmap
        /// "module/refinery/layoutslotmap.txt", iconSprite "module_refinery_icon",
        /// blueprinticonSprite "module_refinery_iconbp" and largeIconSprite "refinery_largeicon".
        /// The tag is read from the same entry.
        /// </summary>
        private void GenerateExtraFields(Context context, string rootKey, string propValue, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            context[ROOT_PATH_KEY] = propValue;          
            LoadAdditonalFieldsToContext(context, rootKey, propValue, EXTRA_FIELDS);
            context["cur"] = 0;

            if (data.ContainsKey("tag")) {
                string tag = data["tag"].ToString();
                switch (tag) {
                    case TAG_HULL:
                        GenerateTypePropertyData(context, rootKey, propValue, data, HULL_DATA_PROPERTIES, modifiers);
                        AddNGUIAtlasData(context, "uigame", propValue, true);
                        break;
                    case TAG_WEAPON:
                        GenerateTypePropertyData(context, rootKey, propValue, data, WEAPON_DATA_PROPERTIES, modifiers);
                        AddNGUIAtlasData(context, "uiequip", propValue, false);
                        break;
                    case TAG_PERSISTENT_COMPONENT:
                    case TAG_COMPONENT:
                        GenerateTypePropertyData(context, rootKey, propValue, data, COMPONENT_DATA_PROPERTIES, modifiers);
                        AddNGUIAtlasData(context, "uiequip", propValue, false);
                        break;
                    case TAG_TECH :
                        GenerateTechData(context, rootKey, data, modifiers);
                        break;
                    case TAG_MODULE:
                    case TAG_MINEFIELD:
                    case TAG_SHIP_FACTORY:
                    case TAG_REPAIR_YARD:
                    case TAG_PRODUCTION:
                    case TAG_OUTPOST:
                    case TAG_GOLD_MINE:
                    case TAG_RESEARCH:
                    case TAG_WORKSHOP:
                        GenerateModuleData(context, rootKey, propValue, data, modifiers);
                        AddNGUIAtlasData(context, "uigame", propValue,false);
                        AddLargeNGUIAtlasData(context, tag, propValue);
                        break;
                }
            }
        }

        /// <summary>
        /// Icon names come from the descriptor with '/' turned into '_'. The mini icon is
        /// "&lt;name&gt;_miniicon" only when hasMiniIcon is set, as for hulls; otherwise it reuses
        /// the normal icon name. The blueprint icon appends "bp" to the icon name.
        /// </summary>
        private void AddNGUIAtlasData(Context context, string atlasName, string descriptorValue, bool hasMiniIcon) {
            context[ICON_ATLAS] = @"data/ngui/GameAtlas_" + atlasName + ".prefab";
            StringBuilder sb = new StringBuilder(descriptorValue).Replace('/', '_');
            string miniiconID = sb.ToString() + "_miniicon";
            sb.Append("_icon");
            string iconID = sb.ToString();
            context[ICON_SPRITE] = iconID;
            //hack spike that may need to be redone, hope that there will never be a separate blueprinticon
            sb.Append("bp");
            context[BLUEPRINT_ICON_SPRITE] = sb.ToString();
            if (hasMiniIcon) {
                context[ICON_MINI_SPRITE] = miniiconID;
            }else {
                context[ICON_MINI_SPRITE] = iconID;
            }

        }

        /// <summary>
        /// The large icon drops "module/" from the descriptor before converting slashes. Its atlas
        /// path is named by the tag, e.g. "UIAssets/Atlas/modules/Module.prefab".
        /// </summary>
        private void AddLargeNGUIAtlasData(Context context, string tag, string descriptorValue) {
            context[LARGE_ICON_ATLAS] = "UIAssets/Atlas/modules/" + tag + ".prefab";
            StringBuilder sb = new StringBuilder(descriptorValue).Replace("module/", string.Empty).Replace('/', '_');
            string largeIconID = sb.ToString();

            context[LARGE_ICON_SPRITE] = sb.Empty().Append(largeIconID).Append("_largeicon").ToString();

        }

        /// <summary>
        /// Adds the type's descriptor files and, when the entry has a level, a level icon path such
        /// as "ui/common/levelnums/level3.txt".
        /// </summary>
        private void GenerateTypePropertyData(Context context, string rootKey, string propValue, Dictionary<string, object> data,
            KeyValuePair<string, string>[] fields, Dictionary<string, Func<object, object>> modifiers) {
            // Loads the field set passed in for this object's type.
            LoadAdditonalFieldsToContext(context, rootKey, propValue, fields);

            if (data.ContainsKey("level")) {
                context[LEVELICON_KEY] = "ui/common/levelnums/level" + data["level"] + ".txt";                
            }
            
            GenerateDependencyList(context, rootKey, data, modifiers);
        }
        private void GenerateTechData(Context context, string rootKey, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
            GenerateDependencyList(context, rootKey, data, modifiers);
            if (data.ContainsKey("level")) {
                context[LEVELICON_KEY] = "ui/common/levelnums/level" + data["level"] + ".txt";                
            }
        }
        /// <summary>
        /// rootKey is the node's context path, so its last segment is the type: "objects.Refinery"
        /// writes objects.dialog.edit.modules.Refinery.type = "&gt;!/objects.Refinery".
        /// </summary>
        private void GenerateModuleData(Context context, string rootKey, string propValue, Dictionary<string, object> data,
    Dictionary<string, Func<object, object>> modifiers) {
            // Setup building purchase state
            string type = rootKey.Substring(rootKey.LastIndexOf('.') + 1);
            Context.Root[string.Format("objects.dialog.edit.modules.{0}.type", type)] = ">!/" + rootKey;

            GenerateTypePropertyData(context, rootKey, propValue, data, MODULE_DATA_PROPERTIES, modifiers);
        }

        private void GenerateDependencyList(Context context, string rootKey, Dictionary<string, object> data, Dictionary<string, Func<object, object>> modifiers) {
        }

        /// <summary>
        /// Parses damage.matrix.&lt;category&gt; entries. A category with '_' after its first
        /// character overrides the base named by the text before the first '_'. Once both exist,
        /// the override gets "&lt;field&gt;_diffBase" for each field, the absolute difference
        /// rounded to two decimals: base "a" with x 1.0 and override "a_b" with x 1.25 give
        /// x_diffBase 0.25. The base must be parsed earlier; otherwise an error is logged.
        /// </summary>
        private void ParseDamageMatrix(string rootKey, List<object> data, Dictionary<string, Func<object, object>> modifiers) {

            foreach (object obj in data) {
                Dictionary<string, object> currentData = obj as Dictionary<string, object>;
                string type = currentData["category"] as string;

                GameState.ValidateKey(type);

                string contextPath = rootKey + "." + type;
                ParseObject(Context.Root.Get(contextPath), contextPath, currentData, modifiers);

                int midx = type.IndexOf('_');
                if (midx > 0) {
                    Context matrixRoot = Context.Root.Get("damage.matrix");
                    string baseCategory = type.Substring(0, midx);
                    bool hasBase = false, hasOverride = false;
                    foreach (string entry in matrixRoot.Keys) {
                        if (entry == baseCategory) {
                            hasBase = true;
                        } else if (entry == type) {
                            hasOverride = true;
                        }
                    }
                    if (hasBase && hasOverride) {
                        Context baseData = matrixRoot.Get(baseCategory);
                        Context overrideData = matrixRoot.Get(type);
                        // Keys are copied first because the loop adds _diffBase keys to the same
                        // node; a field missing on either side counts as 0.
                        List<string> keys = new List<string>(overrideData.Keys);
                        foreach (string key in keys) {
                            if (key == "category") {
                                continue;
                            }
                            object oVal = overrideData[key];
                            object bVal = baseData[key];
                            float oD = oVal == null ? 0f : float.Parse(oVal.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                            float bD = bVal == null ? 0f : float.Parse(bVal.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                            string diff = (oD - bD).ToString("0.00");
                            overrideData[key + "_diffBase"] = Mathf.Abs(float.Parse(diff));
                        }
                    } else {
                        string errorString;
                        if (!hasBase && hasOverride) {
                            errorString = string.Format("Missing base damagematrix entry \"{0}\" expected from override damagematrix \"{1}\"", baseCategory, type);
                        } else {
                            errorString = string.Format("Attempted override of damage matrix failed with category: {0}, BaseDM: {1} (Exists: {2}), OverrideDM: {3} (Exists: {4})", type, baseCategory, hasBase, type, hasOverride);
                        }
                        log.Error(errorString);
                    }
                }
            }
        }

        /// <summary>
        /// Stores each {key, value} pair under global.vars as a float, after applying any modifier
        /// keyed by the value text to the stored value, default 0. Text that does not parse stores
        /// 0, since TryParse sets numValue to 0 on failure.
        /// </summary>
        private void ParseGlobalVars(string rootKey, List<object> data, Dictionary<string, Func<object, object>> modifiers) {
            Context globalVarContainer = Context.Root.Get(rootKey);
            foreach (object obj in data) {
                Dictionary<string, object> currentData = obj as Dictionary<string, object>;
                string varKey = currentData["key"] as string;

                GameState.ValidateKey(varKey);

                string varValue = currentData["value"].ToString();
                if (modifiers != null && modifiers.ContainsKey(varValue)) {
                    varValue = Convert.ToString(modifiers[varValue].Invoke(globalVarContainer.GetValueOrElse(varKey, 0)), System.Globalization.CultureInfo.InvariantCulture);
                }
                float numValue = 0;
                if (float.TryParse(varValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numValue)) {
                    globalVarContainer[varKey] = numValue;
                } else {
                    globalVarContainer[varKey] = numValue;
                }
            }
        }

        /// <summary>
        /// Recomputes coin prices after any A/B overrides, so they use the final Time costs.
        /// </summary>
        public void SetupPostABStaticData() {
            SetupAllStaticCosts();
        }

        /// <summary>
        /// Maps each base hull to its upgrade chain. The base is coreHullRef or, if that is empty,
        /// the hull's own type, and each hull gets mark1Type pointing at it. From the first hull
        /// seen for a base, the chain follows upgradeInfo.0.upgradesTo while hasUpgrade is 1. A to
        /// B to C gives [A, B, C]. If B is visited first and has no coreHullRef, it also records
        /// [B, C] under B. A chain reaching 100 steps throws.
        /// </summary>
        private void GenerateHullMarkLookup() {
            mHullMarkLookupDictionary = new Dictionary<string, List<string>>();
            Context objContext = Context.Root.Get("objects");

            foreach (string key in objContext.Keys) {

                Context objectContext = objContext.Get(key);

                //only for hulls
                string tag;
                if (objectContext.TryGetValue("tag", out tag) && tag == TAG_HULL) {
         
                    string basedObjectReference = objectContext.GetValueOrElse("coreHullRef", string.Empty);
                    if (string.IsNullOrEmpty(basedObjectReference))
                    {
                        basedObjectReference = objectContext.GetValueOrElse(TYPE_KEY, string.Empty);
                    }
                    objectContext["mark1Type"] = OBJECT_REFERENCE + "." + basedObjectReference; 

                    if (string.IsNullOrEmpty(basedObjectReference)) {
                        throw new System.Exception("Hull has no type.");
                    }
                    if (mHullMarkLookupDictionary.ContainsKey(basedObjectReference)) {
                        continue;
                    }
                    List<string> hullMarkOrderList = new List<string>();
                    hullMarkOrderList.Add(basedObjectReference);

                    Context newObjectContext = objectContext;
                    int hasUpgrade = objectContext.GetValueOrElse("upgradeInfo.0.hasUpgrade", -1);
                    int infinateLoopCounter = 0;
                    while (hasUpgrade == 1) {
                        if (++infinateLoopCounter >= 100) {
                            throw new System.Exception("Hull mark lookup caught in endless loop. " + basedObjectReference);
                        }
                        newObjectContext = newObjectContext.Get("upgradeInfo.0.upgradesTo");
                        string mark = newObjectContext.GetValueOrElse(TYPE_KEY, string.Empty);
                        if (!string.IsNullOrEmpty(mark)) {
                            
                            hullMarkOrderList.Add(mark);
                        }
                        hasUpgrade = newObjectContext.GetValueOrElse("upgradeInfo.0.hasUpgrade", -1);
                    }
                    
                    mHullMarkLookupDictionary.Add(basedObjectReference, hullMarkOrderList);
                }
            }
        }

        /// <summary>
        /// Groups hulls by refundConsumable: two hulls naming "Core1" give {"Core1": [H1, H2]}, in
        /// objects key order. Hulls without the field are left out.
        /// </summary>
        private void GenerateCoreLookup() {
            mCoreLookupDictionary = new Dictionary<string, List<string>>();
            Context objContext = Context.Root.Get("objects");

            foreach (string key in objContext.Keys) {

                Context objectContext = objContext.Get(key);

                //only for hulls
                string tag;
                if (objectContext.TryGetValue("tag", out tag) && tag == TAG_HULL) {
                    //need a consumable to set as reference for the core
                    string refundValue;
                    if (objectContext.TryGetValue("refundConsumable", out refundValue) && 
                        !string.IsNullOrEmpty(refundValue)) {
                        string objectReference = objectContext.GetValueOrElse(TYPE_KEY, string.Empty);

                        List<string> dependantTypes;
                        if (!mCoreLookupDictionary.TryGetValue(refundValue, out dependantTypes)) {
                            dependantTypes = new List<string>();
                        }
                        dependantTypes.Add(objectReference);
                        mCoreLookupDictionary[refundValue] = dependantTypes;
                    }
                }
            }
        }

        /// <summary>
        /// For each hull, resets turretRangeModifier to 1, copies passive bonuses from its hidden
        /// equipment, and counts slot types. Bonuses are copied only when the hidden component has
        /// a category and its effects mention passiveBonus. Each is written as start value plus
        /// bonus, so a range bonus of 0.2 gives 1.2. A non-zero float bonus with a label appends
        /// that label to passiveBoostStats.
        /// </summary>
        private void GenerateHullSlotCounts() {
            Context objContext = Context.Root.Get("objects");
            
            foreach (string key in objContext.Keys) {
                Context objectContext = objContext.Get(key); 
                string tag;
                if (objectContext.TryGetValue("tag", out tag) && tag == TAG_HULL) {
                    objectContext["turretRangeModifier"] = (float)1;
                    string hiddenComponentType = objectContext.GetValueOrElse("hiddenEquipment", string.Empty);
                    if (!string.IsNullOrEmpty(hiddenComponentType)) {
                        Context componentContext = Context.Root.Get(OBJECT_PREFIX + hiddenComponentType);
                        string componentCategory = componentContext.GetValueOrElse("category", string.Empty);
                        string effects = componentContext.GetValueOrElse("effects", string.Empty);
                        Context passiveBoostContext = null;
                        if (!string.IsNullOrEmpty(componentCategory)) {
                            if (!string.IsNullOrEmpty(effects) && effects.Contains("passiveBonus")) {
                                // Add the passive boost to the hull
                                Action<string, string, float, string> addFloatPassiveBoost = delegate (string sourceKey, string destinationKey, float startingValue, string displayText) {
                                    float boostValue = componentContext.GetValueOrElse(sourceKey, 0f);
                                    objectContext[destinationKey] = startingValue+boostValue;
                                    if(boostValue != 0f && !string.IsNullOrEmpty(displayText)) {
                                        // The stats list is created on the first labelled non-zero
                                        // bonus, so a hull with none gets no list here.
                                        if (passiveBoostContext == null) {
                                            passiveBoostContext = objectContext.Get("passiveBoostStats", () => new ContextStaticStringList("passiveBoostStats", string.Empty, 0));
                                        }                                        
                                        passiveBoostContext["NEW"] = displayText;
                                    }
                                };
                                Action<string, string, int> addIntPassiveBoost = delegate (string sourceKey, string destinationKey, int startingValue) {
                                    int boostValue = componentContext.GetValueOrElse(sourceKey, 0);
                                    objectContext[destinationKey] = startingValue + boostValue;
                                };
                                Action<string, string, string> addStringPassiveBoost = delegate (string sourceKey, string destinationKey, string displayText) {
                                    string boostValue = componentContext.GetValueOrElse(sourceKey, string.Empty);
                                    if (!string.IsNullOrEmpty(boostValue)) {
                                        Context boostObjectContext = Context.Root.Get(OBJECT_PREFIX + boostValue);
                                        string name = boostObjectContext.GetValueOrElse("name", string.Empty);
                                        objectContext[destinationKey] = name;
                                    }
                                };

                                addFloatPassiveBoost("passiveBonus_bonusDmg_corvette", "passivePercDamageCorvette", 0f, "[/s.stats_HullBonus_PassiveDamageCorvette]");
                                addFloatPassiveBoost("passiveBonus_bonusDmg_frigate", "passivePercDamageFrigate", 0f, "[/s.stats_HullBonus_PassiveDamageFrigate]");
                                addFloatPassiveBoost("passiveBonus_bonusDmg_cruiser", "passivePercDamageCruiser", 0f, "[/s.stats_HullBonus_PassiveDamageCruiser]");
                                addFloatPassiveBoost("passiveBonus_bonusDmg_destroyer", "passivePercDamageDestroyer", 0f, "[/s.stats_HullBonus_PassiveDamageDestroyer]");
                                addFloatPassiveBoost("passiveBonus_bonusDmg_battleship", "passivePercDamageBattleship", 0f, "[/s.stats_HullBonus_PassiveDamageBattleship]");
                                addFloatPassiveBoost("passiveBonus_bonusDmg_cutter", "passivePercDamageCutter", 0f, "[/s.stats_HullBonus_PassiveDamageCutter]");
                                addFloatPassiveBoost("passiveBonus_bonusDmg_carrier", "passivePercDamageCarrier", 0f, "[/s.stats_HullBonus_PassiveDamageCarrier]");
                                addFloatPassiveBoost("passiveBonus_rangeBoost", "turretRangeModifier", 1f, "[/s.stats_HullBonus_TurretRangeModifier]");
                                addFloatPassiveBoost("passiveBonus_thrusterBoost", "passiveThrusterBoost", 0f, "[/s.stats_HullBonus_PassiveThrusterBoost]");
                                addFloatPassiveBoost("passiveBonus_armorBoost", "passiveArmorBoost", 0f, "[/s.stats_HullBonus_PassiveArmorBoost]");
                                addFloatPassiveBoost("passiveBonus_dpsBoost", "passiveDPSBoost", 0f, "[/s.stats_HullBonus_PassiveDPSBoost]");
                                addFloatPassiveBoost("passiveBonus_moduleDamageBoost", "passiveModuleDamageBoost", 0f, "[/s.stats_HullBonus_PassiveModuleDamageBoost]");
                                addFloatPassiveBoost("passiveBonus_shipDamageBoost", "passiveShipDamageBoost", 0f, "[/s.stats_HullBonus_PassiveShipDamageBoost]");
                                addFloatPassiveBoost("passiveBonus_percentSpeedBoostMass", "passivePercentSpeedBoostMass", 0f, "[/s.stats_HullBonus_PassivePercentSpeedBoostMass]");
                                // Reads through the reference that ParseProperty made from
                                // weaponBoost_damageMatrix to the _diffBase value that
                                // ParseDamageMatrix computed.
                                addFloatPassiveBoost("weaponBoost_damageMatrix.strikers_diffBase", "passiveSquadronDamageBoost", 0f, "[/s.stats_HullBonus_PassiveDamageStriker]");
                                // Carrier hulls use the same value with a squadron label.
                                if (objectContext.GetValueOrElse("hullCategory", string.Empty) == "carrier") {
                                    addFloatPassiveBoost("passiveBonus_percentWeaponMass", "passivePercentWeaponMass", 0f, "[/s.stats_HullBonus_PassivePercentSquadronMass]");
                                } else {
                                    addFloatPassiveBoost("passiveBonus_percentWeaponMass", "passivePercentWeaponMass", 0f, "[/s.stats_HullBonus_PassivePercentWeaponMass]");
                                }
                                addFloatPassiveBoost("passiveBonus_percentArmorMass", "passivePercentArmorMass", 0f, "[/s.stats_HullBonus_PassivePercentArmorMass]");
                                addFloatPassiveBoost("passiveBonus_percentShieldMass", "passivePercentShieldMass", 0f, "[/s.stats_HullBonus_PassivePercentShieldMass]");
                                addFloatPassiveBoost("passiveBonus_boost.spec", "passivePercSpecBoost", 0f, "[/s.stats_HullBonus_PassivePercentSpecBoost]");
                                addFloatPassiveBoost("passiveBonus_boost.grav", "passivePercGravBoost", 0f, "[/s.stats_HullBonus_PassivePercentGravBoost]");
                                addFloatPassiveBoost("passiveBonus_boost.pyro", "passivePercPyroBoost", 0f, "[/s.stats_HullBonus_PassivePercentPyroBoost]");
                                addFloatPassiveBoost("passiveBonus_boost.alien", "passivePercAlienBoost", 0f, "[/s.stats_HullBonus_PassiveAlienDamageBoost]");
                                addFloatPassiveBoost("passiveBonus_boost.plasma", "passivePercPlasmaBoost", 0f, "[/s.stats_HullBonus_PassivePlasmaDamageBoost]");
                                addFloatPassiveBoost("passiveBonus_boost.warp", "passivePercWarpBoost", 0f, "[/s.stats_HullBonus_PassiveWarpDamageBoost]");
                                addFloatPassiveBoost("passiveBonus_boost.voiddmg", "passivePercVoidDmgBoost", 0f, "[/s.stats_HullBonus_PassiveVoidDmgDamageBoost]");
                                addFloatPassiveBoost("passiveBonus_ionBoost", "passivePercIonBoost", 0f, "[/s.stats_HullBonus_PassivePercentIonBoost]");
                                addFloatPassiveBoost("passiveBonus_phasedBoost", "passivePercPhasedBoost", 0f, "[/s.stats_HullBonus_PassivePercentPhasedBoost]");
                                addFloatPassiveBoost("passiveBonus_repairTime", "passivePercRepairTime", 0f, "[/s.stats_HullBonus_PassivePercentRepairTime]");
                                addFloatPassiveBoost("passiveBonus_multiTargetAmount", "passiveMultiTargetAmount", 0f, "[/s.stats_HullBonus_MultiTargetAmount]");

                                // The carrier range is an int copied without a label, and the
                                // support ability stores the name of the object named by
                                // carrierBoost_type.
                                addIntPassiveBoost("carrierBoost_rangeMax", "carrierBoostRange", 0);
                                addStringPassiveBoost("carrierBoost_type", "carrierBoost", "[/s.stats_Hull_SupportAbility]");

                                addFloatPassiveBoost("damageResist_resistance.spec", "passivePercSpecResist", 0f, "[/s.stats_HullBonus_PassiveResistSpec]");
                                addFloatPassiveBoost("damageResist_resistance.grav", "passivePercGravResist", 0f, "[/s.stats_HullBonus_PassiveResistGrav]");
                                addFloatPassiveBoost("damageResist_resistance.pyro", "passivePercPyroResist", 0f, "[/s.stats_HullBonus_PassiveResistPyro]");
                                addFloatPassiveBoost("damageResist_resistance.alien", "passivePercAlienResist", 0f, "[/s.stats_HullBonus_PassiveResistAlien]");
                                addFloatPassiveBoost("damageResist_resistance.plasma", "passivePercPlasmaResist", 0f, "[/s.stats_HullBonus_PassiveResistPlasma]");
                                addFloatPassiveBoost("damageResist_resistance.warp", "passivePercWarpResist", 0f, "[/s.stats_HullBonus_PassiveResistWarp]");
                                addFloatPassiveBoost("damageResist_resistance.voiddmg", "passivePercVoidDmgResist", 0f, "[/s.stats_HullBonus_PassiveResistVoidDmg]");
                                // Resistances are written twice: as labelled percent fields and as
                                // unlabelled resist.<type> fields holding the same values.
                                addFloatPassiveBoost("damageResist_resistance.spec", "resist.spec", 0f, string.Empty);
                                addFloatPassiveBoost("damageResist_resistance.grav", "resist.grav", 0f, string.Empty);
                                addFloatPassiveBoost("damageResist_resistance.pyro", "resist.pyro", 0f, string.Empty);
                                addFloatPassiveBoost("damageResist_resistance.alien", "resist.alien", 0f, string.Empty);
                                addFloatPassiveBoost("damageResist_resistance.plasma", "resist.plasma", 0f, string.Empty);
                                addFloatPassiveBoost("damageResist_resistance.warp", "resist.warp", 0f, string.Empty);
                                addFloatPassiveBoost("damageResist_resistance.voiddmg", "resist.voiddmg", 0f, string.Empty);
                                addFloatPassiveBoost("damageResist_stasisResist", "passivePercStasisResist", 0f, "[/s.stats_HullBonus_PassiveDamageResistStasis]");
                            }

                            // hacks
                            // could use new base code
                            if (componentCategory.Equals("carrierboost", StringComparison.OrdinalIgnoreCase)) {
                                // A carrierboost category, compared case-insensitively, writes the
                                // component's own name and range after, and over, any values the
                                // passive block set.
                                objectContext["carrierBoost"] = componentContext.GetValueOrElse("name", string.Empty);
                                objectContext["carrierBoostRange"] = componentContext.GetValueOrElse("carrierBoost_rangeMax", 0);
                            }
                        }

                    }

                    string slots;
                    // Count to aid module activation (avoids excessive string allocations)
                    if (objectContext.TryGetValue("slots", out slots) && !string.IsNullOrEmpty(slots)) {
                        // Each slot is classified by its first two characters; unrecognised
                        // prefixes count as turrets, and the first of them is kept. Example:
                        // "GN1,GN2,HI1,AM1" gives turretslots 2, shieldslots 1, armorslots 1 and
                        // the turret prefix "GN". Each slot needs at least two characters, so an
                        // empty part from a stray comma makes Substring throw.
                        string[] validSlots = slots.Split(new char[] {','});
                        int turretCount = 0;
                        int armorCount = 0;
                        int shieldCount = 0;
                        int specialCount = 0;
                        int hangarCount = 0;
                        int resistanceCount = 0;
                        int megaCount = 0;
                        string turretPlaceholder = string.Empty;

                        foreach (string slot in validSlots) {
                            
                            string theTag = slot.Substring(0, 2);
                            switch (theTag) {
                            case "HI":
                                shieldCount++;
                                break;
                            case "AM":
                                armorCount++;
                                break;
                            case "SP":
                                specialCount++;
                                break;
                            case "HA":
                                hangarCount++;
                                break;
                            case "EX":
                                resistanceCount++;
                                break;
                            case "MG":
                                megaCount++;
                                break;
                            default:
                                if (turretPlaceholder.Length == 0) {
                                    turretPlaceholder = theTag;
                                }
                                turretCount++;
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(turretPlaceholder)) {

                            // The kept prefix names a turret object whose arc and direction set
                            // the hull's turretArc. Direction 0 copies the arc; any other
                            // direction doubles it as text, so "90" becomes "90+90".
                            Context turretContext = Context.Root.Get(string.Concat("/objects.",turretPlaceholder));
                            // broadside? Create the turretarc range string from the left and right arcs. This doesn't support overlapping arcs yet.
                            string arc;
                            turretContext.TryGetValue("arc", out arc);
                            int direction;
                            turretContext.TryGetValue("direction", out direction);
                            StringBuilder sb = Lib.Core.Utils.StringUtil.SharedStringBuilder;
                            sb.Length = 0;
                            if (direction == 0) {
                                objectContext["turretArc"] = arc;
                            } else {
                                objectContext["turretArc"] = sb.Append(arc).Append("+").Append(arc).ToString();
                            }

                        }

                        objectContext["turretslots"] = turretCount;
                        objectContext["armorslots"] = armorCount;
                        objectContext["shieldslots"] = shieldCount;
                        objectContext["specialslots"] = specialCount;
                        objectContext["hangarslots"] = hangarCount;
                        objectContext["resistanceslots"] = resistanceCount;
                        objectContext["megaslots"] = megaCount;
                    }
                }

            }

        }
        
        /// <summary>
        /// Turns the comma lists in three restriction fields into references under categories,
        /// objects and factions, appending them to the object's equipRestrictionType list. Example:
        /// "frigate,cruiser" adds "&gt;!/categories.frigate" and "&gt;!/categories.cruiser". When
        /// the object's creatorType is a Blueprint, the same references are also appended to the
        /// blueprint's list. Entries are appended, not replaced, on each run.
        /// </summary>
        private void GenerateComponentHullRestriction() {
            Context objContext = Context.Root.Get("objects");

            Dictionary<string, string> restrictionPrefix = new Dictionary<string, string>
            {
                {"equipHullCategoryRestriction", ">!/categories."},
                {"equipHullTypeRestriction", ">!/objects."},
                {"equipFactionRestriction", ">!/factions."} 
            };

            foreach (string key in objContext.Keys)
            {
                Context objectContext = objContext.Get(key);
                bool hasEquipRestriction = false;

                List<string> restrictionMap = new List<string>();
                
                foreach (KeyValuePair<string, string> kvp in restrictionPrefix) {

                    string equipTypeRestrictions = objectContext.GetValueOrElse(kvp.Key, string.Empty);
                    if (!string.IsNullOrEmpty(equipTypeRestrictions)) {
                        hasEquipRestriction = true;
                        string[] equipRestrictionArray = equipTypeRestrictions.Split(',');
                        foreach (string item in equipRestrictionArray) {
                            string itemRef = kvp.Value + item;
                            restrictionMap.Add(itemRef);
                        }
                    }
                }

                if (hasEquipRestriction) {
                    // do it like this so we don't lose any restrictions from the creatorType node
                    ContextList equipNode = objectContext.Get("equipRestrictionType", () => new ContextList("equipRestrictionType")) as ContextList;
                    ContextList creatorEquipNode = new ContextList();
                    
                    if (objectContext.GetValueOrElse("creatorType.tag", string.Empty) == TAG_BLUEPRINT) {
                        Context creatorCtx = objectContext.Get("creatorType");
                        creatorEquipNode = creatorCtx.Get("equipRestrictionType", () => new ContextList("equipRestrictionType")) as ContextList;
                    }
                    
                    for (int i = 0; i < restrictionMap.Count; i++) {

                        equipNode["NEW"] = restrictionMap[i];
                        if (objectContext.GetValueOrElse("creatorType.tag", string.Empty) == TAG_BLUEPRINT) {

                            creatorEquipNode["NEW"] = restrictionMap[i];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts slots on objects with a tag from BaseController.MODULE_TAGS_ALL by two-character
        /// prefix: DC is a turret, HI a shield, AM armor, SP special and HA hangar. Other prefixes
        /// are ignored here, unlike hulls, where unknown prefixes count as turrets. Example:
        /// "DC1,DC2,HI1,XX1" gives turretslots 2 and shieldslots 1.
        /// </summary>
        private void GenerateModuleSlotCounts() {
            Context objContext = Context.Root.Get("objects");

            foreach (string key in objContext.Keys) {
                Context objectContext = objContext.Get(key);
                List<string> moduleTags = new List<string>(BaseController.MODULE_TAGS_ALL);
                string tag;
                if (objectContext.TryGetValue("tag", out tag) && moduleTags.Contains(tag)) {
                    string slots;
                    if (objectContext.TryGetValue("slots", out slots) && !string.IsNullOrEmpty(slots)) {
                        string[] validSlots = slots.Split(new char[] { ',' });
                        int turretCount = 0;
                        int armorCount = 0;
                        int shieldCount = 0;
                        int specialCount = 0;
                        int hangarCount = 0;

                        foreach (string slot in validSlots) {
                            string theTag = slot.Substring(0, 2);
                            switch (theTag) {
                                case "HI":
                                    shieldCount++;
                                    break;
                                case "AM":
                                    armorCount++;
                                    break;
                                case "SP":
                                    specialCount++;
                                    break;
                                case "DC":
                                    turretCount++;
                                    break;
                                case "HA":
                                    hangarCount++;
                                    break;
                                default:
                                    break;
                            }

                        }

                        objectContext["turretslots"] = turretCount;
                        objectContext["armorslots"] = armorCount;
                        objectContext["shieldslots"] = shieldCount;
                        objectContext["specialslots"] = specialCount;
                        objectContext["hangarslots"] = hangarCount;
                    }

                }
            }
        }

        /// <summary>
        /// Adds references from stacking bonus objects to the objects named by bonusEffectType and
        /// fullStackBonusType, when those are set.
        /// </summary>
        private void GenerateStackingBonusRedirects() {
            Context objContext = Context.Root.Get("objects");

            foreach (string key in objContext.Keys) {
                Context objectContext = objContext.Get(key);
                string tag = objectContext.GetValueOrElse("tag", string.Empty);
                if (tag == TAG_STACKING_BONUS) {
                    string bonusType = objectContext.GetValueOrElse("bonusEffectType", string.Empty);
                    string fullbonusType = objectContext.GetValueOrElse("fullStackBonusType", string.Empty);
                    if (!string.IsNullOrEmpty(bonusType)) {
                        objectContext["bonusEffectRedirect"] = ">!/objects." + bonusType;
                    }
                    if (!string.IsNullOrEmpty(fullbonusType)) {
                        objectContext["fullStackBonusRedirect"] = ">!/objects." + fullbonusType;
                    }
                }
            }
        }

        /// <summary>
        /// Makes the item that a blueprint or tech completes point back at its creator through
        /// creatorType. completedItem must resolve to a node, or a MissingFieldException names the
        /// object. Blueprints get completedItem in CreateObject, while tech objects must supply it.
        /// When several creators share an item, the last in key order wins.
        /// </summary>
        private void ProcessCreatorValues() {
            Context objContext = Context.Root.Get("objects");

            foreach (string key in objContext.Keys) {
                
                Context objectContext = objContext.Get(key);
                string tag;
                if (objectContext.TryGetValue("tag", out tag) && !string.IsNullOrEmpty(tag)) {

                    // create backwards link from blueprint or upgrade tech to Blueprints and other type items to make it quicker to find when searching items
                    if (tag == TAG_BLUEPRINT || tag==TAG_TECH) {
                        Context completedItemCtx = objectContext.Exists("completedItem") as Context;
                        if (completedItemCtx == null) {
                            throw new System.MissingFieldException("Unable to find completed item for blueprint/tech item: " + key);
                        }
                        completedItemCtx["creatorType"] = OBJECT_REFERENCE + "." + key;
                    } 
                }
            }
        }

        /// <summary>
        /// Expands bracketed expressions in the text relative to c; callers turn a
        /// RecursiveContextProcessException into an error naming the object.
        /// </summary>
        private string PreProcessString(Context c, string stringToPreProcess) {
            return c.Process(stringToPreProcess);
        }

        /// <summary>
        /// Adds rarity references, coloured names and name-with-level strings. Recipes are skipped
        /// in the first pass and copy their final item's name and nameAndLevel in the second, which
        /// therefore picks up colouring already applied. Example: name "Gun", level 3, and rarity 2
        /// with colour "#fc0" give nameAndLevel "&lt;font color = '#fc0'&gt;Gun
        /// [/returnKey.3:L]&lt;/font&gt;". A level of 0 or less drops the level tag.
        /// </summary>
        private void SetupRarities() {

            //First process results
            Context objContext = Context.Root.Get("objects");
            foreach (string key in objContext.Keys) {
                Context data = objContext.Get(key);
                //Ignores any recipe, as those should have their level and not be overriden
                string objectTag = data.GetValueOrElse("tag", string.Empty);
                if (objectTag == TAG_RECIPE) {
                    continue;     
                }
                string name = data.GetValueOrElse("name", string.Empty);
                int level = data.GetValueOrElse("level", -1);
                string levelString = level <= 0 ? string.Empty : Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("[/returnKey.").Append(level).Append(":L]").ToString();

                // Consumable names are expanded once and stored before colouring. Token
                // consumables take their rarity from the final item set by
                // SetupConsumableFinalContext, falling back to their own.
                if (objectTag == TAG_CONSUMABLE) {
                    try {                        
                        name = PreProcessString(data, name);
                        data["name"] = name;
                    }
                    catch (Context.RecursiveContextProcessException e) {
                        throw new System.Exception("Failed processing name for " + key + " as this results in an infinate loop. Key: " + name + ", Looping at: " + e.CurrentProcessingString);
                    }
                    string invCategory = data.GetValueOrElse("invCategory", string.Empty);
                    if (invCategory == "TokenModule" || invCategory == "TokenHull") {                        
                        data["rarity"] = data.GetValueOrElse("finalItemType.rarity", data.GetValueOrElse("rarity", 0));
                    }                    
                }
                int rarity;

                // A missing or negative rarity gives no rarityType and no colour. Resources get a
                // rarityType but are not coloured.
                if (data.TryGetValue("rarity", out rarity) && rarity>=0) {
                    data["rarityType"] = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(">!/rarities.").Append(rarity).ToString();
                    string color;
                    if (Context.Root.TryGetValue(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("rarities.").Append(rarity).Append(".color").ToString(), out color) && 
                        data.GetValueOrElse("tag",string.Empty)!=TAG_RESOURCE) 
                    {
                        string coloredName = Lib.Core.Utils.StringUtil.AddFontColour(name, color);
                        data["name"] = coloredName;
                        data["nameAndLevel"] = level <= 0 ? coloredName : Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("<font color = '").Append(color).Append("'>").Append(name).Append(" ").Append(levelString).Append("</font>").ToString();
                    } else if (!string.IsNullOrEmpty(name)) {
                        data["nameAndLevel"] = level <= 0 ? name : Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(name).Append(" ").Append(levelString).ToString();
                    }
                } else if (!string.IsNullOrEmpty(name)) {
                    data["nameAndLevel"] = level <= 0 ? name : Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(name).Append(" ").Append(levelString).ToString();
                }
            }

            //Now calculate recipe overrides names

            foreach (string recipeKey in mRecipeList) {
                Context data = objContext.Get(recipeKey);

                try {
                    data["name"] = PreProcessString(data, "[finalItemType.name]");
                }
                catch (Context.RecursiveContextProcessException e) {
                    throw new System.Exception("Failed processing recipe name for " + recipeKey + " as this results in an infinate loop. Key: [finalItemType.name], Looping at: " + e.CurrentProcessingString);
                }
                try {
                    data["nameAndLevel"] = PreProcessString(data, "[finalItemType.nameAndLevel]");
                }
                catch (Context.RecursiveContextProcessException e) {
                    throw new System.Exception("Failed processing recipe name for " + recipeKey + " as this results in an infinate loop. Key: [finalItemType.nameAndLevel], Looping at: " + e.CurrentProcessingString);
                }
            }
        }

        /// <summary>
        /// Gives each hull a factionType reference from its faction, then builds themes.npc. Its
        /// _default names factions.VEGA, and each faction with an int overrideId adds an entry
        /// under that number: overrideId 7 on faction X maps "7" to "&gt;!/factions.X". A repeated
        /// overrideId keeps the last faction in key order.
        /// </summary>
        private void SetupFactions() {
            Context objectContext = Context.Root.Get("objects");
            foreach (string key in objectContext.Keys) {
                Context data = objectContext.Get(key);
                string tag = data.GetValueOrElse("tag", string.Empty);
                if (tag == TAG_HULL) {
                    string faction = string.Empty;
                    if (data.TryGetValue("faction", out faction)) {
                        data["factionType"] = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(">!/factions.").Append(faction).ToString();
                    }
                }
            }

            ContextMapWithDefault themeContext = (ContextMapWithDefault)Context.Root.Get("themes.npc", () => new ContextMapWithDefault());
            themeContext["_default"] = ">!/factions.VEGA";

            Context factionContext = Context.Root.Get("factions");
            foreach (string key in factionContext.Keys) {
                Context data = factionContext.Get(key);
                int overrideID;
                if (data.TryGetValue("overrideId", out overrideID)) {
                    themeContext[overrideID.ToString()] = ">!/factions." + key;
                }
            }

        }
        
        /// <summary>
        /// Turns a component's comma-separated "modifiers" field into a modifiersArray list of
        /// object references, appended in order.
        /// </summary>
        private void SetupModifiers() {
            Context objectContext = Context.Root.Get("objects");
            foreach (string key in objectContext.Keys) {
                Context data = objectContext.Get(key);
                string tag = data.GetValueOrElse("tag", string.Empty);
                if (tag == TAG_COMPONENT || tag == TAG_PERSISTENT_COMPONENT) {
                    // process modifiers into context
                    string modifiers;
                    if (data.TryGetValue("modifiers", out modifiers)) {
                        ContextList modifiersContext = (ContextList)data.Get("modifiersArray", () => new ContextList("modifiersArray"));
                        string[] modifiersArray = modifiers.Split(',');
                        foreach (string modifier in modifiersArray) {
                            modifiersContext["NEW"] = ">!/objects." + modifier;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For any object with a stackingBonusType, stores the number of comma parts as
        /// stackingBonusCount and appends one reference per part, so "A,B" gives a count of 2.
        /// Repeated names are kept.
        /// </summary>
        private void SetupStackingBonuses() {
            Context objectContext = Context.Root.Get("objects");
            foreach (string key in objectContext.Keys) {
                Context data = objectContext.Get(key);
                string stackingBonusType;
                if (data.TryGetValue("stackingBonusType", out stackingBonusType) && !string.IsNullOrEmpty(stackingBonusType)) { 
                     
                    ContextList stackingBonusesContext = (ContextList)data.Get("stackingBonuses", () => new ContextList("stackingBonuses"));
                    string[] stackingBonusArray = stackingBonusType.Split(',');
                    data["stackingBonusCount"] = stackingBonusArray.Length;
                    for (int i=0; i< stackingBonusArray.Length; i++) {
                        stackingBonusesContext["NEW"] = ">!/objects." + stackingBonusArray[i];
                    }
                }
            }
        }

        /// <summary>
        /// For hulls, appends each listed stacking bonus's bonusPassiveBoostStat text to
        /// passiveBoostStats, the list GenerateHullSlotCounts may already have started. Bonuses
        /// that do not exist are skipped. A text is added only once per hull even if several
        /// bonuses share it, but texts added earlier by GenerateHullSlotCounts are not checked.
        /// </summary>
        private void SetupStackingBonusesPassiveStats() {
            Context objectContext = Context.Root.Get("objects");
            foreach (string key in objectContext.Keys) {
                Context hullContext = objectContext.Exists(key) as Context;
                if (hullContext != null) {
                    string hullTag = hullContext.GetValueOrElse("tag", string.Empty);
                    string stackingBonusType;
                    if (hullTag == TAG_HULL && 
                        hullContext.TryGetValue("stackingBonusType", out stackingBonusType)) {
                        string[] stackingBonusTypes = stackingBonusType.Split(',');
                        List<string> bonusPassiveDisplayTexts = new List<string>(stackingBonusTypes.Length);
                        for (int i = 0; i < stackingBonusTypes.Length; i++) {
                            Context stackingBonusCtx = objectContext.Exists(stackingBonusTypes[i]) as Context;
                            if (stackingBonusCtx != null) {
                                string bonusPassiveDisplayText = stackingBonusCtx.GetValueOrElse("bonusPassiveBoostStat", string.Empty);
                                if (!string.IsNullOrEmpty(bonusPassiveDisplayText) && !bonusPassiveDisplayTexts.Contains(bonusPassiveDisplayText)) { // do not add duplicates
                                    Context passiveBoostStatsCtx = hullContext.Get("passiveBoostStats", () => new ContextStaticStringList("passiveBoostStats", string.Empty, 0));
                                    passiveBoostStatsCtx["NEW"] = bonusPassiveDisplayText;
                                    bonusPassiveDisplayTexts.Add(bonusPassiveDisplayText);
                                }
                            }

                        }

                    }
                }
            }
        }

        /// <summary>
        /// Adds alias keys on damageTypes. A type with a dataName gets damageTypes.&lt;dataName&gt;
        /// pointing at it, plus damageTypes.&lt;boostCategory&gt; when that differs, so type T with
        /// dataName "x" and boostCategory "y" makes x and y point at damageTypes.T. Keys are copied
        /// first because the aliases are added to the node being iterated.
        /// </summary>
        private void SetupDamageTypeRedirects() {

            Context damageTypeContext = Context.Root.Get("damageTypes");
            List<string> damageTypeKeys = new List<string>(damageTypeContext.Keys);
            foreach (string key in damageTypeKeys) {
                Context newDamageTypeContext = damageTypeContext.Get(key);
                string damageDataName = newDamageTypeContext.GetValueOrElse("dataName", string.Empty);
                if (!string.IsNullOrEmpty(damageDataName)) {
                    damageTypeContext[damageDataName] = ">!/damageTypes." + key;
                    string damageBoostCategoryValue = newDamageTypeContext.GetValueOrElse("boostCategory", string.Empty);
                    if (!string.IsNullOrEmpty(damageBoostCategoryValue) && damageBoostCategoryValue != damageDataName) {
                        damageTypeContext[damageBoostCategoryValue] = ">!/damageTypes." + key;
                    }
                }
            }
        }

        /// <summary>
        /// For families named &lt;name&gt;_01 to &lt;name&gt;_05, stores the _01 value as
        /// &lt;value&gt;Min and a later variant's as &lt;value&gt;Max. The search runs up from _02
        /// and stops at the first missing variant or the first equal to _01, comparing values as
        /// text. Example: health 100, 150 and 200 on _01 to _03 with no _04 give healthMin 100 and
        /// healthMax 200. Nothing is written if no later variant differs.
        /// </summary>
        private void SetupMinMaxRangeValues<T>(string contextValue) where T : IConvertible {
            int maxVariant = 5;
            Context objectContext = Context.Root.Get("objects");
            foreach (string key in objectContext.Keys) {
                if (key.EndsWith("_01")) {
                    string minValue = objectContext.GetValueOrElse(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(key).Append(".").Append(contextValue).ToString(), string.Empty);
                    string maxValue = string.Empty;
                    if (!string.IsNullOrEmpty(minValue)) {
                        for (int i = 2; i <= maxVariant; i++) {
                            string snKey = key.Replace("_01", "_0" + i);
                            Context subContext = objectContext.Exists(snKey) as Context;
                            if(subContext!=null) {
                                maxValue = subContext.GetValueOrElse(contextValue, string.Empty);
                                if (minValue == maxValue) {
                                    break; // no need to continue checking
                                }
                            } else {
                                break; // the object is missing, skip it
                            }
                            
                        }
                        if (!string.IsNullOrEmpty(maxValue) && minValue != maxValue) {
                            Context minContext = objectContext.Exists(key) as Context;
                            if (minContext != null) {
                                minContext[contextValue + "Min"] = Convert.ChangeType(minValue, typeof (T));
                                minContext[contextValue + "Max"] = Convert.ChangeType(maxValue, typeof(T));
                            }
                        }
                    }
                }
            }
        }

       
        /// <summary>
        /// Lists loot tables by counting each table's child nodes and those whose
        /// "&lt;child&gt;.type.tag" is Blueprint. A table qualifies when the counts match, which
        /// includes a table with no child nodes, where both are 0.
        /// </summary>
        private void FindBlueprintLootTables() {
            List<string> tableNames = new List<string>();
            Context lootContext = Context.Root.Get("lootTables");
            foreach (string key in lootContext.Keys) {
                Context tableContext = lootContext.Get(key);
                int totalItems = 0;
                int blueprintItems = 0;
                foreach (string itemKey in tableContext.Keys) {
                    Context itemContext = tableContext.Exists(itemKey)as Context;
                    if (itemContext != null) {
                        totalItems++;
                        if (tableContext.GetValueOrElse(itemKey + ".type.tag", string.Empty) == TAG_BLUEPRINT) {
                            blueprintItems++;
                        }
                    }
                }
                if (totalItems == blueprintItems) {
                    tableNames.Add(key);
                }
            }
            mBlueprintLootTables = tableNames.ToArray();
        }

        /// <summary>
        /// Splits an invCategory of "a:b" into invCategory "a" and an invCategoryData pointing at
        /// categories.b; a plain value points at its own category. Objects without invCategory fall
        /// back to their tag when categories.&lt;tag&gt; exists, and otherwise get neither field.
        /// </summary>
        private void SetupCategoryPaths() {

            //First process results
            Context objContext = Context.Root.Get("objects");
            foreach (string key in objContext.Keys) {
                Context data = objContext.Get(key);
                string invCategory;
                if (data.TryGetValue("invCategory", out invCategory) && !string.IsNullOrEmpty(invCategory)) {
                    if (invCategory.Contains(":")) {
                        string[] invCategories = invCategory.Split(':');
                        data["invCategory"] = invCategories[0];
                        data["invCategoryData"] = ">!/categories." + invCategories[1];
                    } else {
                        data["invCategory"] = invCategory;
                        data["invCategoryData"] = ">!/categories." + invCategory;
                    }
                } else {
                    //Tag is the default value for invCategory
                    string tag = data.GetValueOrElse("tag", string.Empty);
                    if (!string.IsNullOrEmpty(tag)) {
                        if (Context.Root.Exists("categories." + tag) != null) {
                            data["invCategory"] = tag;
                            data["invCategoryData"] = ">!/categories." + tag;
                        }                        
                    }
                }
            }
        }

        /// <summary>
        /// For objects with one of the given tags and a type, follows productType links to the last
        /// item and stores finalItemType pointing at it. Recipes also copy that item's rootPath,
        /// and each of these objects copies its equipToIcon, default 0.
        /// </summary>
        private void SetupConsumableFinalContext(List<string> objectTags) {

            Context objContext = Context.Root.Get("objects");
            foreach (string key in objContext.Keys) {
                Context data = objContext.Get(key);
                string tag;
                if (data.TryGetValue("tag", out tag) && !string.IsNullOrEmpty(tag) && 
                    objectTags.Contains(tag)) {
                    string type;
                    if (data.TryGetValue(TYPE_KEY, out type) && !string.IsNullOrEmpty(type)) {
                        //now find the final context here
                        string contextType = GetFinalType(type, data);
                        data["finalItemType"] = OBJECT_REFERENCE + "." + contextType;
                        if (tag == TAG_RECIPE) {
                            data[ROOT_PATH_KEY] = data.GetValueOrElse("finalItemType.rootPath", string.Empty);
                        }
                        data["equipToIcon"] = data.GetValueOrElse("finalItemType.equipToIcon", 0);                        
                    }
                }
            }
        }

        private string GetFinalType(string type, Context objectContext) {
            string finalType = string.Empty;
            Context produceItemContext = objectContext.Exists("productType") as Context; // goto new productType to make sure we are still the same tag
            // walk the product
            if (produceItemContext != null) {
                finalType = produceItemContext.GetValueOrElse(TYPE_KEY, finalType);
                if (type == finalType) { // if we are the same thing, we are at the end of the chain
                    return type;
                }
                return GetFinalType(finalType, produceItemContext);
            }
            return type;            
        }

        /// <summary>
        /// Sets Coins on each object's writable cost node: instantOnlyCost when given, otherwise
        /// the price computed from its Time. Cost nodes implementing IImmutableContext are skipped.
        /// If objects.Store.coinScalar is missing, an error is logged and the scalar keeps its
        /// previous value. If it is present but not a number, TryParse sets the scalar to 0.
        /// </summary>
        private void SetupAllStaticCosts()
        {
            Context objContext = Context.Root.Get("objects");
            string coinScalarString;
            if (!(objContext.TryGetValue("Store.coinScalar", out coinScalarString)
                && double.TryParse(coinScalarString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mCoinScalar)))
            {
                log.Error("Coin scalar not specified");
            }


            foreach (string key in objContext.Keys)
            {
                Context currentObject = objContext.Get(key);
                Context costContext = currentObject.Exists(COST_KEY) as Context;

                if (costContext != null && !(costContext is IImmutableContext))
                {
                    int instantCostCurrency;
                    if (currentObject.TryGetValue("instantOnlyCost", out instantCostCurrency))
                    {
                        costContext[TAG_COINS] = instantCostCurrency;
                    }
                    else
                    {
                        costContext[TAG_COINS] = CalculateInstantCost(costContext);
                    }
                }  
            }
        }

        /// <summary>
        /// Prices a cost node by its Time; a node without Time costs 0.
        /// </summary>
        public int CalculateInstantCost(Context resources) {
            float time;
            if (resources.TryGetValue("Time", out time)) {
                return this.CalculateInstantCost(time, 0);
            }
            return 0;
        }
            
        /// <summary>
        /// Converts seconds into coins, and times up to the free threshold plus discount cost 0.
        /// With the discount enabled, discountAmount and then discount are subtracted, each floored
        /// at 0. The result is round(pow(time / initialDivisor, powerTerm) / finalDivisor) times
        /// the coin scalar, rounded to even, and at least 1. Example with divisors 60 and 2, power
        /// 1 and scalar 1: 3600 s gives 3600/60 = 60, 60/2 = 30, so the price is 30. 301 s gives
        /// 2.51, so the price is 3.
        /// </summary>
        public int CalculateInstantCost(float time, float discount) {
            
            LoadCostData();
            if (time <= mFreeTimeSeconds + discount) {
                return 0;
            }
            if (mCostDiscountEnabled)
            {
                time = Mathf.Max(time - mCostDiscountAmount, 0);
                time = Mathf.Max(time - discount, 0);
            }
            //Calculate the Exchange value
            double d = Math.Round(Math.Pow(time / mCostInitialDivisor, mCostPowerTerm) / mCostFinalDivisor, MidpointRounding.ToEven);
            d *= mCoinScalar;
            return Mathf.Max((int) Math.Round(d, MidpointRounding.ToEven), 1);
        }
        /// <summary>
        /// The setter also writes dialog.freeTimeSeconds in Context.Root.
        /// </summary>
        public int FreeTimeSeconds {
            get {
                return mFreeTimeSeconds;
            }
            set {
                Context.Root[FREE_TIME_SECONDS_CONTEXT] = value;
                mFreeTimeSeconds = value;
            }
        }

        bool mCostDiscountEnabled = false;

        /// <summary>
        /// Recomputes all static coin prices when the flag changes; setting the same value again
        /// does nothing.
        /// </summary>
        public void SetCostDiscountEnabled(bool enabled) {
            if (mCostDiscountEnabled == enabled) {
                return;
            }
            log.Info("Setting cost discount enabled: ", enabled);
            mCostDiscountEnabled = enabled;
            SetupAllStaticCosts();
        }

        
        /// <summary>
        /// Formula constants read from objects.Time by LoadCostData. mCostCalcLoaded stays false
        /// until all four have been read successfully.
        /// </summary>
        bool mCostCalcLoaded = false;
        int mCostDiscountAmount = 0;
        double mCostInitialDivisor = 0;
        double mCostPowerTerm = 0;
        double mCostFinalDivisor = 0;
        /// <summary>
        /// Reads initialDivisor, powerTerm and finalDivisor as invariant-culture numbers, and
        /// discountAmount as an int. Each read runs even if an earlier one failed, so partial
        /// values are still assigned. If any read fails, the error is logged and the next call
        /// tries again.
        /// </summary>
        private void LoadCostData()
        {
            if (mCostCalcLoaded) {
                return;
            }

            Context timeContext = Context.Root.Get(OBJECT_PREFIX+"Time");
            string initLoopDivisor;
            string powerLoop; 
            string finalLoopDivisor;

            bool parsed = timeContext.TryGetValue("initialDivisor", out initLoopDivisor) && double.TryParse(initLoopDivisor, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mCostInitialDivisor);
            parsed = timeContext.TryGetValue("powerTerm", out powerLoop) && double.TryParse(powerLoop, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mCostPowerTerm) && parsed;
            parsed = timeContext.TryGetValue("finalDivisor", out finalLoopDivisor) && double.TryParse(finalLoopDivisor, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out mCostFinalDivisor) && parsed;
            parsed = timeContext.TryGetValue("discountAmount", out mCostDiscountAmount) && parsed;
            if (!parsed) { 
                log.Error("Failed loading cost data");
            }
            mCostCalcLoaded = parsed;
        }

        /// <summary>
        /// Coin multiplier from objects.Store.coinScalar; it stays 1 until SetupAllStaticCosts
        /// reads it.
        /// </summary>
        private double mCoinScalar = 1;
        /// <summary>
        /// Seconds that cost nothing; CalculateInstantCost returns 0 at or below this value plus
        /// any discount.
        /// </summary>
        private int mFreeTimeSeconds = 300;

        /// <summary>
        /// Keeps the keys whose filterName field contains match as a case-sensitive substring,
        /// using "filter" when filterName is empty or null. Objects lacking the field, or with it
        /// empty, are dropped.
        /// </summary>
        List<string> FilterObjects(IEnumerable<string> inList, string match, string filterName) {
            if(filterName == string.Empty || filterName == null) {
                filterName = "filter";
            }

            Context objContext = Context.Root.Get("objects");

            List<string> outList = new List<string>();
            foreach(string key in inList) {
                Context data = objContext.Get(key);
                string filter;
                if(data.TryGetValue(filterName, out filter) && !string.IsNullOrEmpty(filter) && filter.Contains(match)) {
                    outList.Add(key);
                }
            }
            return outList;
        }

        /// <summary>
        /// Returns a copy of the keys under objects, taken at the time of the call.
        /// </summary>
        List<string> GetObjects() {
            Context objContext = Context.Root.Get("objects");
            return new List<string>(objContext.Keys);
        }

        /// <summary>
        /// Keeps the keys whose "filter" exists, is non-empty and does not contain match; objects
        /// with no filter are dropped rather than kept.
        /// </summary>
        List<string> ExcludeObjects(List<string> inList, string match) {
            Context objContext = Context.Root.Get("objects");

            List<string> outList = new List<string>();
            foreach (string key in inList) {
                Context data = objContext.Get(key);
                string filter;
                if (data.TryGetValue("filter", out filter) && !string.IsNullOrEmpty(filter) && !filter.Contains(match)) {
                    outList.Add(key);
                }
            }
            return outList;
        }
    }
}
