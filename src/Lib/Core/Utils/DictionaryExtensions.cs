/*
 * Lookup helpers for Dictionary that fall back to a default or convert the stored value to another
 * type with Convert.ChangeType.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Lib.Core.Utils
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// A found value is converted, e.g. the string "42" to the int 42; a value that cannot be
        /// converted throws rather than returning orElse.
        /// </summary>
        public static T GetAsTypeOrElse<K, V, T>(this Dictionary<K, V> self, K key, T orElse)
        {
            V value;
            if (self.TryGetValue(key, out value))
            {
                return (T)Convert.ChangeType(value, typeof(T));
            }

            return orElse;
        }

        public static V GetValueOrElse<K, V>(this Dictionary<K, V> self, K key, V orElse)
        {
            V value;
            if (self.TryGetValue(key, out value))
            {
                return value;
            }

            return orElse;
        }

        public static bool TryGetAsType<K, V, T>(this Dictionary<K, V> self, K key, out T value)
        {
            V v;
            // A null stored value counts as missing, so value becomes default(T) and the result is
            // false.
            if (self.TryGetValue(key, out v) && v != null)
            {
                value = (T)Convert.ChangeType(v, typeof(T));
                return true;
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Writes "key=value, " for each entry, leaving a trailing separator, e.g. "a=1, b=2, ".
        /// </summary>
        public static string PrintAsString<K, V>(this IDictionary<K, V> self)
        {
            StringBuilder builder = StringUtil.EmptyStringBuilder;

            foreach (var element in self)
            {
                builder.Append(element.Key).Append("=").Append(element.Value).Append(", ");
            }

            return builder.ToString();
        }
    }
}
