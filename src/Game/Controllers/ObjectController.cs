/*
 * Base for game object controllers. Each object is tied to one node of the global Context tree by
 * path, and that node's values answer audio-property queries and fill info dumps. View messages
 * and context-menu state changes are passed on to listeners through events. A subclass calls
 * SetContext before registering context binds. RegisterContextBind wraps each path and bind-string
 * pair in a private ContextBoundCallback, which owns the IBind handles and hands the bound node to
 * the callback. Dispose raises OnDisposing, disposes every bind, may clear the node's data from
 * Context.Root, drops the context references, and raises OnDisposed last.
 */
using Game.Controllers.Interfaces;
namespace Game.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Lib.Core.Logging;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Audio;
    using Lib.Engine.Event;
    using Lib.Engine.GameData;


    /// <summary>
    /// Answers IAudioPropertyProvider queries from the bound context, so audio rules can test any
    /// key this object's context holds.
    /// </summary>
    public abstract class ObjectController : Disposable, IObjectController, IAudioPropertyProvider
    {
        static readonly Logger log = Log.GetLoggerForClass(typeof(ObjectController));


        /// <summary>
        /// Each different game object will use different messages, NOTHING will use all these messages. Like all messages for
        /// Ship Controller are a subset of the messages possible for game objects
        /// </summary>
        public enum MessageForView
        {
            Selected,

            WeaponFire,
            WeaponWarmup,
            WeaponAfter,

            OnShieldDeathWeaponWarmup,
            OnHealthWeaponWarmup,

            OnDeath,
            OnDamaged,

            MoveStart,
            MoveTurn,
            MoveStop,

            CollectCargo,
            CargoFull,

            AsteroidDisposed,
            ShieldDestroyed,
            ShieldRecharged,

            StasisDebuff
        }
        
        public event Action OnDisposed;
        public event Action<ObjectController> OnDisposing;
        public event Action OnContextMenuStateChange;
        public event Action<MessageForView, ObjectController> OnMessageForView;

        /// <summary>
        /// Returning false keeps the data at this object's path in Context.Root after Dispose; the
        /// base returns true, so the data is cleared.
        /// </summary>
        protected virtual bool ShouldClearContextOnDispose
        {
            get
            {
                return true;
            }
        }

        public String Id { get; set; }
        public String Kind { get; set; }

        /// <summary>
        /// Full path given to SetContext. It is kept next to the resolved node so that Dispose can
        /// clear the data by path.
        /// </summary>
        private String mContextStr;

        /// <summary>
        /// The context bound to this object. Note the context persists for the application run time if not 
        /// cleared in dispose.
        /// </summary>
        public Context CurrentContext
        {
            get { return mContext; }
        }
        
        public String FullContextStr
        {
            get
            {
                return mContextStr;
            }
        }

        private Context mContext;
        
        /// <summary>
        /// Reads CurrentContext without a null check, so SetContext must have run and Dispose must
        /// not have run yet.
        /// </summary>
        public virtual string GetContextMenuTag()
        {
            string tag = string.Empty;
            CurrentContext.TryGetValue("type.tag", out tag);
            return tag;
        }

        /// <summary>
        /// Resolves the path once through Context.Root.Get and stores both the path and the node.
        /// RegisterContextBind refuses to bind until this has produced a node.
        /// </summary>
        protected void SetContext(string context)
        {
            mContextStr = context;
            mContext = Context.Root.Get(mContextStr);
        }

        public override void Dispose()
        {
            // Raised first, while the context and binds are still in place, so listeners can still
            // read them.
            if (OnDisposing != null)
                OnDisposing(this);

            // Disposes the binds before the context is cleared or nulled, and resets the list to
            // null.
            ClearAllContextBinds();

            // Clears the data only when the subclass allows it and SetContext has produced both a
            // path and a node.
            if(ShouldClearContextOnDispose && mContextStr != null && mContext != null)
            {
                Context.Root.ClearData(FullContextStr);
            }

            mContext = null;
            mContextStr = null;

            base.Dispose();

            // Raised after base.Dispose, once this object is fully torn down.
            if (OnDisposed != null)
                OnDisposed();
        }

        /// <summary>
        /// Dispatch any commands that this object may have. For simple command types BaseController will probably do the trick
        /// For complex commands, override this and return true, and tokenized response received from base.
        /// Or just return false
        /// </summary>
        public virtual bool Dispatch(string[] tokens)
        {
            return false;
        }

        /// <summary>
        /// Passes the field by ref, so the Scheduler singleton can unregister and dispose the
        /// process and update the caller's own field in one call.
        /// </summary>
        protected void SafeUnRegisterProcess<T>(ref T process)
        where T : class, ISchedule, IDisposable
        {
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose<T>(ref process);
        }

        public virtual string GetCurrentContextMenuState()
        {
            return "normal";
        }

        public virtual void TriggerContextMenuStateChange()
        {
            if (OnContextMenuStateChange != null)
                OnContextMenuStateChange();
        }
        #region IAudioPropertyProvider
        /// <summary>
        /// Returns true only when a context exists, holds the key, and its value equals value under
        /// ordinal, case-sensitive string ==. For example, a stored "idle" matches "idle" but not
        /// "Idle".
        /// </summary>
        public virtual bool HasAudioProperty(string key, string value)
        {
            if (CurrentContext == null)
                return false;

            string _value;
            if (CurrentContext.TryGetValue(key, out _value) && _value == value)
                return true;

            return false;
        }
        #endregion IAudioPropertyProvider

        /// <summary>
        /// Called externally to notify this controller of a view message i.e. the controller did something this view cares about
        /// etc.
        /// </summary>
        public void OnMessageForViewRecieved(MessageForView message, ObjectController obj)
        {
            if (OnMessageForView != null)
                OnMessageForView(message, obj);
        }

        /// <summary>
        /// Falls back to defaultRes only when idx is past the end, e.g. args of length 2 with idx
        /// 2. Otherwise Convert.ChangeType converts args[idx] using the current culture and throws
        /// on a malformed value rather than returning the default.
        /// </summary>
        protected T GetOptionalArg<T>(string[] args, int idx, T defaultRes) 
        {
            if (args.Length <= idx)
                return defaultRes;

            object o = Convert.ChangeType(args[idx], typeof(T));

            if (o == null)
                return defaultRes;
            else
                return (T)o;
        }

        public virtual void GetInfo(StringBuilder stringBuilder)
        {
            // Writes the context's type.type value, a colon and the Id on one line, then the bind
            // count. That count is 0 before any bind is registered and after Dispose.
            stringBuilder.Append(CurrentContext.GetValueOrElse("type.type", String.Empty)).Append(":").Append(Id).AppendLine();
            stringBuilder.Append("InternalBinds: ").Append((mContextBinds == null) ? 0 : mContextBinds.Count).AppendLine();
        }

        #region Context binds

        /// <summary>
        /// Created lazily by RegisterContextBind and reset to null by ClearAllContextBinds. It
        /// holds at most one entry per relativePath and bindString pair, because registration first
        /// clears any match.
        /// </summary>
        private List<ContextBoundCallback> mContextBinds = null;

        /// <summary>
        /// Clears all the binds for ObjectController
        /// </summary>
        protected void ClearAllContextBinds()
        {
            if(mContextBinds == null)
            {
                return;
            }

            int contextBindsCount = mContextBinds.Count;
            for(int i = 0; i < contextBindsCount; ++i)
            {
                ContextBoundCallback contextBoundCallback = mContextBinds[i];
                // Null entries are skipped, so one empty slot does not stop the rest from being
                // disposed.
                if(contextBoundCallback != null)
                {
                    contextBoundCallback.Dispose();
                }
            }
            mContextBinds = null;
        }

        /// <summary>
        /// Will clear a context bind for the exact relativePath and bindString specified
        /// </summary>
        protected void ClearContextBind(string relativePath, string bindString)
        {
            if(mContextBinds == null)
            {
                return;
            }

            int contextBindsCount = mContextBinds.Count;
            for (int i = 0; i < contextBindsCount; ++i)
            {
                ContextBoundCallback contextBoundCallback = mContextBinds[i];
                // Both parts must match by exact string equality; a null relativePath matches only
                // another null.
                if(contextBoundCallback.BindPath == relativePath && contextBoundCallback.BindString == bindString)
                {
                    contextBoundCallback.Dispose();
                    // Returns right after RemoveAt, so the cached count and the index never run
                    // past the shortened list.
                    mContextBinds.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Allows ObjectController to set up an external context bind for a specific relative path
        /// Note all Context Binds (and bindings) will be disposed in dispose.
        /// </summary>
        protected void RegisterContextBind(string relativePath, string bindString, Call<Context> callback)
        {
            // A null or empty bind string is rejected. A null or empty relativePath is allowed
            // and, in CreateBind, means binding the object's own context.
            if(bindString == null || bindString.Length < 1)
            {
                log.Remote("ERROR.ObjectController.RegisterContextBind", "Requested to register a context bind for an empty string.");
                return;
            }

            if (callback == null)
            {
                log.Error(GetType().Name, " unable to bind to relative path '", relativePath, "' for bind string '", bindString, "' as callback is null");
                log.Remote("ERROR.ObjectController.RegisterContextBind", "Unable to create bind as callback is null");
                return;
            }

            if(CurrentContext == null)
            {
                log.Error(GetType().Name, " unable to bind to relative path '", relativePath, "' for bind string '", bindString, "' as current context is null");
                log.Remote("ERROR.ObjectController.RegisterContextBind", "Unable to create bind as current context is null (Possibly this bind created before base.Init or after Dispose).");
                return;
            }
            
            // Replaces any existing bind for the same pair, so registering twice leaves one bind
            // that uses the newest callback.
            ClearContextBind(relativePath, bindString);

            if(mContextBinds == null)
            {
                mContextBinds = new List<ContextBoundCallback>();
            }

            ContextBoundCallback contextBoundCallback = new ContextBoundCallback(this, relativePath, bindString, callback);
            // The entry is added before CreateBind, so it is still disposed later even if
            // CreateBind finds no node at the path and only logs.
            mContextBinds.Add(contextBoundCallback);
            contextBoundCallback.CreateBind();
        }

        /// <summary>
        /// A context bind internally used to bind to external objects as well as track when ObjectController disposes binds
        /// </summary>
        private sealed class ContextBoundCallback : Disposable, IBindable
        {
            private ObjectController mOwner;
            private string mBindPath;
            private string mBindString;

            /// <summary>
            /// Node resolved in CreateBind and handed to the callback on every update. It stays
            /// null when the path did not exist, which also blocks callbacks.
            /// </summary>
            private Context mOriginalBoundContext;
            /// <summary>
            /// Handle array filled by Context.SetContextBinds and released by
            /// Context.RemoveContextBinds. Both take it by ref, so the array itself is theirs to
            /// manage.
            /// </summary>
            private IBind[] mBinds;

            private Call<Context> mCallback;

            /// <summary>
            /// Stores configuration only; no bind exists until CreateBind runs.
            /// </summary>
            internal ContextBoundCallback(ObjectController owner, string bindPath, string bind, Call<Context> callback)
            {
                mOwner = owner;
                mBindPath = bindPath;
                mBindString = bind;
                mOriginalBoundContext = null;
                mBinds = null;
                mCallback = callback;
            }

            internal string BindPath
            {
                get
                {
                    return mBindPath;
                }
            }

            internal string BindString
            {
                get
                {
                    return mBindString;
                }
            }

            /// <summary>
            /// Releases the binds and drops the owner, node and callback, so a later UpdateBind
            /// does nothing.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();
                DisposeBinds();
                mOwner = null;
                mOriginalBoundContext = null;
                mCallback = null;
            }

            internal void CreateBind()
            {
                // Drops any earlier binds first, so repeated calls from RecreateBinds replace the
                // binds instead of stacking them.
                DisposeBinds();

                // With an empty path, the owner's own context is bound. Otherwise Exists looks the
                // path up relative to that context, and a result that is not a Context counts as
                // missing.
                mOriginalBoundContext = String.IsNullOrEmpty(mBindPath) ? mOwner.CurrentContext : mOwner.CurrentContext.Exists(mBindPath) as Context;
                if(mOriginalBoundContext != null)
                {
                    // Binds using the owner's context and the relative path, not the node resolved
                    // above.
                    Context.SetContextBinds(ref mBinds, this, mOwner.CurrentContext, mBindPath, mBindString);
                }
                else
                {
                    log.Error("Unable to bind as context path does not exist '", mBindPath, "' (Owner Path: ", mOwner.FullContextStr, ", Bind String: ", mBindString, ", Callback: " , mCallback, ")");
                }

            }

            private void DisposeBinds()
            {
                Context.RemoveContextBinds(ref mBinds, this);
            }

            /// <summary>
            /// Runs the callback with the node resolved at CreateBind time, not a fresh lookup.
            /// </summary>
            public void UpdateBind()
            {
                if (mCallback != null && mOriginalBoundContext != null)
                {
                    mCallback.Process(mOriginalBoundContext);
                }
            }

            /// <summary>
            /// Re-resolves and rebinds, then calls the callback once so it sees the newly resolved
            /// node.
            /// </summary>
            public void RecreateBinds()
            {
                CreateBind();
                UpdateBind();
            }
        }
        #endregion Context Binds

    }

}
