using UnityEngine;
using Lib.Core.Utils;
using Game.Controllers;
using Game.Controllers.Interfaces;

namespace Game.Controllers.Base.ModuleStates {
	/// <summary>
	/// Module state while components are being constructed.
	/// </summary>
	public sealed class ConstructingComponentsState : ProgressState {
		public const string TAG = "concomp";

		public override string Tag {
			get { return TAG; }
		}

		public override string VisState {
			get { return "building"; }
		}

		public override int Priority{
			get{ return ModuleStateManager.PRIORITY_CONSTRUCTING_COMPONENTS; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ConstructingComponentsState"/> class.
		/// </summary>
		/// <param name="manager">The ModuleStateManager to which this belongs.</param>
		public ConstructingComponentsState(ModuleStateManager manager) : base(manager) {
		}

		/// <summary>
		/// Calls when progress is cancelled.
		/// </summary>
		protected override void OnCancel() {
			// Component construction reports to the "edit" queue, not under its own tag.
			OwnerModule.OnStopConstruction("edit");
			base.OnCancel();
		}

		/// <summary>
		/// Calls when progress is completed.
		/// </summary>
		protected override void OnComplete() {
			// The stop is reported before base completion, which matches the start and cancel
			// paths.
			OwnerModule.OnStopConstruction("edit");
			base.OnComplete();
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
		/// Determines the context menu tag for this state's process.
		/// </summary>
		/// <returns>The current context menu state.</returns>
		public override string GetCurrentContextMenuState() {
			return OwnerModule.IsPowered ? "accel" : "unpowered";
		}

		/// <summary>
		/// Calls when the process is started.
		/// </summary>
		protected override void OnProgressStarted() {
			// The base start runs before registering the "edit" construction queue entry.
			base.OnProgressStarted();
			OwnerModule.OnStartConstruction(this, "edit");
		}
	}
}
