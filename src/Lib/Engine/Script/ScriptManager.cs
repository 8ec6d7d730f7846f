namespace Lib.Engine.Script
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Lib.Core;
	using Lib.Core.Logging;
	using Lib.Core.Utils;
	using Lib.Engine.GameData;
	using Logger = Lib.Core.Logging.Logger;
	using Lib.Engine.Script.Detail;

	/// <summary>
	/// In Taldevex, we use text scripts to control a lot of our UI interaction. This script
	/// system is the same system used for server side scripting.
	/// 
	/// This script manager is a singleton used to manage the instances of script so
	/// that they don't conflict and so that there is a centralized source that
	/// dispatches commands as necessary.
	/// </summary>
	public sealed class ScriptManager : Lib.Core.Utils.Singleton<ScriptManager>
	{
		private const string CMD_NEW_INSTANCE = "nsc";
		private const string CMD_SET_SCRIPT_AS_DEBUG = "sdsc";
		private const string CMD_REMOVE_ACTIVE_SCRIPT = "rasc";
		private const string CMD_DEBUG_SCRIPT_DISPLAY = "scdd";
		private const string CMD_SCRIPT_COMMAND = "crs";

		public const string CONTEXT_SCRIPT_ACTIVE = "dialog.scriptActive";

		private static Logger log = Log.GetLoggerForClass(typeof(ScriptManager));

		/// <summary>
		/// Scripts currently running are injected from server and are mapped based
		/// on their Id.
		/// </summary>
		private Dictionary<string, ScriptInstance> mActiveScripts = new Dictionary<string, ScriptInstance>();

		/// <summary>
		/// All scripts, including debug only scripts, and scripts that have been closed
		/// but are awaiting reopening. While a script is still in all scripts we should
		/// continue to update it even though it is no longer active.
		/// </summary>
		private List<ScriptInstance> mAllScripts = new List<ScriptInstance>();

		/// <summary>
		/// Map of all libraries valid for scripting. The string in this dictionary is
		/// the interface that the library is accessed by the script.
		/// </summary>
		private Dictionary<string, Creator> mScriptLibraries = new Dictionary<string, Creator>();

		/// <summary>
		/// List of all default libraries that will be injected into every
		/// script instance.
		/// </summary>
		private List<Creator> mDefaultLibraries = new List<Creator>();

		/// <summary>
		/// Script comms is the main hook that we indirectly use to confer with the
		/// script system server side, but its use is opaque to this manager.
		/// </summary>
		private IScriptComms mComms;

		/// <summary>
		/// Sets a flag that we will use to zap all the scripts during the next update.
		/// </summary>
		private bool mRemoveAllScriptsNextFrame;

		/// <summary>
		/// Scripts are cleaned up when we get a disconnect without a dialog close server
		/// side call to finish them off.
		/// </summary>
		private bool mGameDisconnected;

		private const string	kCoreLib = "core";

		private float mTimeStampOnLastScriptEnd;
		
		/// <summary>
		/// Cached commands for when the script manager is paused.
		/// </summary>
		private List<string[]> mCachedPauseCommands;
		
		/// <summary>
		/// A count of pause calls that allows us to keep a count of window pauses.
		/// </summary>
		private int mPausedCount;
		
		/// <summary>
		/// Is the script system paused?
		/// </summary>
		public bool IsPaused
		{
			get { return mPausedCount > 0; }
		}
		
		/// <summary>
		/// Are there currently any scripts running?
		/// </summary>
		public bool HasRunningScript
		{
			get
			{
				if (mAllScripts != null && mAllScripts.Count > 0)
				{
					foreach (ScriptInstance tInst in mAllScripts)
					{
						if (!tInst.IsDebugScript)
						{
							return true;
						}
					}
				}
				return false;
			}
		}
		
		/// <summary>
		/// How long since the last script ran? Or returns 0 if there is a script running.
		/// </summary>
		public float TimeSinceLastScript
		{
			get
			{
				if (HasRunningScript)
					return 0;
				
				return TimeManager.GetTimeSeconds() - mTimeStampOnLastScriptEnd;
			}
		}
		
		public event Action OnActiveScriptsChanged;

		#region Script Management

		/// <summary>
		/// Performs dispatch on tokens coming from script.
		/// </summary>
		/// <param name="tokens"></param>
		public bool Dispatch(string[] tokens)
		{
			if ((tokens.Length < 1) || IsDisposed)
			{
				return false;
			}
			// Only remove and command messages for a script that is itself paused are held back;
			// new-instance and debug messages still go through while paused.
			if (IsPaused && (tokens[0] == CMD_REMOVE_ACTIVE_SCRIPT || tokens[0] == CMD_SCRIPT_COMMAND))
			{
				ScriptInstance tScriptInstance;
				// This reads tokens[1] with no length check, so a one-token remove or command
				// message would throw here while paused.
				if (mActiveScripts.TryGetValue(tokens[1], out tScriptInstance) && tScriptInstance != null && tScriptInstance.IsPaused)
				{
					if (mCachedPauseCommands == null)
					{
						mCachedPauseCommands = new List<string[]>();
					}
					log.Info("Caching server command for paused script.");
					mCachedPauseCommands.Add(tokens);
					return true;
				}
			}
			switch (tokens[0])
			{
				case CMD_NEW_INSTANCE:
					ResponseOnNewInstance(tokens[1], mComms, false);
					return true;
				case CMD_SET_SCRIPT_AS_DEBUG:
					ResponseSetScriptAsDebug(tokens[1]);
					return true;
				case CMD_REMOVE_ACTIVE_SCRIPT:
					RemoveActiveScript(tokens[1]);
					return true;
				case CMD_DEBUG_SCRIPT_DISPLAY:
					return true;
				case CMD_SCRIPT_COMMAND:
					string id = tokens[1];
					string responseId = tokens[2];
					string blockName = tokens[3];
					string line = tokens[4];
					string cmd = tokens[5];
					// Splitting is on ",`" and never on a bare comma. The tokens are first
					// rejoined with commas, so commas inside an argument survive. For example,
					// tokens a,`b,c give args "a" and "b,c".
					string[] args = String.Join(",", tokens, 6, tokens.Length - 6).Split(ARG_SEPERATOR, StringSplitOptions.None);
					// The backtick that comes before every later argument is used up by the
					// separator. The first argument keeps its own backtick, so it is removed here.
					if (args.Length >= 1 && args[0].Length > 0 && args[0][0] == '`') // if 1st char is a backtick, we need to remove it
					{
						args[0] = args[0].Substring(1);
					}
					return Run(id, responseId, blockName, line, cmd, args);
				default:
					return false;
			}
		}

		private void UpdateActiveContext()
		{
			// The context value is 1 only while a non-debug script exists, so debug scripts never
			// mark the dialog as active.
			Context.Root[CONTEXT_SCRIPT_ACTIVE] = HasRunningScript ? 1 : 0;
			if (OnActiveScriptsChanged != null)
			{
				OnActiveScriptsChanged();
			}
		}

		/// <summary>
		/// When a script server side tells us about itself, we set up a good context here.
		/// </summary>
		/// <param name="id"></param>
		public void ResponseOnNewInstance(string id, IScriptComms comms, bool isDebug)
		{
			log.Info("New script instance: ", id);
			// A repeated id first disposes the old instance, so Add below never sees a duplicate
			// key.
			RemoveActiveScript(id);
			// Each new instance gets its own library objects, built from the default creators in
			// the order they were registered.
			int tDefaultLibCnt = mDefaultLibraries.Count;
			ScriptFunctionLibrary[] tLibArr = new ScriptFunctionLibrary[tDefaultLibCnt];
			for (int i = 0; i < tDefaultLibCnt; ++i)
			{
				tLibArr[i] = mDefaultLibraries[i].New();
			}
			ScriptInstance tNewInst = new ScriptInstance();
			tNewInst.Init(id, comms, tLibArr);
			if (isDebug)
				tNewInst.SetAsDebugScriptInstance();
			mActiveScripts.Add(id, tNewInst);
			mAllScripts.Add(tNewInst);
			UpdateActiveContext();
		}

		private void ResponseSetScriptAsDebug(string id)
		{
			ScriptInstance tInst;
			if (mActiveScripts.TryGetValue(id, out tInst))
			{
				tInst.SetAsDebugScriptInstance();
			}
			UpdateActiveContext();
		}

		private void RemoveActiveScript(string id)
		{
			ScriptInstance tInst;
			if (mActiveScripts.TryGetValue(id, out tInst))
			{
				tInst.Dispose();
				mActiveScripts.Remove(id);
				mAllScripts.Remove(tInst);
				// The end time is only stamped when a script was really removed.
				// UpdateActiveContext still runs for an unknown id.
				mTimeStampOnLastScriptEnd = TimeManager.GetTimeSeconds();
			}
			UpdateActiveContext();
		}

		private bool Run(string id, string responseId, string blockName, string line, string cmd, string[] args)
		{

			ScriptInstance tInst;
			if (mActiveScripts.TryGetValue(id, out tInst))
			{
				return tInst.Run(responseId, blockName, line, cmd, args, false);
			}
			// This covers commands for an id that was never created or was already removed, for
			// example after a disconnect cleared every script.
			log.Error("Got script command but no script instance found. Id:", id, ", ResponseId:", responseId, ", BlockName:", blockName, ", Line:", line, ", Cmd:", cmd, ", Args:", string.Join(",", args));
			log.Remote("ERROR.ScriptManager.executeCommand", "Got script command but no script instance found. (See log for more info)");
			return false;
		}

		#endregion


		#region Init and Update

		public void Init(IScriptComms comms)
		{
			mComms = comms;
			RegisterLibrary<ScriptFunctionsCoreLibrary>(kCoreLib, true);
		}

		public override void Dispose()
		{
			// Base dispose runs first, so IsDisposed is already true and Dispatch and Update turn
			// into no-ops while the collections are torn down.
			base.Dispose();
			mComms = null;
			foreach (ScriptInstance tInst in mAllScripts)
			{
				if (tInst != null)
				{
					// A failure in one instance is logged and does not stop the others from being
					// disposed.
					try
					{
						tInst.Dispose();
					}
					catch (Exception e)
					{
						log.Remote("CRITICAL.ScriptManager.Dispose", "Failed disposing script instance: ", e);
					}
				}
			}
			mActiveScripts = null;
			mAllScripts = null;
			mCachedPauseCommands = null;
			mScriptLibraries = null;
			mDefaultLibraries = null;
		}

		/// <summary>
		/// Signals we have finished an initial parse of all data, and we should try to
		/// backup our views.
		/// </summary>
		/// <param name="comms"></param>
		public void OnGameReconnect(IScriptComms comms)
		{
			mComms = comms;
			mGameDisconnected = false;
		}

		public void OnGameDisconnect()
		{
			// Removal is put off to the next Update instead of being done now, so the disconnect
			// handler never changes the collections directly.
			mRemoveAllScriptsNextFrame = true;
			mGameDisconnected = true;
		}

		public void RegisterLibrary<T>(string name, bool isDefault = false) where T : ScriptFunctionLibrary, new()
		{
			Creator<T> tLib = Creator<T>.Inst;
			// The same name registered again replaces the earlier creator. Contains keeps a
			// default library from being added twice.
			mScriptLibraries[name] = tLib;
			if (isDefault && !mDefaultLibraries.Contains(tLib))
			{
				mDefaultLibraries.Add(tLib);
			}
		}

		/// <summary>
		/// Get a new library for script use. Returns null if no such library exists.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public ScriptFunctionLibrary GetNewLibrary(string name)
		{
			Creator tResult;
			if (mScriptLibraries.TryGetValue(name, out tResult))
			{
				return tResult.New();
			}
			return null;
		}

		public void Update(float dt)
		{
			if (IsDisposed)
				return;
			
			if (mRemoveAllScriptsNextFrame)
			{
				mRemoveAllScriptsNextFrame = false;
				// Scripts are cleared from both collections before any Dispose runs, so the loop
				// works on a copy that Dispose cannot change under it.
				ScriptInstance[] allCopy = mAllScripts.ToArray();
				mAllScripts.Clear();
				mActiveScripts.Clear();
				foreach (ScriptInstance tInst in allCopy)
				{
					tInst.Dispose();
				}
				mTimeStampOnLastScriptEnd = TimeManager.GetTimeSeconds();
				UpdateActiveContext();
			}
			// While disconnected, no script gets updated until OnGameReconnect clears this flag.
			if (mGameDisconnected)
			{
				return;
			}
			// The count is read once, so a script added during an update is not ticked until the
			// next frame.
			int count = mAllScripts.Count;
			for (int i = 0; i < count; ++i)
			{
				if (mAllScripts[i].NeedsUpdate)
					mAllScripts[i].Update(dt);
			}
		}
		
		public void OnViewChangeInitiated(Game.Entity.RootView.ViewType viewType)
		{
			int count = mAllScripts.Count;
			for (int i = 0; i < count; ++i)
			{
				mAllScripts[i].OnViewChangeInitiated(viewType);
			}
		}
		
		public void Pause()
		{
			++mPausedCount;
			log.Info("Paused Scripts PauseCalls[",mPausedCount,"]");
			// Pause calls nest. Scripts are told only on the first one, and UnPause tells them
			// only when the count gets back to zero.
			if (mPausedCount == 1)
			{
				log.Info("Triggering Pause");
				foreach (ScriptInstance i in mAllScripts)
				{
					i.OnPauseStateChanged(true);
				}
			}
		}
		
		public void UnPause()
		{
			DebugUtils.Assert(mPausedCount > 0, "Tutorial unpaused more then the number of times it was paused.");
			// An extra UnPause does nothing, so the count never goes below zero.
			if (mPausedCount <= 0)
				return;
			--mPausedCount;
			log.Info("Unpause Scripts PauseCalls[",mPausedCount,"]");
			
			if (!IsPaused)
			{
				log.Info("Triggering Unpause");
				foreach (ScriptInstance i in mAllScripts)
				{
					i.OnPauseStateChanged(false);
				}
				if (mCachedPauseCommands != null)
				{
					log.Info("Running ", mCachedPauseCommands.Count, " cached commands for paused scripts");
					// Cached commands go back through Dispatch after the count is zero, so none of
					// them are cached again. Each failure is logged on its own and does not stop
					// the rest.
					foreach (string[] cmd in mCachedPauseCommands)
					{
						try
						{
							log.Info("dispatchScript: [", string.Join(",", cmd), "]");
							Dispatch(cmd);
						}
						catch (Exception e)
						{
							log.Remote("CRITICAL.ScriptManager.UnPause", "Failed processing paused message: ", string.Join(",", cmd), " Error: ", e);
						}
					}
					// The list is dropped after replay, so each cached command runs at most once.
					mCachedPauseCommands = null;
				}
			}
		}

		#endregion
		/// <summary>
		/// This marks where every argument after the first begins. See the split in Dispatch.
		/// </summary>
		private static readonly string[] ARG_SEPERATOR = new string[] { ",`" };
	}
}
