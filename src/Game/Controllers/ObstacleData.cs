/*
 * Holds a 2D obstacle position and a radius, both set through the single constructor.
 */
using UnityEngine;

namespace Game.Controllers
{
    public struct ObstacleData
    {
        public Vector2 mPosition;
        public float mRadius;

        public ObstacleData(float x, float y, float radius)
        {
            mPosition.x = x;
            mPosition.y = y;
            mRadius = radius;
        }
    }
}
