/*
 * Matches a blueprint once its collected piece count equals its required piece count, whatever the
 * Selected state.
 */
using GameData = Lib.Engine.GameData;

public class BlueprintCompleteFilter : ITableFilter {
    public const string BLUEPRINTCOMPLETE_FILTER_IDENTIFIER = "BPPieces";

    private bool mSelected;

    public string Identifier {
        get { return BLUEPRINTCOMPLETE_FILTER_IDENTIFIER; }
    }

    public string DisplayName {
        get { return "[/s.blueprint_filter_complete]"; }
    }

    public string FilterImage {
        get { return "ui_icons_stat_blueprint"; }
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
        // The defaults 0 and -1 differ, so a context with neither value fails, while one with
        // pieces 0 and no instance count passes. For example, 3 of 3 passes and 2 of 3 fails.
        var curPieces = itemContext.GetValueOrElse("instance.curPieces", 0);
        var totalPieces = itemContext.GetValueOrElse("pieces", -1);

        if (curPieces == totalPieces) {
            return true;
        }

        return false;
    }
}
