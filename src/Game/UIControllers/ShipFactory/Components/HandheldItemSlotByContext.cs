/*
 * Item slot whose background button shows one of three states, built from the base class's enabled
 * flag and its own equipped flag. Enabling and selecting both refresh the state, and selecting
 * also sets equipped to the same value.
 */
using Game.UIControllers.Common.MultiStateButton;
using UnityEngine;


/// <summary>
/// Class for any equipped item slot that renders a different background depending on the item state (normal, not_available or equipped)
/// </summary>
namespace Game.UIControllers.ShipFactory.Components {
	public class HandheldItemSlotByContext : ItemSlotTypeByContext {
		
		[SerializeField]
		private MultiStateButton mBackgroundStateButton;

		private const string STATE_NORMAL = "normal";
		private const string STATE_NOT_AVAIL = "not_avail";
		private const string STATE_EQUIPPED = "equipped";

		private bool mIsEquipped = false;

		public override void SetEnabled(bool enabled) {
			base.SetEnabled(enabled);
			this.UpdateButtonState();
		}
		
		public void SetEquipped(bool isEquipped) {
			this.mIsEquipped = isEquipped;
			this.UpdateButtonState();
		}
		
		public override void Select(bool select) {
			base.Select(select);
			this.SetEquipped(select);
		}

		private void UpdateButtonState() {
			// Disabled always wins: a disabled slot shows not_avail even while it is equipped.
			if (this.mEnabled) {
				if (this.mIsEquipped) {
					this.mBackgroundStateButton.SetState(STATE_EQUIPPED);
				}
				else {
					this.mBackgroundStateButton.SetState(STATE_NORMAL);
				}
			}
			else {
				this.mBackgroundStateButton.SetState(STATE_NOT_AVAIL);
			}
		}
	}
}
