/*
 * Holds an ordered list of context nodes addressed by numeric string keys, so "0" is the first
 * element. Writes arrive through AddNodeValue: an empty key, "NEW" or "NEW_DISTINCT" appends, and
 * a number replaces or appends. Removals go through RemoveKey, where "CLEARALL" empties the list.
 * Reads resolve an index to the stored node, and the key "count" yields the length for the int,
 * float, string and raw lookups. Bindables registered through Add sit in one list; a change to
 * membership or order calls TriggerRebind, which detaches them all and asks each to recreate its
 * binds.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{
    public class ContextList : ContextContainer, IBind, IHierarchyBindable, IContextList
    {
        public const string ADD_TO_LIST_STR = "NEW";
        public const string DISTINCT_ADD_STR = "NEW_DISTINCT";
        public const string CLEAR_LIST_STR = "CLEARALL";
        public const string COUNT_STR = "count";
        public const string COUNT_BIND_STR = "[count]";

        /// <summary>
        /// Bindables watching the list as a whole; created on the first Add and set back to null by
        /// TriggerRebind.
        /// </summary>
        private List<IBindable> mBinds;

        /// <summary>
        /// Elements in key order; position i answers to the key i.ToString().
        /// </summary>
        protected List<ContextNode> mData;

        public ContextList() : base()
        {
            mData = new List<ContextNode>();
        }

        public ContextList(string n) : base(n)
        {
            mData = new List<ContextNode>();
        }

        public ContextList(int initialSize, string n) : base(n)
        {
            mData = new List<ContextNode>(initialSize);
        }

        public int ListCount { get { return mData.Count; } }

        protected override void RemoveKey(string key)
        {
            // Checked before any parsing, so "CLEARALL" never reaches the index path.
            if (key == CLEAR_LIST_STR)
            {
                mData.Clear();
                TriggerRebind();
            }
            else
            {
                int idx;
                // Only a non-negative index below the count removes anything. Later elements shift
                // down one place, so their keys change and the whole list rebinds. Example: with 3
                // items, "1" removes the middle one and the old "2" becomes "1".
                if (int.TryParse(key, out idx) && (idx >= 0 && idx < mData.Count))
                {
                    mData.RemoveAt(idx);
                    TriggerRebind();
                }
                else
                {
                    log.Error("ContextList: Unable to find index: ", key);
                }
            }
        }

        /// <summary>
        /// includeInherits is ignored here; only an in-range numeric key finds a node, so "count"
        /// and plain names give false.
        /// </summary>
        protected override bool TryGetValue(string key, out ContextNode val, bool includeInherits = true)
        {
            int idx;
            if (int.TryParse(key, out idx) && (idx >= 0 && idx < mData.Count))
            {
                val = mData[idx];
                return true;
            }

            val = null;
            return false;
        }

        public override bool TryGetValue(string key, out int value)
        {
            // "count" is answered from the list length before any other lookup, so no element can
            // shadow it.
            if (key == COUNT_STR)
            {
                value = mData.Count;
                return true;
            }

            return base.TryGetValue(key, out value);
        }

        public override bool TryGetValue(string key, out float value)
        {
            if (key == COUNT_STR)
            {
                value = mData.Count;
                return true;
            }

            return base.TryGetValue(key, out value);
        }

        public override bool TryGetValue(string key, out string value)
        {
            if (key == COUNT_STR)
            {
                value = mData.Count.ToString();
                return true;
            }

            return base.TryGetValue(key, out value);
        }

        public override object GetRawValue(string key)
        {
            if (key == COUNT_STR)
            {
                return mData.Count;
            }

            return base.GetRawValue(key);
        }

        /// <summary>
        /// Removes all values in the list that match the passed in value. 
        /// This method uses the '==' option instead of the Cast operator like SetLeaf
        /// </summary>
        public void RemoveValue(object value)
        {
            bool removed = false;
            for (int i = 0; i < mData.Count; ++i)
            {
                // Each element is compared by its raw value read with an empty key. It matches by
                // reference or, when both are non-null, by Equals called on the passed value.
                var node = mData[i].GetRawValue(string.Empty);
                if (value == node ||
                    (value != null && node != null && value.Equals(node)))
                {
                    // Stepping i back after a removal rechecks the slot that the next element
                    // shifts into. Example: for [a, a, b] removing a, i goes 0 → -1 → 0, the
                    // second a is removed too, and b stays.
                    mData.RemoveAt(i--);
                    removed = true;
                }
            }

            // Rebinds once, and only when at least one element was removed.
            if (removed)
            {
                TriggerRebind();
            }
        }

        protected override void AddNodeValue(string key, ContextNode node)
        {
            if (string.IsNullOrEmpty(key) || key == ADD_TO_LIST_STR || key == DISTINCT_ADD_STR)
            {
                if (key == DISTINCT_ADD_STR)
                {
                    // For "NEW_DISTINCT" the new node's raw value is compared with every element's
                    // in the same way as RemoveValue. On a match nothing is added and no rebind
                    // happens.
                    var nodeValue = node.GetRawValue(string.Empty);
                    for (int i = 0; i < mData.Count; ++i)
                    {
                        var val = mData[i].GetRawValue(string.Empty);
                        if (nodeValue == val ||
                            (nodeValue != null && val != null && nodeValue.Equals(val)))
                        {
                            return;
                        }
                    }
                }

                mData.Add(node);
                TriggerRebind();
            }
            else
            {
                // Any other key must parse as an int or this throws. Example with 3 elements: "3"
                // or "-1" appends, "1" replaces the second element, and "5" logs an error and
                // calls DebugUtils.Break.
                int index = int.Parse(key);
                if (index < 0 || index == mData.Count)
                {
                    mData.Add(node);
                    TriggerRebind();
                }
                else if (index < mData.Count)
                {
                    var old = mData[index];
                    mData[index] = node;
                    // A replacement leaves every key the same, so only bindables on the replaced
                    // node are rebuilt, not those on the list.
                    old.TriggerRebind();
                }
                else
                {
                    log.Error("Failed to insert at index ", key, ", Current length: ", mData.Count);
                    DebugUtils.Break("ContextList: Index cannot be greater then current length");
                }
            }
        }

        public override IEnumerable<string> Keys
        {
            get
            {
                // Keys are produced lazily, so they reflect the count at the time of enumeration.
                for (int i = 0; i < mData.Count; ++i)
                {
                    yield return i.ToString();
                }
            }
        }
        public override void Serialize(ISerializer serializer)
        {
            // Only the element list goes through the serializer; registered bindables are not
            // stored.
            mData = serializer.SerializeList<ContextNode>(mData);
        }

        public void RemoveBind(IBindable bindable)
        {
            // ActiveBinds is a count shared by all nodes, so it is lowered only when this list
            // really held the bindable.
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

            // A bindable added twice is held and counted once.
            if (!mBinds.Contains(b))
            {
                ++ActiveBinds;
                mBinds.Add(b);
            }

            // Returns the list itself as the node that was bound.
            return this;
        }

        public override void TriggerRebind()
        {
            if (mBinds != null)
            {
                // The list is detached before the callbacks run, so any Add made during
                // RecreateBinds starts a fresh list instead of changing the one being walked. Each
                // detached bindable lowers ActiveBinds.
                var old = mBinds;
                mBinds = null;

                for (int i = 0; i < old.Count; ++i)
                {
                    --ActiveBinds;
                    old[i].RecreateBinds();
                }
            }
        }

        /// <summary>
        /// Maps a stored node to the value used for iteration and sorting. A Context is returned as
        /// itself, a redirect is replaced by the Context it resolves to (null when there is none),
        /// and any other node gives its Value.
        /// </summary>
        private object GetIterateValue(ContextNode node)
        {
            if (node is Context)
            {
                return node;
            }
            else if (node is RedirectedContextNode)
            {
                return ((RedirectedContextNode) node).GetContext();
            }
            else
            {
                return node.Value;
            }
        }

        public void Sort(Comparison<object> func)
        {
            // The comparer sees iteration values, not the nodes. Since positions change, every
            // bindable is rebuilt afterwards.
            mData.Sort((a, b) => func(GetIterateValue(a), GetIterateValue(b)));
            TriggerRebind(); 
        }

        public void ForEachListValue(Action<int, object> func)
        {
            // The callback gets the zero-based position and the iteration value.
            for (int i = 0; i < mData.Count; ++i)
            {
                func(i, GetIterateValue(mData[i]));
            }
        }

        public IEnumerable<Object> GetValueIterator()
        {
            for (int i = 0; i < mData.Count; ++i)
            {
                yield return GetIterateValue(mData[i]);
            }
        }

        public IEnumerable<KeyValuePair<int, object>> GetKeyValueIterator()
        {
            for (int i = 0; i < mData.Count; ++i)
            {
                yield return new KeyValuePair<int, object>(i, GetIterateValue(mData[i]));
            }
        }
    }
}
