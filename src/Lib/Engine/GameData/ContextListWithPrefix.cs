/*
 * Narrows ContextList so that every key carries a fixed prefix before the index, such as "slot0"
 * and "slot1" for prefix "slot". Each lookup, add and remove checks the prefix, strips it and
 * passes the rest to ContextList. List commands must be prefixed too, for example "slotNEW" or
 * "slotCLEARALL".
 */
using System.Collections.Generic;
using System.Text;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{
    public class ContextListWithPrefix : ContextList
    {
        /// <summary>
        /// Empty by default, which lets every key pass the StartsWith checks unchanged.
        /// </summary>
        private string mPrefix = string.Empty;

        public ContextListWithPrefix() : base()
        {
        }

        public ContextListWithPrefix(string prefix, string n) : base(n)
        {
            mPrefix = prefix;
        }

        public ContextListWithPrefix(string prefix, int initialSize, string n) : base(initialSize, n)
        {
            mPrefix = prefix;
        }

        protected override void RemoveKey(string key)
        {
            // A key without the prefix is ignored, with no log.
            if (key.StartsWith(mPrefix))
            {
                base.RemoveKey(key.Substring(mPrefix.Length));
            }
        }

        protected override bool TryGetValue(string key, out ContextNode val, bool includeInherits = true)
        {
            if (key.StartsWith(mPrefix))
            {
                return base.TryGetValue(key.Substring(mPrefix.Length), out val, includeInherits);
            }

            val = null;
            return false;
        }

        protected override void AddNodeValue(string key, ContextNode node)
        {
            // An empty key appends without needing the prefix.
            if (string.IsNullOrEmpty(key))
            {
                base.AddNodeValue(key, node);
                return;
            }
            
            if (key.StartsWith(mPrefix))
            {
                base.AddNodeValue(key.Substring(mPrefix.Length), node);
            }
            else
            {
                log.Error("Invalid context key for ContextListWithPrefix '", key, "', Key must start with '", mPrefix, "'");
                DebugUtils.Break("Invalid context key for ContextListWithPrefix (See log for more info)");
            }
        }

        public override IEnumerable<string> Keys
        {
            get
            {
                StringBuilder builder = new StringBuilder(mPrefix);
                int len = builder.Length;
                for (int i = 0; i < mData.Count; ++i)
                {
                    // One builder is reused: each key is the prefix plus the index, and the
                    // builder is then cut back to the prefix length.
                    yield return builder.Append(i).ToString();
                    builder.Length = len;
                }
            }
        }

        public override void Serialize(ISerializer serializer)
        {
 	        // The prefix is passed to the serializer after the list data, so this order fixes
 	        // where it sits in the stream.
 	        base.Serialize(serializer);
            mPrefix = serializer.SerializeString(mPrefix);
        }
    }
}
