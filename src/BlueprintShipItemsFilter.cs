/*
 * Custom table filter, starting selected, whose Filter returns true only when a row's
 * blueprintTypeStr is exactly Hull, Form or Ship.
 */
using Lib.Engine.GameData;

public class BlueprintShipItemsFilter : ITableFilter
{
    public const string BLUEPRINTSHIP_FILTER_IDENTIFIER = "BPShipItems";
    private bool mSelected;

    public string Identifier { get { return BLUEPRINTSHIP_FILTER_IDENTIFIER; } }
    public string DisplayName { get { return "[/s.blueprint_filter_ship]"; } }
    public string FilterImage { get { return "ui_icons_feed_ship"; } }
    public bool DefaultSelectedState { get { return true; } }
    public bool ShowCustomFilter { get { return true; } }
    public bool Selected { get { return mSelected; } set { mSelected = value; } }
    public bool CustomCheck { get { return false; } }

    public bool Filter(Context itemContext)
    {
        // A missing key reads as empty and fails. The comparison is case-sensitive, so "hull" does
        // not match.
        string blueprintTypeStr = itemContext.GetValueOrElse("blueprintTypeStr", string.Empty);
        if (blueprintTypeStr == "Hull" || blueprintTypeStr == "Form" || blueprintTypeStr == "Ship")
        {
            return true;
        }
        return false;
    }
}
