using System;
using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// One sound event: the clip to play and how to play it. The delay and the fades are in
	/// milliseconds; each random value is the largest change either way.
	/// </summary>
	public class AudioEventParams : ParamsBase
	{
		public string Name;
		public string BankName;
		public string URL;

		public int Priority;

		/// <summary>-1 loops for as long as the sound lives.</summary>
		public int Loops;

		public int Delay;
		public int DelayRandom;
		public float Volume = 1f;
		public float VolumeRandom;
		public float Pitch = 1f;
		public float PitchRandom;
		public float Pan;
		public float PanRandom;
		public float FadeIn;
		public float FadeOut;
		public float VolCustomFadeFrom = 1f;
		public float VolCustomFadeTo = 1f;
		public float PitchCustomFadeFrom = 1f;
		public float PitchCustomFadeTo = 1f;

		public AudioRolloffMode RolloffMode = AudioRolloffMode.Logarithmic;
		public float DistanceMin = 1f;
		public float DistanceMax = 500f;
		public float SplatialBlend;

		/// <summary>The bank the event was found through, set when the bank loads.</summary>
		[NonSerialized]
		public AudioBankParams BankObject;

		[NonSerialized]
		public float LastTimePlayed = float.MinValue;
	}
}
