/*
 * Holds a category label: Label reads an empty string and ignores writes when no UILabel is
 * assigned, and Start and Reposition do nothing.
 */
using Lib.Core.Components;

namespace Game.UIControllers.StoreDialog.Components.Construct {
    public class StoreCategory : TaldevexBehaviour {
        public UILabel CategoryLabel;

        public string Label {
            get {
                return CategoryLabel != null ? CategoryLabel.text : string.Empty;
            }
            set {
                if (CategoryLabel != null) {
                    CategoryLabel.text = value;
                }
            }
        }

        private void Start() {
        }

        public void Reposition() {
        }
    }
}
