using UnityEngine;
using Lib.Core.Utils;

namespace Game.Controllers.Base.ModuleStates {
	/// <summary>
	/// Module state while crafting.
	/// </summary>
	public sealed class CraftingState : ProgressState {
		public const string TAG = "craft";

		public override string Tag {
			get { return TAG; }
		}

		public override string VisState {
			get { return "active"; }
		}
		
		public override int Priority{
			get{ return ModuleStateManager.PRIORITY_CRAFTING; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CraftingState"/> class.
		/// </summary>
		/// <param name="manager">The ModuleStateManager to which this belongs.</param>
		public CraftingState(ModuleStateManager manager) : base(manager) {
		}

		/// <summary>
		/// Calls when progress is cancelled.
		/// </summary>
		protected override void OnCancel() {
			// Crafting uses its own tag as the construction queue name.
			OwnerModule.OnStopConstruction(TAG);
			base.OnCancel();
		}

		/// <summary>
		/// Calls when progress is completed.
		/// </summary>
		protected override void OnComplete() {
			OwnerModule.OnStopConstruction(TAG);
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
		/// Calls when the process is started.
		/// </summary>
		protected override void OnProgressStarted() {
			base.OnProgressStarted();
			OwnerModule.OnStartConstruction(this, TAG);
		}

		/// <summary>
		/// Determines the context menu tag for this state's process.
		/// </summary>
		/// <returns>The current context menu state.</returns>
		public override string GetCurrentContextMenuState() {
			// The craft menu is shown only while powered. Otherwise it shows "unpowered".
			if(!OwnerModule.IsPowered) {
				return "unpowered";
			}
			return TAG;
		}
	}
}
