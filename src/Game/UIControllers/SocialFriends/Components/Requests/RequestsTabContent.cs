/*
 * Tab content for the requests tab. It listens for its tab's opened event and, each time the tab
 * opens, asks the request table controller to fill its rows; that only has an effect the first
 * time.
 */
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Controllers;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.SocialFriends.Components.Requests;

/// <summary>
/// Requests tab content.
/// </summary>

namespace Game.UIControllers.SocialFriends.Components.Requests
{
	internal class RequestsTabContent : TabContent
	{
		[SerializeField] RequestTableController TableController = null;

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
			// Closing the tab is ignored, and only an open triggers UpdateRows.
			if(opened)
			{
 
                TableController.UpdateRows();
			}
		}
		
		protected void Update()
		{
		}
	}
}
