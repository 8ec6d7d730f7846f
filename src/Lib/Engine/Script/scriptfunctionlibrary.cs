/*
 * Base for a named set of script-callable functions bound to one ScriptInstance. A derived library
 * calls the protected Register overloads from its Init override, after base.Init, to map names to
 * delegates, as the core library does. Run later looks a name up and hands the raw string
 * arguments to the stored Function. The instance reference is shared by every helper and hook, and
 * Dispose clears it along with the function table. The virtual hooks default to doing nothing or
 * to returning None or null, so a library overrides only the ones it needs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Script {
    public abstract class ScriptFunctionLibrary : Disposable {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionLibrary));

        /// <summary>
        /// Set by Init; null before Init and after Dispose, which IsPaused and LogPrefix check for.
        /// </summary>
        protected ScriptInstance mInstance;

        /// <summary>
        /// False whenever no instance is bound, so a disposed or uninitialised library never
        /// reports itself paused.
        /// </summary>
        public bool IsPaused { get { return mInstance != null && mInstance.IsPaused; } }

        /// <summary>
        /// Function table keyed by the exact registered name; the default string comparer makes
        /// lookups case-sensitive.
        /// </summary>
        private Dictionary<string,Function> mFunctions = new Dictionary<string, Function>();

        public virtual void Init(ScriptInstance instance) {
            mInstance = instance;
        }

        /// <summary>
        /// Drops both the instance and the table, after which IsPaused reads false.
        /// </summary>
        public override void Dispose() {
            base.Dispose();
            mInstance = null;
            mFunctions = null;
        }

        public virtual void OnForceResume() { }

        public virtual void OnPauseStateChanged(bool isPaused) { }

        /// <summary>
        /// Builds a log prefix that ends in this library's Name. With a bound instance it is the
        /// instance's own prefix followed by, say, "[core] "; without one it is "Script[Null
        /// Instance] [core] ". When no builder is given it starts from
        /// StringUtil.EmptyStringBuilder.
        /// </summary>
        protected StringBuilder LogPrefix(StringBuilder builder = null) {
            if(builder == null) builder = StringUtil.EmptyStringBuilder;
            if(mInstance == null) return builder.Append("Script[Null Instance] [").Append(Name).Append("] ");
            return mInstance.LogPrefix(builder).Append('[').Append(Name).Append("] ");
        }

        /// <summary>
        /// Returns true only when the name was registered and its Function was invoked with the raw
        /// argument strings; an unknown name invokes nothing and returns false.
        /// </summary>
        public bool Run(string name, string[] args) {
            Function func;
            if(mFunctions.TryGetValue(name, out func)) {
                func.Invoke(args);
                return true;
            }
            return false;
        }

        public abstract string Name { get; }

        /// <summary>
        /// Called while the script is suspended; the default None is what a library returns when it
        /// is not the one holding the suspension.
        /// </summary>
        public virtual ScriptUpdateState UpdateSuspended(float dt, ref string serverReturnVariable) { return ScriptUpdateState.None; }

        public virtual void OnResumeServer() {}
        public virtual void OnSuspendClient() {}

        /// <summary>
        /// The default resolves no entity; libraries that own entities override it.
        /// </summary>
        public virtual Entity.Entity GetEntity(string[] id) { return null; }

        public virtual void OnViewChangeInitiated(Game.Entity.RootView.ViewType view) { }

        /// <summary>
        /// Reads RootView's current view and returns it only if it is a T. On a mismatch, or when
        /// there is no view, it returns null and logs the actual and expected type names, unless
        /// logErrorOnFail is false.
        /// </summary>
        protected T GetView<T>(bool logErrorOnFail = true) where T : Game.CommonView {
            var v = Singleton<Game.Entity.RootView>.Inst.CurrentView as T;
            if(v == null) {
                if(logErrorOnFail) {
                    var currentTypeName = Singleton<Game.Entity.RootView>.Inst.CurrentView != null ? Singleton<Game.Entity.RootView>.Inst.CurrentView.GetType().Name : "null";
                    log.Error(LogPrefix(), "Invalid view. Current view type: ", currentTypeName, ", Expected View Type: ", typeof(T).Name);
                }
                return null;
            }

            return v;
        }

        /// <summary>
        /// Every overload asserts that the name is new and then uses Dictionary.Add, which itself
        /// throws ArgumentException on a duplicate name.
        /// </summary>
        protected void Register(string name, Action func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A>(string name, Action<A> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B>(string name, Action<A,B> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C>(string name, Action<A,B,C> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C,D>(string name, Action<A,B,C,D> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        /// <summary>
        /// From five type arguments up, the delegate type is Lib.Core.Process.Action rather than
        /// System.Action.
        /// </summary>
        protected void Register<A,B,C,D,E>(string name, Lib.Core.Process.Action<A,B,C,D,E> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C,D,E,F>(string name, Lib.Core.Process.Action<A,B,C,D,E,F> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C,D,E,F,G>(string name, Lib.Core.Process.Action<A,B,C,D,E,F,G> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C,D,E,F,G,H>(string name, Lib.Core.Process.Action<A,B,C,D,E,F,G,H> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C,D,E,F,G,H,I>(string name, Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C,D,E,F,G,H,I,J>(string name, Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I,J> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C,D,E,F,G,H,I,J,K>(string name, Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I,J,K> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }

        protected void Register<A,B,C,D,E,F,G,H,I,J,K,L>(string name, Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I,J,K,L> func) {
            DebugUtils.Assert(!mFunctions.ContainsKey(name), "Duplicate function registration: ", name);
            mFunctions.Add(name, Function.Make(func));
        }
    }
}
