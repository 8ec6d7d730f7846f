using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Components;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Lib.Engine.Components
{
    /// <summary>
    /// Allows commands to be typed into a little box for processing in game
    /// </summary>
    public class DebugConsoleComponent : DialogController
    {
        #region Private Constants

        /// <summary>
        /// History cap and PlayerPrefs key prefix for console entries.
        /// </summary>
        private const int MAX_STORED_HISTORY = 10;
        private const string PLAYER_PREFS_PREFIX = "DebugMenuItem";

        #endregion

        #region Unity References

        /// <summary>
        /// Output and input are assigned in the inspector.
        /// </summary>
        public UITextList OutputList;
        public UIInput InputText;

        #endregion

        #region Events

        /// <summary>
        /// Callback for when the console sends a command for a handler
        /// </summary>
        public event Action<string> OnConsoleEvent;

        /// <summary>
        /// Callback for when the console requests close
        /// </summary>
        public event Action OnCloseEvent;

        /// <summary>
        /// Callback for when the console edit is disposed, regardless of how that was achieved
        /// </summary>
        public event Action OnDisposed;

        #endregion
    }

    /// <summary>
    /// Debug component attached to the Context object so you can debug what scripts
    /// are targetting it.
    /// </summary>
    [AddComponentMenu("")]
    public class DebugContextTargetComponent : TaldevexBehaviour
    {
        #region Unity Settings

        // The script that last modified this context 
        [SerializeField]
        private MonoBehaviour LastModifiedBy;

        // Scripts currently holding a reference to this context (e.g. ContextBoundComponents)
        [SerializeField]
        private List<MonoBehaviour> TargettedBy = new List<MonoBehaviour>();

        #endregion
    }
}
