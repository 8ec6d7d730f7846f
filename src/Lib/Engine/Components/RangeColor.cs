/*
 * Fixes the value type of Range to Color, as a serializable class of its own.
 */
using System;
using UnityEngine;

namespace Lib.Engine.Components
{
	[Serializable]
	public class RangeColor : Range<Color>
	{
	}
}
