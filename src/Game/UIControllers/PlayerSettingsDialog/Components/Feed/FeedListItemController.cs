/*
 * Dialog controller base for feed list items that exposes a read-only float timestamp.
 */
using Lib.Engine.UIManagement;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Feed {
    public class FeedListItemController : DialogController {
	    protected float mTimeStamp;

	    public float TimeStamp { get { return mTimeStamp; } }
    }
}
