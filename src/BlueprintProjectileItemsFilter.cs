/*
 * Custom table filter for projectile-related blueprint items that works with the energy, explosive
 * and alien filters. Filter reads the item's finalItemType and picks a category field by inventory
 * category. For a comma pair it treats the part containing "grav" as the main category and the
 * other part as secondary. A "grav" item passes only while this filter is unselected, and then
 * only if the sibling filter that matches its secondary part is also unselected.
 */
using Lib.Engine.GameData;

public class BlueprintProjectileItemsFilter : ITableFilter
{
    public const string BLUEPRINTPROJECTILE_FILTER_IDENTIFIER = "BPProjectile";
    /// <summary>
    /// Sibling filters set by Init. IsSecondaryFilterActive reads their Selected flags, so Init
    /// must run before Filter meets a paired "grav" category.
    /// </summary>
    private BlueprintEnergyItemsFilter mEnergyFilter;
    private BlueprintExplosiveItemsFilter mExplosiveFilter;
    private BlueprintAlienItemsFilter mAlienFilter;
    private bool mSelected;

    public string Identifier { get { return BLUEPRINTPROJECTILE_FILTER_IDENTIFIER; } }
    public string DisplayName { get { return "[/s.blueprint_filter_projectile]"; } }
    public string FilterImage { get { return "ui_icons_stat_type_projectile"; } }
    public bool DefaultSelectedState { get { return true; } }
    public bool ShowCustomFilter { get { return true; } }
    public bool Selected { get { return mSelected; } set { mSelected = value; } }
    public bool CustomCheck { get { return true; } }

    public void Init(BlueprintEnergyItemsFilter energyFilter, BlueprintExplosiveItemsFilter explosiveFilter, BlueprintAlienItemsFilter alienFilter)
    {
        mEnergyFilter = energyFilter;
        mExplosiveFilter = explosiveFilter;
        mAlienFilter = alienFilter;
    }

    public bool Filter(Context itemContext)
    {
        Context finalItemType = itemContext.Get("finalItemType");

        string invCategory = finalItemType.GetValueOrElse("invCategory", string.Empty);

        string mainCategory = string.Empty;
        string secondaryCategory = string.Empty;

        switch (invCategory)
        {
            case "Weapon":
                mainCategory = finalItemType.GetValueOrElse("category", string.Empty);
                break;
            case "Armor":
                mainCategory = finalItemType.GetValueOrElse("boostCategory", string.Empty);
                break;
            case "Shield":
                mainCategory = finalItemType.GetValueOrElse("shield_category", string.Empty);
                break;
            case "Special":
                // Special items use boostCategory when it is present and non-empty; otherwise they
                // use the category of the ship-death spawn type.
                if (!finalItemType.TryGetValue("boostCategory", out mainCategory) ||
                    string.IsNullOrEmpty(mainCategory))
                {
                    mainCategory = finalItemType.GetValueOrElse("deathEffect_spawnOnShipDeathType.category", string.Empty);
                }
                break;
            // Any other inventory category, including a missing one that reads as empty, never
            // matches.
            default:
                return false;
        }

        // Example: "spec,grav" splits to ["spec","grav"]. The first part lacks "grav", so main
        // becomes "grav" and secondary becomes "spec". Only the first two parts are used.
        if (!string.IsNullOrEmpty(mainCategory) && mainCategory.Contains(","))
        {
            string[] splitCategories = mainCategory.Split(',');
            if (splitCategories[0].Contains("grav"))
            {
                mainCategory = splitCategories[0];
                secondaryCategory = splitCategories[1];
            }
            else
            {
                mainCategory = splitCategories[1];
                secondaryCategory = splitCategories[0];
            }
        }

        // When selected, every branch returns false. Continuing the example while unselected, main
        // "grav" with secondary "spec" returns true only while the energy filter is unselected.
        if (Selected)
        {
            if (!string.IsNullOrEmpty(mainCategory) && mainCategory.Contains("grav"))
            {
                return false;
            }
        }
        else
        {
            if (!string.IsNullOrEmpty(mainCategory) && mainCategory.Contains("grav"))
            {
                return !IsSecondaryFilterActive(secondaryCategory);
            }
        }
        return false;
    }

    /// <summary>
    /// Substrings are checked in the order spec, pyro, alien, so the first match decides. An empty
    /// or unmatched secondary, as for a lone "grav" category, returns false, which lets the item
    /// pass.
    /// </summary>
    private bool IsSecondaryFilterActive(string secondaryType)
    {
        if (secondaryType.Contains("spec"))
        {
            return mEnergyFilter.Selected;
        }
        if(secondaryType.Contains("pyro"))
        {
            return mExplosiveFilter.Selected;
        }
        if(secondaryType.Contains("alien"))
        {
            return mAlienFilter.Selected;
        }

        return false;
    }
}
