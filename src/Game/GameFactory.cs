/*
 * Builds name-keyed tables of shape, beam weapon and module fire arc parameters from realtime
 * parameter files under GameAssets/Shapes. It then hands out display shapes and beam parameters
 * through Call callbacks once each entry reports it has loaded. Init must run before any Create or
 * Get call, since the dictionaries are created there, and each rerun releases the previous
 * parameter holder. Beam entries are also kept current by a reload handler that swaps new
 * parameters into the same keys. The rest of the file declares key lists: the context classes name
 * which string, int, float and nested-context keys they expose under an object type string, and
 * the cost multiplier context scales resource amounts by values read from the root data context.
 */
using System;
using System.Collections.Generic;


using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Params;
using Game.Params;


/// <summary>
/// responsible for creating (mostly display) entities and secondary objects
/// groups to common objects like shapes, beams and modules
/// </summary>
namespace Game {
	/// <summary>
	/// Singleton that owns three parameter holders, each paired with a dictionary built from the
	/// holder's data. The Create and Get methods read only the dictionaries, never the holders
	/// directly.
	/// </summary>
	public class GameFactory : Singleton<GameFactory>
    {
        protected RealtimeParameters <BeamWeaponsParams> mBeamWeaponParams;
        /// <summary>
        /// Keyed by entry name plus "/descriptor.txt", so a beam named Laser is found under
        /// "Laser/descriptor.txt" rather than under its bare name.
        /// </summary>
        protected Dictionary <string, BeamWeaponParams> mBeamsDictionary;

        protected RealtimeParameters <ShapesParams> mShapesParams;
        /// <summary>
        /// Keyed by the bare shape name, unlike the beam table.
        /// </summary>
        protected Dictionary <string, ShapeParams> mShapeDictionary;

        protected RealtimeParameters<global::Game.Params.ModuleFireArcsParams> mModuleFireArcsParams;
        protected Dictionary <string, global::Game.Params.ModuleFireArcParams> mModuleFireArcsDictionary;

        static readonly Logger log = Log.GetLoggerForClass(typeof(GameFactory));

        /// <summary>
        /// Rebuilds all three tables, and calling it again replaces them. The lookup methods
        /// dereference the dictionaries without null checks, so they need this to have run first.
        /// </summary>
        public void Init () {
            InitShapes();
            InitBeamWeapons();
            InitModuleFireArcs();
        }

        void InitModuleFireArcs() {

            // SafeDispose takes the field by reference, so a holder left from an earlier Init is
            // released before the new one is loaded.
            Disposable.SafeDispose<RealtimeParameters <global::Game.Params.ModuleFireArcsParams>>(ref mModuleFireArcsParams);

            mModuleFireArcsParams = new RealtimeParameters<global::Game.Params.ModuleFireArcsParams>("GameAssets/Shapes/FireArcs");

            mModuleFireArcsDictionary = new Dictionary<string, global::Game.Params.ModuleFireArcParams>();

            // Dictionary.Add throws on a repeated key, so two fire arcs sharing a Name stop the
            // build partway, leaving the table with only the entries added before the duplicate.
            foreach(global::Game.Params.ModuleFireArcParams param in mModuleFireArcsParams.Data.FireArcs) {
                mModuleFireArcsDictionary.Add(param.Name, param);
            }
        }

        /// <summary>
        /// Returns null for an unknown name after sending a remote error log, so callers must be
        /// ready for null.
        /// </summary>
        public global::Game.Params.ModuleFireArcParams GetModuleFireArcParams(string name) {

            global::Game.Params.ModuleFireArcParams value = null;

            if (!mModuleFireArcsDictionary.TryGetValue(name, out value)) {
                log.RemoteGameError("ERROR.MISSING_ModuleFireArc", "failed to find ModuleFireArcParams: " + name);
            }

            return value;
        }

        

        /// <summary>
        /// OnReloaded handler. For each beam in the reloaded data, an existing key gets the new
        /// object stored and the old object told to Reload from it, so code still holding the old
        /// object sees the new values. Unknown keys are added. Keys missing from the reloaded data
        /// are not removed.
        /// </summary>
        void ReloadBeamWeapon (RealtimeParameters<BeamWeaponsParams> obj) {

            foreach (BeamWeaponParams beamParam in obj.Data.Beams) {
                // Must build the key the same way as InitBeamWeapons, or reloaded entries would
                // land under different keys and duplicate rather than replace.
                var url = beamParam.Name + "/descriptor.txt";

                BeamWeaponParams old = null;
                if (mBeamsDictionary.TryGetValue(url, out old)) {
                    mBeamsDictionary[url] = beamParam;
                    old.Reload(beamParam);
                } else {
                    mBeamsDictionary.Add(url, beamParam);
                }
            }



        }

    	/// <summary>
    	/// Unhooks the reload handler before base disposal so the holder can no longer call back
    	/// into a disposed factory.
    	/// </summary>
    	public override void Dispose() {
            if (mBeamWeaponParams != null) {
                mBeamWeaponParams.OnReloaded -= ReloadBeamWeapon;
            }
    		base.Dispose();
        }
        
		void InitBeamWeapons()
		{
            // The handler is removed from the old holder before it is released, so a late reload
            // from it cannot write into the new dictionary.
            if (mBeamWeaponParams != null) {
                mBeamWeaponParams.OnReloaded -= ReloadBeamWeapon;
            }

			Disposable.SafeDispose(ref mBeamWeaponParams);

			mBeamWeaponParams = new RealtimeParameters <BeamWeaponsParams>("GameAssets/Shapes/BeamWeapons");
			mBeamWeaponParams.Data.Init();

            // Subscribed before the dictionary is rebuilt below. The handler reads
            // mBeamsDictionary, so it relies on no reload firing before that assignment.
            mBeamWeaponParams.OnReloaded += ReloadBeamWeapon;

            mBeamsDictionary = new Dictionary<string, BeamWeaponParams>();

			foreach (BeamWeaponParams beamParam in mBeamWeaponParams.Data.Beams)
			{
				var url = beamParam.Name + "/descriptor.txt";

				mBeamsDictionary.Add(url, beamParam);
			}
		}

		/// <summary>
		/// Does nothing if the callback's target is already disposed or the url is not a known
		/// descriptor key. Otherwise the callback is queued on the parameters' AddOnLoaded to
		/// receive them once loaded. Unlike CreateShape, an unknown url is not logged.
		/// </summary>
		public void CreateBeamWeapon(string url, Call<BeamWeaponParams> call)
		{
			if (call.IsCallbackTargetDisposed())
			{
				return;
			}

			BeamWeaponParams param;
			if (mBeamsDictionary.TryGetValue(url, out param)) {
                param.AddOnLoaded(call);
            }

		}

		/// <summary>
		/// Shapes get no reload subscription, so changed shape data is only picked up by calling
		/// Init again.
		/// </summary>
		void InitShapes()
		{
            Disposable.SafeDispose(ref mShapesParams);
            

			mShapesParams = new RealtimeParameters <ShapesParams>("GameAssets/Shapes/Shapes");
			mShapesParams.Data.Init();

			mShapeDictionary = new Dictionary<string, ShapeParams>();

			foreach (ShapeParams shapeParam in mShapesParams.Data.Shapes)
			{
				var url = shapeParam.Name;

				mShapeDictionary.Add(url, shapeParam);
			}
		}

		/// <summary>
		/// Looks up shape parameters by name and queues OnShapeLoad for when they finish loading,
		/// carrying the caller's callback, viewport and shapeShareId as extra arguments. For an
		/// unknown name, only the url goes to the Unity error log and the callback never runs.
		/// </summary>
		public void CreateShape(string url, string viewport, Call<GfxShape> call, int shapeShareId = 0)
		{
			if (call.IsCallbackTargetDisposed())
			{
				return;
			}

			ShapeParams param;
			if (mShapeDictionary.TryGetValue(url, out param)) {
                param.AddOnLoaded(Call<AtlasParams>.Make(OnShapeLoad, call, viewport, shapeShareId));
            } else {
                UnityEngine.Debug.LogError(url);
            }
		}

		/// <summary>
		/// Checks disposal again because the caller's target may have been disposed while the
		/// parameters were loading. Every call builds a new GfxShape, even for the same url and
		/// shapeShareId.
		/// </summary>
		void OnShapeLoad (AtlasParams atlasParams, Call<GfxShape> call, string viewport, int shapeShareId)
		{
			if(call.IsCallbackTargetDisposed())
			{
				return;
			}

			GfxShape shape = new GfxShape();
			// The loaded value arrives typed as AtlasParams. The as cast gives null if it is not a
			// ShapeParams, and that null is passed to Init unchanged.
			shape.Init(atlasParams as ShapeParams, viewport, shapeShareId);

			call.Process(shape);
		}

    }

    /// <summary>
    /// Static key-name arrays grouped by value type, with prefixes such as jumpBoost_, bonusRes_
    /// and deathEffect_ marking related keys. The fields are readonly, but the array elements can
    /// still be changed by any caller.
    /// </summary>
    public static class CommonProps {

        public static readonly string [] COMP_STRING_KEYS = {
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
            "equipSlotRestriction",
            "equipCategoryRestriction",
            "visible",
            "effects",
            "description",
            "shortDescription",
            "iconAtlas",
            "iconSprite",
            "blueprinticonSprite",
            "miniIconSprite",
            "stats",
            "keyStats",
            "commonStats",
            "nameAndLevel",
            "invCategory",
            "modifiers"
        };

        public static readonly string [] COMP_INT_KEYS = {
            "sortOrder",
            "equipToIcon"
        };

        public static readonly string [] JUMP_INT_KEYS = {
            "jumpBoost_escortLimit",
            "jumpBoost_minJumpRange",
            "jumpBoost_delayBeforeJump",
            "jumpBoost_delayAfterJump",
            "jumpBoost_delayBeforeSectorJump",
            "jumpBoost_delayAfterSectorJump",
            "jumpBoost_sectorJump",
            "jumpBoost_escortFlagshipMinLevel"
        };

        public static readonly string [] BONUS_RES_FLOAT_KEYS = {
            "bonusRes_bonusHelium",
            "bonusRes_bonusOre",
            "bonusRes_bonusAntimatter"
        };

        public static readonly string[] DEATH_EFFECT_STRING_KEYS = {
            "deathEffect_spawnOnShipDeath"
        };

        public static readonly string[] DEATH_EFFECT_CONTEXT_KEYS = {
            "deathEffect_spawnOnShipDeathType"
        };

        public static readonly string[] DEATH_EFFECT_FLOAT_KEYS = {
            "deathEffect_damageModifierPerThousand"
        };
    }

    /// <summary>
    /// Int context whose int keys are six resource names and whose nested context keys are Coins
    /// and Time. CostMulContext inherits both lists, so its scaling applies to these names.
    /// </summary>
    public class CostContext : global::Game.Data.IntContext {
        public CostContext() {}

        public CostContext(string n) : base(n) {}

        public CostContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static readonly string [] intKeys = {
            "Rads",
            "Ore",
            "Zyn",
            "Void",
            "Amber",
            "Scrap"
        };

        static readonly string [] contextKeys = {
            "Coins",
            "Time"
        };

        public override string ObjectType {
            get {
                return "cost-context";
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }

        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }

    /// <summary>
    /// Cost context whose int reads are scaled by a multiplier stored in the root data context
    /// under a path built from mMul.
    /// </summary>
    public class CostMulContext : CostContext, Lib.Engine.GameData.IBindCustom {
        /// <summary>
        /// Path prefix set by the two-argument constructor or restored by Serialize. The other
        /// constructors leave it null, and Append of a null string adds nothing, giving paths that
        /// start with '.'.
        /// </summary>
        string mMul;

        public CostMulContext() {}

        public CostMulContext(string n, string p) : base(n) {
            mMul = p;
        }

        public CostMulContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        public override void Serialize (ISerializer serializer) {
            // The prefix is serialized before the base fields, so reading and writing must keep
            // this order to stay in step.
            mMul = serializer.SerializeString(mMul);
            base.Serialize(serializer);
        }

        public override string ObjectType {
            get {
                return "cost-mul-context";
            }
        }

        /// <summary>
        /// Maps a key to its multiplier group: Ore or Scrap give "resources", Coins gives "coins",
        /// Time gives "time".
        /// </summary>
        string GetMultiplierPath(string res) {
            if (res != "Coins" && res != "Time") {
                return "resources";
            } else {
                return res.ToLower();
            }
        }

        /// <summary>
        /// With mMul "p" and res "Ore" this gives "p.resources", the map that holds the multiplier.
        /// </summary>
        string GetFullMultiplierMapPath(string res) {
            return StringUtil.EmptyStringBuilder.Append(mMul).Append('.').Append(GetMultiplierPath(res)).ToString();
        }

        /// <summary>
        /// With mMul "p" and res "Coins" this gives "p.coins.multiplier".
        /// </summary>
        string GetFullMultiplierPath(string res) {
            return StringUtil.EmptyStringBuilder.Append(mMul).Append('.').Append(GetMultiplierPath(res)).Append(".multiplier").ToString();
        }

        /// <summary>
        /// Time is never scaled, and a missing or unparsable multiplier leaves the value unchanged.
        /// Parsing uses the invariant culture, so "0.5" reads the same on any device locale. A
        /// multiplier below 1 rounds up and one above 1 rounds down, keeping the result between the
        /// original and the exact product: 0.5 × 7 = 3.5 gives 4, while 1.5 × 7 = 10.5 gives 10.
        /// </summary>
        int ApplyMultiplier(int value, string res) {
            if (res != "Time") {
                string path = GetFullMultiplierPath(res);
                string multiplierText = string.Empty;
                if (global::Game.Data.ObjectContext.mRoot.TryGetValue(path, out multiplierText)) {
                    float multiplier = 0;
                    if (float.TryParse(multiplierText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out multiplier)) {
                        if (multiplier < 1.0f) {
                            return UnityEngine.Mathf.CeilToInt(multiplier * value);
                        } else if (multiplier > 1.0f) {
                            return UnityEngine.Mathf.FloorToInt(multiplier * value);
                        } else {
                            return value;
                        }
                    } else {
                        return value;
                    }
                } else {
                    return value;
                }
            } else {
                return value;
            }
        }

        /// <summary>
        /// Binds each non-Time int key's multiplier map under the root context with the
        /// "[multiplier]" tag. With the inherited six resource keys, every one maps to the same
        /// "p.resources" path, so that path is bound six times.
        /// </summary>
        public void AddCustomBinds (Lib.Engine.GameData.IBindable bind, List < Lib.Engine.GameData.IBind > binds) {

            foreach (var i in IntKeys) {
                if (i != "Time") {
                    var m = GetFullMultiplierMapPath(i);

                    Lib.Engine.GameData.Context.SetContextBindsInternal(bind, Lib.Engine.GameData.Context.Root, m, "[multiplier]", binds);
                }
            }

        }

        /// <summary>
        /// Three routes. A leading '/' strips the slash and reads the rest from the root object
        /// context unscaled, so "/a.b" reads "a.b". A key containing '.' is a nested path read from
        /// the base unscaled. A plain key is read from the base and then scaled with the key taken
        /// as the resource name. The length check keeps an empty key from being indexed; it falls
        /// through to the base lookups.
        /// </summary>
        public override bool TryGetValue(string key, out int value) {
            if (key.Length > 0 && key[0] == '/') {
                key = key.Substring(1);
                return global::Game.Data.ObjectContext.mRoot.TryGetValue(key, out value);
            } else if (key.Contains(".")) {
                return base.TryGetValue(key, out value);
            } else if (base.TryGetValue(key, out value)) {
                value = ApplyMultiplier(value, key);
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Routes through the int overload so string reads get the same scaling. A miss gives an
        /// empty string and false.
        /// </summary>
        public override bool TryGetValue(string key, out string value) {
            int k = 0;
            if (this.TryGetValue(key, out k)) {
                value = k.ToString();
                return true;
            } else {
                value = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Also routes through the int overload, so the scaled result is already rounded to a whole
        /// number before conversion.
        /// </summary>
        public override bool TryGetValue(string key, out float value) {
            int k = 0;
            if (this.TryGetValue(key, out k)) {
                value = k;
                return true;
            } else {
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// Same three routes as TryGetValue, but the '/' route reads
        /// Lib.Engine.GameData.Context.mRoot. Only int results on plain keys are scaled; other
        /// types pass through as stored.
        /// </summary>
        public override object this[string key] {
            get {
                if (key.Length > 0 && key[0] == '/') {
                    key = key.Substring(1);
                    return Lib.Engine.GameData.Context.mRoot[key];
                } else if (key.Contains(".")) {
                    return base[key];
                } else {
                    var res = base[key];
                    if (res is int) {
                        return ApplyMultiplier((int)res, key);
                    } else {
                        return res;
                    }
                }
            }
            // Writes the raw key through SetLeaf: no slash stripping and no reverse scaling, so a
            // value written and read back through a plain key comes back multiplied.
            set {
                this.SetLeaf(key, value);
            }
        }
    }

    /// <summary>
    /// Cost context limited to the single int key Time, so Time-only costs get no resource entries.
    /// </summary>
    public class TimeOnlyCostContext : global::Game.Data.IntContext {
        public TimeOnlyCostContext() {}

        public TimeOnlyCostContext(string n) : base(n) {}

        public TimeOnlyCostContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] intKeys = {
            "Time",
        };

        public override string ObjectType {
            get {
                return "timeonlycost-context";
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }
    }

    /// <summary>
    /// Context holding seven damage-type values, all as floats; its string, int and nested-context
    /// lists are empty.
    /// </summary>
    public class DamageTypeContext : global::Game.Data.ObjectContext {
        public DamageTypeContext(){}

        public DamageTypeContext(string n) : base(n) {}

        public DamageTypeContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] stringKeys = {};

        static string [] intKeys = {};

        static string [] floatKeys = {
            "spec",
            "grav",
            "pyro",
            "alien",
            "plasma",
            "warp",
            "voiddmg"
        };

        static string [] contextKeys = {};

        public override string ObjectType {
            get {
                return "damagetype-object";
            }
        }

        public override string [] StringKeys {
            get {
                return stringKeys;
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }

        public override string [] FloatKeys {
            get {
                return floatKeys;
            }
        }

        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }

    /// <summary>
    /// Declares the keys a module object exposes. Nested contexts such as cost, repair, refund and
    /// upgradeStats are read through their own context types, not as plain values.
    /// </summary>
    public class ModuleObjectContext : global::Game.Data.ObjectContext {
        public ModuleObjectContext(){}

        public ModuleObjectContext(string n) : base(n) {}

        public ModuleObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] stringKeys = {
            "name",
            "tag",
            "type",
            "dependsOn",
            "description",
            "shortDescription",
            "rootPath",
            "filter",
            "friendlyName",
            "descriptor",
            "rotateddescriptor",
            "techType",
            "category",
            "equipCategory",
            "globalStorageType",
            "slots",
            "gridSize",
            "slotTypes",
            "iconAtlas",
            "iconSprite",
            "largeIconAtlas",
            "largeIconSprite",
            "miniIconSprite",
            "stats",
            "upgradeNewSlots",
            "ProtectionDamageLevels",
            "keyStats",
            "commonStats",
            "requiresGameFlag",
            "slotLayout",
            "race",
        };

        static string [] intKeys = {
            "moduleVersion",
            "bonusNodes",
            "health",
            "healthMin",
            "healthMax",
            "maxFleetMass",
            "maxMass",
            "level",
            "objectorder",
            "globalStorage",
            "globalAmberStorage",
            "numSlots",
            "nodeAmount",
            "fleets",
            "mass",
            "max1",
            "max2",
            "max3",
            "max4",
            "max5",
            "aoeDamage",
            "xp",
            "turretslots",
            "armorslots",
            "shieldslots",
            "specialslots",
            "hangarslots",
            "resistanceslots"
        };


        static string[] floatKeys = {
            "stealRatio"
        };


        static string [] contextKeys = {
            "cost",
            "repair",
            "refund",
            "upgradeStats",
            "upgradesTo",
            "cur",
            "cb",
            "max"
        };

        public override string ObjectType {
            get {
                return "module-object";
            }
        }

        public override string [] StringKeys {
            get {
                return stringKeys;
            }
        }

        public override string [] IntKeys {
            get {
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


        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }


    /// <summary>
    /// Rarity object context: three string keys, an int level and no float or nested keys.
    /// </summary>
    public class RarityObjectContext : global::Game.Data.ObjectContext {
        public RarityObjectContext(){}

        public RarityObjectContext(string n) : base(n) {}

        public RarityObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] stringKeys = {
            "name",
            "color",
            "secondaryColor",
        };

        static string [] intKeys = {
            "level"
        };

        static string[] floatKeys = {
        };

        static string [] contextKeys = {};

        public override string ObjectType {
            get {
                return "rarity-object";
            }
        }

        public override string [] StringKeys {
            get {
                return stringKeys;
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }


        public override string [] FloatKeys {
            get {
                return floatKeys;
            }
        }

        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }

    /// <summary>
    /// Faction object context: string identity and display fields plus the int overrideId.
    /// </summary>
    public class FactionObjectContext : global::Game.Data.ObjectContext {
        public FactionObjectContext(){}

        public FactionObjectContext(string n) : base(n) {}

        public FactionObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] stringKeys = {
            "id",
            "name",
            "longName",
            "description",
            "primaryColour",
            "secondaryColour",
            "icon",
            "character",
            "factionType"
        };

        static string [] intKeys = {
            "overrideId",
        };

        static string[] floatKeys = {
        };

        static string [] contextKeys = {};

        public override string ObjectType {
            get {
                return "faction-object";
            }
        }

        public override string [] StringKeys {
            get {
                return stringKeys;
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }


        public override string [] FloatKeys {
            get {
                return floatKeys;
            }
        }

        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }

    /// <summary>
    /// Category object context: string display fields plus the int sortOrder.
    /// </summary>
    public class CategoryObjectContext : global::Game.Data.ObjectContext {
        public CategoryObjectContext(){}

        public CategoryObjectContext(string n) : base(n) {}

        public CategoryObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] stringKeys = {
            "id",
            "name",
            "image",
            "instanceName",
            "instanceDescription",
            "instanceIconFile",
            "typeDescription"
        };

        static string [] intKeys = {
            "sortOrder"
        };

        static string[] floatKeys = {
        };

        static string [] contextKeys = {};

        public override string ObjectType {
            get {
                return "category-object";
            }
        }

        public override string [] StringKeys {
            get {
                return stringKeys;
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }


        public override string [] FloatKeys {
            get {
                return floatKeys;
            }
        }

        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }

    /// <summary>
    /// Turret object context: three string keys and five float keys, with no int keys, so
    /// equipToIcon is read as a float here although CommonProps lists it as an int.
    /// </summary>
    public class TurretObjectContext : global::Game.Data.ObjectContext {
        public TurretObjectContext(){}

        public TurretObjectContext(string n) : base(n) {}

        public TurretObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] stringKeys = {
            "type",
            "tag",
            "name"
        };

        static string [] intKeys = {
        };

        static string[] floatKeys = {
            "rangeModifier",
            "arc",
            "direction",
            "predictiveFire",
            "equipToIcon"
        };

        static string [] contextKeys = {};

        public override string ObjectType {
            get {
                return "category-object";
            }
        }

        public override string [] StringKeys {
            get {
                return stringKeys;
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }


        public override string [] FloatKeys {
            get {
                return floatKeys;
            }
        }

        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }


    /// <summary>
    /// Research category context: four string keys and no other values.
    /// </summary>
    public class ResearchCategoryObjectContext : global::Game.Data.ObjectContext {
        public ResearchCategoryObjectContext(){}

        public ResearchCategoryObjectContext(string n) : base(n) {}

        public ResearchCategoryObjectContext(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] stringKeys = {
            "id",
            "visualType",
            "title",
            "description"
        };

        static string [] intKeys = {
        };

        static string[] floatKeys = {
        };

        static string [] contextKeys = {};

        public override string ObjectType {
            get {
                return "category-object";
            }
        }

        public override string [] StringKeys {
            get {
                return stringKeys;
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }


        public override string [] FloatKeys {
            get {
                return floatKeys;
            }
        }

        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }

    /// <summary>
    /// Stat category context: five string keys and no other values.
    /// </summary>
    public class StatCategoryObject : global::Game.Data.ObjectContext {
        public StatCategoryObject(){}

        public StatCategoryObject(string n) : base(n) {}

        public StatCategoryObject(Lib.Core.Data.NOOP noop) : base(noop) {}

        static string [] stringKeys = {
            "key",
            "category",
            "icon",
            "dataProperty",
            "faction"
        };

        static string [] intKeys = {
        };

        static string[] floatKeys = {
        };

        static string [] contextKeys = {};

        public override string ObjectType {
            get {
                return "statcategory-object";
            }
        }

        public override string [] StringKeys {
            get {
                return stringKeys;
            }
        }

        public override string [] IntKeys {
            get {
                return intKeys;
            }
        }


        public override string [] FloatKeys {
            get {
                return floatKeys;
            }
        }

        public override string [] ContextKeys {
            get {
                return contextKeys;
            }
        }
    }

}
