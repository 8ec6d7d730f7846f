using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// A bank of sound events that are played by the bank's name: each play picks one of its
	/// events. The bank plays in its category's volume and in its pool's channels.
	/// </summary>
	public class AudioBankParams : ParamsBase
	{
		public string Bank;
		public string Category;
		public string Pool;
		public List<AudioLookupParams> Lookups = new List<AudioLookupParams>();

		[System.NonSerialized]
		public AudioCategoryParams CategoryObject;

		[System.NonSerialized]
		public AudioPoolParams PoolObject;

		private readonly List<AudioLookupParams> mCandidates = new List<AudioLookupParams>();

		/// <summary>
		/// Picks an event by weight among those whose property the provider has, or that need none.
		/// Events played within the last repeatAvoidTime seconds are passed over while others
		/// remain.
		/// </summary>
		public AudioEventParams PickEvent(float repeatAvoidTime, IAudioPropertyProvider provider)
		{
			mCandidates.Clear();
			float now = TimeManager.GetRealTimeSinceStartup();
			for (int pass = 0; pass < 2 && mCandidates.Count == 0; ++pass)
			{
				for (int i = 0; i < Lookups.Count; ++i)
				{
					AudioLookupParams lookup = Lookups[i];
					if (lookup.EventObject == null)
					{
						continue;
					}
					if (!string.IsNullOrEmpty(lookup.Key) && (provider == null || !provider.HasAudioProperty(lookup.Key, lookup.Value)))
					{
						continue;
					}
					if (pass == 0 && repeatAvoidTime > 0f && now - lookup.EventObject.LastTimePlayed < repeatAvoidTime)
					{
						continue;
					}
					mCandidates.Add(lookup);
				}
			}
			float total = 0f;
			for (int i = 0; i < mCandidates.Count; ++i)
			{
				total += Mathf.Max(mCandidates[i].Weight, 0f);
			}
			float pick = Random.value * total;
			for (int i = 0; i < mCandidates.Count; ++i)
			{
				pick -= Mathf.Max(mCandidates[i].Weight, 0f);
				if (pick <= 0f)
				{
					return mCandidates[i].EventObject;
				}
			}
			return mCandidates.Count > 0 ? mCandidates[mCandidates.Count - 1].EventObject : null;
		}

		/// <summary>
		/// The event of the first lookup with this key and value.
		/// </summary>
		public AudioEventParams PickEventByKeyAndValue(string key, string value)
		{
			for (int i = 0; i < Lookups.Count; ++i)
			{
				if (Lookups[i].Key == key && Lookups[i].Value == value)
				{
					return Lookups[i].EventObject;
				}
			}
			return null;
		}
	}
}
