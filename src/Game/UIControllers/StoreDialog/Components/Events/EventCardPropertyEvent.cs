/*
 * Callback that receives the properties of one event reward card.
 */
using Game.Comms;
using Game.Data;
using Game.Params;

namespace Game.UIControllers.StoreDialog.Components.Events
{
	public delegate void EventCardPropertyEvent(EventChooseRewardCardProperties prop);
}
