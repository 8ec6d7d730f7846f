/*
 * Empty MonoBehaviour that declares no fields or methods, so attaching it adds no behaviour.
 */
using Lib.Core;
using Lib.Core.Logging;
using UnityEngine;
using Game.Controllers.Base;
using Lib.Core.Components;
using Game.Controllers;
using Game.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using Lib.Core.Utils;

public class SoundDebugController : MonoBehaviour
{

}
