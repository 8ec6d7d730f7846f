/*
 * Turns an elapsed time into a value between min and max along a chosen curve. Each curve first
 * reduces time to a progress fraction through Progress, then shapes that fraction, then scales it
 * onto the range with min + (max - min) * fraction. The result therefore equals min at progress 0
 * and max at progress 1. GetEaseFunc picks a curve from the enum.
 */
using UnityEngine;

namespace Lib.Core.Math
{
	/// <summary>
	/// Standard easing curves as EaseFunc delegates. Each goes from min at time 0 to max at
	/// targetTime; time outside that range is clamped.
	/// </summary>
	public static class Easing
	{
		public enum EaseFuncType
		{
			Linear,
			EaseInQuad,
			EaseOutQuad,
			EaseInOutQuad,
			EaseInCubic,
			EaseOutCubic,
			EaseInOutCubic,
			EaseInSine,
			EaseOutSine,
			EaseInOutSine,
		}

		public static EaseFunc GetEaseFunc(EaseFuncType type)
		{
			switch (type)
			{
				case EaseFuncType.EaseInQuad: return EaseInQuad;
				case EaseFuncType.EaseOutQuad: return EaseOutQuad;
				case EaseFuncType.EaseInOutQuad: return EaseInOutQuad;
				case EaseFuncType.EaseInCubic: return EaseInCubic;
				case EaseFuncType.EaseOutCubic: return EaseOutCubic;
				case EaseFuncType.EaseInOutCubic: return EaseInOutCubic;
				case EaseFuncType.EaseInSine: return EaseInSine;
				case EaseFuncType.EaseOutSine: return EaseOutSine;
				case EaseFuncType.EaseInOutSine: return EaseInOutSine;
				// Linear itself lands here, as does any integer cast to the enum that matches none
				// of the listed names.
				default: return Linear;
			}
		}

		/// <summary>
		/// Time as a fraction of targetTime, in [0, 1]; a zero duration counts as finished.
		/// </summary>
		private static float Progress(float time, float targetTime)
		{
			// A zero or negative targetTime gives 1, so every curve returns max instead of
			// dividing by zero. Time 3 of a target of 2 gives 1.5, which is clamped to 1.
			return targetTime > 0.0f ? Mathf.Clamp01(time / targetTime) : 1.0f;
		}

		public static float Linear(float time, float min, float max, float targetTime)
		{
			return min + (max - min) * Progress(time, targetTime);
		}

		public static float EaseInQuad(float time, float min, float max, float targetTime)
		{
			float t = Progress(time, targetTime);
			return min + (max - min) * t * t;
		}

		public static float EaseOutQuad(float time, float min, float max, float targetTime)
		{
			float t = Progress(time, targetTime);
			// t * (2 - t) equals 1 - (1 - t)^2, so at t = 0.5 it gives 0.75.
			return min + (max - min) * t * (2.0f - t);
		}

		public static float EaseInOutQuad(float time, float min, float max, float targetTime)
		{
			float t = Progress(time, targetTime);
			// Both halves give 0.5 at t = 0.5, so the curve has no jump. t = 0.25 gives 0.125 and
			// t = 0.75 gives 0.875.
			float e = t < 0.5f ? 2.0f * t * t : 1.0f - 2.0f * (1.0f - t) * (1.0f - t);
			return min + (max - min) * e;
		}

		public static float EaseInCubic(float time, float min, float max, float targetTime)
		{
			float t = Progress(time, targetTime);
			return min + (max - min) * t * t * t;
		}

		public static float EaseOutCubic(float time, float min, float max, float targetTime)
		{
			// Here t is the fraction still remaining. At half progress t is 0.5, so the result is
			// 1 - 0.125 = 0.875 of the range.
			float t = 1.0f - Progress(time, targetTime);
			return min + (max - min) * (1.0f - t * t * t);
		}

		public static float EaseInOutCubic(float time, float min, float max, float targetTime)
		{
			float t = Progress(time, targetTime);
			float u = 1.0f - t;
			// u mirrors t, so the second half mirrors the first; both halves give 0.5 at t = 0.5.
			float e = t < 0.5f ? 4.0f * t * t * t : 1.0f - 4.0f * u * u * u;
			return min + (max - min) * e;
		}

		public static float EaseInSine(float time, float min, float max, float targetTime)
		{
			float t = Progress(time, targetTime);
			// A quarter of a cosine wave; half progress gives about 0.293 of the range.
			return min + (max - min) * (1.0f - Mathf.Cos(t * Mathf.PI * 0.5f));
		}

		public static float EaseOutSine(float time, float min, float max, float targetTime)
		{
			float t = Progress(time, targetTime);
			return min + (max - min) * Mathf.Sin(t * Mathf.PI * 0.5f);
		}

		public static float EaseInOutSine(float time, float min, float max, float targetTime)
		{
			float t = Progress(time, targetTime);
			return min + (max - min) * 0.5f * (1.0f - Mathf.Cos(t * Mathf.PI));
		}
	}
}
