using System;

namespace Lib.Engine.Components
{
	/// <summary>
	/// A result that a range component applies while its value lies from Min to Max.
	/// </summary>
	[Serializable]
	public class Range<T>
	{
		public float Min;
		public float Max;
		public T Value;
	}
}
