/*
 * Keeps this object hidden while child stretches and anchors are forced to re-lay out over several
 * frames, then flags an assigned table or grid to reposition and shows the object again. A cycle
 * starts from Start, from re-enabling, or from the widget's change event. Update steps through it
 * with one shared frame counter, and the cycle's length comes from counting the distinct child
 * stretch and anchor containers.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.Common
{
	public class TableRowStretch : TaldevexBehaviour
	{
		[SerializeField] private UITable mTable = null;
		[SerializeField] private UIGrid mGrid = null;

		private UIStretch[] mChildrenStretches;
		private	UIAnchor[] mChildrenAnchors;
		private	UIWidget[] mChildrenWidgets;
		private	UIWidget mWidget;
		private	UIPanel mPanel;
		private	bool mUpdateNow;
		private	int mFrameCounter = 0;
		private	bool mStarted = false;
		private	bool mReenabled = false;
		private	int mNumUpdatesRequired = 0;
		private	bool mNumberUpdatesFound = false;
		private bool mWidgetRegistered;
		
		private void Start()
		{
			InitSizeUpdate();
			this.mStarted = true;
		}
		/// <summary>
		/// Does nothing until Start has run, so the first OnEnable, which Unity calls before Start,
		/// leaves the first cycle to Start.
		/// </summary>
		public void RunTableRowStretch()
		{
			if(this.mStarted == true)
			{
				this.enabled = true;
				if(this.mPanel != null) {
					this.mPanel.alpha = 0;
				}
				this.mReenabled = true;
				this.mFrameCounter = 0;
			}
		}
		private void Update()
		{
			// After a re-enable, one frame passes before the children are rescanned;
			// InitSizeUpdate(true) then resets the counter for the layout cycle.
			if(this.mReenabled == true)
			{
				if(mFrameCounter > 0)
				{
					this.InitSizeUpdate(true);
					this.mReenabled = false;
				}
				else
				{
					this.mFrameCounter ++;
				}
			}

			// With N required updates, counter 0 idles, counters 1..N each run UpdateSize, N+1
			// idles, and N+2 shows the object; for N=2 it shows on the fifth frame.
			if(this.mUpdateNow == true)
			{
				if(mFrameCounter > this.mNumUpdatesRequired + 1)
				{
					if(this.mWidget != null) {
						this.mWidget.alpha = 1;
					}
					if(this.mPanel != null) {
						this.mPanel.alpha = 1;
					}
					this.mUpdateNow = false;
				}	
				else if(mFrameCounter > 0 && mFrameCounter <= this.mNumUpdatesRequired)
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
		private void OnEnable()
		{
			this.RunTableRowStretch();
		}
		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			if(this.mWidget != null) {
				this.mWidget.onChange -= OnWidgetUpdate;
			}
		}

		/// <summary>
		/// Starts a cycle by resetting the counter and hiding the widget and panel. Components are
		/// looked up once and cached, and children are rescanned only on the first call or when
		/// findChildren is true.
		/// </summary>
		public void InitSizeUpdate(bool findChildren = false)
		{		
			this.mUpdateNow = true;
			this.mFrameCounter = 0;
			

			if(this.mWidgetRegistered == false)
			{
				this.mWidget = GetComponent<UIWidget>();			
				this.mPanel = GetComponent<UIPanel>();
				this.mWidgetRegistered = true;
			}

			if(this.mWidget != null)
			{
				if(this.mWidget.enabled == true)
				{
					this.mWidget.alpha = 0;
				}
				// Removing before adding leaves exactly one OnWidgetUpdate subscription across
				// repeated calls.
				this.mWidget.onChange -= OnWidgetUpdate;
				this.mWidget.onChange += OnWidgetUpdate;
			} 
			if(this.mPanel != null)
			{
				this.mPanel.alpha = 0;
			}

			if(this.mNumberUpdatesFound == false || findChildren == true)
			{
				this.mChildrenStretches = GetComponentsInChildren<UIStretch>();
				this.mChildrenAnchors = GetComponentsInChildren<UIAnchor>();
				this.mChildrenWidgets = GetComponentsInChildren<UIWidget>();

				if(mChildrenStretches != null)
				{
					foreach (var ChildStretch in this.mChildrenStretches)
					{
						// Stretches without a container are bound to this object, so below they
						// all count as one shared container.
						if(ChildStretch != null && ChildStretch.container == null)
						{
							ChildStretch.container = this.gameObject;
						}
					}
				} 

				System.Collections.Generic.List<string> StretchNames = new System.Collections.Generic.List<string>();
				System.Collections.Generic.List<string> ChildrenNames = new System.Collections.Generic.List<string>();
				if(mChildrenStretches != null && mChildrenStretches.Length > 0)
				{

					foreach (var ChildStretch in this.mChildrenStretches)
					{
						// A stretch counts only if both its object name and its container name are
						// new, so three stretches in one container count as 1.
						if(ChildStretch != null && ChildStretch.container != null 
						   && ChildrenNames.Contains(ChildStretch.gameObject.name) == false 
						   && StretchNames.Contains(ChildStretch.container.name) == false)
						{
							StretchNames.Add(ChildStretch.container.name);
							ChildrenNames.Add(ChildStretch.gameObject.name);
						}
					}

					this.mNumUpdatesRequired = StretchNames.Count;
				}



				System.Collections.Generic.List<string> AnchorNames = new System.Collections.Generic.List<string>();
				System.Collections.Generic.List<string> AchorChildrenNames = new System.Collections.Generic.List<string>();
				if(mChildrenAnchors != null && mChildrenAnchors.Length > 0)
				{
					foreach (var ChildAnchor in this.mChildrenAnchors)
					{
						if(ChildAnchor != null && ChildAnchor.container != null 
						   && AchorChildrenNames.Contains(ChildAnchor.gameObject.name) == false 
						   && AnchorNames.Contains(ChildAnchor.container.name) == false)
						{
							AnchorNames.Add(ChildAnchor.container.name);
							AchorChildrenNames.Add(ChildAnchor.gameObject.name);
						}
					}

					// Uses the larger of the two counts; with no anchors the stretch count stands,
					// and with neither the previous value is kept.
					this.mNumUpdatesRequired = Mathf.Max(StretchNames.Count, AnchorNames.Count);
				}


				this.mNumberUpdatesFound = true;
			}
		}
		
		/// <summary>
		/// Widget changes raised while a cycle is running do not restart it.
		/// </summary>
		private void OnWidgetUpdate()
		{
			if(mUpdateNow == false)
			{
				this.InitSizeUpdate();
			}
		}

		/// <summary>
		/// Runs one layout pass over the cached children, then flags the assigned table and grid to
		/// reposition.
		/// </summary>
		private void UpdateSize()
		{
			foreach (var ChildStretch in this.mChildrenStretches)
			{
				if(ChildStretch != null && ChildStretch.container == null)
				{
					ChildStretch.container = this.gameObject;
				}

				if(ChildStretch != null && ChildStretch.container != null)
				{
					ChildStretch.UpdateNow();
				}
			}		
			
			foreach (var ChildAnchor in this.mChildrenAnchors)
			{
				if(ChildAnchor != null)
				{
					ChildAnchor.UpdateNow();
				}
			}			
			
			foreach (var ChildWidget in this.mChildrenWidgets)
			{
				if (ChildWidget != null)
				{
					ChildWidget.UpdateAnchors();
				}
			}

			if(this.mTable != null)
			{
				this.mTable.repositionNow = true;
			}

			if(this.mGrid != null)
			{
				this.mGrid.repositionNow = true;
			}

		}
	}
}
