/*
 * Base behaviour that holds the currently selected row data. Subclasses override the empty hooks
 * for selection and double press, and each hook receives the row data and its path.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Lib.Engine.Components.GUI
{
    public class DynamixTaldevexTableSelectedItemAction : TaldevexBehaviour
    {
        protected object mData;

        public virtual object CurrentSelectedData
        {
            get { return mData; }
            set { mData = value; }
        }

        protected virtual void Awake()
        { }

        public virtual void OnItemSelected(object newItem, string path)
        { }

        public virtual void OnItemDoublePress(object newItem, string path)
        { }
    }
}
