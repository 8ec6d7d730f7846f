/*
 * Tab content for the recent tab that subscribes to its tab's opened event in Start and
 * unsubscribes on destroy, while the handler itself does nothing.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Controllers;
using Game.UIControllers.Common.Tab;

namespace Game.UIControllers.SocialFriends.Components.Recent
{
	internal class SocialRecentTabContent : TabContent
	{
		protected void Start()
		{
			if(mTab != null)
			{
				mTab.OnTabOpenedEvent += TabOpened;
			}
		}
		
		protected override void OnTaldevexDestroy()
		{
			if(mTab != null)
			{
				mTab.OnTabOpenedEvent -= TabOpened;
			}
			
			base.OnTaldevexDestroy();
		}

		void TabOpened (Tab t, bool opened)
		{
			
		}
		
		protected void Update()
		{
		}
	}
}
