/*
 * Click handler that asks a tab content panel to open the tab with the stored id.
 */
using Lib.Core.Components;

namespace Game.UIControllers.Common.Tab 
{
	public class GoToTabButton : TaldevexBehaviour
	{

		public TabContent mTabContentPanel;
		public string  mOpenTabId;

		public void OnChangeTabClicked()
		{
			mTabContentPanel.OpenTab( mOpenTabId );
		}
	}
}
