using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;

/// <summary>
/// Plays a widget's click sound, from the sound bank named ClickBankName, when NGUI reports a
/// click and the script is enabled.
/// </summary>
public class UISoundScript : MonoBehaviour
{
	public string ClickBankName = "uiselect";

	private SoundInitParams mClickSip;

	private void Start()
	{
		GenerateSips();
	}

	/// <summary>
	/// Looks the sound up again; call it after changing the bank name.
	/// </summary>
	public void GenerateSips()
	{
		mClickSip = string.IsNullOrEmpty(ClickBankName) ? null : Singleton<AudioEngine>.Inst.GetSoundFromBankName(ClickBankName, null);
	}

	public void OnClick()
	{
		if (!enabled || mClickSip == null)
		{
			return;
		}
		Singleton<AudioEngine>.Inst.Play(mClickSip);
	}
}
