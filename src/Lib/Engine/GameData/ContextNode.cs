/*
 * Defines the abstract base of every node in the context data tree, along with redirect nodes that
 * stand in for another node reached by a path from Context.Root. The base's virtual accessors log
 * an error and return null, zero or an empty string, so a node type answers only what it
 * overrides. The typed GetValueOrElse helpers route through TryGetValue. Static counters track
 * nodes created, nodes finalized and bindables registered across all nodes. A redirect node
 * resolves its path on each GetContextNode call, or caches it for the constant kind; a shared
 * depth counter stops runaway chains, and its bindables are rebuilt whenever the path changes.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{
    public abstract class ContextNode : SyviTia, ISerializable, IContext
    {
        /// <summary>
        /// Raised by both constructors, so it counts every node made since the last
        /// ResetStaticDataNode.
        /// </summary>
        public static int Counter = 0;
        /// <summary>
        /// Raised by the finalizer, so it moves only when the garbage collector finalizes a node.
        /// </summary>
        public static int Deleted = 0;
        /// <summary>
        /// Net number of bindables held by all nodes: each bind list raises it on a new
        /// registration and lowers it on removal or rebind.
        /// </summary>
        public static int ActiveBinds = 0;

        public static void ResetStaticDataNode()
        {
            Counter = 0;
            Deleted = 0;
            ActiveBinds = 0;
        }

        protected static Logger log = Log.GetLoggerForClass(typeof(ContextNode));

        public ContextNode()
            : base()
        {
            ++Counter;
        }

        /// <summary>
        /// The key is not stored here.
        /// </summary>
        public ContextNode(string k) 
        {
            ++Counter;
        }

        ~ContextNode()
        {
            ++Deleted;
        }

        /// <summary>
        /// Fallback for node types without keyed children: reading yields null and writing is
        /// dropped, each with an error log.
        /// </summary>
        public virtual Object this[string key]
        {
            get
            {
                log.Error("lookup get key [", key, "] on a non-context name [", "]");
                return null;
            }
            set
            {
                log.Error("lookup set key [", key, "] on a non-context name [", "]");
            }
        }

        public virtual Object Value
        {
            get
            {
                log.Error("get value on a non-context name [", "]");
                return null;
            }
            set
            {
                log.Error("set value on a non-context name [", "] value [", value, "]");
            }
        }

        public virtual ContextNode GetContextNode()
        {
            return this;
        }

        public virtual IEnumerable<string> Keys
        {
            get
            {
                log.Error("get Keys on a non-context name [", "]");
                return null;
            }
        }

        public virtual IContext Exists(string key)
        {
            log.Error("exists context called for non-context name [", "]");
            return null;
        }

        public virtual IContext Exists(IEnumerable<string> keys)
        {
            log.Error("exists context called for non-context name [", "]");
            return null;
        }

        public virtual Context GetContext()
        {
            log.Error("get context called for non-context name [", "]");
            return null;
        }

        public virtual ContextNode Add(string k, IBindable b)
        {
            log.Error("trying to bind a non-context name [", "]");
            return this;
        }

        /// <summary>
        /// Value-holding node types override this; here it returns the indexer's result.
        /// </summary>
        public virtual object GetRawValue(string key)
        {
            return this[key];
        }

        public virtual void Serialize(ISerializer serializer)
        {
        }

        protected virtual void AddConstantRedirValue(string key, string redir)
        {
            log.Error("trying to set [", key, "]  const redir value [", redir, "] on a non-context name [", "]");
        }

        protected virtual void AddRedirValue(string key, string redir)
        {
            log.Error("trying to set [", key, "]  redir value [", redir, "] on a non-context name [", "]");
        }

        protected virtual void AddStringValue(string key, string value)
        {
            log.Error("trying to set [", key, "]  string value [", value, "] on a non-context name [", "]");
        }

        protected virtual void AddIntValue(string key, int value)
        {
            log.Error("trying to set [", key, "]  int value [", value, "] on a non-context name [", "]");
        }

        protected virtual void AddFloatValue(string key, float value)
        {
            log.Error("trying to set [", key, "] float value [", value, "] on a non-context name [", "]");
        }

        protected virtual void AddAnyValue(string key, Object value)
        {
            log.Error("trying to set [", key, "]  any value [", value, "] on a non-context name [", "]");
        }

        protected virtual void AddNodeValue(string key, ContextNode node)
        {
            log.Error("trying to set [", key, "]  node value [", "] on a non-context name [", "]");
        }

        /// <summary>
        /// These defaults report a miss with zero or an empty string; container and list types
        /// override them.
        /// </summary>
        public virtual bool TryGetValue(string key, out float value)
        {
            value = 0;
            return false;
        }

        public virtual bool TryGetValue(string key, out int value)
        {
            value = 0;
            return false;
        }

        public virtual bool TryGetValue(string key, out string value)
        {
            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Each overload returns orElse exactly when the matching TryGetValue reports a miss, even
        /// if that call wrote a value.
        /// </summary>
        public float GetValueOrElse(string key, float orElse)
        {
            float value;
            return TryGetValue(key, out value) ? value : orElse;
        }

        public int GetValueOrElse(string key, int orElse)
        {
            int value;
            return TryGetValue(key, out value) ? value : orElse;
        }

        public string GetValueOrElse(string key, string orElse)
        {
            string value;
            return TryGetValue(key, out value) ? value : orElse;
        }

        /// <summary>
        /// Goes through TryGetValue&lt;T&gt;, so int, float and string use the typed overloads.
        /// </summary>
        public T GetValueOrElse<T>(string key, T orElse)
        {
            T value;
            return TryGetValue(key, out value) ? value : orElse;
        }

        /// <summary>
        /// Typed form of the int, float and string lookups; any other type is read as the raw
        /// value and found only when it has that type.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            object result;
            bool found;
            if (typeof(T) == typeof(int)) { int v; found = TryGetValue(key, out v); result = v; }
            else if (typeof(T) == typeof(float)) { float v; found = TryGetValue(key, out v); result = v; }
            else if (typeof(T) == typeof(string)) { string v; found = TryGetValue(key, out v); result = v; }
            else { result = GetRawValue(key); found = result is T; }
            // When the lookup result isn't a T (such as a null string), value becomes default(T)
            // while found keeps the lookup's answer. Example: T = int with key "count" on a
            // ContextList of 4 gives v = 4, which is boxed and then unboxed to 4.
            value = result is T ? (T)result : default(T);
            return found;
        }

        public string GetNonEmptyStringOrElse(string key, string orElse)
        {
            string value;
            // An empty string counts as missing, so orElse is returned.
            return TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value : orElse;
        }

        /// <summary>
        /// Each node type decides which bindables to rebuild.
        /// </summary>
        public abstract void TriggerRebind();
    }

    /// <summary>
    /// Base for nodes that hold a path instead of a value and resolve it against Context.Root when
    /// read. It keeps its own bindables, which are rebuilt when the path changes.
    /// </summary>
    public abstract class RedirectedContextNode : ContextNode, IBind, IHierarchyBindable
    {
        public enum RedirectionType
        {
            None = 0,
            GlobalRedirect = 1,
            ConstantGlobalRedirect = 2
        }

        /// <summary>
        /// A nested resolution that reaches this depth stops and returns without looking up the
        /// path.
        /// </summary>
        protected const int REDIRECT_RECURSE_MAX = 10;
        /// <summary>
        /// Shared by every redirect node. It is raised on entry to GetContextNode and lowered in
        /// finally, so it measures how deeply resolutions are nested at that moment.
        /// </summary>
        protected static int RedirectRecurseCount = 0;

        public const string GLOBAL_REDIRECT_PATTERN = ">/";
        public const string CONST_GLOBAL_REDIRECT_PATTERN = ">!/";

        protected string mRedirection;
        private List<IBindable> mBinds;

        /// <summary>
        /// Only the start of value is checked, so value must not be null. The two patterns differ
        /// in their second character, so the order of the checks does not matter.
        /// </summary>
        public static RedirectionType IsRedirectString(string value)
        {
            if (value.StartsWith(GLOBAL_REDIRECT_PATTERN))
            {
                return RedirectionType.GlobalRedirect;
            }
            else if (value.StartsWith(CONST_GLOBAL_REDIRECT_PATTERN))
            {
                return RedirectionType.ConstantGlobalRedirect;
            }

            return RedirectionType.None;
        }

        public RedirectedContextNode()
            : base()
        { 
        }

        public RedirectedContextNode(string k, object v)
            : base(k)
        {
            // The virtual setter of the concrete class runs here, so the prefix is stripped and
            // the path stored. No bindables exist yet, so its TriggerRebind does nothing.
            Value = v;
        }

        public abstract RedirectionType RedirType { get; }

        public override void Serialize(ISerializer serializer)
        {
 	        base.Serialize(serializer);
            mRedirection = serializer.SerializeString(mRedirection);
        }

        public override ContextNode GetContextNode()
        {
            ContextNode node = null;
            try
            {
                // Example: a call from outside raises the count to 1. If resolving the path nests
                // further calls, the one that raises it to 10 reports the loop through log.Remote
                // with this node's raw path and gets null.
                ++RedirectRecurseCount;
                if (RedirectRecurseCount >= REDIRECT_RECURSE_MAX)
                {
                    log.Remote("CRITICAL.RedirectedContextNode.RecursiveLoop",
                        "Recursive context redirect detected. Context path: ", GetRawValue(string.Empty));
                }
                else
                {
                    node = Context.Root.GetDataNode(mRedirection);
                }
            }
            finally
            {
                // The finally keeps the count balanced even when the lookup throws.
                --RedirectRecurseCount;
            }

            return node;
        }

        public override Context GetContext()
        {
            // A target that exists but isn't a Context gives null.
            return GetContextNode() as Context;
        }

        public string GetRedirectPath()
        {
            return mRedirection;
        }

        public void RemoveBind(IBindable bindable)
        {
            if (mBinds != null && mBinds.Contains(bindable))
            {
                --ActiveBinds;
                mBinds.Remove(bindable);
            }
        }

        public override ContextNode Add(string k, IBindable b)
        {
            if (mBinds == null)
            {
                mBinds = new List<IBindable>();
            }

            if (!mBinds.Contains(b))
            {
                ++ActiveBinds;
                mBinds.Add(b);
            }

            return this;
        }

        /// <summary>
        /// Uses the same detach-then-rebuild order as ContextList.TriggerRebind.
        /// </summary>
        public override void TriggerRebind()
        {
            if (mBinds != null)
            {
                var old = mBinds;
                mBinds = null;

                for (int i = 0; i < old.Count; ++i)
                {
                    --ActiveBinds;
                    old[i].RecreateBinds();
                }
            }
        }
    }

    /// <summary>
    /// Resolves its path again on every read, so it follows whatever node sits at the path at that
    /// time.
    /// </summary>
    public sealed class GlobalRedirectedContextNode : RedirectedContextNode
    {
        public GlobalRedirectedContextNode()
            : base()
        {
        }

        public GlobalRedirectedContextNode(string k, object v)
            : base(k, v)
        {
        }

        public override RedirectionType RedirType
        {
            get { return RedirectionType.GlobalRedirect; }
        }

        public override object Value
        {
            get
            {
                return null; //Cannot get the value of a Redirect node as it is not necessarily backed by a value.
            }
            set
            {
                // The value must be a string, since the cast throws otherwise. ">/" is two
                // characters and ">!/" three, so either prefix is removed, and a string with
                // neither is stored as it is. Example: ">/player/stats" stores "player/stats".
                var str = (string)value;
                if (str.StartsWith(GLOBAL_REDIRECT_PATTERN))
                {
                    str = str.Substring(2);
                }
                else if (str.StartsWith(CONST_GLOBAL_REDIRECT_PATTERN))
                {
                    log.Error("Non constant global redirection set to global redirection. Old Redirect: >/", mRedirection, ", New Redirect: ", str);
                    str = str.Substring(3);
                }

                // Bindables are rebuilt only when the stored path actually changes.
                if (str != mRedirection)
                {
                    mRedirection = str;
                    TriggerRebind();
                }
            }
        }

        public override object GetRawValue(string key)
        {
            // The raw value restores the prefix, so it round-trips through IsRedirectString and
            // the Value setter.
            return GLOBAL_REDIRECT_PATTERN + mRedirection;
        }
    }

    public sealed class ConstantGlobalRedirectedContextNode : RedirectedContextNode
    {
        /// <summary>
        /// Cached target, filled on the first resolution and cleared when the path changes or the
        /// node is deserialized.
        /// </summary>
        ContextNode mContext;

        public ConstantGlobalRedirectedContextNode()
            : base()
        {
        }

        public ConstantGlobalRedirectedContextNode(string k, object v)
            : base(k, v)
        {
        }

        public override RedirectionType RedirType
        {
            get { return RedirectionType.ConstantGlobalRedirect; }
        }

        public override object Value
        {
            get
            {
                return null; //Cannot get the value of a Redirect node as it is not necessarily backed by a value.
            }
            set
            {
                // Mirrors the global setter with the roles swapped: a ">/" path is accepted but
                // logged as an error.
                var str = (string)value;
                if (str.StartsWith(GLOBAL_REDIRECT_PATTERN))
                {
                    log.Error("Constant global redirection set to non-constant global redirection. Old Redirect: >!/", mRedirection, ", New Redirect: ", str);
                    str = str.Substring(2);
                }
                else if (str.StartsWith(CONST_GLOBAL_REDIRECT_PATTERN))
                {
                    str = str.Substring(3);
                }

                if (str != mRedirection)
                {
                    // The cache is cleared before rebinding, so rebuilt binds resolve the new
                    // path.
                    mContext = null;
                    mRedirection = str;
                    TriggerRebind();
                }
            }
        }

        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            mContext = null; //Recache context node.
        }

        public override ContextNode GetContextNode()
        {
            try
            {
                ++RedirectRecurseCount;
                // At the depth limit the cached value, possibly null, is returned without any
                // lookup.
                if (RedirectRecurseCount >= REDIRECT_RECURSE_MAX)
                {
                    log.Remote("CRITICAL.RedirectedContextNode.RecursiveLoop",
                        "Recursive context redirect detected. Context path: ", GetRawValue(string.Empty));
                }
                else if (mContext == null)
                {
                    // Resolves only while the cache is empty. A null result stays uncached, so
                    // later calls retry the lookup.
                    mContext = Context.Root.GetDataNode(mRedirection);
                    DebugUtils.Assert(mContext == null || mContext is Context, "Constant global redirections should only be to Context nodes. Type: ",
                        mContext == null ? "null" : mContext.GetType().FullName, ", Path: ", mRedirection);
                }

            }
            finally
            {
                --RedirectRecurseCount;
            }

            return mContext;
        }

        public override object GetRawValue(string key)
        {
            return CONST_GLOBAL_REDIRECT_PATTERN + mRedirection;
        }
    }
}
