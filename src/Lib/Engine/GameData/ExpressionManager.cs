/*
 * Singleton registry that maps expression names to predicates evaluated against a context.
 * Register uses Dictionary.Add, so registering a name twice throws. Lookup returns the registered
 * predicate. For an unknown name it returns a fallback that always returns false. The first miss
 * for each name is reported remotely, and later misses for that name are logged locally.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{
    public class ExpressionManager : Singleton<ExpressionManager>
    {
        protected static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ExpressionManager));

        /// <summary>
        /// A single shared fallback returned for every unknown name.
        /// </summary>
        private static Func<IContext, bool> sLookupFailedFunc = FailedLookupFunction;

        private static bool FailedLookupFunction(IContext context)
        {
            return false;
        }

        // Maps expression names to their given static handler functions
        private Dictionary<string, Func<IContext, bool>> mExprs = new Dictionary<string, Func<IContext, bool>>();

        /// <summary>
        /// Names already reported remotely. Created on the first miss.
        /// </summary>
        private List<string> mErrorExpressions;

        public void Register(string expr, Func<IContext, bool> func)
        {
            mExprs.Add(expr, func);
        }

        public Func<IContext, bool> Lookup(string expr)
        {
            Func<IContext, bool> func = null;
            if (mExprs.TryGetValue(expr, out func))
            {
                return func;
            }

            if (mErrorExpressions == null)
            {
                mErrorExpressions = new List<string>();
            }

            if (!mErrorExpressions.Contains(expr))
            {
                mErrorExpressions.Add(expr);
                log.Remote("ERROR.ExpressionManager.Lookup", "Expression not found: ", expr);
            }
            else
            {
                log.Error("Expression not found: ", expr);
            }
            
            return sLookupFailedFunc;
        }
    }

}
