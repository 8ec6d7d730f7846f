using Lib.Engine.UIManagement;

namespace Game.UIControllers.ResearchDialogV2.InitData
{
	/// <summary>
	/// What every research dialog (desktop and handheld) is: a dialog opened with research init
	/// data, so one registration serves both.
	/// </summary>
	public interface IResearchDialogPropertyInit : IPropertyInitialisableDialog<ResearchDialogInitData>
	{
	}
}
