/*
 * Declares resource records as an ObjectContext, under the tag "resource-object". It has string
 * keys for naming, description, icons and three divisor or power terms, and integer keys such as
 * startingAmount and discountAmount. It also has float keys for health and mass limits and six
 * context keys. No parse step is added, and every instance shares the static arrays.
 */
using Game.Data;
using Lib.Engine.GameData;
using Lib.Core.Data;

namespace Game
{
    public class ResourceObjectContext : Data.ObjectContext {
        #region Constructors

        public ResourceObjectContext() : base() {}
        public ResourceObjectContext(string n) : base(n) {}
        public ResourceObjectContext(NOOP noop) : base(noop) {}

        #endregion

        #region Static fields
        static string[] stringKeys = {
			"name", "tag", "type", "rootPath", "dependsOn", "upgradesTo", "description", "descriptor", "rotateddescriptor", 
			"stats", "upgradeStats", "nameAndLevel", "resIcon", "invCategory", 
			"initialDivisor", "finalDivisor", "powerTerm"
		};
        static string[] intKeys = { 
			"startingAmount", "level", "objectorder", "xp", "discountAmount", "max", "rarity"
		};
        /// <summary>
        /// health, maxFleetMass and maxMass are floats here, while both weapon contexts list them
        /// as integers.
        /// </summary>
        static string[] floatKeys = { 
			"health", "maxFleetMass", "maxMass"
		};
        static string[] contextKeys = { 
			"cur", "cb", "rarityType", "instance", "invCategoryData", "finalItemType"
		};

        #endregion

        #region Properties

        public override string ObjectType { get { return "resource-object"; } }
        public override string[] StringKeys { get { return stringKeys; } }
        public override string[] IntKeys { get { return intKeys; } }
        public override string[] FloatKeys { get { return floatKeys; } }
        public override string[] ContextKeys { get { return contextKeys; } }

        #endregion
    }
}
