/*
 * A node of a debug menu: a name plus either a callback, a callback taking a GameObject, a list of
 * options with a current index, or child items. Every constructor chains to the name constructor
 * and sets at most one callback kind, leaving the other null.
 */
using System.Collections.Generic;

namespace Lib.Core.Utils
{
    public class DebugMenuItem
    {
        public delegate void Callback(DebugMenuItem dmi);
        public delegate void CallbackGameObject(DebugMenuItem dmi, UnityEngine.GameObject ga);

        public DebugMenuItem.Callback CallbackFunction { get; private set; }
        public DebugMenuItem.CallbackGameObject CallbackGameObjectFunction { get; private set; }

        public string Name;
        public List<string> Options;
        public List<DebugMenuItem> Children;
        public int CurrentOption;

		public DebugMenuItem(string name)
        {
            Name = name;
        }

        public DebugMenuItem(string name, Callback fnc) : this (name)
        {
            CallbackFunction = fnc;
        }

        public DebugMenuItem(string name, CallbackGameObject fnc) : this(name)
        {
            CallbackGameObjectFunction = fnc;
        }

        /// <summary>
        /// CurrentOption starts at 0, the first option.
        /// </summary>
        public DebugMenuItem(string name, List<string> options, Callback fnc) : this(name, fnc)
        {
            Options = options;
        }
		
		public DebugMenuItem(string name, List<DebugMenuItem> children) : this(name)
        {
            Children = children;
        }
    }
}
