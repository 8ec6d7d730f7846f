using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers;
using Game.Controllers.Interfaces;

namespace Game.Controllers.Base.ModuleStates {
	/// <summary>
	/// Module state while a ship is being constructed.
	/// </summary>
	public sealed class ConstructingState : ProgressState {
		public const string TAG = "conship";

		public override string Tag {
			get { return TAG; }
		}

		public override string VisState {
			get { return "active"; }
		}

		public override int Priority{
			get{ return ModuleStateManager.PRIORITY_CONSTRUCTING; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ConstructingState"/> class.
		/// </summary>
		/// <param name="manager">The ModuleStateManager to which this belongs.</param>
		public ConstructingState(ModuleStateManager manager) : base(manager) {

		}

		/// <summary>
		/// Calls when progress is cancelled.
		/// </summary>
		protected override void OnCancel() {
			// Ship construction uses the "shipconstruction" queue name for start, cancel and
			// completion.
			OwnerModule.OnStopConstruction("shipconstruction");
			base.OnCancel();
		}

		/// <summary>
		/// Determines the context menu tag for this state's process.
		/// </summary>
		/// <returns>The current context menu state.</returns>
		public override string GetCurrentContextMenuState() {
			// Ships show "buildaccel" rather than "accel", or "unpowered" while the module has no
			// power.
			return OwnerModule.IsPowered ? "buildaccel" : "unpowered";
		}

		/// <summary>
		/// Calls when gains the focus.
		/// </summary>
		public override void OnGainFocus() {
			base.OnGainFocus();
		}

		/// <summary>
		/// Calls when loses the focus.
		/// </summary>
		public override void OnLoseFocus() {
			base.OnLoseFocus();
		}

		/// <summary>
		/// Calls when the process is started.
		/// </summary>
		protected override void OnProgressStarted() {
			base.OnProgressStarted();
			OwnerModule.OnStartConstruction(this, "shipconstruction");
		}

		/// <summary>
		/// Calls when progress is completed.
		/// </summary>
		protected override void OnComplete() {
			// The queue is stopped before the base completion handling runs.
			OwnerModule.OnStopConstruction("shipconstruction");
			base.OnComplete();
		}
	}
}
