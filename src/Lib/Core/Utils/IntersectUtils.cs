using UnityEngine;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Lib.Core.Components;

namespace Lib.Core.Utils
{
    /// <summary>
    /// Lines are given as a start (x, y) plus a displacement (dispx, dispy). A result t is a
    /// fraction of that displacement: 0 is the start and 1 is the end.
    /// </summary>
    public static class IntersectUtils
    {

        public static bool LineRoudedAABBIntersect( float x, float y, float dispx, float dispy,
													float aabbx, float aabby, float extentx, float extenty, float cornerRadius )
		{
			Vector2 t;
			return LineRoudedAABBIntersect( x, y, dispx, dispy, aabbx, aabby, extentx, extenty, cornerRadius, out t );
		}
		
        /// <summary>
        /// Box with corners rounded by cornerRadius. The square-box entry and exit are found first,
        /// then each one that falls in a corner zone is replaced by the corner-circle hit. Returns
        /// false only when both fall in corner zones and both miss the rounding.
        /// </summary>
        public static bool LineRoudedAABBIntersect( float x, float y, float dispx, float dispy,
                                                    float aabbx, float aabby, float extentx, float extenty, float cornerRadius, out Vector2 t )
        {
            if( !LineAABBIntersect( x, y, dispx, dispy, aabbx, aabby, extentx, extenty, out t ) )
                return false;

            float t1 = FixCornersIntersect( x, y, dispx, dispy, aabbx, aabby, extentx, extenty, cornerRadius, t.x );
            float t2 = FixCornersIntersect( x, y, dispx, dispy, aabbx, aabby, extentx, extenty, cornerRadius, t.y );
            // -2 means this t fell in a corner zone but the corner circle was not hit there.
            if( t1 == -2 && t2 == -2 )
                return false;

            if( t1 != -2 )
                t.x = t1;

            if( t2 != -2 )
                t.y = t2;
            return true;
        }

        /// <summary>
        /// Returns t unchanged when the point at t is outside every corner zone. Otherwise returns
        /// the corner-circle t in the same quadrant, or -2.
        /// </summary>
        static float FixCornersIntersect( float x, float y, float dispx, float dispy,
                                          float aabbx, float aabby, float extentx, float extenty, float cornerRadius, float t )
        {
            float px = x + dispx * t - aabbx;
            float py = y + dispy * t - aabby;

            // Points within 0.1 of either centre line are never treated as corner points.
            if( Mathf.Abs( px ) > 0.1f &&
               Mathf.Abs( px ) > (extentx - cornerRadius) &&
               Mathf.Abs( py ) > 0.1f &&
               Mathf.Abs( py ) > (extenty - cornerRadius) )
            {
                // Centre of the corner circle for the quadrant of the hit point, inset by
                // cornerRadius from both edges.
                float cornerx = (px < 0) ? aabbx - extentx + cornerRadius : aabbx + extentx - cornerRadius;
                float cornery = (py < 0) ? aabby - extenty + cornerRadius : aabby + extenty - cornerRadius;
                Vector2 outt;
                int ret = LineCircleIntersect( x, y, dispx, dispy, cornerx, cornery, cornerRadius, out outt );
                if( ret == 0 )                  // no intersection
                    return -2.0f; // didn't intesect this corner anyway

                // The start is inside the corner circle and moving outward while the box entry
                // lies behind it, so the entry is the start itself.
                if( t < 0 && ret == -1 && outt.x == 0 )
                    return 0.0f;

                float tx, ty;
                if( outt.x >= 0 )
                {
                    tx = x + dispx * outt.x - aabbx;
                    ty = y + dispy * outt.x - aabby;
                    // A circle hit counts only if it lies in the same quadrant and still past both
                    // straight-edge limits, i.e. on this corner's rounded part.
                    if( ((tx < 0) == (px < 0)) && ((ty < 0) == (py < 0)) &&
                       Mathf.Abs( tx ) > (extentx - cornerRadius) &&
                       Mathf.Abs( ty ) > (extenty - cornerRadius) )
                    {
                        return outt.x;
                    }
                }

                if( outt.y >= 0 )
                {
                    tx = x + dispx * outt.y - aabbx;
                    ty = y + dispy * outt.y - aabby;
                    if( ((tx < 0) == (px < 0)) && ((ty < 0) == (py < 0)) &&
                       Mathf.Abs( tx ) > (extentx - cornerRadius) &&
                       Mathf.Abs( ty ) > (extenty - cornerRadius) )
                    {
                        return outt.y;
                    }
                }
                return -2.0f;
            }
            return t;
        }

        public static bool LineAABBIntersect( float x, float y, float dispx, float dispy,
                                              float aabbx, float aabby, float extentx, float extenty )
            
		{
			Vector2 t;
			return LineAABBIntersect( x, y, dispx, dispy, aabbx, aabby, extentx, extenty, out t );
		}

        //      Finds distance t which line pierces AABB. Returns false if doesn't intersect
        //      Note t not Converted back to world space, yet
        public static bool LineAABBIntersect( float x, float y, float dispx, float dispy,
                                              float aabbx, float aabby, float extentx, float extenty, out Vector2 t )
        {
            // split ray between x and y axes
            float xPosEdge = aabbx + extentx;
            float yPosEdge = aabby + extenty;
            float xNegEdge = aabbx - extentx;
            float yNegEdge = aabby - extenty;
            float xNegIntersect, xPosIntersect, yNegIntersect, yPosIntersect;
            float minTx, maxTx, minTy, maxTy;

            // With no x movement the line never crosses the x slab edges. It is either inside the
            // slab for every t or misses the box.
            if( Mathf.Approximately( dispx, 0 ) )
            {
                // line parallel to y axis
                // check that we are within X bounds of AABB
                if( x >= (xNegEdge) && x <= (xPosEdge) )
                {
                    // These bounds make the x slab place no limit on t.
                    xNegIntersect = float.MinValue;
                    xPosIntersect = float.MaxValue;
                }
                else
                {
                    //  no intersections: infinityMin = inf, infinityMax = -inf
                    t = Vector2.zero;
                    Debug.Log( "no y intersect: " + t );
                    return false;
                }
            }
            else
            {
                // Slab method: the t at which the line crosses each vertical edge.
                xNegIntersect = (xNegEdge - x) / dispx;
                xPosIntersect = (xPosEdge - x) / dispx;
            }

            if( Mathf.Approximately( dispy, 0 ) )
            {
                // line parallel to x axis
                // check that we are within Y bounds of AABB
                if( y >= (yNegEdge) && y <= (yPosEdge) )
                {
                    yNegIntersect = float.MinValue;
                    yPosIntersect = float.MaxValue;
                }
                else
                {
                    //  no intersections: infinityMin = inf, infinityMax = -inf
                    t = Vector2.zero;
                    return false;
                }
            }
            else
            {
                // Gets the intersections on the Y-axis slab
                yNegIntersect = (yNegEdge - y) / dispy;
                yPosIntersect = (yPosEdge - y) / dispy;
            }

            minTx = xNegIntersect;
            maxTx = xPosIntersect;
            if( minTx > maxTx )
            {
                // swap min/max around for ray going in negative direction
                minTx = xPosIntersect;
                maxTx = xNegIntersect;
            }

            minTy = yNegIntersect;
            maxTy = yPosIntersect;
            if( minTy > maxTy )
            {
                // swap min/max around for ray going in negative direction
                minTy = yPosIntersect;
                maxTy = yNegIntersect;
            }

            // latest entry point is in someway an intersection
            t = new Vector2( Mathf.Max( minTx, minTy ), Mathf.Min( maxTx, maxTy ) );
            // t is not clamped to [0,1]; the entry can be negative when the start is already
            // inside.
            if( t.x > t.y )
            {
                t = Vector2.zero;
                return false;
            }

            // Per axis: d>=0 needs (d+e) at or past the negative edge,
            // d<0 needs (d+e) short of the positive edge.
            bool xEndReachesBox = dispx >= 0 ? (dispx + x) >= xNegEdge : (dispx + x) < xPosEdge;
            if( xEndReachesBox && (dispy >= 0 ? (dispy + y) >= yNegEdge : (dispy + y) < yPosEdge) )
            {
                // end reaches the box on both axes
            }
            else
            {
                t = Vector2.zero;
                return false;
            }
            return true;
        }

		// returns intersection in terms of t
        public static int LineCircleIntersect( float x, float y, float dispx, float dispy, float circlex, float circley, float radius )
        {
            Vector2 t;
            return LineCircleIntersect( x, y, dispx, dispy, circlex, circley, radius, out t );
        }

        // out t is in terms of the disp
        // result is -1 mid line, 
        public static int LineCircleIntersect( float x, float y, float dispx, float dispy, float circlex, float circley, float radius, out Vector2 t )
        {
            //  transform into (relative) circle space (x,y) - (circlex, circley) = (cx,cy)
            //  cx * cx + cy*cy - circlerad < 0 for inside shape
            //
            //  plugging into ray formula:  cx + t*(x-cx) * cx + cy + t*(y-cy) * cy - circlerad < 0 for inside shape 
            //                              cx*cx + t*(cx*x)-cx*cx + cy*cy + t*(cy*y)-cy*cy -circlerad < 0 for inside shape
            // solved by
            //              a = dx*dx + dy*dy
            //              b = 2*( cx*dx + cy*dy )
            //              c = cx*cx + cy*cy - circlerad
            //              const t = (-b +- sqrt( b*b - 4ac ))/2a;
            //              where t < 0 || t > 1 no intercect
            //
            //              from http://www.cs.princeton.edu/courses/archive/fall00/cs426/lectures/raycast/sld017.httpget
            float cx = x - circlex;
            float cy = y - circley;
            float c2 = cx * cx + cy * cy;
            float a = dispx * dispx + dispy * dispy;
            t = Vector2.zero;
            // A near-zero displacement reduces to a point test: 1 if the start is inside the
            // circle, else 0, with t left at zero.
            if( a < 0.001f )
            {
                if( c2 < radius * radius )
                    return 1;
                else
                    return 0;
            }
            float b = cx * dispx + cy * dispy;    // b/2 to prevent 4 multiplication
            float c = c2 - radius * radius;
            
            // Because b is halved, r is a quarter of the usual discriminant and the roots are (-b
            // ± sqrt r)/a. For a circle at origin, radius 1, start (-3,0), disp (4,0): a 16, b
            // -12, c 8, r 16, t = (0.5, 1.0).
            float r = b * b - a * c;
            if( r < 0 )
                return 0;

            // at some point we should optimize this to calc both at once, have
            // to have a custom version of sqrt for that
            float sqrtr = Mathf.Sqrt( r );
            // t.x is the entry and t.y the exit, both as fractions of disp. t.y is never clamped
            // to 1.
            t.x = (-b - sqrtr) / a;
            t.y = (-b + sqrtr) / a;
            // An entry at or past 1 is beyond the end of the line and returns 0.
            if( t.x >= 0 )
            {
                if( t.x < 1 )
                    return 1;
                else
                    return 0;
            }
            else
            {
                // if t.y < 0 we are less than the circle.
                if( t.y > 0 )
                {
                    // The entry is behind the start and the exit ahead, so the start is inside and
                    // the entry is clamped to 0. The result is -1 when moving away from the centre
                    // (b >= 0) and 1 when moving toward it.
                    t.x = 0;
                    if( b >= 0 )
                        return -1;
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Clips a shot against the ring between minRange and maxRange around (arc.x, arc.y),
        /// bounded by the left and right edge directions. outt holds the kept entry and exit as
        /// fractions of disp, starting at (0, 1).
        /// </summary>
        public static bool LineIntersectArc( float x, float y, float dispx, float dispy, Game.Utils.FireArc arc, out Vector2 outt )
        {
            bool o1 = false;
            bool o2 = false;

            outt.x = 0;
            outt.y = 1;

            // hack - if completely within the body, then don't count it.
            float beamLengthSq = (arc.x - x) * (arc.x - x) + (arc.y - y) * (arc.y - y);

            // Both ends lie within minRange, so the whole shot is inside the inner radius and is
            // not counted.
            if( beamLengthSq < arc.minRange * arc.minRange &&
                (arc.x - (x + dispx)) * (arc.x - (x + dispx)) + (arc.y - (y + dispy)) * (arc.y - (y + dispy)) < arc.minRange * arc.minRange )
                return false;

            Vector2 ot;
            if( LineCircleIntersect( x, y, dispx, dispy, arc.x, arc.y, arc.maxRange, out ot ) == 0 )
                return false;

            // ot is in terms of [0..1) on the disp
            float t1x, t1y, otx;
            // The entry is clamped to the start. A 0.01 radius probe checks whether that point
            // lies inside the arc.
            otx = Mathf.Max( ot.x, 0 );
            t1x = x + dispx * otx;
            t1y = y + dispy * otx;

            if( CircleIntersectArc( t1x, t1y, 0.01f, arc ) )
            {
                // ot.x is the first intersect
                outt.x = otx;
                o1 = true;
            }

            // opposite case
            float t2x, t2y, oty;
            // The exit is clamped to the end of the shot.
            oty = Mathf.Min( ot.y, 1.0f );
            if( ot.y > 0 )
            {
                t2x = x + dispx * oty;
                t2y = y + dispy * oty;

                if( CircleIntersectArc( t2x, t2y, 0.01f, arc ) )
                    outt.y = oty;
            }

            // test min                
            if( arc.minRange > 0.0f )
            {
                if( LineCircleIntersect( x, y, dispx, dispy, arc.x, arc.y, arc.minRange, out ot ) != 0 )
                {
                    t1x = x + dispx * ot.x;
                    t1y = y + dispy * ot.x;

                    if( CircleIntersectArc( t1x, t1y, 0.01f, arc ) )
                        o2 = true;

                    if( ot.y < 1.0f )
                    {
                        t2x = x + dispx * ot.y;
                        t2y = y + dispy * ot.y;
                    }
                }
            }
            // ot.x is in terms of [0..1) on the disp

            // resolve o1 (was out) and o2 (was hit)
            if( o2 )            // was hit
            {
                DebugUtils.Assert( o1, "o1 is false" );

                // If the shot started inside the inner circle (entry clamped to 0), the kept range
                // begins at the inner exit. Otherwise it ends where the shot enters the inner
                // circle.
                if( ot.x == 0.0f )
                    outt.x = ot.y;
                else
                    outt.y = ot.x;
            }

            // test edge-cut lines
            if( arc.leftEdgeX != arc.rightEdgeX || arc.leftEdgeY != arc.rightEdgeY )
            {
                // left edge
                float edgex = arc.x + arc.leftEdgeX * arc.minRange;
                float edgey = arc.y + arc.leftEdgeY * arc.minRange;
                float edgedx = arc.leftEdgeX * (arc.maxRange - arc.minRange);
                float edgedy = arc.leftEdgeY * (arc.maxRange - arc.minRange);
                if( LineLineIntersect( x, y, dispx, dispy, edgex, edgey, edgedx, edgedy, out ot ) )
                {
                    // ot is [0..1) on shotdisp and edgedisp
                    if( ot.x >= 0 && ot.x < 1 && ot.y >= 0 && ot.y < 1 )
                    {
                        // The side the start is on decides whether this crossing trims the entry
                        // or the exit. The right edge uses the opposite side.
                        if( IsLeftSide( edgedx, edgedy, x - edgex, y - edgey ) )
                            outt.x = Mathf.Max( outt.x, ot.x );
                        else
                            outt.y = Mathf.Min( outt.y, ot.x );
                    }
                }
                // right edge
                edgex = arc.x + arc.rightEdgeX * arc.minRange;
                edgey = arc.y + arc.rightEdgeY * arc.minRange;
                edgedx = arc.rightEdgeX * (arc.maxRange - arc.minRange);
                edgedy = arc.rightEdgeY * (arc.maxRange - arc.minRange);
                if( LineLineIntersect( x, y, dispx, dispy, edgex, edgey, edgedx, edgedy, out ot ) )
                {
                    // ot is [0..1) on shotdisp and edgedisp
                    if( ot.x >= 0 && ot.x < 1 && ot.y >= 0 && ot.y < 1 )
                    {
                        if( !IsLeftSide( edgedx, edgedy, x - edgex, y - edgey ) )
                            outt.x = Mathf.Max( outt.x, ot.x );
                        else
                            outt.y = Mathf.Min( outt.y, ot.x );

                    }
                }
            }
            return true;
        }

        public static bool LineLineIntersectVectors( Vector2 line1, Vector2 disp1, Vector2 line2, Vector2 disp2, out Vector2 outt )
        {
            return LineLineIntersect( line1.x, line1.y, disp1.x, disp1.y, line2.x, line2.y, disp2.x, disp2.y, out outt );
        }

        // out t is [0..1]
        public static bool LineLineIntersect(
            float l1x, float l1y, float ldisp1x, float ldisp1y, float l2x, float l2y, float ldisp2x, float ldisp2y,
            out Vector2 outt )
        {
            // det is the 2D cross product of the two displacements. Near zero means parallel or
            // degenerate, reported as no intersection with outt zero.
            float det = (ldisp2x * ldisp1y - ldisp2y * ldisp1x);
            if( Mathf.Abs( det ) > 0.001f )
            {
                float startOffsetX = l2x - l1x;
                float startOffsetY = l2y - l1y;
                float rdet = 1.0f / det;
                outt.x = (ldisp2x * startOffsetY - ldisp2y * startOffsetX) * rdet;
                outt.y = (ldisp1x * startOffsetY - ldisp1y * startOffsetX) * rdet;
                return true;
            }
            outt = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Tests whether a circle of targetRad at the target overlaps the arc. An empty or inverted
        /// range never overlaps.
        /// </summary>
        public static bool CircleIntersectArc( float targetx, float targety, float targetRad, Game.Utils.FireArc arc )
        {
            if( arc.minRange >= arc.maxRange )
                return false;

            float x, y, ex, ey, ret;
            // This is a squared distance, so it is compared against squared radii.
            float centreDistSq = (targetx - arc.x) * (targetx - arc.x) + (targety - arc.y) * (targety - arc.y);

            if( centreDistSq > (arc.maxRange + targetRad) * (arc.maxRange + targetRad) )
            {
                return false;
            }

            if( targetRad < arc.minRange && centreDistSq < (arc.minRange - targetRad) * (arc.minRange - targetRad) )
            {
                return false;
            }

            if( arc.leftEdgeX != arc.rightEdgeX || arc.leftEdgeY != arc.rightEdgeY )
            {
                // 1. arc edges facing obtusely.
                if( IsLeftSide( arc.rightEdgeX, arc.rightEdgeY, arc.leftEdgeX, arc.leftEdgeY ) )
                {
                    x = arc.x + arc.leftEdgeX * arc.minRange;
                    y = arc.y + arc.leftEdgeY * arc.minRange;
                    ex = arc.x + arc.leftEdgeX * arc.maxRange;
                    ey = arc.y + arc.leftEdgeY * arc.maxRange;
                    ret = SignedDistToEdge( targetx, targety, x, y, ex, ey );
                    // In this case, lying beyond either edge by more than targetRad rejects the
                    // target: both edge tests must pass.
                    if( ret < 0 && -ret > targetRad )
                        return false;

                    x = arc.x + arc.rightEdgeX * arc.minRange;
                    y = arc.y + arc.rightEdgeY * arc.minRange;
                    ex = arc.x + arc.rightEdgeX * arc.maxRange;
                    ey = arc.y + arc.rightEdgeY * arc.maxRange;
                    ret = SignedDistToEdge( targetx, targety, x, y, ex, ey );
                    if( ret > 0 && ret > targetRad )
                        return false;
                }
                else                // 2. arc edges facing acutely.
                {
                    x = arc.x + arc.leftEdgeX * arc.minRange;
                    y = arc.y + arc.leftEdgeY * arc.minRange;
                    ex = arc.x + arc.leftEdgeX * arc.maxRange;
                    ey = arc.y + arc.leftEdgeY * arc.maxRange;
                    ret = SignedDistToEdge( targetx, targety, x, y, ex, ey );
                    // Here the target is rejected only when it is beyond both edges, so passing
                    // either edge test is enough.
                    if( ret < 0 && -ret >= targetRad )
                    {
                        x = arc.x + arc.rightEdgeX * arc.minRange;
                        y = arc.y + arc.rightEdgeY * arc.minRange;
                        ex = arc.x + arc.rightEdgeX * arc.maxRange;
                        ey = arc.y + arc.rightEdgeY * arc.maxRange;
                        ret = SignedDistToEdge( targetx, targety, x, y, ex, ey );
                        if( ret >= 0 && ret >= targetRad )
                            return false;
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Direction from the arc centre to a circular target, kept inside the arc: a direction
        /// outside the cone is snapped to the nearer edge. Returns the cosine between arc.dir and
        /// fireDir, or 2 when the target does not overlap the arc or the snapped edge misses it.
        /// </summary>
        public static float GetFireDir( float targetx, float targety, float targetRad, Game.Utils.FireArc arc, out Vector2 fireDir )
        {
            fireDir.x = targetx - arc.x;
            fireDir.y = targety - arc.y;
            // A target on the arc centre has no direction of its own, so the arc's facing is used.
            float dist = Mathf.Sqrt( fireDir.x * fireDir.x + fireDir.y * fireDir.y );
            if( dist < 1.0f )
            {
                fireDir.x = arc.dirx;
                fireDir.y = arc.diry;
            }
            else
            {
                fireDir.x /= dist;
                fireDir.y /= dist;
            }

            if( !CircleIntersectArc( targetx, targety, targetRad, arc ) )
                return 2.0f;

            float fireCos = FixFireDir( arc, fireDir );
            if( fireCos < -1.5f )
                return 2.0f;

            if( arc.cosa > -0.999f && arc.dirx * fireDir.x + arc.diry * fireDir.y < arc.cosa )
            {
                // Same choice as FixFireDir: the edge closer in angle.
                float l1 = arc.leftEdgeX * fireDir.x + arc.leftEdgeY * fireDir.y;
                float l2 = arc.rightEdgeX * fireDir.x + arc.rightEdgeY * fireDir.y;
                fireDir.x = l1 > l2 ? arc.leftEdgeX : arc.rightEdgeX;
                fireDir.y = l1 > l2 ? arc.leftEdgeY : arc.rightEdgeY;

                // The edge ray from min to max range (plus the owner's size) must reach the target.
                float startx = arc.x + fireDir.x * arc.minRange;
                float starty = arc.y + fireDir.y * arc.minRange;
                float len = arc.maxRange + arc.ownerRadius - arc.minRange;
                if( LineCircleIntersect( startx, starty, fireDir.x * len, fireDir.y * len, targetx, targety, targetRad ) == 0 )
                    return 2.0f;
            }
            return fireCos;
        }

        /// <summary>
        /// Cosine between arc.dir and fireDir. A direction outside the cone is first snapped to the
        /// nearer edge, and -2 is returned if even that edge falls outside. The snapped vector is a
        /// local copy; only the cosine is returned.
        /// </summary>
        static float FixFireDir( Game.Utils.FireArc fireArc, Vector2 fireDir )
        {
            float fireCos = fireArc.dirx * fireDir.x + fireArc.diry * fireDir.y;
            // A cosa at or below -0.999 admits every direction, so no snapping is done.
            if( fireArc.cosa <= -0.999 )
            {
                return fireCos;
            }
            if( fireCos < fireArc.cosa )
            {
                // flip to edge
                float l1 = fireArc.leftEdgeX * fireDir.x + fireArc.leftEdgeY * fireDir.y;
                float l2 = fireArc.rightEdgeX * fireDir.x + fireArc.rightEdgeY * fireDir.y;
                // The edge with the larger dot product with fireDir is the closer one.
                if( l1 > l2 )
                {
                    fireDir.x = fireArc.leftEdgeX; fireDir.y = fireArc.leftEdgeY;
                }
                else
                {
                    fireDir.x = fireArc.rightEdgeX; fireDir.y = fireArc.rightEdgeY;
                }

                fireCos = fireArc.dirx * fireDir.x + fireArc.diry * fireDir.y;
            }
            if( fireCos < fireArc.cosa )
                return -2.0f;
            return fireCos;
        }

        public static bool IsLeftSide( float dispx, float dispy, float x, float y )
        {
            // Cross product of disp and (x, y). Collinear points (cross 0) do not count as left.
            float cross = -dispy * x + dispx * y;
            return cross < 0.0f;
        }

        // gets the signed dist of a point to an edge [dist > 0 then is right side.
        public static float SignedDistToEdge( float x, float y,         // point to check
                                          float edge1x, float edge1y,    // first point of edge
                                          float edge2x, float edge2y     // second point of edge
                                          )
        {
            float edgex = edge2x - edge1x;
            float edgey = edge2y - edge1y;
            float mag = Mathf.Sqrt( edgex * edgex + edgey * edgey );
            // A near-zero edge is left unnormalised to avoid dividing by almost nothing.
            if( mag > 0.001f )
            {
                edgex /= mag;
                edgey /= mag;
            }
            float edge1ox = x - edge1x;
            float edge1oy = y - edge1y;
            float perpDist = -edgey * edge1ox + edgex * edge1oy;
            float parDist = edgex * edge1ox + edgey * edge1oy;
            float ret;
            // Beyond either end, the result is the distance to the nearer endpoint, signed by the
            // perpendicular side. For edge (0,0)-(2,0), point (1,1) gives 1 and point (-3,4) gives
            // 5.
            if( parDist < 0.0f )       // pt is infront of first point of edge
            {
                ret = Mathf.Sqrt( edge1ox * edge1ox + edge1oy * edge1oy );
                return (perpDist < 0) ? -ret : ret;
            }
            if( parDist > mag )        // pt is infront of second point of edge
            {
                ret = Mathf.Sqrt( (x - edge2x) * (x - edge2x) + (y - edge2y) * (y - edge2y) );
                return (perpDist < 0) ? -ret : ret;
            }

            return perpDist;
        }

        // gets the closest point relative to the 2nd point on the edge for which one is closest
        public static float EdgePointClosestToPos( float x, float y,         // point to check
                                          float edge1x, float edge1y,    // first point of edge
                                          float edge2x, float edge2y     // second point of edge
                                          )
        {
            // Returns the fraction along the edge from the first point to the closest point,
            // clamped to [0,1]. For edge (0,0)-(4,0), point (1,3) gives 0.25.
            float edgex = edge2x - edge1x;
            float edgey = edge2y - edge1y;
            float mag = Mathf.Sqrt( edgex * edgex + edgey * edgey );
            if( mag < 0.001f )
            {
                // if edge is zero length, point is at first edge
                return 0.0f;
            }
            edgex /= mag;
            edgey /= mag;
            // Starts at 1 so that points past the second end clamp to it.
            float fraction = 1.0f;
            float edge1ox = x - edge1x;
            float edge1oy = y - edge1y;
            float parDist = edgex * edge1ox + edgey * edge1oy;
            if( parDist < 0.0f )       // pt is infront of first point of edge
            {
                fraction = 0.0f;
            }
            else
            {
                if( parDist < mag )        // pt is infront of second point of edge
                    fraction = parDist / mag;
            }

            return fraction;
        }
    }
}
