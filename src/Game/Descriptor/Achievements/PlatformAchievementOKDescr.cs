/*
 * Result payload holding only a success flag and error text for a platform achievement call.
 */
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Utils;

namespace Game.Descriptor.Achievements
{
    public class PlatformAchievementOKDescr : SyviTia, IPlatformAchievementResultDesc
    {
        public bool success;
        public string error;
    }
}
