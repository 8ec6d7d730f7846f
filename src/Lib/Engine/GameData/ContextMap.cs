/*
 * Stores context nodes by name in a dictionary. A lookup that misses can fall back to the Context
 * held under "_inherits", whose own GetDataNode then answers for the key. The map keeps no
 * bindables of its own; TriggerRebind passes the request on to each child node.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;

namespace Lib.Engine.GameData
{
    public class ContextMap : ContextContainer
    {
        protected Dictionary<string, ContextNode> mData = new Dictionary<string, ContextNode>();

        public ContextMap() : base()
        {
        }

        public ContextMap(string n) : base(n)
        {
        }

        public int Count { get { return mData.Count; } }

        protected override void RemoveKey(string key)
        {
            if (mData.ContainsKey(key))
            {
                mData.Remove(key);
            }
        }

        /// <summary>
        /// Lookup order is the map's own entry first, then the "_inherits" entry's Context when
        /// includeInherits is set. A missing "_inherits", or one whose GetContext returns null,
        /// gives false.
        /// </summary>
        protected override bool TryGetValue(string key, out ContextNode val, bool includeInherits = true)
        {
            if (mData.TryGetValue(key, out val))
            {
                return true;
            }
            else if (includeInherits)
            {
                ContextNode inherit;
                if (mData.TryGetValue("_inherits", out inherit))
                {
                    var inheritContext = inherit.GetContext();
                    if (inheritContext != null)
                    {
                        val = inheritContext.GetDataNode(key);
                        if (val != null)
                        {
                            return true;
                        }
                    }
                }
            }

            val = null;
            return false;
        }

        protected override void AddNodeValue(string key, ContextNode node)
        {
            // Assigning through the indexer overwrites an existing entry instead of throwing on a
            // duplicate key.
            mData[key] = node;
        }

        public override IEnumerable<string> Keys
        {
            get
            {
                return mData.Keys;
            }
        }

        public override void Serialize(ISerializer serializer)
        {
            mData = serializer.SerializeDictionary<ContextNode>(mData);
        }

        public override void TriggerRebind()
        {
            log.Warn("Triggering rebind on every item in a context map");

            // The values are copied first so that a rebind which changes the map does not break
            // the enumeration. Null entries are skipped.
            var old = new List<ContextNode>(mData.Values);
            foreach (var node in old)
            {
                if (node != null)
                {
                    node.TriggerRebind();
                }
            }
        }
    }
}
