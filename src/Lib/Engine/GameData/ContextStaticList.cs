/*
 * Holds a list of plain typed values, not child nodes, exposed as a Context whose keys are a
 * prefix followed by the position plus a start offset. Every read and write parses the key,
 * subtracts the offset and checks the result against the count. Keys beginning with '/' are passed
 * on to the root context. Writes convert the incoming value to the element type with
 * Convert.ChangeType, and typed reads go through the abstract TryGetKeyAs hooks that each element
 * type supplies. The list keeps no bindables, so its TriggerRebind does nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{
    public abstract class ContextStaticTypedList<T> : Context, IContextList
    {
        public const string ADD_TO_LIST_STR = ContextList.ADD_TO_LIST_STR;
        public const string DISTINCT_ADD_STR = ContextList.DISTINCT_ADD_STR;
        public const string CLEAR_LIST_STR = ContextList.CLEAR_LIST_STR;

        /// <summary>
        /// Number that the first element answers to. Example: with prefix "lvl" and mIndexStart 1,
        /// "lvl1" is position 0 and "lvl3" is position 2, found only when the list holds at least
        /// three values.
        /// </summary>
        protected int mIndexStart;
        /// <summary>
        /// Must lead every element key. It is empty by default, which lets bare numbers through.
        /// </summary>
        protected string mPrefix = string.Empty;
        
        /// <summary>
        /// Values are held directly; no node wraps them, so they carry no binds of their own.
        /// </summary>
        protected List<T> mData;

        public ContextStaticTypedList() : base()
        {
            mIndexStart = 0;
            mPrefix = string.Empty;
            mData = new List<T>();
        }

        public ContextStaticTypedList(string n, string prefix = "", int indexStart = 0) : base(n)
        {
            mIndexStart = indexStart;
            mPrefix = prefix;
            mData = new List<T>();
        }

        public ContextStaticTypedList(int initialSize, string n, string prefix = "", int indexStart = 0) : base(n)
        {
            mIndexStart = indexStart;
            mPrefix = prefix;
            mData = new List<T>(initialSize);
        }

        public int ListCount { get { return mData.Count; } }

        public override IEnumerable<string> Keys
        {
            get
            {
                // One builder is reused. It is cut back to the prefix before each index is
                // appended, so keys run from prefix plus mIndexStart upward.
                StringBuilder builder = new StringBuilder(mPrefix);
                int builderLen = builder.Length;
                for (int i = 0; i < mData.Count; ++i)
                {
                    builder.Length = builderLen;
                    yield return builder.Append(i + mIndexStart).ToString();
                }
            }
        }

        public bool ContainsValue(object value)
        {
            // A value that isn't a T is never present, so a boxed long 5 is not found in an int
            // list.
            if (!(value is T))
            {
                return false;
            }

            return mData.Contains((T)value);
        }

        public int GetListCount()
        {
            return mData.Count;
        }

        public void RemoveValue(object value)
        {
            if (!(value is T))
            {
                return;
            }

            // List.Remove drops only the first equal value, and no rebind follows.
            mData.Remove((T)value);
        }

        protected override void RemoveKey(string key)
        {
            // Checked before the prefix, so "CLEARALL" works without it.
            if (key == CLEAR_LIST_STR)
            {
                mData.Clear();
                TriggerRebind();
            }
            else if (key.StartsWith(mPrefix))
            {
                int idx;
                if (int.TryParse(key.Substring(mPrefix.Length), out idx) && (idx - mIndexStart >= 0 && idx - mIndexStart < mData.Count))
                {
                    // Later values shift down one place, so their keys change.
                    mData.RemoveAt(idx - mIndexStart);
                }
                else
                {
                    log.Error("ContextList: Unable to find index: ", key);
                }
            }
            else
            {
                log.Error("ContextList: Invalid key '", key, ", key must start with: ", mPrefix);
            }
        }

        public override void Serialize(ISerializer serializer)
        {
            // The prefix and offset follow the base Context data in the stream; derived types add
            // their values after these.
            base.Serialize(serializer);
            mPrefix = serializer.SerializeString(mPrefix);
            mIndexStart = serializer.SerializeInt(mIndexStart);
        }

        public override object GetRawValue(string key)
        {
            if (key.Length == 0)
            {
                // An empty key yields the list itself.
                return this;
            }

            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.Root.GetRawValue(key);
            }
            else if (key.StartsWith(mPrefix))
            {
                int idx;
                if (int.TryParse(key.Substring(mPrefix.Length), out idx) && (idx - mIndexStart >= 0 && idx - mIndexStart < mData.Count))
                {
                    return mData[idx - mIndexStart];
                }
            }

            return null;
        }

        protected override void SetLeaf(string key, Object value)
        {
            // Conversion comes first, so a value that ChangeType cannot turn into T throws before
            // the key is looked at, even when the key is invalid.
            T data = (T)Convert.ChangeType(value, typeof(T));

            // As in ContextList, "NEW_DISTINCT" skips a value already present, compared here with
            // List.Contains.
            if (string.IsNullOrEmpty(key) || key == ADD_TO_LIST_STR || key == DISTINCT_ADD_STR)
            {
                if (key == DISTINCT_ADD_STR && mData.Contains(data))
                {
                    return;
                }

                mData.Add(data);
            }
            else if (key.StartsWith(mPrefix))
            {
                // A key whose number part doesn't parse throws here. A negative position or one
                // equal to the count appends; one past the end is rejected, as in ContextList.
                int index = int.Parse(key.Substring(mPrefix.Length)) - mIndexStart;
                if (index < 0 || index == mData.Count)
                {
                    mData.Add(data);
                }
                else if (index < mData.Count)
                {
                    mData[index] = data;
                }
                else
                {
                    log.Error("Failed to insert at index ", key, ", Current length: ", mData.Count);
                }
            }
            else
            {
                log.Error("ContextList: Failed to set key '", key, "' as key must start with: ", mPrefix);
            }
        }

        /// <summary>
        /// Reads resolve a value only for an in-range prefixed key and return null otherwise.
        /// Writes that aren't root paths go through SetLeaf.
        /// </summary>
        public override object this[string key]
        {
            get
            {
                if (key.Length > 0 && key[0] == '/')
                {
                    key = key.Substring(1);
                    return mRoot[key];
                }
                else if (key.StartsWith(mPrefix))
                {
                    int idx;
                    if (int.TryParse(key.Substring(mPrefix.Length), out idx) && (idx - mIndexStart >= 0 && idx - mIndexStart < mData.Count))
                    {
                        return mData[idx - mIndexStart];
                    }
                }

                return null;
            }
            set
            {
                if (key.Length > 0 && key[0] == '/')
                {
                    key = key.Substring(1);
                    mRoot[key] = value;
                }
                else
                {
                    SetLeaf(key, value);
                }
            }
        }

        /// <summary>
        /// Called only with a zero-based position already checked against the count, so
        /// implementations can index mData directly.
        /// </summary>
        protected abstract bool TryGetKeyAsFloat(int idx, out float value);
        protected abstract bool TryGetKeyAsInt(int idx, out int value);
        protected abstract bool TryGetKeyAsString(int idx, out string value);

        public override bool TryGetValue(string key, out float value)
        {
            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                // A leading '/' sends the rest of the key to the root context.
                return Context.mRoot.TryGetValue(key, out value);
            }
            else
            {
                int idx;
                // The prefix, number and range checks must all pass; otherwise the miss result is
                // zero.
                if (key.StartsWith(mPrefix) && int.TryParse(key.Substring(mPrefix.Length), out idx) &&
                    (idx - mIndexStart >= 0 && idx - mIndexStart < mData.Count))
                {
                    return TryGetKeyAsFloat(idx - mIndexStart, out value);
                }
            }

            value = 0;
            return false;
        }

        public override bool TryGetValue(string key, out int value)
        {
            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }
            else
            {
                int idx;
                if (key.StartsWith(mPrefix) && int.TryParse(key.Substring(mPrefix.Length), out idx) &&
                    idx - mIndexStart >= 0 && idx - mIndexStart < mData.Count)
                {
                    return TryGetKeyAsInt(idx - mIndexStart, out value);
                }
            }

            value = 0;
            return false;
        }

        public override bool TryGetValue(string key, out string value)
        {
            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }
            else
            {
                int idx;
                if (key.StartsWith(mPrefix) && int.TryParse(key.Substring(mPrefix.Length), out idx) &&
                    idx - mIndexStart >= 0 && idx - mIndexStart < mData.Count)
                {
                    return TryGetKeyAsString(idx - mIndexStart, out value);
                }
            }

            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Changes only an existing position and reports false for anything else, leaving appends
        /// to SetLeaf.
        /// </summary>
        protected override bool TryUpdate(string property, object value)
        {
            int idx;
            if (property.StartsWith(mPrefix) && int.TryParse(property.Substring(mPrefix.Length), out idx) &&
                    idx - mIndexStart >= 0 && idx - mIndexStart < mData.Count)
                {
                    // Uses the same conversion as SetLeaf, so a value that cannot be converted
                    // throws.
                    mData[idx - mIndexStart] = (T) Convert.ChangeType(value, typeof(T));
                    return true;
                }

            return false;
        }

        public override void TriggerRebind() { }

        public void Sort(Comparison<object> func)
        {
            // The comparer receives the stored values boxed as objects.
            mData.Sort((a, b) => func(a, b));
            TriggerRebind(); 
        }

        public void ForEachListValue(Action<int, object> func)
        {
            for (int i = 0; i < mData.Count; ++i)
            {
                // Positions passed here include mIndexStart, so they match the keys.
                func(i + mIndexStart, mData[i]);
            }
        }

        public IEnumerable<Object> GetValueIterator()
        {
            for (int i = 0; i < mData.Count; ++i)
            {
                yield return mData[i];
            }
        }

        public IEnumerable<KeyValuePair<int, object>> GetKeyValueIterator()
        {
            for (int i = 0; i < mData.Count; ++i)
            {
                // The key here is the zero-based position, without mIndexStart.
                yield return new KeyValuePair<int, object>(i, mData[i]);
            }
        }
    }

    /// <summary>
    /// Stores ints. Every typed read of an in-range position succeeds, widening to float or
    /// formatting with ToString.
    /// </summary>
    public sealed class ContextStaticIntList : ContextStaticTypedList<int>
    {
        public ContextStaticIntList() : base()
        {
        }

        public ContextStaticIntList(string n, string prefix = "", int indexStart = 0)
            : base(n, prefix, indexStart)
        {
        }

        public ContextStaticIntList(int initialSize, string n, string prefix = "", int indexStart = 0)
            : base(initialSize, n, prefix, indexStart)
        {
        }

        protected override bool TryGetKeyAsFloat(int idx, out float value)
        {
            value = mData[idx];
            return true;
        }

        protected override bool TryGetKeyAsInt(int idx, out int value)
        {
            value = mData[idx];
            return true;
        }

        protected override bool TryGetKeyAsString(int idx, out string value)
        {
            value = mData[idx].ToString();
            return true;
        }

        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            // The int values follow the base fields, prefix and offset in the stream.
            mData = serializer.SerializeBasicList<int>(mData);
        }
    }
}
