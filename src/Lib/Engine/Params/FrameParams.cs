using System;

namespace Lib.Engine.Params
{
	/// <summary>
	/// The frames of one atlas entry, by key.
	/// </summary>
	[Serializable]
	public class FrameParams
	{
		public string Key;
		public SpriteInfoParams[] FrameInfo;
	}
}
