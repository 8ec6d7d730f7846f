/*
 * Shows visual effects for active status modifiers above an entity, laid out side by side in a
 * row. Placements map a modifier name, matched against ActionState, to an fx resource, offsets and
 * dimensions. EffectsUpdate creates the fx objects on the first nonzero percent, drives their
 * sequencer time on later calls, and disposes them when percent is zero. RenderFX then positions
 * every live FxInstance in list order, so the list order sets the slot order. Each FxInstance
 * keeps only its FxManager id and looks the object up on every call, skipping the work when the
 * lookup returns null.
 */
using System.Collections.Generic;
using Lib.Engine.Graphics.Fx;
using Game.Descriptor;
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core;
using Lib.Engine.Graphics;

namespace Game.Visual
{

    internal class StatusEffects : Disposable
   
    {
        /// <summary>
        /// One created fx object, tracked by id, together with its placement sizes and its creation
        /// time, which drives a one-second entry animation.
        /// </summary>
        public class FxInstance : SyviTia
        {
            public uint Id;

            public float DimensionX;

            public float DimensionY;

            public float OffsetX;

            public float OffsetY;

            public string modifier;

            private FxManager fxmanager;

            public float startIntencity;

            /// <summary>
            /// UTC wall-clock milliseconds at creation; the entry animation is timed from this, not
            /// from game time.
            /// </summary>
            public long startTime;

            /// <summary>
            /// Starting upward offset, which shrinks to 0 over the first second.
            /// </summary>
            private float starty;

            public FxInstance(uint id, string mod, float dimx, float dimy, float offx, float offy)
            {
                Id = id;
                DimensionX = dimx;
                DimensionY = dimy;
                OffsetX = offx;
                OffsetY = offy;
                modifier = mod;
                fxmanager = Gfx.Inst.FxManager;
                // Baseline intensity, read before the flags change; the entry animation starts at
                // five times this value.
                startIntencity = fxmanager.GetFxObjectInternalId(Id).Intensity;
                startTime = OSTime.GetUTCTimeMilli();
                starty = 70f;
                FxObject visualFXById = fxmanager.GetFxObjectInternalId(Id);
                // The flags are set once here; UpdateTime later writes SequencerTime directly.
                visualFXById.Flags |= Lib.Engine.Graphics.Fx.FxObject.Flag.UserSequencerTime;
                visualFXById.Flags |= Lib.Engine.Graphics.Fx.FxObject.Flag.SpriteUseObjectTime;
            }

            /// <summary>
            /// Slot example: count 3, DimensionX 20, posX 100 gives rowWidth 60, and index 1 sits
            /// at 100 - 30 + 20 + 2 = 92. Each index adds a 2-unit gap. For the first 1000 ms,
            /// intensity falls from 5x to 1x, the offset drops from 70, and x slides from posX to
            /// the slot. A posZ of -1 leaves the depth untouched.
            /// </summary>
            public void Update(float posX, float posY, float posZ, int count, int index)
            {
                FxObject visualFXById = fxmanager.GetFxObjectInternalId(Id);
                if (visualFXById != null)
                {
                    float rowWidth = DimensionX * count;
                    float slotX = posX - rowWidth / 2f + index * DimensionX + index * 2;
                    float elapsedMs = OSTime.GetUTCTimeMilli() - startTime;
                    if (elapsedMs < 1000f)
                    {
                        float progress = elapsedMs / 1000f;
                        visualFXById.Intensity = Mathf.Lerp(startIntencity * 5f, startIntencity, progress);
                        float dropOffset = Mathf.Lerp(starty, 0f, progress);
                        visualFXById.PosY = posY - DimensionY - dropOffset - OffsetY;
                        visualFXById.PosX = Mathf.Lerp(posX, slotX, progress);

                        if (posZ != -1f)
                        {
                            visualFXById.PosZ = posZ;
                        }
                    }
                    else
                    {
                        visualFXById.PosY = posY - DimensionY - OffsetY;
                        visualFXById.PosX = slotX - OffsetX;
                        if (posZ != -1f)
                        {
                            visualFXById.PosZ = posZ;
                        }
                    }
                }
            }

            public void UpdateTime(float percent)
            {
                FxObject visualFXById = fxmanager.GetFxObjectInternalId(Id);
                if (visualFXById != null)
                {
                    // Near-complete percent pins the time to 0; otherwise time runs backward as
                    // percent rises, e.g. percent 0.25 with TotalLiveTime 4 gives 3.
                    if (percent > 0.999)
                    {
                        visualFXById.SequencerTime = 0f;
                        return;
                    }

                    visualFXById.SequencerTime = visualFXById.TotalLiveTime * (1 - percent);
                }
            }
        }

        /// <summary>
        /// Null after Dispose, which turns EffectsUpdate into a no-op.
        /// </summary>
        public FxPlacementDescr[] mStatusFxPlacements;

        private List<FxInstance> mEffects = new List<FxInstance>();

        public StatusEffects(FxPlacementDescr[] placements)
        {
            mStatusFxPlacements = placements;
        }

        /// <summary>
        /// Flattens the offset and dimension vectors of each param into separate x and y fields.
        /// </summary>
        public StatusEffects(List<global::Game.Params.FxPlacementStatusParam> StatusFxPlacements)
        {

            mStatusFxPlacements = new FxPlacementDescr[StatusFxPlacements.Count];
            for (int i = 0; i < StatusFxPlacements.Count; i++)
            {
                FxPlacementDescr fx = new FxPlacementDescr();
                fx.ActionState = StatusFxPlacements[i].ActionState;
                fx.Fx = StatusFxPlacements[i].Fx;
                fx.OffsetX = StatusFxPlacements[i].Offset.x;
                fx.OffsetY = StatusFxPlacements[i].Offset.y;
                fx.DimensionX = StatusFxPlacements[i].Dimension.x;
                fx.DimensionY = StatusFxPlacements[i].Dimension.y;
                mStatusFxPlacements[i] = fx;
            }
        }

        /// <summary>
        /// RenderFX reads mEffects without a null check, so it must not be called after Dispose.
        /// </summary>
        public override void Dispose()
        {
            EffectsDispose();
            this.mEffects = null;
            mStatusFxPlacements = null;
        }

        public void EffectsDispose()
        {
            if (this.mEffects != null)
            {
                FxManager fxmanager = Gfx.Inst.FxManager;
                foreach (FxInstance item in this.mEffects)
                {
                    fxmanager.DisposeFxObjectInternalId(item.Id);
                }
            }
        }

        private bool IsActive(string modifier)
        {
            foreach (FxInstance effect in this.mEffects)
            {
                if (effect.modifier == modifier)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first instance with this modifier, or null.
        /// </summary>
        private FxInstance GetModifier(string modifier)
        {
            foreach (FxInstance effect in this.mEffects)
            {
                if (effect.modifier == modifier)
                {
                    return effect;
                }
            }
            return null;
        }

        /// <summary>
        /// A nonzero percent creates one instance per placement whose ActionState matches, so one
        /// modifier can own several instances. An id of 0 means creation failed and nothing is
        /// added. The creating call does not apply UpdateTime; later calls update every instance
        /// with that modifier. If no placement matches, nothing is created and the next call tries
        /// again. A percent of 0 disposes and removes that modifier's instances.
        /// </summary>
        public void EffectsUpdate(string modifier, float percent)
        {
            if (this.mStatusFxPlacements != null)
            {
                FxManager fxmanager = Gfx.Inst.FxManager;
                if (percent != 0f)
                {
                    FxInstance existing = GetModifier(modifier);
                    if (existing == null)
                    {
                        foreach (FxPlacementDescr fxPlacementDescr in mStatusFxPlacements)
                        {
                            if (fxPlacementDescr.ActionState == modifier)
                            {
                                uint fxId = fxmanager.CreateFxObjectInternal(fxPlacementDescr.Fx, fxPlacementDescr.OffsetX, fxPlacementDescr.OffsetY);
                                if (fxId != 0)
                                {
                                    mEffects.Add(new FxInstance(fxId, modifier, fxPlacementDescr.DimensionX, fxPlacementDescr.DimensionY, fxPlacementDescr.OffsetX, fxPlacementDescr.OffsetY));
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (FxInstance effect in this.mEffects)
                        {
                            if (effect.modifier == modifier)
                            {
                                effect.UpdateTime(percent);
                            }
                        }
                    }
                }
                else
                {
                    if (this.mEffects == null)
                    {
                        return;
                    }
                    // Builds a new list rather than removing while enumerating, which keeps the
                    // order of the remaining slots.
                    List<FxInstance> remaining = new List<FxInstance>();
                    foreach (FxInstance effect in this.mEffects)
                    {
                        if (effect.modifier == modifier)
                        {
                            fxmanager.DisposeFxObjectInternalId(effect.Id);
                        }
                        else
                        {
                            remaining.Add(effect);
                        }
                    }
                    this.mEffects = remaining;
                }
            }
        }

        public void RenderFX(float posX, float posY, float posZ = 0f)
        {
            // The count is passed in so each instance can compute the row width and centre it on
            // posX.
            int count = this.mEffects.Count;
            for (int i = 0; i < count; i++)
            {
                this.mEffects[i].Update(posX, posY, posZ, count, i);
            }
        }
    }
}
