/*
 * Result payload for a platform achievement list, with public fields for a retry flag, platform
 * name, error text and the achievement entries.
 */
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Utils;

namespace Game.Descriptor.Achievements
{
    public class PlatformAchievementListResponseDescr : SyviTia, IPlatformAchievementResultDesc
    {
        public bool needsRetry;
        public string platform;
        public string error;
        public PlatformAchievementDescr[] achievements;
    }
}
