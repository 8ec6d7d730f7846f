/*
 * Builds a row of tabs from a list of ids by instantiating a prefab for each id under this table,
 * then lays them out and selects the first enabled one. Each ContextTab reports a click through
 * OnTabSelected into HandleOnTabSelected. That handler forwards the id through OnNewTabSelected
 * and marks only the matching tabs as selected. In horizontal tables each child's width is
 * rescaled to a share of m_MaxNumTabs and clamped. The handlers are detached from every tracked
 * tab on destroy.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using Lib.Core.Utils;
using Lib.Engine.Components.GUI;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Components;

using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Lib.Engine.Audio;

using VC = VCProto;


using Game.Workers.Meta;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.MysteryBox;

using Game.Entity;


namespace Game.UIControllers.Common.ContextTabComponents
{
	public class ContextTabManager : TaldevexTableComponent
	{
		#region Events
		public event Action<string> OnNewTabSelected;
		#endregion

		#region Serialized Fields
		[SerializeField]
		private GameObject m_ContextTabPrefab;
		
		[SerializeField]
		private int m_MaxNumTabs = 5;
		[SerializeField]
		private int m_MinTabWidth = 50; // Smaller than this and we do not display the tab title, just the icon
		[SerializeField]
		private int m_MaxTabWidth = 100;
		#endregion

		# region Properties
		public bool HasBeenInit
		{
			get
			{
				return mHasBeenInit;
			}
		}
		#endregion

		#region Members
		private List<ContextTab> mTabs;
		private bool mHasBeenInit = false;
		#endregion

		#region TALDEVEX Overrides
		/// <summary>
		/// Calling this again keeps the existing tabs and appends new ones, then lays them out and
		/// selects again. Instances whose prefab lacks a ContextTab are still added as children but
		/// are not tracked or selectable.
		/// </summary>
		public virtual void Init(List<string> tabIds)
		{
			if(mTabs == null)
			{
				mTabs = new List<ContextTab>();
			}
			
			foreach(var tabId in tabIds)
			{
				var tab = NGUITools.AddChild(gameObject, m_ContextTabPrefab);
				var tabComponent = tab.GetComponent<ContextTab>();
				if(tabComponent != null)
				{
					tabComponent.Init(tabId);
					
					// Make sure we are the only callback for this event
					tabComponent.OnTabSelected -= HandleOnTabSelected;
					tabComponent.OnTabSelected += HandleOnTabSelected;
					mTabs.Add(tabComponent);
				}
			}
			
			FullReposition();
			
			// Select a default tab if one exists
			SelectDefaultTab();
			
			// Finished
			mHasBeenInit = true;
		}
		
		protected override void OnTaldevexDestroy()
		{
			if(mTabs != null)
			{
				for(int i = 0; i < mTabs.Count; i++)
				{
					mTabs[i].OnTabSelected -= HandleOnTabSelected;
				}
			}
			base.OnTaldevexDestroy();
		}
		#endregion

		
		#region Public Methods
		/// <summary>
		/// Picks the first tab, in list order, whose button is enabled. If none is enabled, nothing
		/// is selected and no event is raised.
		/// </summary>
		public virtual void SelectDefaultTab()
		{
			if(mTabs != null)
			{
				for(int i = 0; i < mTabs.Count; i++)
				{
					if(mTabs[i].TabButton.ButtonEnabled)
					{
						HandleOnTabSelected(mTabs[i].TabId);
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// Every tab with this id is disabled, not only the first. The selection is left alone, so
		/// a disabled tab may stay selected.
		/// </summary>
		public virtual void DisableTab(string id)
		{
			if(mTabs != null)
			{
				for(int i = 0; i < mTabs.Count; i++)
				{
					if(mTabs[i].TabId == id)
					{
						mTabs[i].TabButton.ButtonEnabled = false;
					}
				}
			}
		}
		#endregion
		
		#region Protected Methods
		protected override void PopulateChildrenList ()
		{
			base.PopulateChildrenList ();
			
			if(m_Direction == Direction.Horizontal)
			{
				// Populate our width based on the number of tabs	
				for(int i = 0; i < mChildren.Count; i++)
				{
					// Divides the width the base gave the child by the maximum tab count, then
					// clamps the result. With the defaults, 600 / 5 = 120 is clamped to 100, and
					// 200 / 5 = 40 is raised to 50.
					mChildren[i].width = Mathf.Clamp((int)((mChildren[i].width / (m_MaxNumTabs * 1.0f))), m_MinTabWidth, m_MaxTabWidth);
				}
			}
		}
		#endregion
		
		#region Event Handlers
		/// <summary>
		/// Listeners hear about the change before the buttons update. Every tab sharing the id is
		/// marked selected and all the others are cleared.
		/// </summary>
		protected virtual void HandleOnTabSelected(string id)
		{
			if(OnNewTabSelected != null)
			{
				OnNewTabSelected(id);
			}
			
			if(mTabs != null)
			{
				for(int i = 0; i < mTabs.Count; i++)
				{
					mTabs[i].TabButton.Selected = (mTabs[i].TabId == id);
				}
			}
		}
		#endregion
	}
}
