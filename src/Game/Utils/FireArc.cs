/*
 * Captures a weapon's firing arc for its owner: the owner's position and hull radius, the range
 * limits, the arc's center direction as a unit vector, the cosine of half the arc, and the two
 * edge direction vectors. Init fills every field from the owner's server-side state and the weapon
 * component's context values, so the fields only mean something after it has run.
 */
using Lib.Core;
using Lib.Core.Math;
using Game.Controllers.Interfaces;
using Game.Entity.Combat;
using UnityEngine;

namespace Game.Utils
{
    public class FireArc : SyviTia
    {
        /// <summary>
        /// Example: a 90 degree arc stores cos(45°) ≈ 0.707; a full circle stores -1, the lowest
        /// value a cosine can take.
        /// </summary>
        public float cosa;                  // cos(half_arc)

        // The current center of the arc
        public float x;                     // shooter position
        public float y;                     // shooter position
        public float ownerRadius;           // owner hull width/height

        public float dirx;                  // std::cos(arc_angle)
        public float diry;                  // std::sin(arc_angle)

        public float leftEdgeX, leftEdgeY;
        public float rightEdgeX, rightEdgeY;

        public float minRange;
        public float maxRange;

        public void Init(ICombatEntity owner, IWeaponComponentController component)
        {
            float arc;
            // A component with no "arc" value is treated as a full 360 degree circle.
            if (!component.CurrentContext.TryGetValue("arc", out arc))
            {
                arc = 360f;
            }

            if (arc >= 360f)
            {
                // Full 360 no need to do anything
                cosa = -1f;
                dirx = 1f;
                diry = 0f;

                leftEdgeX = -1f;
                leftEdgeY = 0f;

                rightEdgeX = -1f;
                rightEdgeY = 0f;
            }
            else
            {
                arc = MathUtils.ToRadians(arc);
                cosa = Mathf.Cos(arc * 0.5f);

                // arc parameters
                float angle = owner.GetServerRotation();
                float weaponDir;
                if (!component.CurrentContext.TryGetValue("direction", out weaponDir))
                {
                    weaponDir = 0f;
                }

                // The "direction" offset is in degrees and is converted before it is added, so the
                // owner rotation is taken as radians. For example, an offset of 90 with rotation 0
                // gives a center of (0, 1).
                angle = MathUtils.ToRadians(weaponDir) + angle;
                dirx = Mathf.Cos(angle);
                diry = Mathf.Sin(angle);

                // Compute the edges to display in UI
                leftEdgeX = Mathf.Cos(angle - arc * 0.5f);
                leftEdgeY = Mathf.Sin(angle - arc * 0.5f);

                rightEdgeX = Mathf.Cos(angle + arc * 0.5f);
                rightEdgeY = Mathf.Sin(angle + arc * 0.5f);
            }

            Vector2 pos = owner.GetServerPos();
            x = pos.x;
            y = pos.y;
            ownerRadius = owner.GetServerRadius();

            minRange = component.RangeMin;
            maxRange = component.RangeMax;
        }
    }
}
