using System.Collections.Generic;

namespace Lib.Engine.Params
{
	/// <summary>
	/// A set of channels shared by banks: the sounds playing in it, and how many it may hold.
	/// </summary>
	public class AudioPoolParams : ParamsBase
	{
		public int Channels32 = 32;

		[System.NonSerialized]
		public List<SoundObject> SoundObjects = new List<SoundObject>();
	}
}
