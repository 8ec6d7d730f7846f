/*
 * Hull item slot whose selection state lives on its multi-state button and whose ID is built from
 * the slot type and a slot number padded to two digits.
 */
using System.Text;
using Game.UIControllers.TBar.Components;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ShipFactory.Components {
	public class HullSlot : ItemSlot {
		
		private string mSlotId = string.Empty;

		public int mSlotNumber;
		public UIStretch mStretch;

		public string SlotId {
			get {
				// Computed lazily, and it is recomputed whenever the stored value is empty, so
				// assigning an empty string brings back the calculated ID.
				if(string.IsNullOrEmpty(mSlotId)){
					this.CalculateSlotID();
				}

				return mSlotId;
			}
			set {
				mSlotId = value;
			}
		}
		
		public override bool Selected {
			get {
				// With no button, the slot reads as unselected and setting Selected has no effect.
				if (mMultiStateButton != null) {
					return mMultiStateButton.Selected;
				}
				return false;
			}
			set {
				if (mMultiStateButton != null) {
					mMultiStateButton.Selected = value;
				}
			}
		}

		protected override void Awake() {
			base.Awake();
		}

		private void Start() {
			// Overwrites any ID assigned through the setter before Start.
			this.CalculateSlotID();
		}

		private void CalculateSlotID() {
			StringBuilder builder = new StringBuilder();
			builder.Append(this.mType.ToString());
			builder.Append('_');

			// Pads single-digit numbers with a zero. Example: slot 3 gives "<type>_03" and slot 12
			// gives "<type>_12".
			if (mSlotNumber >= 10) {
				builder.Append(this.mSlotNumber);
			} else {
				builder.Append(0);
				builder.Append(this.mSlotNumber);
			}

			mSlotId = builder.ToString();
		}

	}
}
