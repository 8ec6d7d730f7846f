/*
 * Declares a single event, typed with UIEventListener.VoidDelegate, through which an implementer
 * signals that a script may continue.
 */
using UnityEngine;
using Game.Data;
using Game.Data.GameState;
using Game.Entity;
using Game.Utils;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Engine.Components;
using UE = UnityEngine;
using Game.Entity.Base;
using Game.UIControllers;
using Lib.Engine.Audio;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Params;
using Lib.Engine.Audio;
using Game.Data;
using Game.Data.GameState;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Core.Process;
using Game.Data;
using Lib.Core.Process;
using Game.Data;
using Game.Entity;
using Game.Data.GameState;
using Game.Params;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Data;
using Game.Entity;
using UnityEngine;
using Game.Script;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.GameData;

namespace Game.Script
{
	/// <summary>
	/// IScriptContinueTrigger. Interface for custom script continuation.
	/// </summary>
	public interface IScriptContinueTrigger
	{
		/// <summary>
		/// Because this is an interface event, each implementer decides how handlers are stored and
		/// when they fire; subscribers only add and remove handlers.
		/// </summary>
		event UIEventListener.VoidDelegate OnScriptContinueEvent;
	}
}
