/*
 * Base for 3D displays built around a Unity GameObject root in a viewport. Init finds the viewport
 * by name, either given directly or read from VisualParams. Dispose takes the root out of the
 * viewport before destroying it. The transform and animation members are no-op hooks here, and
 * Visible switches the root's active state.
 */
using UnityEngine;

using Lib.Core.Process;

using Lib.Core.Utils;
using Lib.Engine;

using Lib.Engine.GameData;
using Lib.Engine.Params;

namespace Lib.Engine.Graphics.Display3D
{
    public class GfxDisplay3D : Disposable
    {
        public GameObject Root;
        public GfxViewport Viewport;

        protected VisualParams mVisualParams;

        private bool mVisible = true;

        public GfxDisplay3D()
        {
        }

        public void Init(string viewportName)
        {
            Viewport = Singleton<Gfx>.Inst.GetViewport(viewportName);
            // Only asserts; Viewport can stay null, and Dispose then skips the viewport step.
            DebugUtils.Assert(Viewport != null, "GfxMesh: viewport " + viewportName + " doesn't exist");
        }

        public void Init(VisualParams visualParams)
        {
            mVisualParams = visualParams;
            Init(mVisualParams.Viewport);
        }


        public override void Dispose()
        {
            if (Viewport != null)
            {
                // The root is removed from the viewport first, while the viewport reference is
                // still set, and is only destroyed afterwards.
                Viewport.RemoveUnityMesh(Root, true, true);
                Viewport = null;
            }

            SafeDisposeGameObject(ref Root);

            base.Dispose();
        }

        public virtual void SetTransform(Vector3 pos, Vector3 scale, Quaternion rot)
        {
            //Heavyweight is not supported.
        }

        public virtual void TriggerAnimation(string name)
        {
            //Heavyweight is not supported.
        }

        public virtual void SetAnimationSpeed(float speed)
        {
        }
        
        /// <summary>
        /// False here, so callers can tell that TriggerAnimation does nothing for this type.
        /// </summary>
        public virtual bool HasAnimationTriggers
        {
            get
            {
                return false;
            }
        }
        
        public bool Visible
        {
            get
            {
                return mVisible;
            }
            set
            {
                // Only real changes reach the root. If Root is assigned after Visible was set, its
                // active state is not changed here.
                if (value != mVisible)
                {
                    mVisible = value;               

                    if (Root != null)
                    {
                        Root.SetActive(mVisible);
                    }
                }
            }
        }        
    }
}
