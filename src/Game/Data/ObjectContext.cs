/*
 * Stores a context's string, int, float and child-node fields in four static pools shared by all
 * instances. Each instance owns a contiguous slice of every pool, sized by its StringKeys,
 * IntKeys, FloatKeys and ContextKeys arrays. Reads find a key's position in those arrays and add
 * the slice offset; keys starting with '/' go to the root context, and dotted keys descend into
 * the child node named by the first segment. Writes pass through SetLeaf, which skips the names in
 * ignoreKeys and, for context fields, creates or swaps value, redirect and map nodes depending on
 * the incoming string. SerializeStaticData saves the pools and counters while Serialize saves each
 * instance's four offsets, so both are needed to restore values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Data
{
    public class ObjectContext : Context
    {
        /// <summary>
        /// Pool capacities; exceeding any of them makes InitialiseContextIndex throw.
        /// </summary>
        private const int STRING_VALUES_COUNT = 200000;
        private const int INT_VALUES_COUNT = 100000;
        private const int FLOAT_VALUES_COUNT = 60000;
        private const int CONTEXT_VALUES_COUNT = 80000;

        /// <summary>
        /// Slice offsets. They stay -1 until a slice is reserved or Serialize restores them, and
        /// that -1 sentinel is how InitialiseContextIndex detects a second call.
        /// </summary>
        private int mStringIndex = -1;
        private int mIntIndex = -1;
        private int mFloatIndex = -1;
        private int mContextIndex = -1;

        /// <summary>
        /// Static pools shared by every instance; slot mStringIndex + i holds the value of
        /// StringKeys[i], and likewise for the other three.
        /// </summary>
        private static string[] mStringValues = new string[STRING_VALUES_COUNT];
        private static int[] mIntValues = new int[INT_VALUES_COUNT];
        private static float[] mFloatValues = new float[FLOAT_VALUES_COUNT];
        private static ContextNode[] mContextValues = new ContextNode[CONTEXT_VALUES_COUNT];


        /// <summary>
        /// Counts every instance created, including NOOP-built ones that reserve no slice.
        /// </summary>
        public static int Count = 0;

        /// <summary>
        /// Next free slot in each pool; each reserving constructor advances them by its key counts.
        /// </summary>
        public static int StringCount = 0;
        public static int IntCount = 0;
        public static int FloatCount = 0;
        public static int ContextCount = 0;

        public ObjectContext() : base()
        {
            ++Count;
            InitialiseContextIndex();
        }

        public ObjectContext(string n) : base(n)
        {
            ++Count;
            InitialiseContextIndex();
        }

        /// <summary>
        /// Counts the instance but reserves no slice, leaving all four offsets at -1 until
        /// Serialize assigns them.
        /// </summary>
        public ObjectContext(NOOP noOp)
        {
            ++Count;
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
        /// Example: with IntCount 40 and three IntKeys, mIntIndex becomes 40 and IntCount 43, so
        /// this instance's ints are mIntValues[40..42]; the other three pools advance the same way.
        /// The virtual key arrays are read from the base constructor, before any subclass
        /// constructor body runs, so they must be available without subclass instance state.
        /// </summary>
        private void InitialiseContextIndex()
        {
            if (mStringIndex != -1 || mIntIndex != -1 || mFloatIndex != -1 || mContextIndex != -1)
            {
                throw new InvalidOperationException("Object context object initialised twice");
            }

            mStringIndex = StringCount;
            mIntIndex = IntCount;
            mFloatIndex = FloatCount;
            mContextIndex = ContextCount;

            // Length is read on all four lists, so a reserving subclass has to return an array,
            // possibly empty, from each.
            StringCount += StringKeys.Length;
            IntCount += IntKeys.Length;
            FloatCount += FloatKeys.Length;
            ContextCount += ContextKeys.Length;

            // All four counters are advanced before these checks, so they stay advanced when one
            // of them throws.
            if (StringCount > mStringValues.Length)
            {
                throw new System.Exception("strings out of bounds");
            }
            if (IntCount > mIntValues.Length)
            {
                throw new System.Exception("ints out of bounds");
            }
            if (FloatCount > mFloatValues.Length)
            {
                throw new System.Exception("floats out of bounds");
            }
            if (ContextCount > mContextValues.Length)
            {
                throw new System.Exception("contexts out of bounds");
            }
        }

        /// <summary>
        /// Subclasses supply the four key lists. A key's position is its slot within the instance's
        /// slice, so reordering a list changes which stored value a key reads back after
        /// SerializeStaticData.
        /// </summary>
        public virtual string[] StringKeys
		{
            get { return null; }
        }

        public virtual string[] IntKeys
        {
            get { return null; }
        }

        public virtual string[] FloatKeys
        {
            get { return null; }
        }

        public virtual string[] ContextKeys
		{
            get { return null; }
        }

        public virtual String ObjectType
        {
            get { return "??"; }
        }

        /// <summary>
        /// String keys are listed only when their value is non-empty, and context keys only when
        /// their slot holds a node; every int and float key is listed, since those slots always
        /// hold a number.
        /// </summary>
        public override IEnumerable<string> Keys
        {
            get
            {
                var count = StringKeys.Length;
                for (var i = 0; i < count; ++i)
                {
                    if (!string.IsNullOrEmpty(mStringValues[mStringIndex + i]))
                    {
                        yield return StringKeys[i];
                    }
                }
                count = IntKeys.Length;
                for (var i = 0; i < count; ++i)
                {
                    yield return IntKeys[i];
                }
                count = FloatKeys.Length;
                for (var i = 0; i < count; ++i)
                {
                    yield return FloatKeys[i];
                }
                count = ContextKeys.Length;
                for (var i = 0; i < count; ++i)
                {
                    if (mContextValues[mContextIndex+i] != null)
                    {
                        yield return ContextKeys[i];
                    }
                }
            }
        }

        /// <summary>
        /// Field names that SetLeaf drops without storing. The list is searched with
        /// Array.BinarySearch, so it must stay sorted under the default string comparer or entries
        /// can be missed.
        /// </summary>
        public static readonly string[] ignoreKeys =
            {
			    "BR",
			    "brag",
			    "bragMessage",
			    "cardpopupdialog",
			    "cardpopupimage",
			    "cardpopupslotmap",
			    "FW",
			    "groupCostWith",
			    "HG",
			    "HI",
			    "includeInExport",
			    "layout",
			    "layoutimage",
			    "layoutslotmap",
			    "levelicon",
			    "miniicon",
			    "miniiconlocked",
                "repair",
			    "serverOnly",
			    "shipcard",
			    "TU"
			};

        /// <summary>
        /// Rewinds all counters, including the instance count, and replaces every pool with a fresh
        /// empty array; earlier instances keep offsets that now index into the new arrays.
        /// </summary>
        public static void ResetStaticData()
        {
            Count = 0;
            StringCount = 0;
            IntCount = 0;
            FloatCount = 0;
            ContextCount = 0;
            mStringValues = new string[STRING_VALUES_COUNT];
            mIntValues = new int[INT_VALUES_COUNT];
            mFloatValues = new float[FLOAT_VALUES_COUNT];
            mContextValues = new ContextNode[CONTEXT_VALUES_COUNT];
        }

        /// <summary>
        /// Passes each pool with its current count and keeps the count the serializer returns, so
        /// the counters follow the serialized data.
        /// </summary>
        public static void SerializeStaticData(Lib.Core.Data.ISerializer serializer)
        {
            StringCount = serializer.SerializeArrayOfString(mStringValues, StringCount);
            IntCount = serializer.SerializeArrayOfInt(mIntValues, IntCount);
            FloatCount = serializer.SerializeArrayOfFloat(mFloatValues, FloatCount);
            ContextCount = serializer.SerializeArrayOfClasses<Lib.Engine.GameData.ContextNode>(mContextValues, ContextCount);
        }

        /// <summary>
        /// Only the four offsets are stored per instance; the field values travel with
        /// SerializeStaticData.
        /// </summary>
        public override void Serialize(ISerializer serializer)
        {
            mStringIndex = serializer.SerializeInt(mStringIndex);
            mIntIndex = serializer.SerializeInt(mIntIndex);
            mFloatIndex = serializer.SerializeInt(mFloatIndex);
            mContextIndex = serializer.SerializeInt(mContextIndex);
        }

        public override object GetRawValue(String key)
        {
            // An empty key returns this context itself, which is also what the child lookups below
            // rely on when they pass string.Empty.
            if (key.Length == 0)
            {
                return this;
            }
            
            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.Root.GetRawValue(key);
            }

            // Only the first segment of a dotted key is resolved here. The child gets the whole
            // remainder after the first '.', so "a.b.c" asks the child for "b.c".
            if (key.IndexOf('.') >= 0)
            {
                // The count of 2 keeps everything after the first '.' intact in split[1].
                var split = key.Split(new[] { '.' }, 2);

                // A first segment that is not a context key, or a context key whose slot is empty,
                // yields null.
                var index = System.Array.IndexOf(ContextKeys, split[0]);
                if (index >= 0)
                {
                    ContextNode contextNodeValue = mContextValues[mContextIndex + index];

                    if (contextNodeValue == null)
                    {
                        return null;
                    }

                    // get sub property value!
                    return contextNodeValue.GetRawValue(split[1]);
                }
                return null;
            }

            // Lookup order is string, int, float, then context, so a name present in more than one
            // list resolves to the earliest.
            var i = System.Array.IndexOf(StringKeys, key);
            if (i >= 0)
            {
                return mStringValues[mStringIndex + i];
            }

            i = System.Array.IndexOf(IntKeys, key);
            if (i >= 0)
            {
                return mIntValues[mIntIndex + i];
            }
            
            i = System.Array.IndexOf(FloatKeys, key);
            if (i >= 0)
            {
                return mFloatValues[mFloatIndex + i];
            }

            // A context key returns the child's own raw value for an empty key; an empty slot or
            // an unknown key gives null.
            i = System.Array.IndexOf(ContextKeys, key);
            if (i >= 0)
            {
                ContextNode nodeValue = mContextValues[mContextIndex + i];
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

        /// <summary>
        /// Only context keys accept a node; a key from any other list is ignored.
        /// </summary>
        protected override void AddNodeValue(String key, ContextNode node)
        {
            var i = System.Array.IndexOf(ContextKeys, key);
            if (i >= 0)
            {
                mContextValues[mContextIndex + i] = node;
            }
        }

        /// <summary>
        /// Each value type goes to its own field list first and otherwise to a context field of the
        /// same name; ContextNode values are stored through AddNodeValue and any other type is
        /// dropped. New nodes are stored by calling SetLeaf again with the node, which then takes
        /// the ContextNode branch.
        /// </summary>
        protected override void SetLeaf(String key, object value)
        {
            // This check runs before any type test, so a listed name is dropped whatever the
            // value's type.
            int index = System.Array.BinarySearch(ignoreKeys, key);
            if (index >= 0)
            {
                // HACK  We have to ignore fields for fake contexts and to get
                // around the issue of making blood/call to action etc contexts
                return;
            }
            
            if (value is string)
            {
                string stringValue = value as string;

                // A string field takes the text directly; only context fields get redirect
                // handling.
                index = System.Array.IndexOf(StringKeys, key);
                if (index >= 0)
                {
                    mStringValues[mStringIndex + index] = stringValue;
                }
                else
                {
                    index = System.Array.IndexOf(ContextKeys, key);
                    if (index >= 0)
                    {
                        var nodeValue = mContextValues[mContextIndex + index];
                        // Classifies the string as GlobalRedirect, ConstantGlobalRedirect or None.
                        // The Substring calls below strip two or three leading characters
                        // respectively before the target is stored.
                        var redirectType = RedirectedContextNode.IsRedirectString(stringValue);

                        // Empty slot: build the node type that matches the string's redirect type
                        // and store it through the recursive call.
                        if (nodeValue == null)
                        {
                            switch(redirectType)
                            {
                                case RedirectedContextNode.RedirectionType.GlobalRedirect:
                                    SetLeaf(key, new GlobalRedirectedContextNode(key, stringValue.Substring(2)));
                                    break;
                                case RedirectedContextNode.RedirectionType.ConstantGlobalRedirect:
                                    SetLeaf(key, new ConstantGlobalRedirectedContextNode(key, stringValue.Substring(3)));
                                    break;
                                default:
                                    SetLeaf(key, new ValueStringContextNode(key, stringValue));
                                    break;
                            }
                        }
						else if (nodeValue is ConstantGlobalRedirectedContextNode && redirectType == RedirectedContextNode.RedirectionType.GlobalRedirect)
						{
							// A constant redirect changed to an ordinary global redirect is
							// replaced silently, and the old node is then told to rebind.
							SetLeaf(key, new GlobalRedirectedContextNode(key, stringValue.Substring(2)));
							nodeValue.TriggerRebind();
                        }
						else if(nodeValue is GlobalRedirectedContextNode && redirectType == RedirectedContextNode.RedirectionType.ConstantGlobalRedirect)
						{
							// Changing an ordinary redirect into a constant one is allowed but
							// logged as a warning before the swap.
							ContextNode.log.Warn("Changing property '", key, "' from Normal Redirect (", nodeValue.GetRawValue(key), ") to Constant Redirect (", value, ")");
							SetLeaf(key, new ConstantGlobalRedirectedContextNode(key, stringValue.Substring(3)));
							nodeValue.TriggerRebind();
						}                        
                        else
                        {
                            // A plain or bound string node receiving a redirect is replaced, and
                            // the method returns early so the checks below are skipped.
                            if (nodeValue is ValueStringContextNode || nodeValue is BoundStringContextNode)
                            {
                                if (redirectType != RedirectedContextNode.RedirectionType.None)
                                {
                                    ContextNode.log.Warn("Changing property '", key, "' from a string context node to a redirect. Original: ", nodeValue.GetRawValue(key), ", New: ", value);
                                    if (redirectType == RedirectedContextNode.RedirectionType.GlobalRedirect)
                                    {
                                        SetLeaf(key, new GlobalRedirectedContextNode(key, stringValue.Substring(2)));
                                    }
                                    else
                                    {
                                        // Only the two redirect types reach here, since None was
                                        // excluded above.
                                        DebugUtils.Assert(redirectType == RedirectedContextNode.RedirectionType.ConstantGlobalRedirect, "Redirect is invalid: ", stringValue);
                                        SetLeaf(key, new ConstantGlobalRedirectedContextNode(key, stringValue.Substring(3)));
                                    }
                                    nodeValue.TriggerRebind();
                                    return;
                                }
                            }

                            // A redirect node receiving a plain string is replaced by a
                            // ValueStringContextNode instead of being updated in place.
                            if (nodeValue is RedirectedContextNode && redirectType == RedirectedContextNode.RedirectionType.None)
                            {
                                ContextNode.log.Warn("Changing property '", key, "' from a redirect to a string. Original: ", nodeValue.GetRawValue(key), ", New: ", value);
                                SetLeaf(key, new ValueStringContextNode(key, stringValue));
                                nodeValue.TriggerRebind();
                            }
                            else if (nodeValue is Context && redirectType != RedirectedContextNode.RedirectionType.None)
                            {
                                {
                                    // Replacing a whole child context with a redirect is logged at
                                    // error level, but the swap below still happens.
                                    ContextNode.log.Error("Changing property '", key, "' from a ", nodeValue.GetType().Name, " to a redirect to the following context: ", value, " (some binds may not update correctly)");
                                }
                                if (redirectType == RedirectedContextNode.RedirectionType.GlobalRedirect)
                                {
                                    SetLeaf(key, new GlobalRedirectedContextNode(key, stringValue.Substring(2)));
                                }
                                else
                                {
                                    DebugUtils.Assert(redirectType == RedirectedContextNode.RedirectionType.ConstantGlobalRedirect, "Redirect is invalid: ", stringValue);
                                    SetLeaf(key, new ConstantGlobalRedirectedContextNode(key, stringValue.Substring(3)));
                                }
                                nodeValue.TriggerRebind();
                            }
                            else
                            {
                                // Every other combination updates the existing node in place, for
                                // example a constant redirect given another constant redirect
                                // string, or a string node given a plain string.
                                nodeValue.Value = value;
                            }
                        }
                    }
                    else 
                    {
                        // no field in this context for this key, failed
                    }
                }
            }
            
            else if (value is Int32)
            {
                // Same pattern as strings without redirect handling: the int field first,
                // otherwise a context field gets a new ValueIntContextNode or has its Value set.
                Int32 intValue = (Int32) value;

                index = System.Array.IndexOf(IntKeys, key);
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
            
            else if (value is Single)
            {
                // A boxed int is never stored in a float field: the Int32 branch above only checks
                // IntKeys and ContextKeys, so an int sent to a float-only key is dropped.
                Single floatValue = (Single) value;

                index = System.Array.IndexOf(FloatKeys, key);
                if (index >= 0)
                {
                    mFloatValues[mFloatIndex+index] = floatValue;
                }
                else 
                {
                    index = System.Array.IndexOf(ContextKeys, key);
                    if (index >= 0)
                    {
                        var nodeValue = mContextValues[mContextIndex + index];
                        if (nodeValue == null)
                        {
                            SetLeaf(key, new ValueFloatContextNode(key, floatValue));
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
                // Stored only if the key is a context key; see AddNodeValue.
                AddNodeValue(key, value as ContextNode);
            }
            
            else
            {
                // invalid value!
            }
        }
        
        public override object this[string key]
        {
            get
            {
                if (key.Length > 0 && key[0] == '/')
                {
                    key = key.Substring(1);
                    return Context.mRoot[key];
                }
                
                // The first segment must name a context field whose node has a context from
                // GetContext. The child's indexer receives everything after the first '.', so
                // "a.b.c" asks the child for "b.c".
                if (key.IndexOf('.') >= 0)
                {
                    var split = key.Split('.');

                    var index = System.Array.IndexOf(ContextKeys, split[0]);
                    if (index >= 0)
                    {
                        ContextNode contextNodeValue = mContextValues[mContextIndex + index];

                        if (contextNodeValue == null)
                        {
                            return null;
                        }

                        contextNodeValue = contextNodeValue.GetContext();
                        if (contextNodeValue == null)
                        {
                            return null;
                        }

                        // get sub property value!
                        return contextNodeValue[key.Substring(key.IndexOf('.')+1)];
                    }
                    return null;
                }

                var i = System.Array.IndexOf(StringKeys, key);
                if (i >= 0)
                {
                    return mStringValues[mStringIndex + i];
                }

                i = System.Array.IndexOf(IntKeys, key);
                if (i >= 0)
                {
                    return mIntValues[mIntIndex + i];
                }

                i = System.Array.IndexOf(FloatKeys, key);
                if (i >= 0)
                {
                    return mFloatValues[mFloatIndex + i];
                }

                i = System.Array.IndexOf(ContextKeys, key);
                if (i >= 0 && mContextValues[mContextIndex + i] != null)
                {
                    // Unlike GetRawValue, a context key yields the child node's Value.
                    return mContextValues[mContextIndex + i].Value;
                }

                // no field in this context for this key
                return null;
            }
            set
            {
                // Only two-segment keys are handled here; '/' root paths are not resolved when
                // writing.
                if (key.IndexOf('.') >= 0)
                {
                    var split = key.Split('.');
                    if (split.Length == 2)
                    {
                        var index = System.Array.IndexOf(ContextKeys, split[0]);
                        if (index >= 0)
                        {
                            ContextNode contextNodeValue = mContextValues[mContextIndex + index];

                            if (contextNodeValue == null)
                            {
                                // An empty slot gets a new ContextMap named after the first
                                // segment, so "stats.hp" can be written before any stats node
                                // exists.
                                contextNodeValue = new ContextMap(split[0]);
                                mContextValues[mContextIndex + index] = contextNodeValue;
                            }
                            else
                            {
                                contextNodeValue = contextNodeValue.GetContext();
                            }

                            // get sub property value!
                            contextNodeValue[split[1]] = value;
                            return;
                        }
                    }
                    else 
                    {
                        // Keys with three or more segments are handed to the base indexer.
                        base[key] = value;
                        return;
                    }
                }

                // A two-segment key whose first part is not a context key also reaches here, with
                // the whole dotted key.
                SetLeaf(key, value);
            }
        }

        public override bool TryGetValue(String key, out float value)
        {
            value = 0;

            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }

            {
                // Dotted keys descend one level into the child named by the prefix, which must be
                // a Context after GetContext; anything else returns false.
                var index = key.IndexOf('.');

                if (index >= 0)
                { 
                    var prefix = key.Substring(0, index);
                    var i = System.Array.IndexOf(ContextKeys, prefix);

                    if (i >= 0)
                    {
                        var nodeValue = mContextValues[mContextIndex + i];
                        if (nodeValue != null)
                        {
                            nodeValue = nodeValue.GetContext();
                        }

                        if (nodeValue is Context)
                        {
                            return ((Context)nodeValue).TryGetValue(key.Substring(index + 1), out value);
                        }
                    }
                    else
                    {
                        // no field in this context for this key
                    }

                    return false;
                }
            }

            {
                var index = System.Array.IndexOf(StringKeys, key);

                if (index >= 0)
                {
                    // Parsed with invariant-culture float rules, so "2.5" gives 2.5 whatever the
                    // current culture; unparsable or null text returns false.
                    return float.TryParse(mStringValues[mStringIndex + index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
                }
            }

            {
                var index = System.Array.IndexOf(IntKeys, key);

                if (index >= 0)
                {
                    value = mIntValues[mIntIndex + index];
                    return true;
                }
            }

            {
                var index = System.Array.IndexOf(FloatKeys, key);
                if (index >= 0)
                {
                    value = mFloatValues[mFloatIndex + index];
                    return true;
                }
            }

            {
                var index = System.Array.IndexOf(ContextKeys, key);

                if (index >= 0 && mContextValues[mContextIndex + index] != null)
                {
                    // The child node is asked for the same key, not for a sub-path.
                    return mContextValues[mContextIndex + index].TryGetValue(key, out value);
                }
            }

            return false;
        }

        public override bool TryGetValue(String key, out int value)
        {
            value = 0;

            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }

            {
                var index = key.IndexOf('.');

                if (index >= 0)
                { 
                    var prefix = key.Substring(0, index);
                    var i = System.Array.IndexOf(ContextKeys, prefix);

                    if (i >= 0)
                    {
                        var nodeValue = mContextValues[mContextIndex + i];
                        if (nodeValue != null)
                        {
                            nodeValue = nodeValue.GetContext();
                        }

                        if (nodeValue is Context)
                        {
                            return ((Context)nodeValue).TryGetValue(key.Substring(index + 1), out value);
                        }
                    }
                    else
                    {
                        // no field in this context for this key
                    }

                    return false;
                }
            }

            {
                var index = System.Array.IndexOf(StringKeys, key);

                if (index >= 0)
                {
                    float parsed;
                    if (float.TryParse(mStringValues[mStringIndex + index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    {
                        // The cast drops the fraction toward zero: "2.9" gives 2 and "-2.9" gives
                        // -2.
                        value = (int) parsed;
                        return true;
                    }
                    return false;
                }
            }

            {
                var index = System.Array.IndexOf(IntKeys, key);

                if (index >= 0)
                {
                    value = mIntValues[mIntIndex + index];
                    return true;
                }
            }
            
            {
                var index = System.Array.IndexOf(FloatKeys, key);
                if (index >= 0)
                {
                    // Float fields are truncated the same way, e.g. 3.7f gives 3.
                    value = (int) mFloatValues[mFloatIndex + index];
                    return true;
                }
            }

            {
                var index = System.Array.IndexOf(ContextKeys, key);

                if (index >= 0 && mContextValues[mContextIndex + index] != null)
                {
                    return mContextValues[mContextIndex + index].TryGetValue(key, out value);
                }
            }

            return false;
        }

        public override bool TryGetValue(String key, out String value)
        {
            // value starts as string.Empty, so most failures leave "" rather than null.
            value = string.Empty;

            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }

            {
                var index = key.IndexOf('.');

                if (index >= 0)
                { 
                    var prefix = key.Substring(0, index);
                    var i = System.Array.IndexOf(ContextKeys, prefix);

                    if (i >= 0)
                    {
                        var nodeValue = mContextValues[mContextIndex + i];
                        if (nodeValue != null)
                        {
                            nodeValue = nodeValue.GetContext();
                        }

                        if (nodeValue is Context)
                        {
                            return ((Context)nodeValue).TryGetValue(key.Substring(index + 1), out value);
                        }
                    }
                    else
                    {
                        // no field in this context for this key
                    }
                    return false;
                }
            }

            {
                var index = System.Array.IndexOf(StringKeys, key);

                if (index >= 0)
                {
                    value = mStringValues[mStringIndex + index];
                    // A string field holding null returns false, with value null.
                    return value != null;
                }
            }

            {
                var index = System.Array.IndexOf(IntKeys, key);

                if (index >= 0)
                {
                    value = mIntValues[mIntIndex + index].ToString();
                    return true;
                }
            }
            {
                var index = System.Array.IndexOf(FloatKeys, key);

                if (index >= 0)
                {
                    // Numbers are formatted with ToString(), which uses the current culture,
                    // whereas the numeric overloads parse string fields with the invariant
                    // culture.
                    value = mFloatValues[mFloatIndex + index].ToString();
                    return true;
                }
            }

            {
                var index = System.Array.IndexOf(ContextKeys, key);

                if (index >= 0 && mContextValues[mContextIndex + index] != null)
                {
                    return mContextValues[mContextIndex + index].TryGetValue(key, out value);
                }
            }

            return false;
        }

        /// <summary>
        /// Ignores includeInherits and does not follow '/' or dotted keys; TriggerRebind uses it to
        /// fetch each child.
        /// </summary>
        protected override bool TryGetValue(String key, out ContextNode val, bool includeInherits = true)
        {
            var index = System.Array.IndexOf(ContextKeys, key);

            if (index >= 0)
            {
                val = mContextValues[mContextIndex + index];
                if (val == null)
                {
                    return false;
                }

                return true;
            }

            val = null;
            return false;
        }

        /// <summary>
        /// The first list containing the property decides, and true is returned even when SetLeaf
        /// drops the value, for example an int sent to a float-only field.
        /// </summary>
        protected override bool TryUpdate(string property, object value)
        {
            var index = System.Array.IndexOf(StringKeys, property);
            if (index >= 0)
            {
                SetLeaf(property, value);
                return true;
            }

            index = System.Array.IndexOf(IntKeys, property);
            if (index >= 0)
            {
                SetLeaf(property, value);
                return true;
            }

            index = System.Array.IndexOf(FloatKeys, property);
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
        /// Forwards the rebind to every child node currently stored; string, int and float fields
        /// have nothing to rebind.
        /// </summary>
        public override void TriggerRebind()
        {
            foreach (var key in ContextKeys)
            {
                ContextNode value;

                if (TryGetValue(key, out value))
                {
                    if (value != null)
                    {
                        value.TriggerRebind();
                    }
                }
            }
        }
    }
}
