using System;
using UnityEngine;

using Lib.Core.Logging;

namespace Lib.Core.Components
{
    /// <summary>
    /// Provides callbacks for when the derived gameObject is disposed, either during a destroy or during a scene transition.
    /// During a scene transition we need to be able to perform in a similar way to when a gameobject is destroyed so that the behaviour
    /// of the two scenarios is the same.
    /// The destroy behaviour is performed when Unity calls OnDestroy on the behaviour.
    /// </summary>
    public abstract class TaldevexBehaviour: MonoBehaviour
    {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(TaldevexBehaviour));

        private bool mTaldevexBehaviourDisposed = false;
        private bool mCurrentlyCallingOnDestroy = false;

        protected TaldevexBehaviour()
        {
        }

        public virtual bool IsDisposed
        {
            get
            {
                // The comparison uses Unity's overloaded ==, so a destroyed native object also
                // counts as disposed.
                return this == null || mTaldevexBehaviourDisposed;
            }
        }

        protected bool HasCalledTaldevexDestroy
        {
            get
            {
                return mTaldevexBehaviourDisposed;
            }
        }

        /// <summary>
        /// Overrides must call base, or SafeTaldevexDestroy reports the component remotely.
        /// </summary>
        protected virtual void OnTaldevexDestroy()
        {
            mTaldevexBehaviourDisposed = true;
        }

        /// <summary>
        /// Runs OnTaldevexDestroy at most once per component. Exceptions are logged remotely so they
        /// don't break the destroy of other components.
        /// </summary>
        private void SafeTaldevexDestroy()
        {
            if (HasCalledTaldevexDestroy)
            {
                return;
            }

            try
            {
                OnTaldevexDestroy();

                if (!HasCalledTaldevexDestroy)
                {
                    log.Remote("ERROR.TaldevexBehaviour.SafeTaldevexDestroy", "Component has not called base 'OnTaldevexDestroy'. Component: ", GetType().Name);
                }
                else if (!IsDisposed)
                {
                    log.Remote("ERROR.TaldevexBehaviour.SafeTaldevexDestroy", "Component is reporting not disposed after calling 'OnTaldevexDestroy'. Component: ", GetType().Name);
                }
            }
            catch (Exception e)
            {
                log.Remote("CRITICAL.TaldevexBehaviour.SafeTaldevexDestroy", "Exception thrown while disposing a TaldevexBehaviour: ", e);
            }
        }

        /// <summary>
        /// This is kind of a hack unfortunately. This method is to attempt to ensure that we don't recursively dispose, but also to verify
        /// that the stack is not doing something unexpected that we should be made aware of. If we get a remote log on this then something
        /// should be looked into.
        /// </summary>
        protected void OnDestroy()
        {
            // Guards against OnDestroy re-entering while the same component is already disposing.
            if (mCurrentlyCallingOnDestroy)
            {
                log.Remote("CRITICAL.TaldevexBehaviour.OnDestroy", "OnDestroy called from a OnTaldevexDestroy() call");
                return;
            }
            try
            {
                mCurrentlyCallingOnDestroy = true;
                SafeTaldevexDestroy();
            }
            finally
            {
                mCurrentlyCallingOnDestroy = false;
            }
        }


        /// <summary>
        /// This function adds support to get the children under the hierarchy 
        /// so that we can dispose of them when the hierarchy is being unloaded
        /// </summary>
        
        protected static void CallTaldevexDestroyOnHierarchy(GameObject obj)
        {
            if (obj == null)
            {
                log.Remote("ERROR.TaldevexBehaviour.DisposeHierarchy", "Destroy called for either a null or already destroyed object");
                return;
            }

            var components = obj.GetComponentsInChildren<TaldevexBehaviour>(true);
            foreach (var component in components)
            {
                if (component != null && !component.HasCalledTaldevexDestroy)
                {
                    component.SafeTaldevexDestroy();
                }
            }
        }
    }
}
