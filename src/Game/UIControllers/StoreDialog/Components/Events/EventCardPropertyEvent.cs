using Game.Comms;
using Game.Data;
using Game.Params;
using Game.Params.Store;
using Game.Data.Support;

namespace Game.UIControllers.StoreDialog.Components.Events
{
	/// <summary>
	/// Passes the properties of the reward card the event concerns.
	/// </summary>
	public delegate void EventCardPropertyEvent(EventChooseRewardCardProperties prop);
}
