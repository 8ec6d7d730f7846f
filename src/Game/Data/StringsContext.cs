/*
 * Maps string keys to string values in one static dictionary shared by every instance, so all
 * StringsContext objects read and write the same entries whatever their names. Writes go through
 * SetLeaf, and reads go through the indexer, GetRawValue or the string TryGetValue.
 * GetRawValueStatic queries the dictionary without an instance. ResetStaticData clears the
 * dictionary and SerializeStaticData saves or restores it; this class adds no per-instance state.
 */
using System;
using System.Collections.Generic;

using Lib.Core;
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game.Data
{
    public class StringsContext : Context
    {
        private static Dictionary<string, string> mStrings = new Dictionary<string, string>();

		public StringsContext() : base()
        {
        }

        public StringsContext(string n) : base(n)
        {
        }

        public static void ResetStaticData()
        {
            // Clears rather than reallocates, so every instance keeps seeing the same, now empty,
            // dictionary.
            mStrings.Clear();
        }

        public static void SerializeStaticData(Lib.Core.Data.ISerializer serializer)
        {
            // Replaces the dictionary with the one the serializer returns.
            mStrings = serializer.SerializeDictionary(mStrings);
        }

        public override void TriggerRebind()
        {
        }

        public static int Count
        {
            get { return mStrings.Count; }
        }

        public override IEnumerable<String> Keys
        {
            get
            {
                // Enumerates the live dictionary, so writing a key while this enumeration is in
                // progress throws InvalidOperationException.
                foreach (var key in mStrings.Keys)
                {
                    yield return key;
                }
            }
        }

        protected override void SetLeaf(String key, object value)
        {
            // A non-string value is stored as null under the key, since 'as' yields null; writing
            // an existing key overwrites it.
            mStrings[key] = value as string;
        }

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
            
            // Dotted paths are not followed because entries have no children.
            if (key.IndexOf('.') >= 0)
            {
                return null;
            }

            string value;
            if (mStrings.TryGetValue(key, out value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// No '/' or dot handling: the key is looked up exactly as given, and a miss is logged as a
        /// warning.
        /// </summary>
        public static object GetRawValueStatic(String key)
        {
            string value;
            if (mStrings.TryGetValue(key, out value))
            {
                return value;
            }
            
			ContextNode.log.Warn("strings-context get raw key [", key, "] hot found");
            return null;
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

                string val;
                if (mStrings.TryGetValue(key, out val))
                {
                    return val;
                }

                return null;
            }
            set
            {
                SetLeaf(key, value);
            }
        }

        public override bool TryGetValue(String key, out String value)
        {
            value = null;

            if (key.Length > 0 && key[0] == '/')
            {
                key = key.Substring(1);
                return Context.mRoot.TryGetValue(key, out value);
            }

            // Dotted keys fail without a dictionary lookup.
            if (key.IndexOf('.') >= 0)
            {
                return false;
            }

            if (mStrings.TryGetValue(key, out value))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only a '/' path can produce a number; local keys return false with value 0, even when
        /// their text is numeric.
        /// </summary>
        public override bool TryGetValue(String key, out float value)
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
            
            return false;
        }

        /// <summary>
        /// Same as the float overload: only a '/' path can succeed.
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
            
            return false;
        }

        /// <summary>
        /// Always reports no child node, because this context stores only strings.
        /// </summary>
        protected override bool TryGetValue(String key, out ContextNode value, bool includeInherits = true)
        {
            value = null;
            
			return false;
        }
    }
}
