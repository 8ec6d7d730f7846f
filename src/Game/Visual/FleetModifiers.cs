/*
 * Keeps the status effects attached to one fleet, keyed by modifier name and created from a fixed
 * set of placement parameters. EffectsStart creates the effects for a modifier name once; RenderFX
 * must be called each frame to move them to the fleet position and expire timed ones;
 * EffectsDispose or Dispose releases them through the graphics FxManager. Each FxInstance records
 * an effect id with its offset, dimensions and remaining duration.
 */
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;


namespace Game.Visual
{
    internal class FleetModifiers : Disposable
    {
        /// <summary>
        /// Placement list searched by state name in EffectsStart; null turns EffectsStart into a
        /// no-op.
        /// </summary>
        public FxPlacementParams[] mStatusFxPlacements = null;
        List<FxInstance> mEffects = new List<FxInstance>();

        public FleetModifiers(FxPlacementParams[] placements)
        {
            mStatusFxPlacements = placements;
        }

        public override void Dispose()
        {
            // Releases the effects first, while the list still exists, then drops both references.
            EffectsDispose();
            mEffects = null;
            mStatusFxPlacements = null;
        }

        /// <summary>
        /// Disposes each effect in the FxManager and empties the list, so new effects can be
        /// started afterwards; does nothing once the list has been nulled by Dispose.
        /// </summary>
        public void EffectsDispose()
        {
            if (mEffects == null)
            {
                return;
            }
            FxManager fxMan = Singleton<Lib.Engine.Graphics.Gfx>.Inst.FxManager;
            foreach (FxInstance ce in mEffects)
            {
                fxMan.DisposeFxObjectInternalId(ce.Id);
            }
            mEffects.Clear();
        }

        bool IsActive(string modifier)
        {
            foreach (FxInstance ce in mEffects)
            {
                if (ce.modifier == modifier) return true;
            }
            return false;
        }

        FxInstance GetModifier(string modifier)
        {
            foreach (FxInstance ce in mEffects)
            {
                if (ce.modifier == modifier) return ce;
            }
            return null;
        }

        /// <summary>
        /// Starts the countdown for effects created with autoStart false; effects already started
        /// are unaffected in practice.
        /// </summary>
        public void StartModifiers()
        {
            foreach (FxInstance ce in mEffects)
            {
                ce.IsStarted = true;
            }
        }

        /// <summary>
        /// A modifier already present is left alone, so repeated calls neither restart nor extend
        /// its duration; otherwise every placement whose State matches gets its own effect, so one
        /// name can yield several instances. Duration 0 means the effect never expires.
        /// </summary>
        public void EffectsStart(string modifier, uint duration, bool autoStart = true)
        {
            if (mStatusFxPlacements != null)
            {
                Lib.Engine.Graphics.Fx.FxManager fxMan = Singleton<Lib.Engine.Graphics.Gfx>.Inst.FxManager;

                FxInstance mod = null;

                mod = GetModifier(modifier); // find if we already have this modifier

                if (mod == null) // not found, then lets create it
                {

                    foreach (FxPlacementParams fxPlace in mStatusFxPlacements)
                    {
                        if (fxPlace.State == modifier)
                        {
                            uint fxId = fxMan.CreateFxObjectInternal(fxPlace.Fx, fxPlace.Offset.x, fxPlace.Offset.y);

                            // An id of 0 means the FxManager did not create the object, and it is
                            // not tracked.
                            if (fxId != 0)
                            {
                                mEffects.Add(new FxInstance(fxId, modifier, fxPlace.Dimension.x, fxPlace.Dimension.y, fxPlace.Offset.x, fxPlace.Offset.y, (float)duration, autoStart));
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Updates positions first and collects expired effects, removing them only after the loop
        /// so the indices stay valid while iterating.
        /// </summary>
        public void RenderFX(float posX, float posY, float posZ)
        {
            int count = mEffects.Count;
            List<FxInstance> DisposeList = new List<FxInstance>();
            for (int j = 0; j < count; j++)
            {
                mEffects[j].Update(posX, posY, posZ, count, j);

                if (!mEffects[j].isInfinite)
                {
                    if (mEffects[j].IsStarted)
                    {
                        // Duration counts down by the scaled frame time only once started; an
                        // effect with 0.5 left and a 0.6 step reaches -0.1 and is disposed this
                        // frame.
                        mEffects[j].Duration -= Lib.Core.Utils.TimeManager.GetDtScaled();
                        if (mEffects[j].Duration < 0)
                        {
                            DisposeList.Add(mEffects[j]);
                        }
                    }
                }
            }

            for (int i = 0; i < DisposeList.Count; i++)
            {
                Singleton<Lib.Engine.Graphics.Gfx>.Inst.FxManager.DisposeFxObjectInternalId(DisposeList[i].Id);
                mEffects.Remove(DisposeList[i]);
            }

            DisposeList.Clear();
            DisposeList = null;

        }

        /// <summary>
        /// Holds the manager reference so Update can look up its object by id each frame.
        /// </summary>
        public class FxInstance : Lib.Core.SyviTia
        {
            private FxManager fxmanager;
            public uint Id;
            public float DimensionX;
            public float DimensionY;
            public float OffsetX;
            public float OffsetY;
            public string modifier;
            public bool isInfinite;
            public float Duration;
            public bool IsStarted;

            public FxInstance(uint id, string mod, float dimx, float dimy, float offx, float offy, float dur, bool autoStart = true)
            {
                Id = id;
                DimensionX = dimx;
                DimensionY = dimy;
                OffsetX = offx;
                OffsetY = offy;
                modifier = mod;
                fxmanager = Singleton<global::Lib.Engine.Graphics.Gfx>.Inst.FxManager;
                this.Duration = dur;
                // A zero duration marks the effect as infinite, so RenderFX never counts it down.
                isInfinite = dur == 0;
                IsStarted = autoStart;
            }

            public void Update(float posX, float posY, float posZ, int count, int index)
            {
                // If the object is no longer in the manager, the update is skipped silently.
                FxObject obj = fxmanager.GetFxObjectInternalId(Id);
                if (obj != null)
                {
                    // The placement offset is subtracted from the fleet position; posZ -1 leaves
                    // the object's depth as it is.
                    obj.PosY = posY - OffsetY;
                    obj.PosX = (posX - OffsetX);
                    if (posZ != -1)
                    {
                        obj.PosZ = posZ;
                    }
                }
            }
        }

    }
}
