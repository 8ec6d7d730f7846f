using System;

namespace Lib.Engine.Params
{
	/// <summary>
	/// One event of a bank. A lookup with a key is picked only for a provider that has that audio
	/// property value; Weight sets how often it is picked among the others.
	/// </summary>
	[Serializable]
	public class AudioLookupParams
	{
		public string Event;
		public string Key;
		public string Value;
		public float Weight = 1f;

		[NonSerialized]
		public AudioEventParams EventObject;
	}
}
