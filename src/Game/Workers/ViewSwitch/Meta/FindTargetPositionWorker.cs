/*
 * Jumps the meta view camera to a stored position once the meta controller has its initial data
 * and bounds, returning Running until then.
 */
using Game.Controllers;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Core.Worker;
using UnityEngine;

namespace Game.Workers.ViewSwitch.Meta
{
    public class FindTargetPositionWorker : MetaViewWorker
    {
        /// <summary>
        /// When true, mPos is in user coordinates and is converted through the view before the
        /// jump.
        /// </summary>
        bool mPosInUserCoordinates; 
        public Vector2 mPos = Vector2.zero;

        public FindTargetPositionWorker(Vector2 pos, bool userCoordinates)
        {
            mPos = pos;
            mPosInUserCoordinates = userCoordinates;
        }

        public override WorkResult DoWork()
        {
            MetaView view = Singleton<RootView>.Inst.CurrentView as MetaView;

            if (view != null)
            {
                MetaController controller = view.GetMetaController;
            
                if (controller != null && controller.InitialDataLoaded && controller.BoundsSet)
                {
                    Vector2 pos = mPos;
                    if (mPosInUserCoordinates)
                    {
                        // The conversion is done on every call into a local copy, so mPos keeps
                        // the unconverted value.
                        pos = view.FromUserCoords(mPos);
                    }
                    
                    // Jumps directly rather than scrolling, then completes on this same call.
                    view.ScrollCamera.JumpTo(pos);
                    return WorkResult.Completed;
                }
            }

            return WorkResult.Running;
        }
    }
}
