namespace Game.Controllers.Base.ModuleStates {
	/// <summary>
	/// Module state used when a module is dead.
	/// </summary>
	public sealed class DeadState : State {
		public const string TAG = "dead";

		public override string Tag {
			get { return TAG; }
		}

		public override string VisState {
			get { return "normal"; }
		}

		/// <summary>
		/// Priority 1 is the same as damaged and dying. The visual state stays "normal".
		/// </summary>
		public override int Priority{
			get{ return ModuleStateManager.PRIORITY_DEAD; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DeadState"/> class.
		/// </summary>
		/// <param name="manager">The ModuleStateManager to which this belongs.</param>
		public DeadState(ModuleStateManager manager) : base(manager) {
		}
	}
}
