using UnityEngine;
using Lib.Core.Utils;
using Game.Controllers;
using Game.Controllers.Interfaces;

namespace Game.Controllers.Base.ModuleStates {
	/// <summary>
	/// Module state while the module itself is being built.
	/// </summary>
	public sealed class BuildingState : ProgressState {
		/// <summary>
		/// Tag for the state in which the module itself is being built. It shares priority 3 with
		/// the other progress states.
		/// </summary>
		public const string TAG = "build";

		public override string Tag {
			get { return TAG; }
		}

		public override string VisState {
			get { return "building"; }
		}

		public override int Priority{
			get{ return ModuleStateManager.PRIORITY_BUILDING; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BuildingState"/> class.
		/// </summary>
		/// <param name="manager">The ModuleStateManager to which this belongs.</param>
		public BuildingState(ModuleStateManager manager) : base(manager) {
		}

		/// <summary>
		/// Calls when progress is cancelled.
		/// </summary>
		protected override void OnCancel() {
			// Cancelling a build stops the construction queue entry and then disposes the owning
			// module, so nothing may use OwnerModule after this call.
			OwnerModule.OnStopConstruction(TAG);
			base.OnCancel();
			OwnerModule.Dispose();
		}

		/// <summary>
		/// Determines the context menu tag for this state's process.
		/// </summary>
		/// <returns>The current context menu state.</returns>
		public override string GetCurrentContextMenuState() {
			// Reports "unpowered" instead of the acceleration option while the module has no
			// power.
			return OwnerModule.IsPowered ? "accel" : "unpowered";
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
		/// Calls when progress is completed.
		/// </summary>
		protected override void OnComplete() {
			OwnerModule.OnStopConstruction(TAG);
			base.OnComplete();
		}

		/// <summary>
		/// Calls when the process is started.
		/// </summary>
		protected override void OnProgressStarted() {
			// The base start runs first, and construction is registered under the "build" queue.
			base.OnProgressStarted();
			OwnerModule.OnStartConstruction(this, TAG);
		}
	}
}
