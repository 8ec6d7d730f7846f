/*
 * Reacts to the first matching list entry by pointing a ContextPathComponent at it and toggling
 * two object sets. On a match the path is the index as text. With m_SetFullPath it is "/" plus
 * FullContextPath, ".", and the index: for example "ships" and index 3 give "/ships.3" instead of
 * "3". Without a match, m_DefaultPath is applied if non-empty, and otherwise the path is left
 * unchanged. m_EnableWhenFound receives foundItem and m_DisableWhenFound receives its inverse.
 */
using System;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components.ContextLists
{
    public sealed class ContextConditionalListSetPath : ContextConditionalList
    {
        [SerializeField]
        private ContextPathComponent m_TargetPath = null;
        [SerializeField]
        private bool m_SetFullPath = false;
        [SerializeField]
        private string m_DefaultPath = null;
        
        [SerializeField]
        private UnityEngine.Object[] m_EnableWhenFound = null;
        [SerializeField]
        private UnityEngine.Object[] m_DisableWhenFound = null;

        /// <summary>
        /// Set while the target path is being written. A SetResult call re-entering during that
        /// write logs a remote critical message and returns without touching the path or the
        /// objects.
        /// </summary>
        private bool mCurrentlyUpdating = false;

        private static Logger log = Log.GetLoggerForClass(typeof(ContextConditionalListSetPath));
 
        protected override void SetResult(bool foundItem, int idx, Context context)
        {
            if(mCurrentlyUpdating)
            {
                log.Remote("CRITICAL.ContextConditionalListSetPath.UpdateValue", "Target path must not be in this items bind");
                return;
            }

            if (m_TargetPath != null)
            {
                // The flag is cleared in finally so an exception while setting Path cannot leave
                // the component permanently blocked.
                mCurrentlyUpdating = true;
                try
                {
                    if(foundItem)
                    {
                        if (m_SetFullPath)
                        {
                            string path = FullContextPath;
                            m_TargetPath.Path = StringUtil.EmptyStringBuilder
                                    .Append('/').Append(path).Append('.').Append(idx).ToString();
                        }
                        else
                        {
                            m_TargetPath.Path = idx.ToString();
                        }
                    }
                    else if (!string.IsNullOrEmpty(m_DefaultPath) && m_TargetPath != null)
                    {
                        m_TargetPath.Path = m_DefaultPath;
                    }
                }
                finally
                {
                    mCurrentlyUpdating = false;
                }
            }

            // Both object sets are toggled on every result, found or not, even when no target path
            // is assigned.
            if (m_EnableWhenFound != null)
            {
                EnableUnityEngineObjects(m_EnableWhenFound, foundItem);
            }
            if (m_DisableWhenFound != null)
            {
                EnableUnityEngineObjects(m_DisableWhenFound, !foundItem);
            }
        }
    }
}
