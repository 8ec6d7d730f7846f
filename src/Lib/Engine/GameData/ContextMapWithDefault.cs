/*
 * Extends ContextMap with bindables kept per key, so adding or removing one entry rebuilds only
 * the binds registered under that key. Lookups that miss both the key and "_inherits" fall back to
 * the "_default" entry. TriggerRebind rebuilds every per-key bindable and then, through
 * ContextMap, each child node's own.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;

namespace Lib.Engine.GameData
{
    public class ContextMapWithDefault : ContextMap, IBind, IHierarchyBindableToChild
    {
        public const string DEFAULT_KEY = "_default";

        /// <summary>
        /// Bindables keyed by the child key they watch; created on the first AddChildBind and set
        /// to null by TriggerRebind.
        /// </summary>
        private Dictionary<string, List<IBindable>> mBinds;
        /// <summary>
        /// When false, AddNodeValue stores the node without rebinding that key. The flag is
        /// serialized with the map.
        /// </summary>
        private bool mRebindOnAdd = true;

        public ContextMapWithDefault() : base()
        {
        }

        public ContextMapWithDefault(string n) : base(n)
        {
        }

        public virtual bool RebindOnAdd
        {
            get
            {
                return mRebindOnAdd;
            }
            set
            {
                mRebindOnAdd = value;
            }
        }

        protected override void RemoveKey(string key)
        {
            // Existence is read before removal, so removing a missing key triggers no rebind.
            bool exists = mData.ContainsKey(key);
            base.RemoveKey(key);
            if (exists)
            {
                TriggerKeyRebind(key);
            }
        }

        protected override void AddNodeValue(string key, ContextNode node)
        {
            base.AddNodeValue(key, node);
            if (RebindOnAdd)
            {
                TriggerKeyRebind(key);
            }
        }

        protected override bool TryGetValue(string key, out ContextNode val, bool includeInherits = true)
        {
            // If both the own entry and the inherited lookup miss, the "_default" entry is read
            // with inheritance off, so it is not itself searched through "_inherits". Example:
            // with "_default" set and no "hp" entry, reading "hp" returns the "_default" node;
            // with includeInherits false it returns false.
            if (base.TryGetValue(key, out val, includeInherits))
            {
                return true;
            }
            else if (includeInherits && base.TryGetValue(DEFAULT_KEY, out val, includeInherits: false))
            {
                return true;
            }

            return false;
        }

        public void RemoveBind(IBindable bindable)
        {
            if (mBinds != null)
            {
                foreach (var kvp in mBinds)
                {
                    // A bindable registered under several keys is removed from each, lowering
                    // ActiveBinds once per key.
                    if (kvp.Value.Contains(bindable))
                    {
                        --ActiveBinds;
                        kvp.Value.Remove(bindable);
                    }
                }
            }
        }

        public ContextNode AddChildBind(string k, IBindable b)
        {
            if (mBinds == null)
            {
                mBinds = new Dictionary<string, List<IBindable>>();
            }

            List<IBindable> binds;
            if (false == mBinds.TryGetValue(k, out binds))
            {
                binds = new List<IBindable>();
                mBinds[k] = binds;
            }

            if (!binds.Contains(b))
            {
                ++ActiveBinds;
                binds.Add(b);
            }

            return this;
        }

        public void TriggerKeyRebind(string key)
        {
            if (mBinds == null)
            {
                return;
            }

            List<IBindable> binds;
            if (mBinds.TryGetValue(key, out binds))
            {
                // The key's list is removed before the callbacks, so a re-registration during
                // RecreateBinds builds a new list for that key.
                mBinds.Remove(key);
                for (int i = 0; i < binds.Count; ++i)
                {
                    --ActiveBinds;
                    binds[i].RecreateBinds();
                }
            }
        }

        public override void TriggerRebind()
        {
            if (mBinds != null)
            {
                var old = mBinds;
                // All per-key lists are detached before the callbacks, for the same reason as in
                // TriggerKeyRebind.
                mBinds = null;

                foreach (var kvp in old)
                {
                    for (int i = 0; i < kvp.Value.Count; ++i)
                    {
                        --ActiveBinds;
                        kvp.Value[i].RecreateBinds();
                    }
                }
            }

            // Afterwards each child node rebuilds its own bindables.
            base.TriggerRebind();
        }

        public override void Serialize(ISerializer serializer)
        {
 	        base.Serialize(serializer); 
             mRebindOnAdd = serializer.SerializeBool(mRebindOnAdd);
        }
    }
}
