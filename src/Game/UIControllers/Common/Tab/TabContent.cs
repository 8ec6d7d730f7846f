/*
 * Base for tab page content: Tab sets its root layout, dialog controller and owning tab, and calls
 * the virtual hooks when the selection changes. OpenTab forwards to the owning tab's group. On
 * enable, a page without a root widget re-enables its stretch and anchor.
 */
using Lib.Core.Components;
using Lib.Engine.UIManagement;
using UnityEngine;
using Lib.Engine.Components;

namespace Game.UIControllers.Common.Tab
{
	public class TabContent : TaldevexBehaviour
	{
		public UIStretch mRootStretch;
		public UIAnchor mRootAnchor;
		public UIWidget mRootWidget;
		public DialogController mDialogController;
        public Tab mTab;
        public ContextPathComponent                     mContextPath;

		public void OpenTab( string id )
		{
			mTab.OpenTab( id );
		}
			
		void OnEnable()
		{
			if ( mRootWidget == null )
			{
				if(mRootStretch != null)
                {
	                mRootStretch.enabled = true;
                }

	            if (mRootAnchor != null)
                {
		            mRootAnchor.enabled = true;
	            }
			}
		}
        public virtual void OnTabContentEnabled()
        {
        }

        public virtual void OnTabContentDisabled()
        {
        }

        public virtual void OnShow()
        {
            
        }
	}
}
