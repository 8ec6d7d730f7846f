/*
 * Fixes the value type of Range to string, as a serializable class of its own.
 */
using System;

namespace Lib.Engine.Components
{
	[Serializable]
	public class RangeString : Range<string>
	{
	}
}
