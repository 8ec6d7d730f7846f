namespace Game.Controllers
{
	using global::Game.Comms.Combat;

	/// <summary>
	/// Battle controller of the tutorial battle: a live battle whose comms run in tutorial mode
	/// and whose setup tells the interface that the tutorial is playing.
	/// </summary>
	public class CombatTutorialController : CombatController
	{
		public CombatTutorialController(IBattleComms battleComms, IBattleStateListener stateListener)
			: base(battleComms, stateListener)
		{
		}

		public override string ControllerTypeName { get { return "CombatTutorialController"; } }

		public override void Init()
		{
			base.Init();
			if (mBattleComms != null)
			{
				mBattleComms.IsTutorial = true;
			}
			mBattleSetupContext["isTutorial"] = 1;
		}
	}
}
