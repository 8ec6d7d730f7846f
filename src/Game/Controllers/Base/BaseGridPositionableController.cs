/*
 * Holds a base object's grid position, size and rotation, and raises an event when each one is
 * set, so views can follow changes. A p token from the server carries integer x and y in tokens[2]
 * and tokens[3] and becomes the new GridPos. Every other token falls through to the base class.
 */
using System;
using Game.Controllers.Interfaces;
using Lib.Core;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Base
{
    public class BaseGridPositionableController : BaseObjectController, IGridPositionableController
    {
        private Vector2 mGridSize = Vector2.zero;
        private Vector2 mGridPos = Vector2.zero;
        private int mGridRot = 0;
        private bool mIsRevertingLocation = false;
        private bool mIsInOriginalOrientation = true;

        public event Action<Vector2> OnPositionUpdated;


        public event Action<Vector2> OnGridSizeUpdated;


        public event Action<int> OnRotationUpdated;


        /// <summary>
        /// Rotation is the only value that skips its event when unchanged.
        /// </summary>
        public int GridRot
        {
            get { return mGridRot; }
            set
            {
                if (mGridRot == value)
                {
                    return;
                }

                mGridRot = value;
                if (OnRotationUpdated != null)
                {
                    OnRotationUpdated(mGridRot);
                }
            }
        }


        public Vector2 GridSize
        {
            get { return mGridSize; }
            // Unlike GridRot, this raises OnGridSizeUpdated on every set, even when the value is
            // the same.
            set
            {
                mGridSize = value;
                if (OnGridSizeUpdated != null)
                {
                    OnGridSizeUpdated(mGridSize);
                }
            }
        }


        public Vector2 GridPos
        {
            get { return mGridPos; }
            // Raises OnPositionUpdated on every set, including repeats of the same position.
            set
            {
                mGridPos = value;
                if (OnPositionUpdated != null)
                {
                    OnPositionUpdated(mGridPos);
                }
            }
        }


        public bool IsRevertingLocation
        {
            get { return mIsRevertingLocation; }
            set { mIsRevertingLocation = value; }
        }


        public bool IsInOriginalOrientation
        {
            get { return mIsInOriginalOrientation; }
            set { mIsInOriginalOrientation = value; }
        }


        public override bool Dispatch(string[] tokens)
        {
            switch (tokens[0])
            {
                case "p":
                    // Both coordinates must be integer text for int.Parse.
                    ResponseOnInstanceMoved(int.Parse(tokens[2]), int.Parse(tokens[3]));
                    return true;
            }

            return base.Dispatch(tokens);
        }


        protected void ResponseOnInstanceMoved(int x, int y)
        {
            GridPos = new Vector2(x, y);
        }
    }
}
