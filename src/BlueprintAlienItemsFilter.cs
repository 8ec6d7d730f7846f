/*
 * Decides, for one blueprint item context, whether the alien-type toggle yields a match, checking
 * it against the energy, explosive and projectile toggles handed over in Init. Filter reads the
 * item's final type and picks a category string by inventory kind. It splits a two-part category
 * into a primary and a secondary type. It returns true only when this toggle is off, the primary
 * contains "alien" and the secondary type's toggle is off as well.
 */
using GameData = Lib.Engine.GameData;

public class BlueprintAlienItemsFilter : ITableFilter {
    public const string BLUEPRINTALIEN_FILTER_IDENTIFIER = "BPAlien";

    private BlueprintEnergyItemsFilter mEnergyFilter;
    private BlueprintExplosiveItemsFilter mExplosiveFilter;
    private BlueprintProjectileItemsFilter mProjectileFilter;

    private bool mSelected;

    public string Identifier {
        get { return BLUEPRINTALIEN_FILTER_IDENTIFIER; }
    }

    public string DisplayName {
        get { return "[/s.blueprint_filter_alien]"; }
    }

    public string FilterImage {
        get { return "ui_icons_stat_type_alien"; }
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
    /// Must run before Filter meets a two-part category, since IsSecondaryFilterActive reads these
    /// sibling fields.
    /// </summary>
    public void Init(BlueprintEnergyItemsFilter energyFilter, BlueprintExplosiveItemsFilter explosiveFilter,
        BlueprintProjectileItemsFilter projectileFilter) {
        mEnergyFilter = energyFilter;
        mExplosiveFilter = explosiveFilter;
        mProjectileFilter = projectileFilter;
    }

    public bool Filter(GameData.Context itemContext) {
        var finalItemTypeCtx = itemContext.Get("finalItemType");
        var invCategory = finalItemTypeCtx.GetValueOrElse("invCategory", string.Empty);

        var filterCat = string.Empty;
        var filterSec = string.Empty;
        // Only Weapon, Armor, Shield and Special carry a category; any other kind, including a
        // missing one read as empty, returns false at once. Special falls back to the death-effect
        // category when boostCategory is absent or empty.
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

        // A comma marks a dual type and only the first two parts are used, with the alien part
        // made primary: "spec,alien" gives primary "alien" and secondary "spec". If neither part
        // has "alien", the primary becomes the second part and fails below.
        if (!string.IsNullOrEmpty(filterCat) && filterCat.Contains(",")) {
            var types = filterCat.Split(',');
            if (types[0].Contains("alien")) {
                filterCat = types[0];
                filterSec = types[1];
            }
            else {
                filterCat = types[1];
                filterSec = types[0];
            }
        }

        // With the toggle on every path returns false. With it off, a single-type "alien" item has
        // an empty secondary, which matches no sibling, so it returns true.
        if (Selected) {
            if (!string.IsNullOrEmpty(filterCat) && filterCat.Contains("alien")) {
                return false;
            }
        }
        else {
            if (!string.IsNullOrEmpty(filterCat) && filterCat.Contains("alien")) {
                return !IsSecondaryFilterActive(filterSec);
            }
        }

        return false;
    }

    /// <summary>
    /// Tries "spec", "pyro", then "grav" in that order; empty or unknown text counts as inactive.
    /// </summary>
    private bool IsSecondaryFilterActive(string secondaryType) {
        if (secondaryType.Contains("spec")) {
            return mEnergyFilter.Selected;
        }

        if (secondaryType.Contains("pyro")) {
            return mExplosiveFilter.Selected;
        }

        if (secondaryType.Contains("grav")) {
            return mProjectileFilter.Selected;
        }

        return false;
    }
}
