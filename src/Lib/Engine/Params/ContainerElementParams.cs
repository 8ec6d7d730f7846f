using System;
using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// One display of a container, placed by its indent from the container's hot spot.
	/// </summary>
	[Serializable]
	public class ContainerElementParams
	{
		public DisplayParams DisplayParams;
		public Rect Indent;
		public float FrameSpeed;

		/// <summary>Text for displays that show one.</summary>
		public string Value;

		/// <summary>-1 keeps the display's own first frame.</summary>
		public int StartingFrame = -1;

		public bool IsMirrored;

		/// <summary>Left out on devices with little memory.</summary>
		public bool DisableOnLowEndDevice;

		public string Url
		{
			get { return DisplayParams != null ? DisplayParams.Url : string.Empty; }
		}
	}
}
