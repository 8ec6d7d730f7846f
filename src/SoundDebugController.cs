using Lib.Core;
using Lib.Core.Logging;
using UnityEngine;
using Game.Controllers.Base;
using Game.Models;
using Lib.Core.Components;
using Game.Controllers;
using Game.Controllers.Debug;
using Game.Entity;
using Lib.Engine.Avatar.Container;
using Lib.Engine.GameData;
using Lib.Engine.GameData.Formatting;
using Lib.Engine.Utils;
using Lib.Engine.Platform.Unity;
using Lib.Core.Utils;
using Lib.Engine.Coroutines;
using Lib.Engine.Locale;
using Game.EntityTypeViews.Components;

/// <summary>
/// Empty component. It only exists so it can be attached in scenes.
/// </summary>
public class SoundDebugController : MonoBehaviour
{

}
