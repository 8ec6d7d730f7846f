/*
 * Chooses a sprite name for the required UISprite from the string ranges handled by
 * ContextRangeComponent, using DefaultSprite when no range matches.
 */
using System;
using UnityEngine;

using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[RequireComponent( typeof(UISprite) )]
	[AddComponentMenu("Context/Context Sprite From Range")]
	public class ContextSpriteFromRangeComponent : ContextRangeComponent<string, RangeString>
	{
		[SerializeField] private string DefaultSprite = String.Empty;

		private UISprite mSprite;

		protected override void Start()
		{
			// Cached before base.Start runs, because SetRangeResult uses it without a null check.
			mSprite = GetComponent<UISprite>();
			base.Start();
		}

		protected override string GetDefaultRangeResult()
		{
			return DefaultSprite;
		}

		protected override void SetRangeResult( Context context, string value )
		{
			mSprite.spriteName = value;
		}
	}
}
