// Stands in for the Unity engine: audio. Nothing is played; an AudioSource keeps its settings, an
// AudioClip knows its length (read from a WAV header).
using System;

namespace UnityEngine
{
	public enum AudioDataLoadState
	{
		Loaded = 2,
		Failed = 3
	}

	public enum AudioRolloffMode
	{
		Logarithmic = 0,
		Linear = 1,
		Custom = 2
	}

	public sealed class AudioClip : Object
	{
		internal AudioClip()
		{
		}

		/// <summary>A clip of the length that a WAV file's header gives (0 for other formats).</summary>
		internal static AudioClip FromFile(byte[] data)
		{
			AudioClip clip = new AudioClip();
			if (data.Length >= 44 && data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F')
			{
				int byteRate = BitConverter.ToInt32(data, 28);
				if (byteRate > 0) clip.length = (data.Length - 44) / (float)byteRate;
			}
			return clip;
		}

		public float length { get; private set; }

		public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

		public bool LoadAudioData()
		{
			loadState = AudioDataLoadState.Loaded;
			return true;
		}
	}

	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public float panStereo { get; set; }
		public float spatialBlend { get; set; }
		public float dopplerLevel { get; set; } = 1f;
		public float minDistance { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public AudioRolloffMode rolloffMode { get; set; }

		/// <summary>Nothing is played here.</summary>
		public void Play()
		{
		}

		public void Stop()
		{
		}
	}
}
