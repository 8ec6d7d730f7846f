/*
 * Tracks a stack of a consumable inventory item. It classifies the item from its type data and
 * keeps visible counts in context. Init resets the counts, links the type data back to this
 * instance and, for tokens and upgrades, makes the product's "consumableContext" redirect here.
 * Count changes from the server recompute displayCount (count minus used) and adjust the HUD
 * inventory total by the change. A count of zero disposes the controller. Dispose resets the
 * redirects, removes this item's share from the HUD total and notifies the controller about
 * ingredients.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Entity;

namespace Game.Controllers.Base
{
    public class ConsumableController : BaseObjectController
    {
        public const string STATIC_CONSUMABLE_PATH = "static.consumable";
        public const string STATIC_CONSUMABLE_REDIRECT = ">!/static.consumable";

        /// <summary>
        /// Inventory categories that count as crafting materials, checked by IsCraftingMaterial.
        /// </summary>
        public static readonly string[]CRAFTING_COMPONENT_INV_TYPES = {
        PATTERN_TYPE, PART_TYPE, CORE_TYPE, SCRAP_TYPE
    };
        public const string PATTERN_TYPE = "Pattern";
        public const string PART_TYPE = "Part";
        public const string TOKEN_TYPE_MODULE = "TokenModule";
        public const string TOKEN_TYPE_HULL = "TokenHull";
        public const string CORE_TYPE = "Core";
        public const string SCRAP_TYPE = "Scrap";
        public const string HULL_TYPE = "Hull";
        public const string MYSTERYBOX_TYPE = "MysteryBox";
		public const string COINS_TYPE = "Coins";
		public const string AMBER_TYPE = "Amber";
        public const string SHIP_TEMPLATE = "ShipTemplateDef";

        public enum ConsumableType
		{
			Token,
			Upgrade,
			Part,
			Pattern,
			Core,
			Scrap
		}

        private static Logger log = Log.GetLoggerForClass(typeof(ConsumableController));
        /// <summary>
        /// Context path of the product linked to a token or upgrade. It stays null when no product
        /// is found, which skips all redirect work.
        /// </summary>
        private string mProductTypeContextPath;
        private bool mIsToken = false;
        private bool mIsUpgrade = false;
        private bool mIsIngredient = false;
        private int mUsedCount = 0;
        private int mCount = 0;
        /// <summary>
        /// Last displayCount added to hud.numInventoryItems, so later updates add only the
        /// difference and Dispose can subtract it.
        /// </summary>
        private int mPrevCount = 0;
        private ConsumableType mConsumableObjectType = ConsumableController.ConsumableType.Token;


        public int Count
        {
            get { return mCount; }
        }

        public int UsedCount
        {
            get
            {
                return mUsedCount;
            }

            // Without an attached context only the field changes and no display count is
            // recomputed.
            set
            {
                mUsedCount = value;

                if (CurrentContext != null)
                {
                    CurrentContext["usedCount"] = value;
                    CalculateDisplayCount();
                }
            }
        }

        public ConsumableType ConsumableObjectType
        {
            get { return mConsumableObjectType; }
        }

        public string ProductTypePath
        {
            get { return mProductTypeContextPath; }
        }

        public bool IsMaterial
        {
            // True for Part, Pattern, Core and Scrap. These stay out of the HUD inventory total.
            get { return (mConsumableObjectType != ConsumableType.Token && mConsumableObjectType != ConsumableType.Upgrade); }
        }

        public static bool IsCraftingMaterial(string invCategory)
        {
            foreach (string craftingComp in CRAFTING_COMPONENT_INV_TYPES)
            {
                if (craftingComp == invCategory)
                {
                    return true;
                }
            }

            return false;
        }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            CurrentContext["usedCount"] = 0;
            CurrentContext["displayCount"] = 0;
            CurrentContext["count"] = 0;

            CurrentContext["type.consumableInstance"] = ">!/" + FullContextStr;

            string typeFilter = CurrentContext.GetValueOrElse("type.filter", string.Empty);
            // mIsToken comes from the filter and is separate from the type. An item can get
            // ConsumableType.Token without mIsToken and so without a product redirect.
            mIsToken = (typeFilter.Contains("Token"));
            mIsUpgrade = typeFilter.Contains("Upgrade");

            if (mIsUpgrade == true)
            {
                mConsumableObjectType = ConsumableType.Upgrade;
            }
            else
            {
                // Only upgrades skip this check. Categories not matched below keep the default
                // Token type and are not ingredients.
                string type = CurrentContext.GetValueOrElse ("type.invCategory", string.Empty);
                if (type == TOKEN_TYPE_MODULE || type == TOKEN_TYPE_HULL)
                    mConsumableObjectType = ConsumableType.Token;
                else if (type == PART_TYPE)
                {
                    mConsumableObjectType = ConsumableType.Part;
                    mIsIngredient = true;
                }
                else if(type == PATTERN_TYPE)
                {
                    mConsumableObjectType = ConsumableType.Pattern;
                    mIsIngredient = true;
                }
                else if(type == CORE_TYPE)
                {
                    mConsumableObjectType = ConsumableType.Core;
                    mIsIngredient = true;
                }
                else if (type == SCRAP_TYPE)
                {
                    mConsumableObjectType = ConsumableType.Scrap;
                    mIsIngredient = true;
                }
            }

            if (mIsToken || mIsUpgrade)
            {
                SetupRedirect();
            }

        }

        public override void Dispose()
        {
            if (string.IsNullOrEmpty(mProductTypeContextPath) == false)
            {
                Context token = Context.Root.Get(mProductTypeContextPath);
                token["consumableContext"] = STATIC_CONSUMABLE_REDIRECT;
            }

            if (CurrentContext != null)
            {
                CurrentContext["type.consumableInstance"] = STATIC_CONSUMABLE_REDIRECT;
            }

            if (mIsUpgrade == true && string.IsNullOrEmpty(mProductTypeContextPath) == false)
            {
                Controller.RecalculateUpgradeConsumableRedirect(Id, ProductTypePath);
            }

            TriggerIngredientUpdate();

            if (IsMaterial == false)
            {
                // Takes back the last displayed count. Example: with mPrevCount 3, a total of 10
                // drops to 7.
                var hud = Context.Root.Get("hud");
                // Subtracts the last displayed count.
                hud["numInventoryItems"] = hud.GetValueOrElse("numInventoryItems", 0) - mPrevCount;
            }

            base.Dispose();
        }

        private void TriggerIngredientUpdate()
        {
            if (mIsIngredient)
            {
                Controller.TriggerIngredientQuantityChanged(this);
            }
        }

        private void SetupRedirect()
        {
            if (mIsUpgrade == true)
            {
                string part1 = CurrentContext.GetValueOrElse( "type.part1", string.Empty );
                if ( part1.Contains( ":" ) )
                {
                    // The product name is the part of part1 before the first ":", e.g. "ABC:2"
                    // gives "objects.ABC". A part1 without ":" sets no path.
                    mProductTypeContextPath = "objects." + part1.Substring( 0, part1.IndexOf( ":" ) );
                }
            }
            else
            {
                string token;
                if (CurrentContext.TryGetValue("type.product", out token) && string.IsNullOrEmpty(token) == false)
                {
                    mProductTypeContextPath = "objects." + token;
                }
            }

            if (string.IsNullOrEmpty(mProductTypeContextPath) == false)
            {
                Context token = Context.Root.Get(mProductTypeContextPath);

                // An Id other than -1 means another instance already owns the product redirect. A
                // matching type.type is only logged. This instance then takes over the redirect
                // anyway.
                if (token.GetValueOrElse("consumableContext.Id", -1) != -1)
                {
                    Context currentTypeData = CurrentContext.Exists("type") as Context;
                    Context existingTypeData = token.Exists("consumableContext.type") as Context;

                    if (currentTypeData != null && existingTypeData != null &&
                        (currentTypeData.GetValueOrElse("type", string.Empty) == existingTypeData.GetValueOrElse("type", string.Empty)))
                    {
                        log.Info("Duplicate consumable instance detected : (", CurrentContext.GetValueOrElse("type.type", string.Empty), " - ", Id, "), one already exists! Path: ", mProductTypeContextPath, ". Current Id: ", token.GetValueOrElse("consumableContext.Id", 0));
                        log.Remote("ERROR.ConsumableController.SetupRedirect", "Duplicate consumable instance detected.");
                    }
                }

                token["consumableContext"] = ">!/" + FullContextStr;
            }
        }

        /// <summary>
        /// Points the product redirect back at this instance, for example after another instance
        /// took it over.
        /// </summary>
        public void RefreshRedirect()
        {
            if (mIsToken || mIsUpgrade)
            {
                if (string.IsNullOrEmpty(mProductTypeContextPath) == false)
                {
                    Context token = Context.Root.Get(mProductTypeContextPath);
                    token["consumableContext"] = ">!/" + FullContextStr;
                }
            }
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            if (name == "count")
            {
                // The cast throws unless the value is a boxed int. A zero count disposes this
                // controller immediately.
                mCount = (int)value;

                if (mCount == 0)
                {
                    Dispose();
                }
                else
                {
                    CalculateDisplayCount();
                }
            }
        }

        private void CalculateDisplayCount()
        {
            // Clamped to 0..999999. Example: count 5 and used 2 show 3 and add 3 to the HUD total.
            // Used 4 then shows 1 and adds -2.
            CurrentContext["displayCount"] = UnityEngine.Mathf.Clamp(mCount - mUsedCount, 0, 999999);

            if (IsMaterial == false)
            {
                var hud = Context.Root.Get("hud");
                int count = CurrentContext.GetValueOrElse("displayCount", 0);
                hud["numInventoryItems"] = hud.GetValueOrElse("numInventoryItems", 0) + (count - mPrevCount);
                mPrevCount = count;
            }

            TriggerIngredientUpdate();
        }

        public void SetUsedValue(int value)
        {
            UsedCount = value;
        }

        public void IncrementUsedValue(int increment)
        {
            UsedCount += increment;
        }

        public static bool HasToken(Context typeContext)
        {
            // True when the product's linked consumable shows a nonzero displayCount. A missing
            // value reads as 0.
            return !(typeContext.GetValueOrElse("consumableContext.displayCount", 0) == 0);
        }
    }
}
