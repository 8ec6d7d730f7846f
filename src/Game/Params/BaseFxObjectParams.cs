/*
 * Parameter structs for fx objects: particle-system viewports, trails, keyframed sprites, camera
 * shake, time adjustment, boids and swarms. Each struct pairs authored, serialized fields with
 * NonSerialized runtime fields such as viewports, atlas instances, UV tables and flags.
 * InitTrailAtlasInstance and InitSpriteAtlasInstance fill those runtime fields by fetching the
 * atlas from Gfx.Inst.FxManager and resolving viewports by name. The sprite init also rewrites
 * several authored fields into runtime form, and its Reset converts them back and clears the
 * runtime references, so calls must alternate: init, then Reset, then init again. Because these
 * are structs, the methods change only the stored variable or array element they are called on,
 * never a copy.
 */
using System;
using System.Linq;
using UnityEngine;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Engine.Params;
using Lib.Core.Math;

namespace Game.Params
{
    [Serializable]
    public struct FxUnityParticleSystemParams
    {
        [ViewportName] public string ViewportName;

        [NonSerialized]
        public GfxViewport Viewport;

        /// <summary>
        /// Resolves the viewport by name only while the field is null. Later calls keep the cached
        /// viewport.
        /// </summary>
        public void InitUnityParticleData()
        {
            if (Viewport == null)
                Viewport = Gfx.Inst.GetViewport(ViewportName);
        }
    }

    [Serializable]
    public struct FxObjectEventTrailParams
    {
        [ViewportName] public string ViewportName;
        [NonSerialized]
        public GfxViewport Viewport;
        [ViewportName] public string ViewportName1;
        [NonSerialized]
        public GfxViewport Viewport1;
        public float Width;
        public float FadeInTimeSpeed;

        [NonSerialized]
        public FxTrailAtlasInstance TrailAtlasInstance;
        [NonSerialized]
        public FxTrailAtlasInstance TrailAtlasInstance1;

        [NonSerialized]
        public Vector4 UVDataLeft;
        [NonSerialized]
        public Vector4 UVDataRight;

        /// <summary>
        /// Gives usable defaults; a default struct would have a Width and FadeInTimeSpeed of zero.
        /// </summary>
        public static FxObjectEventTrailParams Create()
        {
            return new FxObjectEventTrailParams()
            {
                Width = 1.0f,
                FadeInTimeSpeed = 1000f
            };
        }

        /// <summary>
        /// Clears only TrailAtlasInstance and Viewport. Viewport1, TrailAtlasInstance1 and the UV
        /// data are all rewritten by the next InitTrailAtlasInstance.
        /// </summary>
        public void Reset()
        {
            TrailAtlasInstance = null;
            Viewport = null;
        }

        /// <summary>
        /// Reloads the atlas, resolves the main viewport and gets a trail atlas instance for it.
        /// The blend mode is Additive when the viewport name contains "add" and Lerp otherwise. The
        /// second slot uses its own viewport when ViewportName1 is set; otherwise it aliases the
        /// first, so both slots are always filled.
        /// </summary>
        public void InitTrailAtlasInstance(string AtlasUrl, string AtlasKey)
        {                      
            var atlas = Gfx.Inst.FxManager.GetAtlas(AtlasUrl);
            atlas.Reload();
            Viewport = Gfx.Inst.GetViewport(ViewportName);
            TrailAtlasInstance = Viewport.GetFxTrailAtlasInstance(AtlasUrl, atlas, ViewportName.IndexOf("add") >= 0 ? Gfx.AlphaBlend.Additive : Gfx.AlphaBlend.Lerp);
           
            if (ViewportName1!=null && ViewportName1!=string.Empty)
            {
                Viewport1 = Gfx.Inst.GetViewport(ViewportName1);
                 TrailAtlasInstance1 = Viewport1.GetFxTrailAtlasInstance(AtlasUrl, atlas, ViewportName1.IndexOf("add") >= 0 ? Gfx.AlphaBlend.Additive : Gfx.AlphaBlend.Lerp);
            }
            else
            {
                Viewport1 = Viewport;
                 TrailAtlasInstance1 = TrailAtlasInstance;
            }

            // Takes the UVs from sprite index 0 of the entry under AtlasKey. The left and right
            // vectors differ only in their first component, Vmin versus Vmax.
            GfxTextureAtlasInfo atlasInfo = TrailAtlasInstance.TextureAtlas.GetInfo(AtlasKey); 
            var spriteInfo = atlasInfo.GetInfo(0);

            UVDataLeft = new Vector4(spriteInfo.Vmin, spriteInfo.Umin, spriteInfo.Umax, 3f);
            UVDataRight = new Vector4(spriteInfo.Vmax, spriteInfo.Umin, spriteInfo.Umax, 3f);
        }
    }

    [Serializable]
    public struct FxObjectKeyframeParams
    {
        [Tooltip("Time (seconds)")]
        public float Time;
        [Tooltip("Size - width and height")]
        public Vector2 Size;
        [Tooltip("Rotation Angle (degrees)")]
        public float Angle;
        [Tooltip("Color")]
        public Color32 Color;
        public Vector3 Pos;

        /// <summary>
        /// Color is set to white because a default Color32 is (0,0,0,0), which is transparent
        /// black.
        /// </summary>
        public static FxObjectKeyframeParams Create()
        {
            return new FxObjectKeyframeParams()
            {                
                Color = Color32Utils.White
            };
        }
    }

    [Serializable]
    public struct FxObjectEventSpriteParams
    {
        /// <summary>
        /// Bit flags. The low three bits match AnimLoopType. FlagsToClearOnReset groups the bits
        /// that InitSpriteAtlasInstance derives from authored ranges. The loop bits are not in that
        /// group, so Reset keeps them.
        /// </summary>
        [Flags]
        public enum Flag
        {
            None = 0,            
            Once = 1 << 0,
            OnceStay = 1 << 1,
            Loop = 1 << 2,
            RandomOffset = 1 << 3,
            RandomScale = 1 << 4,
            RandomRotation = 1 << 5,
            RandomLifeTime = 1 << 6,
            ShieldEffect = 1 << 7,
            FlagsToClearOnReset = ShieldEffect | RandomLifeTime | RandomScale | RandomOffset | RandomRotation
        }

        /// <summary>
        /// Each value equals the Flag bit of the same name (1, 2 and 4).
        /// </summary>
        public enum AnimLoopType
        {            
            Once = Flag.Once,
            OnceStay = Flag.OnceStay,
            Loop = Flag.Loop
        }

         /// <summary>
         /// Clamp is an alias of Once; both are 0, so the two cannot be told apart at runtime.
         /// </summary>
         public enum KeyframeWrapType
         {
              Once,
              Loop,
              PingPong,
              Clamp = Once
         }

        /// <summary>
        /// Runtime only: built by InitSpriteAtlasInstance and partly cleared by Reset.
        /// </summary>
        [NonSerialized]
        public Flag Flags;

        public Vector2 OffsetRange;
        public float OffsetZ;
        [NonSerialized]
        public Vector2 OffsetRangeHalf;

        public float ScaleRangeStart;
        public float ScaleRange;
    
        public float RotationRange;
        [NonSerialized]
        public float RotationRangeHalf;

        public int GridX;
        public int GridY;
        public float AnimSpeed;

        public float LifeTime;
        public float LifeTimeRange;

        public bool Mirrored;
        public bool OffsetUVs;
        [NonSerialized]
        public Vector4[] UVs;

        public FxObjectKeyframeParams[] Keyframes;
        public KeyframeWrapType KeyframeWrap;
        [ViewportName]
        public string ViewportName;
        [ViewportName]
        public string ViewportName1;
        public AnimLoopType AnimType;

        public ParametricCurvesParams.CurveName FadeCurve;

        [NonSerialized]
        public GfxViewport Viewport;
        [NonSerialized]
        public GfxViewport Viewport1;
        [NonSerialized]
        public FxSpriteAtlasInstance SpriteAtlasInstance;
        [NonSerialized]
        public FxSpriteAtlasInstance SpriteAtlasInstance1;

        /// <summary>
        /// Defaults: a 1x1 grid, a scale range of 1 to 1 (no random scale), a lifetime of 1 and a
        /// once-through animation.
        /// </summary>
        public static FxObjectEventSpriteParams Create()
        {
            return new FxObjectEventSpriteParams()
            {
                Flags = Flag.None,
                ScaleRangeStart = 1,
                OffsetZ = 0,
                ScaleRange = 1,
                RotationRange = 0,
                RotationRangeHalf = 0,
                GridX = 1,
                GridY = 1,
                AnimSpeed = 1,
                LifeTime = 1,
                LifeTimeRange = 0,
                Mirrored = false,
                OffsetUVs = true,
                AnimType = AnimLoopType.Once,
                FadeCurve = ParametricCurvesParams.CurveName.None,
                KeyframeWrap = KeyframeWrapType.Once
            };
        }

        /// <summary>
        /// Undoes the field rewrites of InitSpriteAtlasInstance, but only if an atlas instance
        /// exists, which means init has run. For example, an authored RotationRange of 30 becomes
        /// half 0.5236 rad and full 1.047 rad during init, and Reset gives back 30 degrees. The
        /// sign of a negative authored rotation is not restored, because init stored its absolute
        /// value.
        /// </summary>
        public void Reset()
        {
            if (SpriteAtlasInstance != null)
            {
                if ((Flags & Flag.RandomScale) != 0)
                    ScaleRange += ScaleRangeStart;
                if ((Flags & Flag.RandomRotation) != 0)
                    RotationRange = RotationRangeHalf * Mathf.Rad2Deg;
                OffsetRange = OffsetRangeHalf;
            }
            // Clears the derived flags so the next init can recompute them from the restored
            // fields.
            Flags = Flags & ~Flag.FlagsToClearOnReset;
            SpriteAtlasInstance = null;
            Viewport = null;
            SpriteAtlasInstance1 = null;
            Viewport1 = null;
        }

        /// <summary>
        /// Must run on a struct whose authored fields are in their original form, meaning freshly
        /// loaded or after Reset. Otherwise the range rewrites below are applied a second time.
        /// </summary>
        public void InitSpriteAtlasInstance(string atlasUrl, string atlasKey)
        {
            var atlas = Gfx.Inst.FxManager.GetAtlas(atlasUrl);
            atlas.Reload();

            // Any value other than Loop or OnceStay, including Once, sets the Once bit.
            switch (AnimType)
            {
                case AnimLoopType.Loop: Flags |= Flag.Loop; break;
                case AnimLoopType.OnceStay: Flags |= Flag.OnceStay; break;
                default: Flags |= Flag.Once; break;
            }

            Viewport = Gfx.Inst.GetViewport(ViewportName);
            // The blend mode for each atlas instance is derived from its viewport's name.
            SpriteAtlasInstance = Viewport.GetFxSpriteAtlasInstance(atlasUrl, atlas, Gfx.AlphaBlendFromName(ViewportName));

            // With no second viewport name, slot 1 aliases slot 0.
            if (ViewportName1!=null && ViewportName1!=string.Empty)
            {
                Viewport1 = Gfx.Inst.GetViewport(ViewportName1);
                SpriteAtlasInstance1 = Viewport1.GetFxSpriteAtlasInstance(atlasUrl, atlas, Gfx.AlphaBlendFromName(ViewportName1));
            }
            else
            {
                Viewport1 = Viewport;
                SpriteAtlasInstance1 = SpriteAtlasInstance;
            }

            // A viewport whose name contains "shield" marks the sprite as a shield effect.
            if (ViewportName.IndexOf("shield") >= 0)
                Flags |= Flag.ShieldEffect;

            GfxTextureAtlasInfo atlasInfo = atlas.GetInfo(atlasKey);
            SpriteInfoParams spriteInfo = atlasInfo.GetInfo(0);

            // Gives the size of one grid cell in UV space. For example, U from 0.2 to 0.6 with
            // GridX 4 gives xw = 0.1.
            float xw = (spriteInfo.Umax - spriteInfo.Umin) / GridX;
            float yh = (spriteInfo.Vmax - spriteInfo.Vmin) / GridY;
            int baseUVcount = GridX * GridY;
            int initialTotalUVcount = baseUVcount * (this.Mirrored ? 2 : 1);

            UVs = new Vector4[initialTotalUVcount];
            int idx = 0;

            // Fills the frames in row-major order, so frame index = y * GridX + x. A 2x2 grid
            // yields cells (0,0), (1,0), (0,1), (1,1).
            for (int y = 0; y < GridY; y++)
            {
                for (int x = 0; x < GridX; x++)
                {
                    Vector4 uv = new Vector4(spriteInfo.Umin + x * xw, spriteInfo.Vmin + y * yh, spriteInfo.Umin + (x + 1) * xw, spriteInfo.Vmin + (y + 1) * yh);

                    //limit UVs bellow 1, to avoid weird gfx bugs when it sticks outside the atlas!
                    uv.x = MathUtils.Clamp(uv.x, 0.000001f, 0.99999f);
                    uv.y = MathUtils.Clamp(uv.y, 0.000001f, 0.99999f);
                    uv.z = MathUtils.Clamp(uv.z, 0.000001f, 0.99999f);
                    uv.w = MathUtils.Clamp(uv.w, 0.000001f, 0.99999f);

                    UVs[idx++] = uv;
                }
            }

            // Appends the base frames in reverse order with Umin and Umax swapped, so the second
            // half plays the flipped frames backwards. With 3 base frames, slots 3, 4 and 5 hold
            // mirrors of frames 2, 1 and 0.
            if (this.Mirrored)
            {
                int mirroredStartingIndex = baseUVcount;

                Vector4 originalUV;
                int writeIndex = mirroredStartingIndex;
                for (int i = mirroredStartingIndex - 1; i >= 0; i--)
                {
                    originalUV = UVs[i];
                    UVs[writeIndex] = new Vector4(originalUV.z, originalUV.y, originalUV.x, originalUV.w);
                    writeIndex++;
                }
                
            }

            if ((Flags & Flag.Once) != 0 && UVs.Length > 1 /*don't override time settings for single picture for Stay animation type*/)
            {
                // The lifetime becomes the time needed to show every frame once. For example, 8
                // frames at AnimSpeed 16 gives 0.5. An AnimSpeed of 0 gives float infinity rather
                // than an exception.
                LifeTime = UVs.Length / AnimSpeed;
            }

            // A spread above 0.05 turns on random scale, and ScaleRange is stored as the span
            // above the start. For example, start 0.8 and range 1.2 give a span of 0.4. Reset adds
            // the start back.
            if ((this.ScaleRange - this.ScaleRangeStart) > 0.05f)
            {
                Flags |= Flag.RandomScale;
                this.ScaleRange -= this.ScaleRangeStart;
            }

            if (LifeTimeRange > 0.05f)
            {
                Flags |= Flag.RandomLifeTime;
            }

            // Keeps the authored offset as the half range and doubles it into the full width; for
            // example, 10 becomes half 10 and range 20. Only a half greater than 0.01 turns on
            // random offset.
            OffsetRangeHalf.x = OffsetRange.x;
            OffsetRange.x = OffsetRangeHalf.x * 2f;
            if (OffsetRangeHalf.x > 0.01f)
            {
                Flags |= Flag.RandomOffset;
            }

            OffsetRangeHalf.y = OffsetRange.y;
            OffsetRange.y = OffsetRangeHalf.y * 2f;
            if (OffsetRangeHalf.y > 0.01f)
            {
                Flags |= Flag.RandomOffset;
            }

            // A rotation range above 1 degree becomes radians: half = |authored| and the full
            // range is twice that. At 1 degree or below, RotationRange is left unchanged and the
            // half holds the absolute value in degrees.
            RotationRangeHalf = System.Math.Abs(RotationRange);
            if (RotationRangeHalf > 1.0f)
            {
                Flags |= Flag.RandomRotation;
                RotationRangeHalf = MathUtils.ToRadians(RotationRangeHalf);
                RotationRange = RotationRangeHalf * 2;
            }
        }

        /// <summary>
        /// Converts keyframe angles from degrees to radians in place, and only in play mode, so the
        /// editor keeps degrees. Each call converts again, so it must run once per play session.
        /// </summary>
        public void Init()
        {
            if (Application.isPlaying)
            {
                for (int i = 0; i < Keyframes.Length; i++)
                    Keyframes[i].Angle *= (float)Math.PI / 180.0f;
            }
        }
    }

    [Serializable]
    public struct FxObjectEventCameraShakeParams
    {
        public float Intensity;
        public float Decay;

        /// <summary>
        /// Returns the struct with both Intensity and Decay at zero.
        /// </summary>
        public static FxObjectEventCameraShakeParams Create()
        {
            return new FxObjectEventCameraShakeParams()
            {
            };
        }
    }

    [Serializable]
    public struct FxObjectEventTimeAdjustParams
    {
        public float NewTimeStart;
        public float NewTimeEnd;

        /// <summary>
        /// Returns both times at zero.
        /// </summary>
        public static FxObjectEventTimeAdjustParams Create()
        {
            return new FxObjectEventTimeAdjustParams()
            {
            };
        }
    }

    [Serializable]
    public struct FxObjectEventBoidActionParams
    {
        [UnityEngine.Tooltip("Maximum travel velocity for a boid")]
        public float MaxVelocity;
        [UnityEngine.Tooltip("Factor for following rule (usually 0-1 range)")]
        public float FollowFactor;

        [UnityEngine.Tooltip("Factor for boids maintaining separation from each other (usually 0-1 range)")]
        public float SeparationFactor;
        [UnityEngine.Tooltip("Distance for boids to separate by")]
        public float SeparationRadius;

        [UnityEngine.Tooltip("Factor for boids facing same direction (usually 0-1 range, can be negative to make them move in more random directions)")]
        public float AlignmentFactor;
        [UnityEngine.Tooltip("Radius inside which boid tries to align its velocity with other boids (usually 0-1000 range)")]
        public float AlignmentRadius;

        [UnityEngine.Tooltip("Factor for boids placament in an orbit around target (usually 0-100 range)")]
        public float OrbitFormationFactor;
        [UnityEngine.Tooltip("Radius of orbit (usually 0-1000 range)")]
        public float OrbitRadius;
        [UnityEngine.Tooltip("Width of radius, extends outside (usually 0-1000 range)")]
        public float OrbitSpread;
        [UnityEngine.Tooltip("Per second change of radius (usually -100-1000 range)")]
        public float OrbitRadiusVelocity;
        [UnityEngine.Tooltip("Smallest radius - used when it changes using velocity (usually 0-1000 range)")]
        public float OrbitRadiusMin;

        [UnityEngine.HideInInspector]
        public float SeparationRadiusSquared;
        [UnityEngine.HideInInspector]
        public float AlignmentRadiusSquared;

        [UnityEngine.HideInInspector]
        public float OrbitFormationLerpFactor;
        [UnityEngine.HideInInspector]
        public float OrbitRadiusAnimated;
        [UnityEngine.HideInInspector]
        public float ActiveTime;

        public float FxIntensity;

        /// <summary>
        /// Accumulates the active time and grows or shrinks the orbit radius linearly, never going
        /// below OrbitRadiusMin. For example, radius 500, velocity -100 and min 200 give 200 after
        /// 4 s, because 100 is below the minimum.
        /// </summary>
        public void Update(float dt)
        {
            ActiveTime += dt;
            OrbitRadiusAnimated = UnityEngine.Mathf.Max(OrbitRadius + ActiveTime * OrbitRadiusVelocity, OrbitRadiusMin);
        }

        /// <summary>
        /// Restarts the clock, so OrbitRadiusAnimated starts again from OrbitRadius on the next
        /// Update.
        /// </summary>
        public void Activate()
        {
            ActiveTime = 0;
        }

        /// <summary>
        /// Writes a blend of a and b into this struct. AlignmentRadius and the runtime fields
        /// ActiveTime and OrbitRadiusAnimated are not blended and keep their current values.
        /// </summary>
        public void Lerp(FxObjectEventBoidActionParams a, FxObjectEventBoidActionParams b, float t)
        {
            FxIntensity = UnityEngine.Mathf.Lerp(a.FxIntensity, b.FxIntensity, t);
            MaxVelocity = UnityEngine.Mathf.Lerp(a.MaxVelocity, b.MaxVelocity, t);
            FollowFactor = UnityEngine.Mathf.Lerp(a.FollowFactor, b.FollowFactor, t);
            SeparationFactor = UnityEngine.Mathf.Lerp(a.SeparationFactor, b.SeparationFactor, t);
            SeparationRadius = UnityEngine.Mathf.Lerp(a.SeparationRadius, b.SeparationRadius, t);
            AlignmentFactor = UnityEngine.Mathf.Lerp(a.AlignmentFactor, b.AlignmentFactor, t);
            OrbitFormationFactor = UnityEngine.Mathf.Lerp(a.OrbitFormationFactor, b.OrbitFormationFactor, t);
            OrbitRadius = UnityEngine.Mathf.Lerp(a.OrbitRadius, b.OrbitRadius, t);
            OrbitSpread = UnityEngine.Mathf.Lerp(a.OrbitSpread, b.OrbitSpread, t);
            OrbitRadiusVelocity = UnityEngine.Mathf.Lerp(a.OrbitRadiusVelocity, b.OrbitRadiusVelocity, t);
            OrbitRadiusMin = UnityEngine.Mathf.Lerp(a.OrbitRadiusMin, b.OrbitRadiusMin, t);

            // The squared radii are recomputed from the values that hold after the blend.
            SeparationRadiusSquared = SeparationRadius * SeparationRadius;
            AlignmentRadiusSquared = AlignmentRadius * AlignmentRadius;

            // Each side counts as fully in orbit formation when its factor is above 0.0001. For
            // example, a factor of 0 on a and 50 on b at t = 0.25 gives 0.25.
            float w0 = (a.OrbitFormationFactor > 0.0001f) ? 1f : 0;
            float w1 = (b.OrbitFormationFactor > 0.0001f) ? 1f : 0;
            OrbitFormationLerpFactor = UnityEngine.Mathf.Lerp(w0, w1, t);
        }
    }

    [Serializable]
    public struct GangProjectile
    {
        [FxObjectName]
        public string FxProjectileName;
        public float FxProjectileFrequency;
        public float FxProjectileSpeed;
        public float TargetRadius;
        public string FxDeath;

        /// <summary>
        /// Sets the numeric defaults only; FxProjectileName and FxDeath are left untouched.
        /// </summary>
        public void Init()
        {
            FxProjectileFrequency = 1.0f;
            FxProjectileSpeed = 10.0f;
            TargetRadius = 1.0f;
        }
    }

    [Serializable]
    public struct FxObjectEventSwarmParams
    {
        public GangCore Core;
        public GangProjectile Projectile;
        public float SimulationSpeed;
        public float SimulationReactionSpeed;
        public float FollowRotationSpeed;
        public float ParentOffsetRadius;

        public static FxObjectEventSwarmParams Create()
        {
            var swarm = new FxObjectEventSwarmParams();

            swarm.SimulationSpeed = 100.0f;
            swarm.SimulationReactionSpeed = 10.0f;
            swarm.FollowRotationSpeed = 1.0f;
            swarm.ParentOffsetRadius = 1.0f;
            // Init is called on the field itself, so the defaults land in swarm rather than in a
            // copy.
            swarm.Projectile.Init();
            return swarm;
        }
    }

    [Serializable]
    public struct FxObjectEventBoidParams
    {
        public GangCore Core;
        public GangProjectile Projectile;
        public FxObjectEventBoidActionParams Move;
        public FxObjectEventBoidActionParams Attack;
        public FxObjectEventBoidActionParams Idle;

        /// <summary>
        /// Returns all-zero Move, Attack and Idle action sets.
        /// </summary>
        public static FxObjectEventBoidParams Create()
        {
            return new FxObjectEventBoidParams()
            {
            };
        }
    }

}
