using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.EventPointsSplash
{
    public class EventPointsSplashDialogController : DialogController
    {
        [SerializeField] private TypeWriterTextComponent PointsLabel;
        /// <summary>
        /// Seconds to stay open after the typing finishes; it is decremented in place, so the
        /// serialized value is consumed once per instance.
        /// </summary>
        [SerializeField] private float CloseTimer;

        /// <summary> Initialise this dialog's content</summary>
        /// <param name="points">how many points the player has claimed in this event so far</param>
        public void Init(int points)
        {
            PointsLabel.Write("+" + StringUtil.FormatNumberPlacesStr(points.ToString()));
        }

        private void Update()
        {
            // The countdown only starts once the typewriter effect has finished writing the points
            // text.
            if(!PointsLabel.IsTyping)
            {
                CloseTimer -= Time.deltaTime;
                if(CloseTimer <= 0.0f)
                {
                    Close();
                }
            }
        }
    }
}
