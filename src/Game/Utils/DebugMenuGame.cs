using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.Connections;
using Lib.Core.Logging;
using Lib.Core.Crypto;
using Lib.Core.Networking;
using Game.Controllers.GameControllers;
using Game.Controllers;
using Lib.Core.Serialization;
using Lib.Engine.GameData;
using Lib.Core.Process;
using Lib.Core.Timer;
using Game.Param;
using UI;
using Game.Component;
using Lib.Core.Components;
using System.Xml.Serialization;
using Game.Controllers.CombatControllers;
using Ionic.Zlib;

namespace Game.Utils
{
    /// <summary>
    /// Empty Awake takes the place of any base Awake; the handles are not used in this class.
    /// </summary>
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
