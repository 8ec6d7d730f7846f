/*
 * Tracks which of three combat stars are earned, using star ids 1 to 3. It publishes the running
 * count under a root context key, and plays a cue for a newly earned star unless the call is
 * delayed, a tutorial is active or the base is an alien one.
 */
using UnityEngine;



using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.GameData;

using Game.Controllers.Combat;
using Game.Entity;

public class CombatStarsGroup : TaldevexBehaviour
{
	private static Logger log = Log.GetLoggerForClass(typeof(CombatStarsGroup));

	public int mNumStarsAchieved;
	public bool[] mStarStatus = new bool[3];
	public static string NumStarsContextString = "instances.combat.stars.num";

	public void Reset()
	{
		this.mStarStatus[0] = false;
		this.mStarStatus[1] = false;
		this.mStarStatus[2] = false;
		this.mNumStarsAchieved = 0;
		Context.Root[CombatStarsGroup.NumStarsContextString] = this.mNumStarsAchieved;
	}

	public void HandleStarState(uint id, bool isAlienBase, bool delayed = false)
	{
		// Converts the 1-based id to an index, so id 2 becomes index 1; id 0 wraps to
		// uint.MaxValue and fails the bounds check below.
		id -= 1u;
		if (id >= this.mStarStatus.Length)
		{
			CombatStarsGroup.log.Error("star id", new object[]
			{
				id,
				" out of array bounds ",
				this.mStarStatus.Length
			});
			return;
		}
		// A star already earned is ignored, so repeated calls never count it twice.
		if (!this.mStarStatus[(int)id])
		{
			this.mStarStatus[(int)id] = true;
			this.mNumStarsAchieved++;
			Context.Root[CombatStarsGroup.NumStarsContextString] = this.mNumStarsAchieved;
			if (!delayed && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active && !isAlienBase)
			{
				Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattlestar", null));
			}
		}
	}
}
