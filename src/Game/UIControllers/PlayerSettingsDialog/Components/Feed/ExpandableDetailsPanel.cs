/*
 * Runs a two-step expand and collapse. Expanding plays the scale tween; when it finishes, the
 * alpha tween toggles and the details panel is activated. Collapsing fades the details out first,
 * then toggles the scale and deactivates the details panel.
 */
using Lib.Core.Components;
using UnityEngine;


namespace Game.UIControllers.PlayerSettingsDialog.Components.Feed {
	public class ExpandableDetailsPanel : TaldevexBehaviour {

		public TweenScale mExpandPanel;
		public TweenAlpha mDetailsPanel;

		public GameObject mDetails;

		private EventDelegate mDetailsToggle;
		private EventDelegate mExpandToggle;
		private EventDelegate mShowDetails;
		private EventDelegate mHideDetails;

		void Start() {
			// NGUI resolves these delegates by method name, so renaming Toggle, showContents or
			// hideContents breaks them; Start must have run before OnClick.
			mDetailsToggle = new EventDelegate(mDetailsPanel, "Toggle");
			mExpandToggle = new EventDelegate(mExpandPanel, "Toggle");
			mShowDetails = new EventDelegate(this, "showContents");
			mHideDetails = new EventDelegate(this, "hideContents");
		}

		public void OnClick() {
			// A y scale of exactly 1 counts as expanded; each branch first removes the other
			// direction's callbacks so that only the current direction's chain runs.
			if (mExpandPanel.value.y == 1.0f) {
				mExpandPanel.onFinished.Remove(mShowDetails);
				mExpandPanel.onFinished.Remove(mDetailsToggle);

				mDetailsPanel.onFinished.Add(mExpandToggle);
				mDetailsPanel.onFinished.Add(mHideDetails);
				mDetailsPanel.Toggle();
			} else {
				mDetailsPanel.onFinished.Remove(mHideDetails);
				mDetailsPanel.onFinished.Remove(mExpandToggle);

				mExpandPanel.onFinished.Add(mDetailsToggle);
				mExpandPanel.onFinished.Add(mShowDetails);
				mExpandPanel.Toggle();
			}
		}

		void hideContents() {
			NGUITools.SetActive(mDetailsPanel.gameObject, false);
		}

		void showContents() {
			NGUITools.SetActive(mDetailsPanel.gameObject, true);
		}
	}
}
