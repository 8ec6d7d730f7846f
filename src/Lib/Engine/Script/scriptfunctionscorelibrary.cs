/*
 * Built-in "core" script library. Its Init binds script-visible names to handlers that load and
 * unload other libraries, pause the script, steer input locking and always-enabled entities, edit
 * the root Context, play a battle stinger, relay events to game objects and send remote logs. Most
 * handlers forward straight to the bound ScriptInstance or a singleton. Sleep and ping suspend the
 * instance and record the reason. UpdateSuspended then counts down the remaining time on each tick
 * and returns Resume once it runs out, while OnForceResume drops the recorded reason.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Script {
    public class ScriptFunctionsCoreLibrary : ScriptFunctionLibrary {
        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionsCoreLibrary));
        public const string NAME = "core";
        public ScriptFunctionsCoreLibrary() {}
        public override string Name { get { return NAME; } }

        public enum SuspendReason {
            None,
            Sleep,
        }

        private SuspendReason mSuspendReason;
        private float mSleepTimeRemaining;

        /// <summary>
        /// base.Init must come first because loadLibrary and unloadLibrary bind to methods of
        /// mInstance, which base.Init sets.
        /// </summary>
        public override void Init(ScriptInstance instance) {
            base.Init(instance);

            Register<string>("loadLibrary", mInstance.LoadLibrary);
            Register<string>("unloadLibrary", mInstance.UnloadLibrary);

            Register("ping", Ping);
            Register<float>("sleep", Sleep);
            Register<float>("setNextCallTimeout", SetNextCallTimeout);

            Register<string>("alwaysEnableEntity", AlwaysEnableEntities);
            Register("clearAlwaysEnabledEntities", ClearAlwaysEnabledEntities);

            Register<string>("setInputLockOnlyOnParent", SetInputLockOnlyOnParent);
            Register("clearInputParentLockRestriction", ClearInputParentLockRestriction);
            // Both lock names share LockInput; each lambda fixes whether children are included.
            Register<string>("lockInput", s => { LockInput(s, false); });
            Register<string>("lockInputAndChildren", s => { LockInput(s, true); });
            Register("stopLockingInput", StopLockingInput);
            Register("lockAllInput", LockAllInput);
            Register("enableAutoLock", EnableAutoLock);
            Register("disableAutoLock", DisableAutoLock);

            Register<string>("newContext", NewContext);
            Register<string>("deleteContext", DeleteContext);
            // setContextNumber and setContextFloat are two names for the same handler.
            Register<string, string>("setContextString", SetContextStr);
            Register<string, float>("setContextNumber", SetContextFloat);
            Register<string, float>("setContextFloat", SetContextFloat);
            Register<string, int>("setContextInt", SetContextInt);

            Register<int>("playEndCombatMusic", PlayEndCombatMusic);

            Register<bool>("setCanBePaused", SetCanBePaused);

            Register<string,string>("sendGameObjectScriptEvent", SendGameObjectScriptEvent);
            Register<string, string>("logRemote", ScriptLogRemote);
        }

        /// <summary>
        /// Clearing the reason keeps a later UpdateSuspended from resuming on a stale sleep
        /// countdown.
        /// </summary>
        public override void OnForceResume() {
            base.OnForceResume();
            mSuspendReason = SuspendReason.None;
        }

        /// <summary>
        /// Worked example: sleep(1.5) with a dt of 0.5 leaves 1.0 and then 0.5, returning Running
        /// each time, and reaches 0.0 on the third call, returning Resume. Any other reason falls
        /// through to the base result of None.
        /// </summary>
        public override ScriptUpdateState UpdateSuspended(float dt, ref string serverReturnVariable) {
            switch(mSuspendReason) {
                case SuspendReason.Sleep: {
                    mSleepTimeRemaining -= dt;
                    if(mSleepTimeRemaining <= 0f) {
                        mSuspendReason = SuspendReason.None;
                        return ScriptUpdateState.Resume;
                    }
                    return ScriptUpdateState.Running;
                }
            }
            return base.UpdateSuspended(dt, ref serverReturnVariable);
        }

        /// <summary>
        /// Sleeping for zero time suspends the script until the next suspended update, whose first
        /// subtraction makes the remainder non-positive and resumes it.
        /// </summary>
        private void Ping()
        {
            Sleep(0);
        }

        /// <summary>
        /// The reason and the time are stored before SuspendExecution, so they are already in place
        /// when suspended updates begin.
        /// </summary>
        private void Sleep(float time) {
            mSuspendReason = SuspendReason.Sleep;
            mSleepTimeRemaining = time;
            mInstance.SuspendExecution();
        }

        private void SetNextCallTimeout(float time) {
            mInstance.SetNextSuspendTimeout(time);
        }

        /// <summary>
        /// Replaces any earlier list; clearAlwaysEnabledEntities sets it back to null.
        /// </summary>
        private void AlwaysEnableEntities(string entites) {
            mInstance.AlwaysEnableEntities = entites.Split(',');
        }
        private void ClearAlwaysEnabledEntities() {
            mInstance.AlwaysEnableEntities = null;
        }

        private void SetInputLockOnlyOnParent(string entities) {
            mInstance.SetInputLockOnlyOnParents(entities);
        }
        private void ClearInputParentLockRestriction() {
            mInstance.ClearInputParentLockRestriction();
        }
        private void LockInput(string entites, bool includeChildren) {
            mInstance.LockInputToEntityObject(entites, includeChildren);
        }
        private void StopLockingInput()
        {
            mInstance.StopLockingInput();
        }
        private void LockAllInput() {
            mInstance.LockAllInput();
        }

        private void EnableAutoLock() {
            mInstance.AutoLock = true;
        }

        private void DisableAutoLock() {
            mInstance.AutoLock = false;
        }

        /// <summary>
        /// Calls Context.Root.Get only for its effect on the root context; the returned value is
        /// discarded.
        /// </summary>
        private void NewContext(string path) {
            Context.Root.Get(path);
        }

        private void DeleteContext(string path) {
            Context.Root.ClearData(path);
        }

        /// <summary>
        /// The three setters store through the root indexer with a string, float or int value
        /// respectively.
        /// </summary>
        private void SetContextStr(string path, string value) {
            Context.Root[path] = value;
        }

        private void SetContextFloat(string path, float value) {
            Context.Root[path] = value;
        }

        private void SetContextInt(string path, int value) {
            Context.Root[path] = value;
        }

        private void PlayEndCombatMusic(int outcome) {
            Singleton<AudioStateMixer>.Inst.PlayBattleOutcomeStinger(outcome);
        }

        private void SetCanBePaused(bool canBePaused) {
            mInstance.CanBePaused = canBePaused;
        }

        /// <summary>
        /// Resolves the ID through ScriptIDRegistry, so both registered names and "UI Root/" paths
        /// work. It then offers the event to each IScriptMessageReciever on that object in
        /// component order, stopping at the first that returns true. A missing object logs an
        /// error, and an event that no component accepts logs a warning.
        /// </summary>
        private void SendGameObjectScriptEvent(string scriptID, string gameObjectEvent) {
            GameObject obj = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptID);
            if(obj == null) {
                log.Error(LogPrefix(), "Unable to find game object: ", scriptID);
                return;
            }

            var components = obj.GetComponents(typeof(IScriptMessageReciever));
            for(int i = 0; i < components.Length; ++i) {
                var specificComp = components[i] as IScriptMessageReciever;
                if(specificComp.OnScriptMessage(gameObjectEvent)) return;
            }

            log.Warn(LogPrefix(), "Nothing processed event: ", gameObjectEvent, ". Looking for: ", scriptID);
        }

        /// <summary>
        /// Remote keys are namespaced, so key "quest" is sent as "SCRIPT.quest".
        /// </summary>
        private void ScriptLogRemote(string key, string msg) {
            log.Remote("SCRIPT." + key, msg);
        }
    }
}
