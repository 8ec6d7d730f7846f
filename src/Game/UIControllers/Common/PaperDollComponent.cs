using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common
{
	/// <summary>
	/// The ship outline of a paper doll view: its sprite follows the bound ship type, and its flip
	/// button switches between the stats and the bonus slot sets.
	/// </summary>
	public class PaperDollComponent : ContextBindComponent
	{
		[SerializeField]
		private string m_SpriteContext = "[type.paperDoll]";

		[SerializeField]
		private UISprite m_Sprite;

		[SerializeField]
		private global::Game.UIControllers.Common.MultiStateButton.MultiStateButton m_FlipButton;

		public override string GetBindString()
		{
			return m_SpriteContext;
		}

		protected override void UpdateValue(Context context)
		{
			if (m_Sprite != null)
			{
				m_Sprite.spriteName = context.Process(m_SpriteContext);
			}
		}

		/// <summary>
		/// Back to the unflipped view.
		/// </summary>
		public void ResetFlipButtonState()
		{
			if (m_FlipButton != null)
			{
				m_FlipButton.Selected = false;
				m_FlipButton.SetState(global::Game.UIControllers.Common.MultiStateButton.MultiStateButton.BUTTON_STATE_NORMAL);
			}
		}
	}
}
