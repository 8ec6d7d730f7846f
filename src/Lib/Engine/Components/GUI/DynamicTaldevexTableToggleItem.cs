/*
 * Row that mirrors selection onto an optional MultiStateButton and reports clicks with its full
 * context path. Unlike the context button, it never sets its own path from data, so that path
 * comes from how the component is set up.
 */
namespace Lib.Engine.Components.GUI
{
	using Game.UIControllers.Common.MultiStateButton;
	using UnityEngine;

	public class DynamicTaldevexTableToggleItem : DynamicTaldevexTableItem
	{
		[SerializeField] private MultiStateButton m_MultiStateButton;

		public virtual string Path
		{
			get 
			{
				if (PathComponent != null)
				{
					return mPathComponent.FullContextPath;
				}

				return string.Empty;
			}
		}

		public override void Select()
		{
			if (m_MultiStateButton != null)
			{
				m_MultiStateButton.Selected = true;
			}

			base.Select();
		}

		public override void Deselect()
		{
			if (m_MultiStateButton != null)
			{
				m_MultiStateButton.Selected = false;
			}

			base.Deselect();
		}

		public virtual void OnPressed()
		{
			mTable.OnItemClicked(Data, Path);
		}
	}
}
