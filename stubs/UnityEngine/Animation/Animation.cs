// Stands in for the Unity engine: animation. Nothing is animated on screen; an Animator keeps the
// state it is told to play and its parameters, a ParticleSystem its play state, and an AnimationCurve
// is evaluated for real (Hermite between keys).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	public enum AnimatorControllerParameterType
	{
		Trigger = 9
	}

	public class AnimatorControllerParameter
	{
		public string name { get; set; }
		public AnimatorControllerParameterType type { get; set; }
	}

	public class Animator : Behaviour
	{
		private readonly Dictionary<string, object> mValues = new Dictionary<string, object>();

		public float speed { get; set; } = 1f;

		/// <summary>True once a controller asset is set up; controller assets don't exist here.</summary>
		public bool isInitialized { get { return false; } }

		/// <summary>The controller's parameters: none without a controller asset.</summary>
		public AnimatorControllerParameter[] parameters { get { return new AnimatorControllerParameter[0]; } }

		/// <summary>The state last asked for by Play (by name), or null.</summary>
		internal string PlayingState { get; private set; }

		public static int StringToHash(string name)
		{
			return (int)Texture2D.Crc32(Encoding.UTF8.GetBytes(name ?? string.Empty));
		}

		public void Play(string stateName) { Play(stateName, -1, float.NegativeInfinity); }
		public void Play(string stateName, int layer) { Play(stateName, layer, float.NegativeInfinity); }

		public void Play(string stateName, int layer, float normalizedTime)
		{
			PlayingState = stateName;
		}

		public void StopPlayback()
		{
			PlayingState = null;
		}

		public void SetTrigger(string name) { mValues[name] = true; }
		public void SetTrigger(int id) { mValues[id.ToString()] = true; }
		public void SetBool(string name, bool value) { mValues[name] = value; }
		public void SetFloat(string name, float value) { mValues[name] = value; }
	}

	public sealed class ParticleSystem : Component
	{
		public bool isPlaying { get; private set; }

		public float playbackSpeed { get; set; } = 1f;

		public void Play() { isPlaying = true; }
		public void Stop() { isPlaying = false; }

		/// <summary>Removes the live particles; none are simulated here.</summary>
		public void Clear()
		{
		}
	}

	[Serializable]
	public struct Keyframe
	{
		public float time { get; set; }
		public float value { get; set; }
		public float inTangent { get; set; }
		public float outTangent { get; set; }
	}

	[Serializable]
	public class AnimationCurve
	{
		private Keyframe[] mKeys;

		public AnimationCurve(params Keyframe[] keys)
		{
			this.keys = keys;
		}

		public AnimationCurve() : this(new Keyframe[0])
		{
		}

		public Keyframe[] keys
		{
			get { return (Keyframe[])mKeys.Clone(); }
			set
			{
				mKeys = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
				Array.Sort(mKeys, (a, b) => a.time.CompareTo(b.time));
			}
		}

		/// <summary>The curve's value at time: Hermite between the keys, held flat before the first and after the last.</summary>
		public float Evaluate(float time)
		{
			if (mKeys.Length == 0) return 0f;
			if (time <= mKeys[0].time) return mKeys[0].value;
			Keyframe last = mKeys[mKeys.Length - 1];
			if (time >= last.time) return last.value;
			int i = 1;
			while (mKeys[i].time < time) i++;
			Keyframe k0 = mKeys[i - 1];
			Keyframe k1 = mKeys[i];
			float dt = k1.time - k0.time;
			if (dt <= 0f) return k1.value;
			float t = (time - k0.time) / dt;
			float t2 = t * t;
			float t3 = t2 * t;
			float m0 = k0.outTangent * dt;
			float m1 = k1.inTangent * dt;
			if (float.IsInfinity(m0) || float.IsInfinity(m1)) return k0.value;
			return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * m1;
		}
	}
}
