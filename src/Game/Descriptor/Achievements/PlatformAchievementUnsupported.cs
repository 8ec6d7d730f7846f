/*
 * Result type with no fields that implements the platform achievement result interface.
 */
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Utils;

namespace Game.Descriptor.Achievements
{
    public class PlatformAchievementUnsupported : SyviTia, IPlatformAchievementResultDesc
    {

    }
}
