/*
 * Sets the required UISprite's sprite name to ContextValue processed against the bound context;
 * the same raw string serves as the bind string.
 */
using UnityEngine;

using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Sprite")]
	[RequireComponent(typeof(UISprite))]
	public class ContextSpriteComponent : ContextBindComponent
	{
		[SerializeField] private string ContextValue;

		private string mBindString;
		private UISprite mSprite;

		public override string GetBindString()
		{
			return mBindString;
		}

		protected override void Start()
		{
			mSprite = GetComponent<UISprite>();
			mBindString = ContextValue;
			base.Start();
		}

		protected override void UpdateValue( Context context )
		{
			// The processed text is used directly as the sprite name.
			mSprite.spriteName = context.Process(ContextValue);
		}
	}
}
