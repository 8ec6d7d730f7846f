/*
 * Runs the base tab setup, then, if a research dialog is assigned, asks it to initialise its
 * breadcrumb counters.
 */
namespace Game.UIControllers.Common.Tab
{
	using UnityEngine;
	using global::Game.UIControllers.ResearchDialogV2;

	public class ResearchTabGroupManager : TabGroupManager 
	{
		[SerializeField]
		private ResearchControllerV2 mResearchController;

	    public override void Init()
		{
		    base.Init();
		    if (this.mResearchController != null)
            {
                this.mResearchController.InitBreadcrumb();
            }
		}
	}
}
