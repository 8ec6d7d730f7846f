using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Entity
{ 

    /// <summary>
    ///     Root entity.  This is the root of all things in entity
    ///     land.  From here, it is parent of layers, and thus is
    ///     the root target for all mouse events and other such
    ///     callbacks.
    ///
    ///     @see Entity
    /// </summary>
    public class Root : Entity
    {
        public Root()
        {
            Id = "root";
        }

        /// <summary>
        /// The root hits at every point, so FindAt never returns null and a miss on all children
        /// lands here.
        /// </summary>
        public override Entity FindThisAt(Vector2 pos)
        {
            return this;
        }

        public override EntityManager Owner
        {
            get
            {
                return EntityManager.Inst;
            }
        }
    }
}
