/*
 * Orients and skins an arrow that follows a target. SetArrowDir rotates the whole object about Z
 * for one of four directions. SetArrowMode swaps the sprite to the one configured for a named
 * mode, and falls back to the default sprite when the mode is null or empty. Rotation and sprite
 * are set independently.
 */
using Lib.Core.Logging;

namespace Game.UIControllers.Script
{
    public class ArrowDialogController : FollowEntityDialog
    {
        public enum ArrowDir
        {
            Left,
            Right,
            Up,
            Down
        }

        /// <summary>
        /// One Mode to Sprite pair from the inspector; modes are matched by exact string equality.
        /// </summary>
        [System.Serializable]
        private class ArrowSpriteModes : Lib.Core.SyviTia
        {
            public string Mode;
            public string Sprite;
        }

        [UnityEngine.SerializeField]
        private UISprite ArrowSprite;
        
        [UnityEngine.SerializeField]
        private string DefaultSprite = string.Empty;

        [UnityEngine.SerializeField]
        private ArrowSpriteModes[] Modes;

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ArrowDialogController));

        /// <summary>
        /// Leaves the sprite unchanged when there is no sprite or no default sprite name.
        /// </summary>
        public void SetDefaultMode()
        {
            if (ArrowSprite != null && !string.IsNullOrEmpty(DefaultSprite))
            {
                ArrowSprite.spriteName = DefaultSprite;
            }
        }

        public void SetArrowMode(string mode)
        {
            if(string.IsNullOrEmpty(mode))
            {
                SetDefaultMode();
                return;
            }

            if(ArrowSprite == null || Modes == null || Modes.Length == 0 || string.IsNullOrEmpty(mode))
            {
                return;
            }

            // The first entry with a matching mode wins. An unknown mode leaves the current sprite
            // in place.
            foreach (ArrowSpriteModes entry in Modes)
            {
                if(entry.Mode == mode)
                {
                    ArrowSprite.spriteName = entry.Sprite;
                    break;
                }
            }
        }

        public void SetArrowDir(ArrowDir dir)
        {
            // Down is the unrotated orientation; Right, Up and Left rotate 90, 180 and 270 degrees
            // about Z. The default case is reached only by a value cast from outside the enum.
            switch(dir)
            {
                case ArrowDir.Left:
                    transform.localRotation = UnityEngine.Quaternion.Euler(0, 0, 270);
                    break;

                case ArrowDir.Right:
                    transform.localRotation = UnityEngine.Quaternion.Euler(0, 0, 90);
                    break;

                case ArrowDir.Up:
                    transform.localRotation = UnityEngine.Quaternion.Euler(0, 0, 180);
                    break;

                case ArrowDir.Down:
                    transform.localRotation = UnityEngine.Quaternion.identity;
                    break;

                default:
                    log.Error("SetArrowDir: Unknown arrow direction: ", dir);
                    break;
            }
        }
    }
}
