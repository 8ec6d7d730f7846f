/*
 * A generic key and value pair. The two closed subclasses carry [Serializable], so int-string and
 * string-colour pairs can be stored.
 */
using System;
using UnityEngine;
using Lib.Core;

namespace Lib.Engine.Components
{
    /// <summary>
    /// Generic key value pair
    /// </summary>
    public class EditorKeyValuePair<K,V> : SyviTia
    {
        #region Fields

        public K Key;
        public V Value;

        #endregion
    }

    [Serializable]
    public class EditorIntStringPair : EditorKeyValuePair<int, string> { }

    [Serializable]
    public class EditorStringColorPair : EditorKeyValuePair<string, Color> { }
}
