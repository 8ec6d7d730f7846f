/*
 * A button that is enabled only while the name in its label differs from the stored player name.
 * Start looks up the player-info context once and applies that check. SucessfulNameChange writes
 * the accepted name into the label, which is the text the check compares against.
 */
using Lib.Engine.GameData;
using Game.UIControllers.Common;
using Game.UIControllers.PlayerSettingsDialog;
using Lib.Core.Utils;
using Game.Entity;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
    public class NameChangeButton : SimpleButton
    {
        public UIInput mInput;
        public UILabel mNameChangeLabel;
        private Lib.Engine.GameData.Context mPlayerContext;

        private void Start()
        {
            mPlayerContext = Context.Root.Get("instances.base.PlayerInfo");
            OnNameChanged();
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
        }

        public void SucessfulNameChange(string name)
        {
            mNameChangeLabel.text = name;
        }

        public void FailedNameChange()
        {
        }

        /// <summary>
        /// Leaves the enabled state as it is when Start found no player context.
        /// </summary>
        private void OnNameChanged()
        {
            if (mPlayerContext == null)
            {
                return;
            }
            SetEnabled(IsProposedNameDifferent);
        }

        /// <summary>
        /// Reads the "name" entry of the player context and compares it with the label text, so a
        /// stored "Ann" against a label of "Bob" gives true. It is false when the context was not
        /// found, which makes OnChangeName in the profile content return early.
        /// </summary>
        public bool IsProposedNameDifferent
        {
            get
            {
                if(mPlayerContext == null)
                {
                    return false;
                }
                string name;
                mPlayerContext.TryGetValue("name", out name);
                return name != mNameChangeLabel.text;
            }
        }
    }
}
