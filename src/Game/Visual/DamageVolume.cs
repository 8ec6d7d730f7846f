/*
 * Tracks damage over a fixed set of spheres attached to a parent transform. Callers queue hit
 * positions with AddHit, and the next Update assigns each hit to the sphere whose centre is
 * nearest in the XY plane. Update then lowers each hit sphere's health toward the overall health
 * it is given, in proportion to that sphere's share of all hits so far. GetHealth4 and DebugRender
 * read the result. SetVolume must fill every index first, because array slots start as zeroed
 * structs with health 0.
 */
using Dest.Math;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Debug;
using Lib.Engine.Graphics.Display;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Visual
{
    public class DamageVolume : Lib.Core.Process.Disposable
    {
        Volume[] mVolumes;
        List<Vector2> mUnprocessedHits = new List<Vector2>();
        static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(DamageVolume));

        public static bool sDamageVolumeDebugging = false;

        /// <summary>
        /// Only x, y and z are used, and only while sDamageVolumeDebugging is set on a volume set
        /// of exactly three.
        /// </summary>
        public static Vector4 sDamageVolumeForceValue = Vector4.one;

        public DamageVolume(int count)
        {
            // Volume is a struct, so each slot is stored inline and SetVolume writes into the
            // array element itself.
            mVolumes = new Volume[count];
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public void SetVolume(int index, Sphere3 sphere, Color32 col)
        {
            mVolumes[index].Sphere     = sphere;
            mVolumes[index].Color      = col;
            mVolumes[index].HitCount   = 0;
            mVolumes[index].Health     = 1f;
        }

        public void DebugRender(GfxRenderActionDebug debug, Transform parent)
        {
            for (int i = 0; i < mVolumes.Length; ++i)
            {
                Vector3 vec       = parent.TransformDirection(mVolumes[i].Sphere.Center);
                Color color       = mVolumes[i].Color;
                // Multiplying the colour by health fades the sphere toward black as it is damaged.
                // At health 1 it keeps its set colour.
                debug.AddSphere(parent.position + vec, mVolumes[i].Sphere.Radius, 10, (color * mVolumes[i].Health));
            }
        }

        public void AddHit(Vector2 pos)
        {
            mUnprocessedHits.Add(pos);
        }

        public Vector4 GetHealth4()
        {
            Vector4 ret = Vector4.zero;

            // Three volumes are packed into x, y and z. Any other count yields the zero vector,
            // and w is always 0.
            if( mVolumes.Length == 3 )
            {
                ret.x = mVolumes[0].Health;
                ret.y = mVolumes[1].Health;
                ret.z = mVolumes[2].Health;
            }

            return ret;
        }

        public void Update(Transform parent, float health)
        {
            if( sDamageVolumeDebugging )
            {
                if(mVolumes.Length == 3)
                {
                    mVolumes[0].Health = sDamageVolumeForceValue.x;
                    mVolumes[1].Health = sDamageVolumeForceValue.y;
                    mVolumes[2].Health = sDamageVolumeForceValue.z;
                }
            }
            else if (mUnprocessedHits.Count > 0)
            {
                //
                // Get the center points for easier comparison
                //
                for (int v = 0; v < mVolumes.Length; ++v)
                {
                    Vector3 vec         = parent.TransformDirection(mVolumes[v].Sphere.Center);
                    // CenterPoint is a Vector2, so the z of the world-space centre is dropped here
                    // and hits are compared in XY only.
                    mVolumes[v].CenterPoint = parent.position + vec;
                }
                //
                // Try to place hits onto a volume
                //
                for (int i = 0; i < mUnprocessedHits.Count; ++i)
                {
                    Vector2 hit = mUnprocessedHits[i];

                    int index = 0;
                    float currentSqaureMagnitude = float.MaxValue;
                    //
                    // Determine which point it's closest to
                    //
                    for (int v = 0; v < mVolumes.Length; ++v)
                    {
                        // Ties keep the lower index because only a strictly smaller distance
                        // replaces the current best.
                        float distance = (mVolumes[v].CenterPoint - hit).sqrMagnitude;
                        if (distance < currentSqaureMagnitude)
                        {
                            currentSqaureMagnitude = distance;
                            index = v;
                        }
                    }

                    // HitCount is reset only by SetVolume, so counts build up across Update calls
                    // and the share below is cumulative.
                    mVolumes[index].HitCount++;
                }

                int totalHits = 0;
                //
                // Count the total hits
                //
                for (int v = 0; v < mVolumes.Length; ++v)
                {
                    totalHits += mVolumes[v].HitCount;
                }
                //
                // Lerp these values based on the health pct
                //
                for (int v = 0; v < mVolumes.Length; ++v)
                {
                    if (totalHits > 0 && mVolumes[v].HitCount > 0)
                    {
                        // Example: volume 0 has 3 hits, volume 1 has 1, and health is 0.6. Volume
                        // 0 gets Lerp(1, 0.6, 0.75) = 0.7, and volume 1 gets Lerp(1, 0.6, 0.25) =
                        // 0.9.
                        float healthPercent     = (float) mVolumes[v].HitCount / (float) totalHits;
                        float overrideHealth    = Mathf.Lerp(1, health, healthPercent);

                        // Taking the minimum means health on a volume only falls here and never
                        // recovers while hits keep coming.
                        mVolumes[v].Health      = Mathf.Min( mVolumes[v].Health, overrideHealth);
                    }
                    else if( totalHits == 0)
                    {
                        mVolumes[v].Health      = 1;
                    }
                }

                mUnprocessedHits.Clear();
            }
        }

        public struct Volume
        {
            public Sphere3 Sphere;
            public Vector2 CenterPoint;
            public int    HitCount;
            public float  Health;
            public Color32 Color;
        }
    }
}
