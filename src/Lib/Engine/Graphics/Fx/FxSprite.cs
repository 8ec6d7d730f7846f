/*
 * A single sprite spawned by an FxObject event. Init binds it to its owner and event params,
 * registers it with the params' atlas instance (the second instance when the owner uses viewport
 * 1), and rolls its random offset, scale, rotation and lifetime multiplier. ApplyParamsChanges
 * swaps in edited params and rerolls those values only when a field that feeds them changed.
 * Dispose only sets Dead; the owner's CleanDeadSprites drops sprites carrying that flag.
 */
using System;
using Lib.Core;
using Game.Params;
using UnityEngine;
using Lib.Core.Utils;

namespace Lib.Engine.Graphics.Fx
{
    public class FxSprite : SyviTia
    {
        [Flags]
        public enum Flag
        {
            None                      = 0x00,
            Dead                      = 0x01
        }

        public FxObjectEventParams  Params;
        public Flag                 Flags;
        public FxObject             FxObject { get; private set; }
        /// <summary>
        /// Manager time at spawn. Lens flares move it back to change the sprite's apparent age.
        /// </summary>
        public float                BirthTime;
        public float                LifeTime;
        /// <summary>
        /// At most 1 when the range is non-negative. For example, LifeTime 1, LifeTimeRange 1 and a
        /// random 0.5 give 1 / 1.5 ≈ 0.67.
        /// </summary>
        public float                LifeTimeMultiplier;
        public float                OffsetX;
        public float                OffsetY;
        public float                OffsetZ;
        public float                Scale;
        public float                Rotation;

        /// <summary>
        /// Current random values are kept unless an offset, scale, rotation or lifetime field
        /// differs. Otherwise only the params reference changes and the atlas instance is ensured.
        /// </summary>
        public void ApplyParamsChanges(FxObjectEventParams newSpriteParam)
        {
            InitSpriteAtlasInstance(newSpriteParam);

            bool recalculateValues = Params.SpriteData.OffsetRange != newSpriteParam.SpriteData.OffsetRange ||
                                     Params.SpriteData.OffsetZ != newSpriteParam.SpriteData.OffsetZ ||
                                     Params.SpriteData.ScaleRange != newSpriteParam.SpriteData.ScaleRange ||
                                     Params.SpriteData.ScaleRangeStart != newSpriteParam.SpriteData.ScaleRangeStart ||
                                     Params.SpriteData.RotationRange != newSpriteParam.SpriteData.RotationRange ||
                                     Params.SpriteData.LifeTime != newSpriteParam.SpriteData.LifeTime ||
                                     Params.SpriteData.LifeTimeRange != newSpriteParam.SpriteData.LifeTimeRange;


            this.Params = newSpriteParam;

            if (recalculateValues)
            {
                InitFromParams();
            }
        }

        /// <summary>
        /// Creates the atlas instance on the shared sprite params the first time any sprite uses
        /// them.
        /// </summary>
        private void InitSpriteAtlasInstance(FxObjectEventParams p)
        {
            if (p.SpriteData.SpriteAtlasInstance == null)
            {
                p.SpriteData.InitSpriteAtlasInstance(p.AtlasUrl, p.AtlasKey);
            }
        }

        /// <summary>
        /// Rolls each random value uniformly and centres it by subtracting the half-range. For
        /// example, OffsetRange.x 20 with half 10 gives OffsetX between -10 and 10. Without the
        /// matching flag, each value takes its neutral default.
        /// </summary>
        private void InitFromParams()
        {
            LifeTime = Params.SpriteData.LifeTime;
            OffsetZ = Params.SpriteData.OffsetZ;

            FxObjectEventSpriteParams.Flag spriteFlags = Params.SpriteData.Flags;

            if ((spriteFlags & FxObjectEventSpriteParams.Flag.RandomOffset) != 0)
            {
                OffsetX = UnityEngine.Random.value * Params.SpriteData.OffsetRange.x - Params.SpriteData.OffsetRangeHalf.x;
                OffsetY = UnityEngine.Random.value * Params.SpriteData.OffsetRange.y - Params.SpriteData.OffsetRangeHalf.y;
            }
            else
            {
                OffsetX = 0;
                OffsetY = 0;
            }

            if ((spriteFlags & FxObjectEventSpriteParams.Flag.RandomScale) != 0)
            {
                Scale = UnityEngine.Random.value * Params.SpriteData.ScaleRange + Params.SpriteData.ScaleRangeStart;
            }
            else
            {
                Scale = 1.0f;
            }

            if ((spriteFlags & FxObjectEventSpriteParams.Flag.RandomRotation) != 0)
            {
                Rotation = UnityEngine.Random.value * Params.SpriteData.RotationRange - Params.SpriteData.RotationRangeHalf;
            }
            else
            {
                Rotation = 0;
            }

            if ((spriteFlags & FxObjectEventSpriteParams.Flag.RandomLifeTime) != 0)
            {
                LifeTimeMultiplier = Params.SpriteData.LifeTime / (Params.SpriteData.LifeTime + UnityEngine.Random.value * Params.SpriteData.LifeTimeRange);
            }
            else
            {
                LifeTimeMultiplier = 1.0f;
            }
        }

        public void Init(FxObject fxObject, FxObjectEventParams param)
        {
            Params = param;
            Flags = Flag.None;

            FxObject = fxObject;
            BirthTime = FxManager.Time;

            InitSpriteAtlasInstance(Params);

            if ((fxObject.Flags & FxObject.Flag.UseViewport1) != 0)
            {
                Params.SpriteData.SpriteAtlasInstance1.AddSprite(this);
            }
            else
            {
                Params.SpriteData.SpriteAtlasInstance.AddSprite(this);
            }

            InitFromParams();
        }

        /// <summary>
        /// Only flags the sprite. The owning object removes it in CleanDeadSprites.
        /// </summary>
        public void Dispose()
        {
            Flags |= Flag.Dead;
        }
    }
}
