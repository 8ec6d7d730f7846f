/*
 * Holds one value per parametric curve name, stored both as a float and as a clamped byte; Clear
 * resets every value to 1 and 255.
 */
using Lib.Core.Math;
using System;

namespace Lib.Engine.Graphics
{
	public class GfxParametricCurves
	{
		public class Data
		{
			public float Float;
			public byte Byte;

			public Data()
			{
			}

			public void Reset()
			{
				Float = 1f;
				Byte = 255;
			}
		}

		/// <summary>
		/// The curve names as the effect params hold them.
		/// </summary>
		public static class Type
		{
			public const Engine.Params.ParametricCurvesParams.CurveName None = Engine.Params.ParametricCurvesParams.CurveName.None;
		}

		/// <summary>
		/// One slot per enum name, indexed by the enum's integer value, so the enum values must run
		/// from zero without gaps.
		/// </summary>
		private Data[] Values = new Data[Enum.GetNames(typeof(Engine.Params.ParametricCurvesParams.CurveName)).Length];

		public GfxParametricCurves()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i] = new Data();
		}

		public void Clear()
		{
			for (int i = 0; i < Values.Length; i++)
				Values[i].Reset();
		}

		public void Set(Engine.Params.ParametricCurvesParams.CurveName curveName, float value)
		{
			Values[(int)curveName].Float = value;
			// The byte form is value times 255, clamped and truncated; for example, 0.5 gives 127.
			Values[(int)curveName].Byte = (byte)(MathUtils.Clamp(value * 255f, 0f, 255f));
		}

		public Data Get(Engine.Params.ParametricCurvesParams.CurveName curveName)
		{
			return Values[(int)curveName];
		}
	}
}
