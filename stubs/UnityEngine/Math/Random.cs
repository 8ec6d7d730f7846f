// Stands in for the Unity engine: UnityEngine.Random, a seeded pseudo-random source.
using System;

namespace UnityEngine
{
	public static class Random
	{
		private static int sSeed = Environment.TickCount;
		private static System.Random sRandom = new System.Random(sSeed);

		public static int seed
		{
			get { return sSeed; }
			set { sSeed = value; sRandom = new System.Random(value); }
		}

		/// <summary>A float in [0, 1], both ends included.</summary>
		public static float value { get { return (float)(sRandom.Next(0, 0x1000001) / (double)0x1000000); } }

		/// <summary>Min and max both included.</summary>
		public static float Range(float min, float max) { return min + (max - min) * value; }

		/// <summary>Min included, max excluded; returns min when max &lt;= min.</summary>
		public static int Range(int min, int max) { return max <= min ? min : sRandom.Next(min, max); }

		public static Vector2 insideUnitCircle
		{
			get
			{
				double angle = sRandom.NextDouble() * Math.PI * 2.0;
				double radius = Math.Sqrt(sRandom.NextDouble());
				return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
			}
		}
	}
}
