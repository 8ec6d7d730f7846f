using System;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// A sprite shown from an atlas frame: a still bitmap, or a frame bitmap whose frames play as
	/// an animation.
	/// </summary>
	[Serializable]
	public class DisplayParams : AtlasParams
	{
		public enum DisplayType
		{
			Bitmap,
			FrameBitmap,
		}

		[Serializable]
		public class Bitmap
		{
			/// <summary>The viewport used when the display is not given one.</summary>
			public string Viewport;
			public Vector2 HotSpot;
			public Rect Area;

			/// <summary>-1 leaves the sprite at the default depth.</summary>
			public float Depth = -1f;
		}

		[Serializable]
		public class FrameBitmap
		{
			/// <summary>A negative count loops for the sprite's life, from a random frame.</summary>
			public int Loops = -1;

			/// <summary>Seconds per frame.</summary>
			public float FrameSpeed = 1f / 15f;

			/// <summary>Lets the owner set the frame speed at run time.</summary>
			public bool FrameRateOverride;

			public bool DisableTimelineCaching;
		}

		public DisplayType Type;
		public Bitmap BitmapParams = new Bitmap();
		public FrameBitmap FrameBitmapParams = new FrameBitmap();

		/// <summary>
		/// Makes the sprite; the atlas must have loaded.
		/// </summary>
		public GfxDisplay CreateDisplay(string viewportName, bool mirrored)
		{
			GfxSprite sprite = new GfxSprite();
			sprite.IsMirrored = mirrored;
			sprite.Init(viewportName, Url, AtlasKey, null, this);
			if (Type == DisplayType.FrameBitmap)
			{
				sprite.InitAnimator(this);
			}
			return sprite;
		}
	}
}
