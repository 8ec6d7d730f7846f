/*
 * Converts positions between the game world, the main camera and the NGUI UI camera, and adds
 * dialog prefabs under the UI root. Each conversion passes through viewport space, from the main
 * camera to the UI camera or back, and each one negates y unless InvertCamera.IsInverted is set.
 */
using UnityEngine;

using Game.Entity;

using Lib.Core.Logging;
using Lib.Core.Utils;

using Log = Lib.Core.Logging.Log;
using Logger = Lib.Core.Logging.Logger;

namespace Game.Utils
{
    public static class NGUIHelper
    {
        private static Logger log = Log.GetLoggerForClass(typeof(NGUIHelper));

        /// <summary>
        /// Stops with a log at the first missing piece (current view, object, transform, main
        /// camera, UI camera) and leaves the object where it was. Otherwise the entity position is
        /// mapped to display coordinates by the current view, taken through the main camera's
        /// viewport into UI camera world space, and given z 0.
        /// </summary>
        public static void AttachToWorldPosition(this GameObject obj, Vector2 entityPos)
        {
            if (Singleton<RootView>.Inst.CurrentView == null)
            {
                log.Warn("AttachToWorldPosition: CurrentView is null, cannot attach object: ", obj);
                return;
            }
            if (obj == null)
            {
                log.Warn("AttachToWorldPosition: Cannot attach null object: ");
                return;
            }
            if (obj.transform == null)
            {
                log.Warn("AttachToWorldPosition: Transform does not yet exist for the specified game object, cannot attach object");
                return;
            }
            if (Camera.main == null)
            {
                log.Error("AttachToWorldPosition: Main camera is null, cannot attach object");
                return;
            }

            if (UICamera.currentCamera == null)
            {
                log.Error("AttachToWorldPosition: UI Camera is null, cannot attach object");
                return;
            }

            Vector3 pos = Vector3.zero;
            Singleton<RootView>.Inst.CurrentView.ToDisplayPos(entityPos.x, entityPos.y, out pos.x, out pos.y);

            pos = Camera.main.WorldToViewportPoint(pos);
            pos = UICamera.currentCamera.ViewportToWorldPoint(pos);

            pos.z = 0;
            // Here y is flipped after the camera conversions, whereas WorldToNGUIPosition flips
            // before them.
            if (!InvertCamera.IsInverted)
            {
                pos.y *= -1;
            }

            obj.transform.position = pos;
        }

        /// <summary>
        /// Inverse of WorldToNGUIPosition: UI camera to main camera, then the flip.
        /// </summary>
        public static Vector3 NGUIToWorldPosition(Vector3 position)
        {
            Vector3 p = position;
            p = UICamera.currentCamera.WorldToViewportPoint(p);
            p = Camera.main.ViewportToWorldPoint(p);
            if (!InvertCamera.IsInverted)
            {
                p.y *= -1;
            }

            return p;
        }

        /// <summary>
        /// The flip is applied to the world position before the main camera converts it, so
        /// NGUIToWorldPosition has to flip last to undo it.
        /// </summary>
        public static Vector3 WorldToNGUIPosition(Vector3 position)
        {
            Vector3 p = position;
            if (!InvertCamera.IsInverted)
            {
                p.y *= -1;
            }
            p = Camera.main.WorldToViewportPoint(p);
            p = UICamera.currentCamera.ViewportToWorldPoint(p);

            return p;
        }

        /// <summary>
        /// This method takes in a world position, returning a position in screen space.
        /// The screen space will lie in {0, Screen.width/Screen.height}
        /// </summary>
        public static Vector3 WorldToScreenSpace(Vector3 position)
        {
            // The flip changes only the caller's copy, since Vector3 is a value type; the result
            // is in the main camera's pixel coordinates.
            if (!InvertCamera.IsInverted)
            {
                position.y *= -1;
            }
            return Camera.main.WorldToScreenPoint(position);
        }

        /// <summary>
        /// The input is treated as UI camera screen coordinates, with y flipped before
        /// ScreenToWorldPoint.
        /// </summary>
        public static Vector3 NGUIScreenSpaceToWorld(Vector3 position)
        {
            if (!InvertCamera.IsInverted)
            {
                position.y *= -1;
            }
            return UICamera.currentCamera.ScreenToWorldPoint(position);
        }

        /// <summary>
        /// obj is expected to be a prefab GameObject; NGUITools.AddChild instantiates it as a child
        /// of Game.Inst.UIRoot and returns the new instance.
        /// </summary>
        public static GameObject AddDialog(object obj)
        {
            var prefab = obj as GameObject;

            DebugUtils.Assert(obj != null, "AddDialog: obj is null");

            return NGUITools.AddChild(Game.Inst.UIRoot, prefab);
        }
    }
}
