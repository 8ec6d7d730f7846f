/*
 * Hides this object's UIWidget and, each time the widget raises onChange, runs a frame-delayed
 * pass that refreshes child stretches, anchors and widgets, flags a UITable on this object to
 * reposition, then shows the widget again.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.Common
{
	public class UpdateWidgetSize : TaldevexBehaviour
	{
		private UIStretch[] mChildrenStretches;
		private	UIAnchor[] mChildrenAnchors;
		private	UIWidget[] mChildrenWidgets;
		private	UIWidget mWidget;
		private	bool mUpdateNow;
		private	int mFrameCounter = 0;
		
		private void Start()
		{
			this.mWidget = GetComponent<UIWidget>();
			if(this.mWidget != null)
			{
				this.mWidget.alpha = 0;
				this.mWidget.onChange += OnWidgetUpdate;
			}
		}

		private void Update()
		{
			// Counter 0 waits a frame, counter 1 runs UpdateSize once, and counter 2 restores
			// alpha, so a change is laid out on the next frame and shown on the one after.
			if(this.mUpdateNow == true)
			{
				if(mFrameCounter > 1)
				{
					if(this.mWidget != null) {
						this.mWidget.alpha = 1;
					}
					this.mUpdateNow = false;
				}	
				else if(mFrameCounter > 0)
				{
					this.UpdateSize();
					this.mFrameCounter ++;
				}
				else
				{
					this.mFrameCounter ++;
				}
			}
		}



		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			if(this.mWidget != null) {
				this.mWidget.onChange -= OnWidgetUpdate;
			}
		}
		private void UpdateSize()
		{
			// Children are looked up again on each pass, so children added or removed since the
			// last pass are included.
			this.mChildrenStretches = GetComponentsInChildren<UIStretch>();
			this.mChildrenAnchors = GetComponentsInChildren<UIAnchor>();
			this.mChildrenWidgets = GetComponentsInChildren<UIWidget>();
			
			
			foreach (var ChildStretch in this.mChildrenStretches)
			{
				ChildStretch.UpdateNow();
			}			
			
			foreach (var ChildAnchor in this.mChildrenAnchors)
			{
				ChildAnchor.UpdateNow();
			}			
			
			foreach (var ChildWidget in this.mChildrenWidgets)
			{
				ChildWidget.UpdateAnchors();
			}

			UITable t = base.gameObject.GetComponent<UITable>();
			if(t != null)
			{
				t.repositionNow = true;
			}
		}
		/// <summary>
		/// Restarts the counter even in the middle of a pass, so repeated changes delay the moment
		/// the widget is shown again.
		/// </summary>
		private void OnWidgetUpdate()
		{
			this.mUpdateNow = true;
			this.mFrameCounter = 0;
		}
	}
}
