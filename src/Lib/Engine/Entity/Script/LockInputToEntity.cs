/*
 * Entity that takes part in hit-testing to limit input while it is in the tree. FindThisAt runs a
 * fresh hit test from the root and returns that hit only if it is allowed; otherwise it returns
 * itself, so the input stops here. With a restriction list set, any hit is allowed unless the hit
 * or one of its ancestors is in that list. Otherwise the hit must be one of the locked entities,
 * or with IncludeChildren a descendant of one. mEntered guards against the nested root search
 * reaching this entity again.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.Entity.Script
{
    public class LockInputToEntity : Entity
    {
        /// <summary>
        /// Dispose sets this to null, after which FindThisAt returns this entity without running
        /// the nested search.
        /// </summary>
        List<Entity> mEntities = new List<Entity>();
        /// <summary>
        /// While null, the restriction check is skipped and only locked entities, or their
        /// children, can be hit.
        /// </summary>
        List<Entity> mInputLockParentRestrictions;
        bool mEntered = false;
        bool mIncludeChildren;

        public override void Dispose()
        {
            base.Dispose();
            mEntities = null;
        }

        public List<Entity> LockedEntities
        {
            get { return mEntities; }
            set { mEntities = value; }
        }

        public List<Entity> InputLockParentRestrictions
        {
            get { return mInputLockParentRestrictions; }
            set { mInputLockParentRestrictions = value; }
        }

        public bool IncludeChildren
        {
            set { mIncludeChildren = value; }
        }

        public override Entity FindThisAt(Vector2 pos)
        {
            if (mEntered)
            {
                return null;
            }
            // The root search below reaches this method again; there the flag makes it return null
            // so the search passes this entity by.
            mEntered = true;
            Entity ret = this;
            if (mEntities != null)
            {
                Entity res = EntityManager.Inst.EntityRoot.FindAt(pos.x, pos.y);
                bool allowEntity = false;
                if (mInputLockParentRestrictions != null)
                {
                    allowEntity = true;

                    Entity sentry = null;
                    // The walk goes up through the parents. sentry holds the previous node, so an
                    // entity that is its own parent ends the loop after one step.
                    for (Entity p = res; p != null && p != sentry && allowEntity; sentry = p, p = p.Parent )
                    {
                        if (mInputLockParentRestrictions.Contains(p))
                        {
                            allowEntity = false;
                            break;
                        }
                    }
                }
                if ( allowEntity )
                {
                    ret = res;
                }
                else
                {
                    // An exact match with a locked entity lets the hit through.
                    foreach ( Entity e in mEntities )
                    {
                        if( res == e )
                        {
                            ret = res;
                        }
                    }
                    if( mIncludeChildren && ret == this )
                    {
                        // The walk starts at the parent because res itself was checked above, and
                        // stops once a locked ancestor has set ret.
                        for( Entity p = res.Parent; p != null && ret == this; p = p.Parent )
                        {
                            foreach ( Entity e in mEntities )
                            {
                                if ( p == e )
                                {
                                    ret = res;
                                }
                            }
                        }
                    }
                }
            }
            // The flag is cleared before returning so the next hit test runs the full check.
            mEntered = false;
            return ret;
        }
    }
}
