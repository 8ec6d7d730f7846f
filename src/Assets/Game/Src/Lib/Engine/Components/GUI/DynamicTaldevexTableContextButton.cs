/*
 * Table row that sets its context path from its data, mirrors table selection onto an optional
 * MultiStateButton, and reports clicks to its table together with its full context path.
 */
namespace Assets.Game.Src.Lib.Engine.Components.GUI
{
	using global::Game.UIControllers.Common.MultiStateButton;
	using global::Lib.Engine.Components.GUI;
	using UnityEngine;

	internal class DynamicTaldevexTableContextButton : DynamicTaldevexTableItem
	{
		[SerializeField] private MultiStateButton m_MultiStateButton;

		protected override void OnCreate()
		{
			// The row data's text form becomes the path, so the path must be set here before
			// base.OnCreate marks the row active.
			PathComponent.Path = Data.ToString();

			base.OnCreate();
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

		public virtual void OnPressed()
		{
			// Hands the row data and its resolved path back to the owning table.
			mTable.OnItemClicked(Data, Path);
		}
	}
}
