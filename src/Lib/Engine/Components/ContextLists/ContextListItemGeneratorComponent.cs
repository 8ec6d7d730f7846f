/*
 * Base class for components that rebuild children from a context list. It binds only "[count]", so
 * only a change in the list's size triggers an update. UpdateValue passes ListCount and the list
 * to UpdateItems. A context that is not an IContextList is logged with its path and type, and
 * UpdateItems is not called. Both overrides are sealed, so subclasses supply only UpdateItems.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components.ContextLists
{
    public abstract class ContextListItemGeneratorComponent : ContextBindComponent
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ContextListItemGeneratorComponent));

        public sealed override string GetBindString()
        {
            return "[count]";
        }

        protected sealed override void UpdateValue(Context context)
        {
            var list = context as IContextList;
            if (list != null)
            {
                UpdateItems(list.ListCount, list);
            }
            else
            {
                log.Error("Context is not a context list. Path: ", FullContextPath, ", Context Type: ", context == null ? "null" : context.GetType().Name);
            }
        }

        protected abstract void UpdateItems(int count, IContextList context);
    }
}
