/*
 * Matches blueprint contexts whose blueprintTypeStr is exactly "Base"; a missing value reads as
 * empty and fails, and Selected plays no part in Filter's result.
 */
using GameData = Lib.Engine.GameData;

public class BlueprintBaseItemsFilter : ITableFilter {
    public const string BLUEPRINTBASE_FILTER_IDENTIFIER = "BPBaseItems";

    private bool mSelected;

    public string Identifier {
        get { return BLUEPRINTBASE_FILTER_IDENTIFIER; }
    }

    public string DisplayName {
        get { return "[/s.blueprint_filter_base]"; }
    }

    public string FilterImage {
        get { return "ui_icons_feed_base"; }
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
        get { return false; }
    }

    public bool Filter(GameData.Context itemContext) {
        var blueprintType = itemContext.GetValueOrElse("blueprintTypeStr", string.Empty);

        // String equality here is ordinal and case-sensitive, so "base" does not match.
        if (blueprintType == "Base") {
            return true;
        }

        return false;
    }
}
