/*
 * Base for scroller entries that track a selected flag, which Select sets and subclasses can
 * extend.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.TBar.Components
{
    public class SelectableMonoObject : TaldevexBehaviour
    {
        protected bool mSelected;

        public bool Selected
        {
            get { return mSelected; }
        }

        public virtual void Select(bool select)
        {
            mSelected = select;
        }
    }
}
