using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.ItemMarket
{
	/// <summary>
	/// A category tab of the item market: bound to the category's context, shown selected or not,
	/// and running the dialog's call when clicked.
	/// </summary>
	public class ItemMarketTabBtn : TaldevexBehaviour
	{
		[SerializeField]
		private MultiStateButton m_Button;

		[SerializeField]
		private ContextPathComponent m_ContextPath;

		private Call mOnClick;

		public string CategoryKey { get; private set; }
		public string ContextPath { get; private set; }
		public bool IsSelected { get; private set; }

		public void Init(string categoryKey, string contextPath, bool selected, Call onClick)
		{
			CategoryKey = categoryKey;
			ContextPath = contextPath;
			mOnClick = onClick;

			if (m_ContextPath == null)
			{
				m_ContextPath = GetComponent<ContextPathComponent>();
			}
			if (m_ContextPath != null)
			{
				m_ContextPath.Path = contextPath;
			}

			SetSelected(selected);
		}

		public void SetSelected(bool selected)
		{
			IsSelected = selected;
			if (m_Button != null)
			{
				m_Button.SetState(selected ? MultiStateButton.BUTTON_STATE_SELECTED : MultiStateButton.BUTTON_STATE_NORMAL);
			}
		}

		/// <summary>
		/// NGUI click; a disabled tab (the dialog locks them while loading) ignores it.
		/// </summary>
		public void OnClick()
		{
			if (!enabled || mOnClick == null)
			{
				return;
			}
			mOnClick.Process();
		}

		protected override void OnTaldevexDestroy()
		{
			mOnClick = null;
			base.OnTaldevexDestroy();
		}
	}
}
