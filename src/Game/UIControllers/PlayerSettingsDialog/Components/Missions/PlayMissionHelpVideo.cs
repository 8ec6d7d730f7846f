/*
 * Hides the video screen at start and disables the help-video button on tablet platforms.
 */
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Missions
{
    public class PlayMissionHelpVideo : TaldevexBehaviour
    {
        public MultiStateButton mButton;
        public UITexture mVidScreen;


        // Use this for initialization
        void Start()
        {
            mVidScreen.gameObject.SetActive(false);

            var gfx = Singleton<Lib.Engine.Graphics.Gfx>.Inst;

            // The graphics quality settings decide whether this is a tablet platform.
            if (gfx.QualitySettings.IsAnyTabletPlatform())
            {
                mButton.ButtonEnabled = false;
            }
        }

        void Update()
        {

        }

        public void StartVideo()
        {
 
        }
    }
}
