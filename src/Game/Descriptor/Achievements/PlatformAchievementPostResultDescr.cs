/*
 * Post result for a platform achievement: error text plus a flag saying whether to retry.
 */
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Utils;

namespace Game.Descriptor.Achievements
{
    public class PlatformAchievementPostResultDescr : SyviTia, IPlatformAchievementResultDesc
    {
        public string error;
        public bool needsRetry;
    }
}
