/*
 * Table filter whose Filter returns true for a blueprint row that still has fewer collected pieces
 * than it needs. It starts selected and is shown as a custom filter.
 */
using Lib.Engine.GameData;

public class BlueprintPiecesFilter : ITableFilter
{
    public const string BLUEPRINTPIECES_FILTER_IDENTIFIER = "BPComplete";
    private bool mSelected;

    public string Identifier { get { return BLUEPRINTPIECES_FILTER_IDENTIFIER; } }
    public string DisplayName { get { return "[/s.blueprint_filter_pieces]"; } }
    public string FilterImage { get { return "ui_icons_stat_blueprint_piece"; } }
    public bool DefaultSelectedState { get { return true; } }
    public bool ShowCustomFilter { get { return true; } }
    public bool Selected { get { return mSelected; } set { mSelected = value; } }
    public bool CustomCheck { get { return false; } }

    public bool Filter(Context itemContext)
    {
        // Missing keys read as 0, so a row without either value gives 0 < 0 and fails, while a row
        // with 3 of 5 pieces passes.
        if (itemContext.GetValueOrElse("instance.curPieces", 0) < itemContext.GetValueOrElse("pieces", 0))
        {
            return true;
        }
        return false;
    }
}
