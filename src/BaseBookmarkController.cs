/// <summary>
/// Supplies "Bookmark" as the context menu tag for bookmark objects.
/// </summary>
public class BaseBookmarkController : Game.Controllers.Base.BaseObjectController
{
    public override string GetContextMenuTag() { return "Bookmark"; }
}
