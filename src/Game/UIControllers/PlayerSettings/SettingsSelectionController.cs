/*
 * Button for one settings tab. Init stores the owning content controller and the tab Id and sets
 * the label and icon; a click hands the Id back to that controller, which calls SetSelected on
 * every button to switch it between the "selected" and "normal" states.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;

namespace Game.UIControllers.PlayerSettings {
    public class SettingsSelectionController : TaldevexBehaviour {
        [UnityEngine.SerializeField] private UILabel mTitleText;
        [UnityEngine.SerializeField] private UISprite mIcon;
        [UnityEngine.SerializeField] private MultiStateButton mButton;

        private SettingContentControllerHH mController;
        private string mId = string.Empty;

		public void Init(SettingContentControllerHH controller, string id, string title, string iconPath) {
            mController = controller;
            mId = id;
            mTitleText.text = title;
            mIcon.spriteName = iconPath;
        }

        public void OnClick() {
            mController.OnSettingSelectorItemClick(mId);
        }

        public void SetSelected(bool selected) {
            if (selected) {
                mButton.SetState("selected");
            } else {
                mButton.SetState("normal");
            }
        }

        protected override void OnTaldevexDestroy() {
            ClearController();
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Called by the owning controller when it is destroyed, and by this button's own destroy,
        /// to drop the reference.
        /// </summary>
        public void ClearController() {
            mController = null;
        }
    }
}
