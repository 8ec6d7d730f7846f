/*
 * Research popup for one item on mobile. Init binds the dialog to the item's context, starts the
 * ResearchItem widget, and subscribes to lab state changes and the static research-complete event.
 * Each lab state change re-initialises the widget. On completion the dialog closes when it was
 * this item being researched; otherwise it forces a context refresh and re-initialises.
 * mLabStateBindDispatch and mResearchItem must be assigned before Init.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Lib.Engine.GameData;
using Game.UIControllers.ShipFactory.Components;
using Game.Utils;
using Lib.Engine.Components;

namespace Game.UIControllers.Common.ResearchPopupDialog.Mobile
{
	public class MobileResearchPopupDialog : DialogController
	{
		[SerializeField]
		private ResearchItem mResearchItem;
		
		[SerializeField]
		private ContextBindDispatchComponent mLabStateBindDispatch;

		private BaseObjectController mItemController;
		
		private string mItemContext;
		
		/// <summary>
		/// researchLab is not used.
		/// </summary>
		public void Init(ModuleController researchLab, string itemContext)
		{
			this.mItemContext = itemContext;
			this.gameObject.SetContext(itemContext);
			// Both handlers are removed in OnTaldevexDestroy; OnResearchComplete is a static event,
			// so leaving it attached would keep the dialog referenced.
			this.mLabStateBindDispatch.OnBindUpdate += OnResearchStateChange;
			ResearchItem.OnResearchComplete += OnResearchComplete;
			this.mResearchItem.Init(itemContext);
		}
		
		/// <summary>
		/// True on an exact context match. Also true when the researching type and the item's type
		/// are both non-empty and equal.
		/// </summary>
		private bool IsCurrentItemResearching()
		{
			if(this.mResearchItem.mResearchingContextPath.FullContextPath == this.mItemContext)
			{
				return true;
			}
			string researchingType;
			Context.Root.TryGetValue(this.mResearchItem.mResearchingContextPath.FullContextPath + ".researching.type", out researchingType);
			
			string itemType;
			Context.Root.TryGetValue(this.mItemContext + ".type", out itemType);
			
			if(!string.IsNullOrEmpty(researchingType) && !string.IsNullOrEmpty(itemType))
			{
				return researchingType == itemType;
			}
			return false;
		}
		
		protected override void OnTaldevexDestroy()
		{
			mLabStateBindDispatch.OnBindUpdate -= OnResearchStateChange;
			ResearchItem.OnResearchComplete -= OnResearchComplete;
			base.OnTaldevexDestroy();
		}
		
		private void OnResearchStateChange(Context context)
		{
			mResearchItem.Init(this.mItemContext);
		}
		
		private void OnResearchComplete()
		{
			if(IsCurrentItemResearching())
			{
				Close();
			}
			else
			{
				// Refreshes the bound context values, then rebuilds the widget from the item
				// context.
				this.gameObject.ForceUpdateContext();
				mResearchItem.Init(mItemContext);
			}
		}
	}
}
