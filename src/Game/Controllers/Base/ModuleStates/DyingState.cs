using UnityEngine;

namespace Game.Controllers.Base.ModuleStates {
	/// <summary>
	/// Module state used while a module is dying.
	/// </summary>
	public sealed class DyingState : State {
		public const string TAG = "dying";

		public override string Tag {
			get { return TAG; }
		}

		public override string VisState {
			get { return "normal"; }
		}

		/// <summary>
		/// Priority 1 is lower than progress states, which use 3, and the dying state keeps the
		/// "normal" visual.
		/// </summary>
		public override int Priority{
			get{ return ModuleStateManager.PRIORITY_DYING; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DyingState"/> class.
		/// </summary>
		/// <param name="manager">The ModuleStateManager to which this belongs.</param>
		public DyingState(ModuleStateManager manager) : base(manager) {
		}
	}
}
