using System.Collections.Generic;
using Game.Controllers;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;

namespace Game
{
	/// <summary>
	/// Plays the sounds of the warps shown on the meta map: a static warp plays its warp bank once;
	/// a dynamic warp plays its start bank, then its loop bank, and its end bank when it is
	/// cancelled. Sounds are kept by the warping fleet's id so a cancelled warp can be silenced.
	/// </summary>
	public class WarpAudioManager : Disposable
	{
		private readonly Dictionary<string, List<SoundObject>> mPlaying = new Dictionary<string, List<SoundObject>>();
		private readonly Dictionary<string, string> mEndBanks = new Dictionary<string, string>();

		public void PlayStaticWarpSound(MetaWarpController controller)
		{
			MetaWarp.WarpDetails details = controller.WarpURL;
			Play(controller.MetaFleetId, details.WarpBank);
		}

		public void PlayDynamicWarpSound(MetaWarpController controller)
		{
			MetaWarp.WarpDetails details = controller.WarpURL;
			string owner = controller.MetaFleetId;
			Play(owner, details.StartBank);
			Play(owner, details.WarpBank);
			if (!string.IsNullOrEmpty(details.EndBank))
			{
				mEndBanks[owner] = details.EndBank;
			}
		}

		/// <summary>
		/// Fades out what the fleet's warp is playing and plays its end sound, if it has one.
		/// </summary>
		public void CancelWarpSound(string ownerInstanceId)
		{
			List<SoundObject> sounds;
			if (mPlaying.TryGetValue(ownerInstanceId, out sounds))
			{
				foreach (SoundObject sound in sounds)
				{
					if (sound != null && !sound.IsDisposed)
					{
						sound.FadeOut();
					}
				}
				mPlaying.Remove(ownerInstanceId);
			}

			string endBank;
			if (mEndBanks.TryGetValue(ownerInstanceId, out endBank))
			{
				mEndBanks.Remove(ownerInstanceId);
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName(endBank));
			}
		}

		private void Play(string owner, string bankName)
		{
			if (string.IsNullOrEmpty(bankName) || IsDisposed)
			{
				return;
			}

			SoundInitParams sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName(bankName);
			if (sip == null)
			{
				return;
			}

			sip.OnPlay.Add(sound =>
			{
				if (IsDisposed)
				{
					return;
				}

				List<SoundObject> sounds;
				if (!mPlaying.TryGetValue(owner, out sounds))
				{
					sounds = new List<SoundObject>();
					mPlaying[owner] = sounds;
				}
				sounds.RemoveAll(s => s == null || s.IsDisposed);
				sounds.Add(sound);
			});
			Singleton<AudioEngine>.Inst.Play(sip);
		}

		public override void Dispose()
		{
			mPlaying.Clear();
			mEndBanks.Clear();
			base.Dispose();
		}
	}
}
