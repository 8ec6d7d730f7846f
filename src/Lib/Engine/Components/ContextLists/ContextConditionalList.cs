/*
 * Finds the first list entry whose context passes every compiled condition and reports it to the
 * subclass through SetResult. BuildExpressions resolves each condition once through
 * ExpressionManager and collects the unique context keys that the conditions reference.
 * GenerateBindString expands those keys for each list index, and the result is cached until
 * RefreshContext clears it. UpdateValue walks the list in iterator order, stops at the first entry
 * for which all expressions return true, and otherwise reports no match with index -1.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using ReadOnlyContext = Lib.Engine.GameData.Context;
using UnityEngine;

namespace Lib.Engine.Components.ContextLists
{
    public abstract class ContextConditionalList : ContextBindComponent
    {
        [SerializeField]
        [Tooltip("List entries are only selected if all compiled conditions are successful")]
        private string[] m_CompiledConditions = null;

        /// <summary>
        /// Parallel to m_CompiledConditions and built once; later calls to BuildExpressions return
        /// early.
        /// </summary>
        private Func<IContext, bool>[] mExpressions = null;
        /// <summary>
        /// Unique keys referenced by the conditions, used to build the per-entry bind string.
        /// </summary>
        private List<string> mSubBinds = null;
        private string mBindString = null;

        private static Logger log = Log.GetLoggerForClass(typeof(ContextConditionalList));

        protected abstract void SetResult(bool foundItem, int idx, Context context);

        private void BuildExpressions()
        {
            if (mExpressions != null)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            mExpressions = new Func<IContext, bool>[m_CompiledConditions.Length];
            for (int i = 0; i < m_CompiledConditions.Length; ++i)
            {
                string condition = m_CompiledConditions[i];
                sb.Append(condition);

                mExpressions[i] = Singleton<ExpressionManager>.Inst.Lookup(condition);
            }
            // Keys are extracted from all conditions joined together, so a key used by several
            // conditions appears once.
            mSubBinds = ContextUtils.GetUniqueKeysFromContextString(sb.ToString(), null);
        }

        private void GenerateBindString()
        {
            if (mSubBinds == null)
            {
                BuildExpressions();
            }

            // GetBindString receives no context, so the list is looked up from the root at
            // FullContextPath.
            var list = ReadOnlyContext.Root.Exists(FullContextPath) as IContextList;
            if(list == null)
            {
                log.Error(FullContextPath, " is not an IContextList");
                mBindString = string.Empty;
                return;
            }

            StringBuilder fullBindStr = new StringBuilder();
            bool isFirstLoop = true;
            // Relative keys are bound per entry, and keys starting with '/' are appended only
            // during the first entry. Example: key "hp" and a list with indices 0 and 1 give
            // "[0.hp][1.hp]", plus each absolute key once. An empty list yields an empty bind
            // string.
            list.ForEachListValue(
                (idx, o) =>
                {
                    foreach(string binds in mSubBinds)
                    {
                        if(binds[0] != '/')
                        {
                            fullBindStr.Append('[').Append(idx).Append('.').Append(binds).Append(']');
                        }
                        else if(isFirstLoop)
                        {
                            fullBindStr.AppendSquareBrackets(binds);
                        }
                    }
                    isFirstLoop = false;
                } );

            mBindString = fullBindStr.ToString();
        }
        
        public override string GetBindString()
        {
            if (mBindString == null)
            {
                GenerateBindString();
            }
            return mBindString;
        }

        /// <summary>
        /// Drops the cached bind string before the base refresh, so it is rebuilt against the
        /// list's current entries.
        /// </summary>
        [ContextMenu("Refresh Context")]
        public override void RefreshContext()
        {
            mBindString = null;
            base.RefreshContext();
        }

        protected override void UpdateValue(Context context)
        {
            if (mExpressions == null)
            {
                BuildExpressions();
            }

            var list = context as IContextList;
            if (list == null)
            {
                log.Error(FullContextPath, " is not an IContextList");
                return;
            }

            // Entries whose value is not a Context are skipped. The first entry that passes ends
            // the search, so later matches are never reported.
            foreach (KeyValuePair<int, object> kvp in list.GetKeyValueIterator())
            {
                var cxt = kvp.Value as Context;
                if(cxt != null)
                {
                    bool success = true;
                    for (int i = 0; success && i < mExpressions.Length; ++i)
                    {
                        if (!mExpressions[i](cxt))
                        {
                            success = false;
                            break;
                        }
                    }
                    if(success)
                    {
                        SetResult(true, kvp.Key, cxt);
                        return;
                    }
                }
            }

            // Reached when no entry passes, including when the list is empty.
            SetResult(false, -1, null);
        }
    }
}
