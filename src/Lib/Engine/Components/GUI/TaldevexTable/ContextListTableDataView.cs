/*
 * Exposes the entries of a ContextList at a path as table rows. Count is read from the list's
 * "count" value, defaulting to 0. Each row's item is just its index as a string, for example "2"
 * for index 2, and the context rows turn that into their relative path in OnCreate. Adding,
 * removing, object lookup and Contains only send a remote log message and return defaults, and
 * Clear does nothing because the rows come from the context.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.GameData;

namespace Lib.Engine.Components.GUI.TaldevexTable
{
    public class ContextListTableDataView : Disposable, ITaldevexTableDataView
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ContextListTableDataView));

        private ContextList mContextList;
        
        public void SetPath(string path)
        {
            // When the path does not resolve to a ContextList, the previously bound list stays in
            // place and only log messages are written.
            ContextList contextList = Context.Root.Exists(path) as ContextList;
            
            if (contextList != null)
            {
                mContextList = contextList;
            }
            else
            {
                log.Info("ERROR.ContextListTableDataView.Init", "Path is not a ContextList : ", path);
                log.Remote("ERROR.ContextListTableDataView.Init", "Path is not a ContextList");
            }
        }

        public void AddItem(object obj)
        {
            log.Remote("ERROR.ContextListTableDataView.AddItem", "AddItem(object) is currently unsupported on ContextListTableDataView");
        }

        public void RemoveItem(object obj)
        {
            log.Remote("ERROR.ContextListTableDataView.RemoveItem", "RemoveItem(object) is currently unsupported on ContextListTableDataView");
        }

        public object GetItem(int index)
        {
            if (mContextList != null)
            {
                // The index is not checked against Count.
                return index.ToString();
            }

            // With no list bound, the empty string is returned instead of null.
            return string.Empty;
        }

        public string GetType(int index)
        {
            return string.Empty;
        }

        public object GetItem(object obj)
        {
            log.Remote("ERROR.ContextListTableDataView.GetItem", "GetItem(object) is currently unsupported on ContextListTableDataView");

            return null;
        }

        public bool Contains(object obj)
        {
            log.Remote("ERROR.ContextListTableDataView.Contains", "Contains(object) is currently unsupported on ContextListTableDataView");

            return false;
        }

        public void OnVisualsChanged()
        {
        }

        public void Clear()
        {
        }

        public DynamicTaldevexTableComponent Table { get; set; }

        public int Count
        {
            get
            {
                if (mContextList != null)
                {
                    return mContextList.GetValueOrElse("count", 0);
                }

                return 0;
            }
        }

        public object this[int key]
        {
            get { return GetItem(key); }
        }
    }
}
