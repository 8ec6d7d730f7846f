/*
 * Base for the panels stacked inside an expandable context menu, supplying do-nothing or default
 * hooks. The container calls OnAddPanel to decide inclusion, GetHeight to stack panels,
 * OnPanelVisible on show and hide, and Clear on removal, which deactivates the panel's object.
 */
namespace Game.UIControllers.ContextMenu.Components
{
	public class ContextMenuPanel : Lib.Core.Components.TaldevexBehaviour
	{
		protected bool mIsVisible;
		protected ContextMenuController mController;
		public bool IsDirty;

		public virtual void Init(ContextMenuController c)
		{
			mController = c;
		}
		
		public virtual void Sort()
		{
		}
		
		public virtual void Clear()
		{
			this.gameObject.SetActive(false);
		}
		
		public virtual void LightClear()
		{
		}

		public virtual void SetLabel(string value, bool isDynamic, string context)
		{
		}

		public virtual void SetLabel(int pos, string value, bool isDynamic, string context)
		{
		}
		
		public virtual int GetHeight()
		{
			// Default vertical space, in the same units the container adds up when stacking
			// panels.
			return 90;
		}
		
		public virtual bool OnAddPanel()
		{
			return true;
		}
		
		public virtual void OnPanelVisible(bool isVisible)
		{
			mIsVisible = isVisible;
		}
		
		public virtual bool TriggerContextMenuFromKey(int action)
		{
			return false;
		}
	}
}
