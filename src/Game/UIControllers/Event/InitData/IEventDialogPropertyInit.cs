using Lib.Engine.UIManagement;

namespace Game.UIControllers.Event.InitData
{
	/// <summary>
	/// What every event dialog (the plain one and the scrolling card one) is: a dialog opened with
	/// event init data, so one registration serves both.
	/// </summary>
	public interface IEventDialogPropertyInit : IPropertyInitialisableDialog<EventInitData>
	{
	}
}
