namespace Game.UIControllers.PlayerSettingsDialog.Components.Feed {
	/// <summary>
	/// Empty specialisation of FeedListItemController.
	/// </summary>
	public class FeedBattleItem : FeedListItemController {

		// Use this for initialization
		void Start () {
		
		}
		
		// Update is called once per frame
		void Update () {
		
		}
	}
}
