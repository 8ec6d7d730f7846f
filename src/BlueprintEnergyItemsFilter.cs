/*
 * Decides whether the energy-type toggle yields a match for a blueprint item, the "spec"
 * counterpart of the alien and explosive filters. Filter picks a category by inventory kind and
 * makes the part containing "spec" primary in a dual type. It returns true only when this toggle
 * is off, the primary has "spec" and the toggle for the other part, resolved through the siblings
 * set in Init, is off too.
 */
using GameData = Lib.Engine.GameData;

public class BlueprintEnergyItemsFilter : ITableFilter {
    public const string BLUEPRINTENERGY_FILTER_IDENTIFIER = "BPEnergy";

    private BlueprintExplosiveItemsFilter mExplosiveFilter;
    private BlueprintProjectileItemsFilter mProjectileFilter;
    private BlueprintAlienItemsFilter mAlienFilter;

    private bool mSelected;

    public string Identifier {
        get { return BLUEPRINTENERGY_FILTER_IDENTIFIER; }
    }

    public string DisplayName {
        get { return "[/s.blueprint_filter_energy]"; }
    }

    public string FilterImage {
        get { return "ui_icons_stat_type_energy"; }
    }

    public bool DefaultSelectedState {
        get { return true; }
    }

    public bool ShowCustomFilter {
        get { return true; }
    }

    public bool Selected {
        get { return mSelected; }
        set { mSelected = value; }
    }

    public bool CustomCheck {
        get { return true; }
    }

    /// <summary>
    /// Must run before Filter meets a two-part category, since the secondary lookup reads these
    /// fields.
    /// </summary>
    public void Init(BlueprintExplosiveItemsFilter explosiveFilter, BlueprintProjectileItemsFilter projectileFilter,
        BlueprintAlienItemsFilter alienFilter) {
        mExplosiveFilter = explosiveFilter;
        mProjectileFilter = projectileFilter;
        mAlienFilter = alienFilter;
    }

    public bool Filter(GameData.Context itemContext) {
        var finalItemTypeCtx = itemContext.Get("finalItemType");
        var invCategory = finalItemTypeCtx.GetValueOrElse("invCategory", string.Empty);

        var filterCat = string.Empty;
        var filterSec = string.Empty;
        // Any inventory kind other than these four, or a missing one, returns false before any
        // category is read. Special prefers a non-empty boostCategory over the death-effect
        // category.
        switch (invCategory) {
            case "Weapon":
                filterCat = finalItemTypeCtx.GetValueOrElse("category", string.Empty);
                break;
            case "Armor":
                filterCat = finalItemTypeCtx.GetValueOrElse("boostCategory", string.Empty);
                break;
            case "Shield":
                filterCat = finalItemTypeCtx.GetValueOrElse("shield_category", string.Empty);
                break;
            case "Special":
                if (!finalItemTypeCtx.TryGetValue("boostCategory", out filterCat) || string.IsNullOrEmpty(filterCat)) {
                    filterCat = finalItemTypeCtx.GetValueOrElse("deathEffect_spawnOnShipDeathType.category",
                        string.Empty);
                }

                break;

            default:
                return false;
        }

        // Only the first two comma parts count. "alien,spec" gives primary "spec" and secondary
        // "alien", so this filter and the alien filter both return true in the same case: both
        // toggles off.
        if (!string.IsNullOrEmpty(filterCat) && filterCat.Contains(",")) {
            var types = filterCat.Split(',');
            if (types[0].Contains("spec")) {
                filterCat = types[0];
                filterSec = types[1];
            }
            else {
                filterCat = types[1];
                filterSec = types[0];
            }
        }

        // Selected always ends in false. An unselected single-type "spec" item has an empty
        // secondary and returns true.
        if (Selected) {
            if (!string.IsNullOrEmpty(filterCat) && filterCat.Contains("spec")) {
                return false;
            }
        }
        else {
            if (!string.IsNullOrEmpty(filterCat) && filterCat.Contains("spec")) {
                return !IsSecondaryFilterActive(filterSec);
            }
        }

        return false;
    }

    /// <summary>
    /// Checks "pyro", "grav", then "alien"; an empty or unknown secondary counts as inactive.
    /// </summary>
    private bool IsSecondaryFilterActive(string secondaryType) {
        if (secondaryType.Contains("pyro")) {
            return mExplosiveFilter.Selected;
        }

        if (secondaryType.Contains("grav")) {
            return mProjectileFilter.Selected;
        }

        if (secondaryType.Contains("alien")) {
            return mAlienFilter.Selected;
        }

        return false;
    }
}
