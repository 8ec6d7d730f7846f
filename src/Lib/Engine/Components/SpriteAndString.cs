using System;
using UnityEngine;

namespace Lib.Engine.Components
{
	/// <summary>
	/// Sprite and string.
	/// </summary>
	[Serializable]
	public struct SpriteAndString {
		/// <summary>
		/// Unity serializes both fields, so the name and the widget reference are set on the asset.
		/// </summary>
		public string SpriteName;
		public UISprite SpriteWidget;
	}
}
