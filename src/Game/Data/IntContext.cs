/*
 * Exposes named integer fields and child context nodes through the Context API, but keeps the
 * values in two static pools that every instance shares instead of in per-object storage. Each
 * constructor without a NOOP argument reserves a contiguous slice of both pools, sized by the
 * IntKeys and ContextKeys arrays. Every lookup finds a key's position in those arrays and adds the
 * instance's slice offset. Keys starting with '/' are resolved against the root context instead.
 * SerializeStaticData saves the pools and counters, while Serialize saves only an instance's two
 * offsets, so both must be restored together for values to line up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Engine.GameData;
using Game.Data;

namespace Game.Data
{
	public class IntContext : Context
	{
        
        /// <summary>
        /// Pool capacities; InitialiseContextIndex throws once either running count passes its pool
        /// length.
        /// </summary>
        private const int INT_VALUES_COUNT = 150000;
	    private const int CONTEXT_VALUES_COUNT = 50000;

	    /// <summary>
	    /// Shared zero-length result for the default key lists, so a subclass that overrides
	    /// neither has no fields and reserves no slots.
	    /// </summary>
	    private static readonly string[] EMPTY_KEY_ARRAY = new string[0];
		
        /// <summary>
        /// Start of this instance's slice in each pool; stays 0 for the NOOP constructor until
        /// Serialize assigns it.
        /// </summary>
        private int mIntIndex = 0;
        private int mContextIndex = 0;

        /// <summary>
        /// Static pools: all instances write into these arrays, each within its own slice.
        /// </summary>
        private static int[] mIntValues = new int[INT_VALUES_COUNT];
        private static ContextNode[] mContextValues = new ContextNode[CONTEXT_VALUES_COUNT];


        /// <summary>
        /// Next free slot in each pool, advanced by every reserving constructor and reset by
        /// ResetStaticData.
        /// </summary>
        public static int IntCount = 0;
        public static int ContextCount = 0;

        public IntContext() : base()
        {
            InitialiseContextIndex();
		}

        public IntContext(string n) : base(n)
        {
            InitialiseContextIndex();
        }

        /// <summary>
        /// Reserves no slice, so both offsets stay 0 until Serialize gives them their stored
        /// values.
        /// </summary>
        public IntContext(NOOP noOp)
        {
            // nothing
        }

		/// <summary>
		/// Because of the Conditional attribute, calls to this method only take effect when
		/// UNITY_EDITOR is defined.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
        private void EnforceNOOPConstructor()
		{
            // nothing
		}

        /// <summary>
        /// Example: with IntCount 10 and a subclass declaring three int keys, this instance gets
        /// mIntIndex 10 and IntCount becomes 13, so its ints live in mIntValues[10..12]. IntKeys
        /// and ContextKeys are virtual and are read from the base constructor, before any subclass
        /// constructor body runs, so overrides must not depend on subclass instance state.
        /// </summary>
        private void InitialiseContextIndex()
        {
            mIntIndex = IntCount;
            mContextIndex = ContextCount;

            IntCount += IntKeys.Length;
            ContextCount += ContextKeys.Length;

            // Both counters are advanced before these checks, so they stay advanced when an
            // exception is thrown.
            if (IntCount > mIntValues.Length)
            {
                throw new System.Exception("int context int array out of bounds");
            }
            if (ContextCount > mContextValues.Length)
            {
                throw new System.Exception("int context context array out of bounds");
            }
		}

        public override void TriggerRebind()
        {
        }

        /// <summary>
        /// Replaces the pools with fresh zeroed arrays and rewinds the counters; instances created
        /// earlier keep their offsets, which now index into the new arrays.
        /// </summary>
        public static void ResetStaticData()
        {
            IntCount = 0;
            ContextCount = 0;
            mIntValues = new int[INT_VALUES_COUNT];
            mContextValues = new ContextNode[CONTEXT_VALUES_COUNT];
        }

        /// <summary>
        /// Passes each pool with its current count and keeps the count the serializer returns, so
        /// the counters follow the serialized data.
        /// </summary>
        public static void SerializeStaticData(Lib.Core.Data.ISerializer serializer)
        {
            IntCount = serializer.SerializeArrayOfInt(mIntValues, IntCount);
            ContextCount = serializer.SerializeArrayOfClasses<Lib.Engine.GameData.ContextNode>(mContextValues, ContextCount);
        }

        /// <summary>
        /// Only the slice offsets are stored per instance; the values themselves travel with
        /// SerializeStaticData.
        /// </summary>
        public override void Serialize(ISerializer serializer)
        {
            mIntIndex = serializer.SerializeInt(mIntIndex);
            mContextIndex = serializer.SerializeInt(mContextIndex);
        }

        /// <summary>
        /// Lists every declared key, int keys first, whether or not the context slot for that key
        /// holds a node.
        /// </summary>
        public override IEnumerable<String> Keys
        {
            get
            {
                var keys = IntKeys;
                var count = keys.Length;
                for (var i = 0; i < count; ++i)
                {
                    yield return keys[i];
                }

                keys = ContextKeys;
                count = keys.Length;
                for (var i = 0; i < count; ++i)
                {
                    yield return keys[i];
                }
            }
        }

        public virtual String ObjectType
        {
            get { return "int-context"; }
        }

        /// <summary>
        /// Resolution order: a leading '/' sends the rest of the key to the root, dotted paths are
        /// not followed, then int fields are checked, then context fields, whose child node is
        /// asked for the same key. Example: with IntKeys {"hp","xp"} and mIntIndex 10, "xp" reads
        /// mIntValues[11].
        /// </summary>
        public override bool TryGetValue(String key, out int value)
        {
            value = 0;

            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }

            if (key.IndexOf('.') >= 0)
            {
                return false;
            }

            var index = System.Array.IndexOf(IntKeys, key);
            if (index >= 0)
            {
                value = mIntValues[mIntIndex + index];
                return true;
            }

            index = System.Array.IndexOf(ContextKeys, key);
            if (index >= 0 && mContextValues[mContextIndex + index] != null)
            {
                return mContextValues[mContextIndex + index].TryGetValue(key, out value);
            }

            return false;
        }

        /// <summary>
        /// Handles '/' itself so that the root is queried through its float overload; local keys go
        /// through the int lookup and are widened to float.
        /// </summary>
        public override bool TryGetValue(String key, out float value)
        {
            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }

            int intValue;
            if (TryGetValue(key, out intValue))
            {
                value = intValue;
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Local values come from the int lookup and are converted with int.ToString; on failure
        /// value is null.
        /// </summary>
        public override bool TryGetValue(String key, out String value)
        {
            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }

            int intValue;
            if (TryGetValue(key, out intValue))
            {
                value = intValue.ToString();
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Returns the stored child only for context keys; includeInherits is not used, and '/' or
        /// dotted keys are not resolved.
        /// </summary>
        protected override bool TryGetValue(String key, out ContextNode value, bool includeInherits = true)
        {
            value = null;

            var index = System.Array.IndexOf(ContextKeys, key);
            if (index >= 0)
			{
                value = mContextValues[mContextIndex + index];
                if (value == null)
				{
                    return false;
				}

				return true;
            }

            return false;
        }

        protected override void AddNodeValue(String key, ContextNode node)
        {
            var index = System.Array.IndexOf(ContextKeys, key);
            if (index >= 0)
            {
                mContextValues[mContextIndex + index] = node;
            }
        }

        /// <summary>
        /// An int goes to the int field when one exists, otherwise to a context field. There an
        /// empty slot gets a new ValueIntContextNode, which the recursive call stores through the
        /// ContextNode branch, and an existing node has its Value replaced. A ContextNode value is
        /// stored only under a context key; values of any other type are dropped.
        /// </summary>
        protected override void SetLeaf(String key, object value)
        {
            if (value is Int32)
            {
                Int32 intValue = (Int32) value;

                var index = System.Array.IndexOf(IntKeys, key);
                if (index >= 0)
                {
                    mIntValues[mIntIndex+index] = intValue;
                }
                else 
                {
                    index = System.Array.IndexOf(ContextKeys, key);
                    if (index >= 0)
                    {
                        var nodeValue = mContextValues[mContextIndex + index];
                        if (nodeValue == null)
                        {
                            SetLeaf(key, new ValueIntContextNode(key, intValue));
                        }
                        else
                        {
                            nodeValue.Value = value;
                        }
                    }
                    else
                    {
                        // no field in this context for this key, failed
                    }
                }
            }
            
            else if (value is ContextNode)
            {
                AddNodeValue(key, value as ContextNode);
            }
        }

        /// <summary>
        /// Returns true when the property is declared in either list, even if SetLeaf then drops
        /// the value because its type does not fit.
        /// </summary>
        protected override bool TryUpdate(string property, object value)
        {
            var index = System.Array.IndexOf(IntKeys, property);
            if (index >= 0)
            {
                SetLeaf(property, value);
                return true;
            }

            index = System.Array.IndexOf(ContextKeys, property);
            if (index >= 0)
            {
                SetLeaf(property, value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// An empty key returns this context itself. A context key returns the child's GetRawValue
        /// for an empty key, and an empty slot gives null.
        /// </summary>
        public override object GetRawValue(String key)
        {
            if (key.Length == 0)
            {
                return this;
            }

            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.Root.GetRawValue(key);
            }

            var index = System.Array.IndexOf(IntKeys, key);
            if (index >= 0)
            {
                return mIntValues[mIntIndex+index];
            }

            index = System.Array.IndexOf(ContextKeys, key);
            if (index >= 0)
            {
                ContextNode nodeValue = mContextValues[mContextIndex + index];
                if (nodeValue != null)
                {
                    return nodeValue.GetRawValue(string.Empty);
                }
            }
            else
            {
                // no field in this context for this key
            }

            return null;
        }

        public override object this[string key]
        {
            // Unlike GetRawValue, a context key yields the child node's Value rather than its raw
            // value.
            get
            {
                if (key.Length > 0 && key[0] == '/')
                {
                    key = key.Substring(1);
                    return Context.mRoot[key];
                }

                var index = System.Array.IndexOf(IntKeys, key);
                if (index >= 0)
                {
                    return mIntValues[mIntIndex+index];
                }

                index = System.Array.IndexOf(ContextKeys, key);
                if (index >= 0 && mContextValues[mContextIndex + index] != null)
                {
                    return mContextValues[mContextIndex + index].Value;
                }

                // no field in this context for this key
                return null;
            }
            set
            {
                // Writes go straight to SetLeaf, so '/' root paths are not resolved when setting.
                SetLeaf(key, value);
            }
        }

        /// <summary>
        /// Subclasses supply these arrays; a key's position is its slot within the instance's
        /// slice, so the order must match the data already in the pools.
        /// </summary>
        public virtual string[] IntKeys
        {
            get { return EMPTY_KEY_ARRAY; }
        }
        
        public virtual string[] ContextKeys
        {
            get { return EMPTY_KEY_ARRAY; }
        }
    }
}
