using System;
using System.Collections.Generic;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// A display made of several displays.
	/// </summary>
	[Serializable]
	public class ContainerParams
	{
		public List<ContainerElementParams> Elements = new List<ContainerElementParams>();
		public Vector2 HotSpot;
		public Rect Area;

		/// <summary>Shares the frame animators of the elements between instances.</summary>
		public bool CacheAnimationTimeline;

		/// <summary>
		/// Makes the container; InitDisplay then creates its elements.
		/// </summary>
		public GfxDisplay CreateDisplay(string viewportName, bool mirrored)
		{
			return new GfxContainer(this, viewportName);
		}
	}
}
