/*
 * Descriptor wrapping one friends descriptor in its single public field.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Utils;

namespace Game.Descriptor.Framework
{
    public class FrameworkFriendsFullDescr : SyviTia
    {
        public FrameworkFriendsDescr friends;
    }
}
