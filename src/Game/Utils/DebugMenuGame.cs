/*
 * A DebugMenu subclass that holds a class logger and two MetaConnectionHandle fields; its Unity
 * Awake hook is empty.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game.Controllers;
using Lib.Core.Serialization;
using Lib.Engine.GameData;
using Lib.Core.Process;
using Lib.Core.Components;
using System.Xml.Serialization;
using Ionic.Zlib;

namespace Game.Utils
{
    public class DebugMenuGame : DebugMenu
    {
        private static Logger log = Log.GetLoggerForClass(typeof(DebugMenuGame));
        private MetaConnectionHandle mFleetHandle;
        private MetaConnectionHandle mFullHandle;

        private void Awake()
        {
        }
    }
}
