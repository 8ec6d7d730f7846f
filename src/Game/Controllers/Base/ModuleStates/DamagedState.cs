namespace Game.Controllers.Base.ModuleStates {
	/// <summary>
	/// Module state used when a module has taken damage.
	/// </summary>
	public sealed class DamagedState : State {
		public const string TAG = "damaged";

		public override string Tag {
			get { return TAG; }
		}

		public override string VisState {
			get { return "normal"; }
		}

		/// <summary>
		/// Priority 1 is below the progress states, which use 3, so active work takes precedence
		/// over damage.
		/// </summary>
		public override int Priority{
			get{ return ModuleStateManager.PRIORITY_DAMAGED; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DamagedState"/> class.
		/// </summary>
		/// <param name="manager">The ModuleStateManager to which this belongs.</param>
		public DamagedState(ModuleStateManager manager) : base(manager) {
		}
	}
}
