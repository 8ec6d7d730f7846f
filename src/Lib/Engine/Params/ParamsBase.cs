using System;
using Lib.Core.Components;
using UnityEngine;

namespace Lib.Engine.Params
{
    /// <summary>
    /// Base for components that hold loaded data. Reload and ResourceName are set at run time and
    /// return to None and null after each deserialization.
    /// </summary>
    public class ParamsBase : TaldevexBehaviour, ISerializationCallbackReceiver
    {
        public enum ReloadStyle
        {
            None,    // Never reload data - once unloaded, cannot be loaded again
            Once,    // If already loaded, just call os the listener. Otherwise load and call listener
            Often    // Always call load - even if already loaded
        }

        [NonSerialized]
        public ReloadStyle Reload = ReloadStyle.None;

        [NonSerialized]
        public string ResourceName;

        /// <summary>
        /// called after params are created but before initialized
        /// used in platform implementations for editor-specific initialization
        /// </summary>
        public virtual void OnInit()
        {
        }

        // unity calls this just before data is serialized
        public virtual void OnBeforeSerialize()
        {
        }
        
        // unity calls this after data has been loaded
        public virtual void OnAfterDeserialize()
        {
        }
    }
}
