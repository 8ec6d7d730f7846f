using UnityEngine;
using Game.Comms.MessageOut;
using Game.Data;
using Game.Data.GameState;
using Game.Data.GameActionQueue;
using Game.Entity;
using Game.Utils;
using Game.Entity.Module;
using Game.Script.Classes;
using Game.UI;
using Lib.Core.Data;
using Lib.Core.Events;
using Lib.Core.Process;
using Lib.Core.Sound;
using Lib.Core.Text;
using Lib.Engine.Components;
using Lib.Engine.GUI;
using UE = UnityEngine;
using Game.Entity.Base;
using Foundation.Tasks;
using Game.Call;
using Game.UIControllers;
using Lib.Engine.GUI;
using Lib.Engine.Audio;
using Effect = Game.Script.Classes.Effect;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Params;
using Lib.Engine.Audio;
using Game.Data;
using Game.Data.GameState;
using Game.Const;
using Game.Data.GameActionQueue;
using Lib.Core.Data;
using Lib.Core.Events;
using Lib.Core.Process;
using Lib.Core.Sound;
using Lib.Core.Text;
using Lib.Engine.Components;
using Lib.Engine.GUI;
using Lib.Engine.Modal;
using Lib.Core.Process;
using Game.Data;
using Lib.Core.Process;
using Lib.Engine.GUI;
using Game.Comms.MessageOut;
using Game.Data;
using Game.Desc;
using Game.Entity;
using Game.Script.Classes;
using Game.UI;
using Game.Script.Objective;
using Game.Data.GameState;
using Game.Params;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.GUI;
using Game.Data;
using Game.Entity;
using Lib.Script;
using UnityEngine;
using Game.Script;
using Game.Comms.MessageOut;
using Game.Desc;
using Game.Effects;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Sound;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Lib.Script.Core;
using Lib.Script.Core.Executor;

namespace Game.Script
{
	/// <summary>
	/// IScriptContinueTrigger. Interface for custom script continuation.
	/// </summary>
	public interface IScriptContinueTrigger
	{
		/// <summary>
		/// Uses NGUI's UIEventListener.VoidDelegate, which passes the GameObject that raised the
		/// event, so a handler can tell which trigger fired. Any implementer holding this event
		/// keeps each subscriber reachable until that subscriber removes its handler, so
		/// unsubscribe when the listener goes away.
		/// </summary>
		event UIEventListener.VoidDelegate OnScriptContinueEvent;
	}
}
