/*
 * Runs one pooled visual effect. The object moves by a straight velocity, along a Hermite path, or
 * with its parent's position. A time-sorted event list in its shared params spawns sprites, child
 * effects, trails, gangs, particle systems and camera shakes as the sequencer clock passes their
 * times. Reset binds the params and resets most per-instance fields, Init or
 * InitFromProjectileState place it, and Update runs every frame. When TimeToLive runs out without
 * UserSequencerTime, the object marks itself Dead and may spawn a Hit or Miss effect. Dispose
 * returns the path, trail and particle system to FxManager's static pools and hands the sprites to
 * the manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Math;
using Lib.Core.Utils;
using Game.Params;
using Lib.Engine.Audio;
using Game;

namespace Lib.Engine.Graphics.Fx
{
    public class FxObject : SyviTia
    {
        /// <summary>
        /// Bit flags. Reset takes the starting set from the params. The two death-type bits decide
        /// which follow-up effect Update spawns when the object expires.
        /// </summary>
        [Flags]
        public enum Flag
        {
            None                  = 0x00,
            Dead                  = 0x01,
            LensFlare             = 0x02,
            DeathTypeHit          = 0x04,
            DeathTypeDistance     = 0x08,
            UseViewport1          = 0x10,
            TargetShielded        = 0x20,
            TargetShip            = 0x40,

            SpriteUseObjectTime   = 0x80,
            HasDeadSprites        = 0x100,
            /// <summary>
            /// When the parent disappears, Update sets Intensity back to 1 and detaches this child
            /// instead of forcing it to expire.
            /// </summary>
            ShowWhenParentDead    = 0x200,
            /// <summary>
            /// Update copies the parent's position every frame instead of moving along a path or
            /// velocity.
            /// </summary>
            TrackParentPosition   = 0x400,
            /// <summary>
            /// While set, SequencerTime does not advance by dt and the object never dies from
            /// TimeToLive reaching zero, so outside code drives the clock.
            /// </summary>
            UserSequencerTime     = 0x800,

            /// <summary>
            /// Mask of both death-type bits. It is cleared before exactly one bit is set, and
            /// Update tests it to decide whether any follow-up effect is spawned.
            /// </summary>
            DeathTypeCustom       = DeathTypeHit | DeathTypeDistance,
            /// <summary>
            /// Same value as TargetShielded, the bit copied onto spawned children and onto hit or
            /// miss effects.
            /// </summary>
            FlagsPassedToFxObjects = TargetShielded,
        }

        public Flag                             Flags;
        public bool                             InViewFrustum;
        public float                            PosX;
        public float                            PosY;
        public float                            PosZ;
        /// <summary>
        /// Velocity in world units per second while there is no path, since position advances by
        /// Dir times the step. With a path it holds the last frame's displacement.
        /// </summary>
        public float                            DirX;
        public float                            DirY;
        /// <summary>
        /// Seconds left, counted down and clamped at zero in Update. TotalLiveTime keeps the
        /// starting span so the path parameter 1 - TimeToLive/TotalLiveTime runs from 0 to 1.
        /// </summary>
        public float                            TimeToLive;
        public float                            TotalLiveTime;
        /// <summary>
        /// Clock for the event list. An event fires when its Time falls in [SequencerTime,
        /// SequencerTime + dt).
        /// </summary>
        public float                            SequencerTime;
        public List<FxSprite>                   Sprites = new List<FxSprite>();
        /// <summary>
        /// Static scratch list that CleanDeadSprites swaps with Sprites, so compacting allocates no
        /// new list.
        /// </summary>
        static List<FxSprite>                   mTempSpriteList = new List<FxSprite>();
        public uint                             Id;
        /// <summary>
        /// Key for GetFxObjectInternalId. Children store it in ParentInternalId, where 0 means no
        /// parent.
        /// </summary>
        public uint                             InternalId;
        public uint                             ParentInternalId;
        public FxTrail                          Trail;
        public FxGang                           Gang;
        public FxUnityParticleSystem            UnityParticleSystem;
        /// <summary>
        /// Fractional accumulator for world-event emission. Each whole unit spawns one sprite and
        /// the remainder carries into the next frame.
        /// </summary>
        public float                            EmissionRate;
        /// <summary>
        /// World-event emission only runs while this is above 0.001. Lens flares copy it from their
        /// parent.
        /// </summary>
        public float                            Intensity;
        public Hermite2d                        mPath = null;
        public FxObjectDescrParams              Params { get { return mParams; } }
        protected FxObjectDescrParams           mParams;
        /// <summary>
        /// When positive, the hit or miss effect spawned on death gets Intensity = ModAoESize *
        /// 0.05.
        /// </summary>
        public float                            ModAoESize;
        private SoundObject                     mFlyingSound;
        /// <summary>
        /// Index of the first entry in mParams.Events not yet passed, so each frame's scan starts
        /// there. Reset and a TimeAdjust event set it back to 0.
        /// </summary>
        private int                             mNextEventToProcessIndex;

        /// <summary>
        /// Starts the flying sound at the object's position when valid params exist. The two OnPlay
        /// callbacks store the started sound and move it to the current position.
        /// </summary>
        public void PlayFlyingSound()
        {
            if (mParams.SoundInitParams_Flying != null && mParams.SoundInitParams_Flying.IsValid)
            {
                mParams.SoundInitParams_Flying.SetPos(new Vector3(PosX, PosY, 0.0f));
                // The params are shared by every object of this type, so only this object's
                // callbacks are left on them for the sound that this call starts.
                mParams.SoundInitParams_Flying.OnPlay.Clear();
                mParams.SoundInitParams_Flying.OnPlay.Add(OnFlyingSoundPlayed);
                mParams.SoundInitParams_Flying.OnPlay.Add(OnFlyingSoundPosChanged);
                AudioEngine.Inst.Play(mParams.SoundInitParams_Flying);
            }
        }

        /// <summary>
        /// Audio callback that receives the newly started sound. It stops any previous flying sound
        /// so only one plays, then keeps the new one. Called with no argument it stops and forgets
        /// the current sound, which is how StopFlyingSound works.
        /// </summary>
        private void OnFlyingSoundPlayed(SoundObject so = null)
        {
            if (mFlyingSound != null)
            {
                mFlyingSound.Stop();
            }

            mFlyingSound = so;
        }

        /// <summary>
        /// Moves the tracked flying sound to the object's position. Update calls it each frame
        /// while flying params exist, so the sound follows the object.
        /// </summary>
        private void OnFlyingSoundPosChanged(SoundObject so = null)
        {
            if (mFlyingSound != null)
            {
                mFlyingSound.Position = new Vector3(PosX, PosY, 0.0f);
            }
        }

        private void StopFlyingSound()
        {
            OnFlyingSoundPlayed();
        }

        /// <summary>
        /// Marks the object Dead and releases what it holds. The path, trail and particle system
        /// are reset and returned to FxManager's pools, sprites go to the manager, and the gang is
        /// disposed. Each field is nulled after release so this object no longer refers to pooled
        /// instances.
        /// </summary>
        public void Dispose(FxManager fxm)
        {
            Flags |= Flag.Dead;
            StopFlyingSound();
            if (mPath != null)
            {
                FxManager.FreeHermite2ds.Free(mPath);
                mPath = null;
            }

            int lastSprite = Sprites.Count;
            for(int i = 0; i < lastSprite; ++i)
            {
                fxm.DisposeFxSprite(Sprites[i]);
            }

            // The list itself is kept and only emptied, so a reused object keeps its capacity.
            Sprites.Clear();

            if (Trail != null)
            {
                Trail.Reset();
                FxManager.FreeTrails.Free(Trail);
                Trail = null;
            }

            Disposable.SafeDispose(ref Gang);

            if (UnityParticleSystem != null)
            {
                UnityParticleSystem.Reset();
                FxManager.FreeUnityParticleSystem.Free(UnityParticleSystem);
                UnityParticleSystem = null;
            }
        }

        /// <summary>
        /// Prepares a pooled instance for new params: position zero, direction +X, full intensity,
        /// event index 0, and flags from the params (or None when p is null). Sprites, TimeToLive
        /// and TotalLiveTime are not touched. Path, trail, gang and particle system are set to null
        /// without being freed, so only Dispose returns them to their pools.
        /// </summary>
        public void Reset(FxObjectDescrParams p, uint id)
        {
            mParams = p;
            PosX = 0.0f;
            PosY = 0.0f;
            PosZ = 0.0f;
            DirX = 1.0f;
            DirY = 0.0f;
            InViewFrustum = true;
            EmissionRate = 0.0f;
            Intensity = 1.0f;
            Id = id;
            SequencerTime = 0.0f;
            mPath = null;
            Trail = null;
            Gang = null;
            UnityParticleSystem = null;
            ParentInternalId = 0;
            mNextEventToProcessIndex = 0;
            Flags = p == null ? Flag.None : p.Flags;
            StopFlyingSound();
        }

        public void RestartTrail()
        {
            if(Trail != null)
            {
                Trail.RestartTrail(this);
            }
        }

        /// <summary>
        /// Applies edited params to live sprites and the trail. Each sprite looks up its event by
        /// UniqueParamId, first in Events and then in WorldEvents, and is updated only when the
        /// match is a Sprite event. The trail is looked up only in Events. Anything without a match
        /// keeps its old params.
        /// </summary>
        public void ApplyNewParams(FxObjectDescrParams newParams)
        {
            int lastSprite = Sprites.Count;
            for (int i = 0; i < lastSprite; ++i)
            {
                FxSprite sprite = Sprites[i];
                if(sprite.Params != null)
                {
                    FxObjectEventParams newEventSprite = newParams.Events.Find((p) => { return p.UniqueParamId == sprite.Params.UniqueParamId; });
                    if(newEventSprite == null)
                    {
                        newEventSprite = newParams.WorldEvents.Find((p) => { return p.UniqueParamId == sprite.Params.UniqueParamId; });
                    }

                    if (newEventSprite != null && newEventSprite.Type == FxObjectEventParams.EventType.Sprite)
                    {
                        sprite.ApplyParamsChanges(newEventSprite);
                    }
                }
            }

            if (Trail != null)
            {
                FxObjectEventParams newEventTrail = newParams.Events.Find((p) => { return p.UniqueParamId == Trail.Params.UniqueParamId; });
                if (newEventTrail != null)
                {
                    Trail.ApplyParamsChanges(newEventTrail);
                }
            }
        }

        /// <summary>
        /// Compacts Sprites in place of order: live sprites are copied into the scratch list, Dead
        /// ones go to the manager, then the lists swap and the old one is cleared for next time.
        /// Capacity grows first so the Adds do not reallocate.
        /// </summary>
        public void CleanDeadSprites(FxManager fxm)
        {
            Flags &= ~Flag.HasDeadSprites;
            if (mTempSpriteList.Capacity < Sprites.Count)
            {
                mTempSpriteList.Capacity = Sprites.Count;
            }

            for(int i = 0; i < Sprites.Count; ++i)
            {
                if ((Sprites[i].Flags & FxSprite.Flag.Dead) == 0)
                {
                    mTempSpriteList.Add(Sprites[i]);
                }
                else
                {
                    fxm.DisposeFxSprite(Sprites[i]);
                }
            }

            List<FxSprite> tmp = Sprites;
            Sprites = mTempSpriteList;

            mTempSpriteList = tmp;
            mTempSpriteList.Clear();
        }

        /// <summary>
        /// Places a free-standing effect. Its direction is a tiny non-zero -Y vector, so it barely
        /// moves.
        /// </summary>
        public void Init(float timeToLive, float posx, float posy)
        {
            PosX = posx;
            PosY = posy;
            DirX = 0.0f;
            DirY = -0.0001f;
            TimeToLive = timeToLive;
            TotalLiveTime = timeToLive;
        }

        /// <summary>
        /// Rebuilds a projectile already in flight from server state. Start and target are
        /// converted to iso coordinates, the current point is interpolated by progress, and height
        /// Z is folded into screen Y through ViewAngleSin. Dir is the remaining screen offset
        /// divided by timeToTarget. For example, start x 0, target x 100, progress 0.25 and
        /// timeToTarget 1.5 give PosX 25 and DirX 75 / 1.5 = 50 per second.
        /// </summary>
        public void InitFromProjectileState(FxObjectDescrParams par, game.combat.comms.ProjectileState projState, FxManager fxManager)
        {
            TimeToLive = projState.timeToTarget;
            TotalLiveTime = TimeToLive;

            Vector2 start = FxManager.mIso.serverToIsoCoords(projState.startX, projState.startY);
            Vector2 end = FxManager.mIso.serverToIsoCoords(projState.targetX, projState.targetY);

            float dirx = end.x - start.x;
            float diry = end.y - start.y;
            float dirz = projState.targetZ - projState.startZ;

            float posx = start.x + dirx * projState.progress;
            float posy = start.y + diry * projState.progress;
            float posz = projState.startZ + dirz * projState.progress;

            PosX = posx;
            PosY = posy - posz * FxManager.ViewAngleSin;
            DirX = end.x - posx;
            DirY = end.y - posy - (projState.targetZ - posz) * FxManager.ViewAngleSin;
            DirX /= TimeToLive;
            DirY /= TimeToLive;

            // One 0.001 s step fires events due at time zero and moves the object slightly.
            // InitPath then starts from that position, and the target below is recomputed from the
            // reduced TimeToLive.
            Update(0.001f, fxManager);

            if (par.Curvature > 0.01f)
            {
                InitPath(par, PosX + DirX * TimeToLive, PosY + DirY * TimeToLive);
            }

            if (projState.stateSpecified)
            {
                PlayFlyingSound();
            }

            // Exactly one death bit ends up set. Distance is the default, replaced by Hit when the
            // state is MISS and the params name a Hit effect.
            Flags |= Flag.DeathTypeDistance;
            if (projState.state == game.combat.comms.ProjectileState.ExplosionState.MISS && mParams.Hit != null)
            {
                Flags &= ~Flag.DeathTypeCustom;
                Flags |= Flag.DeathTypeHit;
            }

            if (projState.targetIsShipSpecified && projState.targetIsShip)
            {
                Flags |= Flag.TargetShip;
            }

            // A child of another projectile with ShowWhenParentDead starts at Intensity 0, which
            // also blocks world-event emission; Update sets it back to 1 once the parent is gone.
            // AoE projectiles scale Intensity instead, for example modaoesize 40 gives 2.0.
            if (projState.parentProjectileIdSpecified && (Flags & FxObject.Flag.ShowWhenParentDead) != 0)
            {
                Intensity = 0.0f;
            }
            else if (projState.aoeEffectSpecified && projState.aoeEffect)
            {
                Intensity = projState.modaoesize * 0.05f;
            }
        }

        /// <summary>
        /// Builds a four-point Hermite curve from the current position to the target, using the
        /// current direction as both end tangents. Each of the two inner points is pushed sideways
        /// by a random amount scaled by mul, which is SmoothStep(0.7, 2.0, TimeToLive), so the bend
        /// depends on the flight time left.
        /// </summary>
        public void InitPath(FxObjectDescrParams par, float targetX, float targetY)
        {
            mPath = FxManager.FreeHermite2ds.Alloc();
            // A pooled curve can still hold points from earlier use.
            mPath.Reset();

            float mul = MathUtils.SmoothStep(0.7f, 2.0f, TimeToLive);
            mPath.AddPoint(PosX, PosY);
            mPath.SetStartTangent(DirX, DirY);

            // Point one third of the way from the current position to the target.
            float lastX = PosX * 0.67f + targetX * 0.33f;
            float lastY = PosY * 0.67f + targetY * 0.33f;
            float rnd = (UnityEngine.Random.value * par.Curvature - par.CurvatureHalf) * mul;
            // Offset along (-dy, dx) of the segment from the start to that point, perpendicular to
            // it, scaled by rnd. The range of rnd is [-CurvatureHalf, Curvature - CurvatureHalf).
            float x = lastX - rnd * (lastY - PosY);
            float y = lastY + rnd * (lastX - PosX);
            mPath.AddPoint(x, y);

            // Second inner point starts halfway between the first one and the target, with a
            // random range half as wide.
            lastX = (x + targetX) * 0.5f;
            lastY = (y + targetY) * 0.5f;

            rnd = (UnityEngine.Random.value * par.CurvatureHalf - par.CurvatureQuarter) * mul;
            x = lastX - rnd * (lastY - y);
            y = lastY + rnd * (lastX - x);

            mPath.AddPoint(x, y);
            mPath.AddPoint(targetX, targetY);
            mPath.SetEndTangent(DirX, DirY);
        }

        /// <summary>
        /// Turns a target point into a velocity that reaches it in the remaining TimeToLive. For
        /// example, 60 units with 2 s left gives 30 per second. With 0.001 s or less left, the raw
        /// offset is kept as Dir instead of dividing by a near-zero value.
        /// </summary>
        public void SetTarget(float targetX, float targetY)
        {
            DirX = targetX - PosX;
            DirY = targetY - PosY;
            if (TimeToLive > 0.001f)
            {
                DirX /= TimeToLive;
                DirY /= TimeToLive;
            }
        }

        /// <summary>
        /// Applies a server update to a projectile in flight. The dot product checks whether the
        /// new target still lies ahead along the current direction, or the server flags a new
        /// direction. In that case the live span restarts and the object is re-aimed by straight
        /// velocity or by a new curved path. Otherwise the path is dropped and TimeToLive becomes
        /// 0.001, so the next Update expires the object about where it is.
        /// </summary>
        public void ProcessState(FxManager fxManager, game.combat.comms.ProjectileState projState, uint endStateTime)
        {
            Vector2 end = FxManager.mIso.serverToIsoCoords(projState.targetX, projState.targetY);
            // Height is folded into screen Y the same way as in InitFromProjectileState.
            end.y -= projState.targetZ * FxManager.ViewAngleSin;
            TimeToLive = projState.timeToTarget;
            float dot = DirX * (end.x - PosX) + DirY * (end.y - PosY);

            if (dot > 0.0f || projState.newDirectionSpecified && projState.newDirection)
            {
                TotalLiveTime = TimeToLive;
                if (mPath == null)
                {
                    SetTarget(end.x, end.y);
                }
                else
                {
                    if (TotalLiveTime > 1.0f)
                    {
                        DirX *= 10;
                        DirY *= 10;
                    }

                    InitPath(mParams, end.x, end.y);
                }
            }
            else
            {
                mPath = null;
                TimeToLive = 0.001f;
            }

            DebugUtils.Assert(TimeToLive <= TotalLiveTime, "TimeToLive greater than TotalLiveTime");

            if (projState.shipVsShipSpecified && projState.shipVsShip)
            {
                Flags |= Flag.UseViewport1;
            }

            if (projState.targetShieldedSpecified && projState.targetShielded)
            {
                Flags |= Flag.TargetShielded;
            }

            // NOMOVE leaves the death type unchanged. MISS with a Hit effect switches to Hit, and
            // TIMEOUT with a Miss effect switches to Distance.
            if (projState.stateSpecified && projState.state != game.combat.comms.ProjectileState.ExplosionState.NOMOVE)
            {
                if (projState.state == game.combat.comms.ProjectileState.ExplosionState.MISS && mParams.Hit != null)
                {
                    Flags &= ~Flag.DeathTypeCustom;
                    Flags |= Flag.DeathTypeHit;
                }

                if (projState.state == game.combat.comms.ProjectileState.ExplosionState.TIMEOUT && mParams.Miss != null)
                {
                    Flags &= ~Flag.DeathTypeCustom;
                    Flags |= Flag.DeathTypeDistance;
                }
            }

            // Reports the hit to the manager's callback with the target's screen position.
            if (projState.hitIdSpecified && fxManager.ProjectileHitCallbackFunction != null)
            {
                fxManager.ProjectileHitCallbackFunction(projState.hitId, end);
            }
        }

        /// <summary>
        /// Fires each event whose Time falls in [SequencerTime, SequencerTime + dt), scanning from
        /// mNextEventToProcessIndex and stopping at the first later event, so Events must be sorted
        /// by Time. Example: clock 0.5, dt 0.1, events at 0.4, 0.55 and 0.7. The 0.4 event is
        /// passed over, 0.55 fires, and 0.7 ends the scan. World-event emission and the clock
        /// advance follow.
        /// </summary>
        public void UpdateEvents(float dt, FxManager fxManager, float oldPosX, float oldPosY)
        {
            float reftime    = SequencerTime + dt;
            // Shield-only sprites are spawned only when the target is marked shielded.
            bool ignoreShieldEffect = (Flags & Flag.TargetShielded) == 0;
            bool sequencerTimeAdjusted = false;

            int lastEvent = mParams.Events.Count;

            for (int i = mNextEventToProcessIndex; i < lastEvent; ++i)
            {
                FxObjectEventParams ep = mParams.Events[i];

                if (ep.Time >= SequencerTime && ep.Time < reftime)
                {
                    // The index moves past the event before any skip below, so an event filtered
                    // out here never fires later.
                    mNextEventToProcessIndex = i + 1;

                    if (!fxManager.EventLevelVisible[(int)ep.Quality])
                    {
                        continue;
                    }

                    if (ep.Type == FxObjectEventParams.EventType.Sprite)
                    {
                        if (Gfx.Inst.GetViewport(ep.SpriteData.ViewportName) == null)
                        {
                            continue;
                        }

                        if(ignoreShieldEffect && (ep.SpriteData.Flags & FxObjectEventSpriteParams.Flag.ShieldEffect) != 0)
                        {
                            continue;
                        }

                        FxSprite fxSprite = FxManager.FreeSprites.Alloc();
                        fxSprite.Init(this, ep);
                        Sprites.Add(fxSprite);
                    }
                    else if (ep.Type == FxObjectEventParams.EventType.FxObject)
                    {
                        // Spawns FxObjectData.Count children at this object's position. The flags
                        // below decide how each one is aimed.
                        for (int k = 0; k < ep.FxObjectData.Count; ++k)
                        {
                            // TargetFollow children spawn at any quality. All others need
                            // FxObjects quality above Medium.
                            bool spawnAnyway = (ep.FxObjectData.Flags & FxObjectEventFxObjectParams.Flag.TargetFollow) != 0;

                            if (false == spawnAnyway && (int)Gfx.Inst.QualitySettings.FxObjects <= (int)GfxQualitySettings.Level.Medium)
                            {
                                continue;
                            }

                            uint fxObjectId = fxManager.CreateFxObjectInternal(ep.FxObjectData.FxObjectName, PosX, PosY);
                            FxObject fxObject = fxManager.GetFxObjectInternalId(fxObjectId);

                            // Random aim: the child gets the event's lifetime, starts within
                            // SourceRadius of this object plus the event offset, and flies outward
                            // using the same random factors. For example, factor 0.25,
                            // SourceRadius 10 and TargetRadius 40 start it 2.5 out and send it 10
                            // further.
                            if ((ep.FxObjectData.Flags & FxObjectEventFxObjectParams.Flag.TargetRandom) != 0)
                            {
                                fxObject.TimeToLive = ep.FxObjectData.LifeTime;
                                fxObject.TotalLiveTime = ep.FxObjectData.LifeTime;

                                float rndx = UnityEngine.Random.value - 0.5f;
                                float rndy = UnityEngine.Random.value - 0.5f;

                                fxObject.PosX = PosX + ep.FxObjectData.SourceRadius * rndx + ep.Offset.x;
                                fxObject.PosY = PosY + ep.FxObjectData.SourceRadius * rndy + ep.Offset.y;
                                fxObject.SetTarget(fxObject.PosX + ep.FxObjectData.TargetRadius * rndx, fxObject.PosY + ep.FxObjectData.TargetRadius * rndy);

                                fxObject.Flags |= Flags & FxObject.Flag.TargetShielded;
                            }
                            else if ((ep.FxObjectData.Flags & FxObjectEventFxObjectParams.Flag.TargetParent) != 0)
                            {
                                // Parent aim: lifetime varies by up to ±LifeTimeRange/2 around
                                // this object's time left. The child heads for this object's end
                                // point (path end or straight-line projection), jittered by up to
                                // ±TargetRadius/2. It expires if this object disappears, unless it
                                // has ShowWhenParentDead.
                                fxObject.TimeToLive = TimeToLive + (UnityEngine.Random.value - 0.5f) * ep.FxObjectData.LifeTimeRange;
                                fxObject.TotalLiveTime = TimeToLive;

                                float targetRandomX, targetRandomY;
                                if(mPath != null)
                                {
                                    targetRandomX = mPath.GetEndX();
                                    targetRandomY = mPath.GetEndY();
                                }
                                else
                                {
                                    targetRandomX = PosX + DirX * TimeToLive;
                                    targetRandomY = PosY + DirY * TimeToLive;
                                }

                                if (ep.FxObjectData.TargetRadius > 0.01f)
                                {
                                    targetRandomX += (UnityEngine.Random.value - 0.5f) * ep.FxObjectData.TargetRadius;
                                    targetRandomY += (UnityEngine.Random.value - 0.5f) * ep.FxObjectData.TargetRadius;
                                }

                                fxObject.SetTarget(targetRandomX, targetRandomY);

                                if(fxObject.mParams.Curvature > 0.01f)
                                {
                                    fxObject.InitPath(fxObject.mParams, targetRandomX, targetRandomY);
                                }

                                fxObject.Flags |= FxObject.Flag.DeathTypeDistance;
                                fxObject.ParentInternalId = InternalId;
                                fxObject.Flags |= Flags & FxObject.Flag.TargetShielded;
                            }
                            else
                            {
                                //to update flags
                                fxObject.UpdateEvents(0.01f, fxManager, 0.0f, 0.0f);
                                // Otherwise the child is attached: it copies this object's
                                // position each frame through TrackParentPosition and lives for
                                // the event's lifetime.
                                fxObject.ParentInternalId = InternalId;
                                fxObject.TimeToLive = ep.FxObjectData.LifeTime;
                                fxObject.TotalLiveTime = ep.FxObjectData.LifeTime;

                                fxObject.Flags |= FxObject.Flag.TrackParentPosition;
                            }
                            
                        }
                    }
                    else if (ep.Type == FxObjectEventParams.EventType.CameraShake)
                    {
                        if (fxManager.CameraShakeCallbackFunction != null)
                        {
                            fxManager.CameraShakeCallbackFunction.Process(ep);
                        }
                    }
                    else if (ep.Type == FxObjectEventParams.EventType.TimeAdjust)
                    {
                        // Jumps the clock to a random time in [NewTimeStart, NewTimeEnd] and
                        // rescans from the first event, which lets a sequence repeat. The break
                        // ends this frame's scan. World emission is skipped this frame, but the
                        // clock still advances by dt below unless UserSequencerTime is set.
                        SequencerTime = ep.TimeAdjustData.NewTimeStart + UnityEngine.Random.value * (ep.TimeAdjustData.NewTimeEnd - ep.TimeAdjustData.NewTimeStart);
                        sequencerTimeAdjusted = true;
                        mNextEventToProcessIndex = 0;
                        break;
                    }
                    else if (ep.Type == FxObjectEventParams.EventType.Trail)
                    {
                        // Trail, gang and particle system are created once and re-initialised by
                        // later events of the same kind.
                        if (Trail == null)
                        {
                            Trail = FxManager.FreeTrails.Alloc();
                        }

                        Trail.Init(ep, this);
                    }
                    else if (ep.Type == FxObjectEventParams.EventType.Swarm)
                    {
                        if (Gang == null)
                        {
                            Gang = new FxSwarm();
                        }

                        Gang.Init(ep, this);
                    }
                    else if (ep.Type == FxObjectEventParams.EventType.Boid)
                    {
                        if (Gang == null)
                        {
                            Gang = new FxBoid();
                        }

                        Gang.Init(ep, this);
                    }
                    else if (ep.Type == FxObjectEventParams.EventType.UnityParticleSystem)
                    {
                        if(UnityParticleSystem == null)
                        {
                            UnityParticleSystem = FxManager.FreeUnityParticleSystem.Alloc();
                        }

                        UnityParticleSystem.Init(ep, this);
                    }
                }
                else if (ep.Time < SequencerTime)
                {
                    // Events already behind the window are passed over without firing, for example
                    // after a TimeAdjust has reset the index to 0.
                    mNextEventToProcessIndex = i + 1;
                }
                else
                {
                    // The first event beyond the window ends the scan.
                    break;
                }
            }

            // World emission needs world-event quality above Low, visible intensity and no time
            // jump this frame. EmissionRate gathers mParams.EmissionRate per second. For example,
            // 30 per second with dt 0.05 adds 1.5, spawning 1 sprite and carrying 0.5 over.
            if ((int)Gfx.Inst.QualitySettings.FxWorldEvents > (int)GfxQualitySettings.Level.Low && mParams.WorldEvents != null && Intensity > 0.001f && false == sequencerTimeAdjusted)
            {
	            int eventsParamsCount = mParams.WorldEvents.Count;
	            if (eventsParamsCount > 0)
	            {
		            EmissionRate += mParams.EmissionRate * dt;
		            if(EmissionRate >= 1.0f)
		            {
			            uint spriteCount = (uint)EmissionRate;
			            EmissionRate -= spriteCount;

			            float trailDirX = PosX - oldPosX;
			            float trailDirY = PosY - oldPosY;

			            // Sprites are attached to a separate object from the manager, obtained
			            // with null params and left at this position with near-zero drift along
			            // the last move, so they stay behind as this object moves on.
			            FxObject fxObject = fxManager.GetUnusedFxObject(null, 0);
			            fxObject.PosX = PosX;
			            fxObject.PosY = PosY;
			            fxObject.DirX = trailDirX * 0.001f;
			            fxObject.DirY = trailDirY * 0.001f;
			            fxObject.TimeToLive = 0.0f;

			            // Sprites are spread back along the distance moved this frame. For
			            // example, a 12-unit move with 3 sprites gives OffsetY 0, -4 and -8.
			            float spriteStep = (float)Math.Sqrt(trailDirX * trailDirX + trailDirY * trailDirY) / spriteCount;

			            for(int k = 0; k < eventsParamsCount; ++k)
			            {
				            FxObjectEventParams ep = mParams.WorldEvents[k];
				            if(ep.Type == FxObjectEventParams.EventType.Sprite)
				            {
					            float offsetY = 0.0f;
					            float biggestTtl = 0.0f;
					            for(uint i = 0; i < spriteCount; ++i)
					            {
						            FxSprite fxSprite = FxManager.FreeSprites.Alloc();
						            fxSprite.Init(fxObject, ep);
						            fxSprite.OffsetY = offsetY;
						            fxObject.Sprites.Add(fxSprite);
						            offsetY -= spriteStep;
						            biggestTtl = fxSprite.LifeTime;
					            }

					            // The holder's lifetime is raised to biggestTtl, the LifeTime of
					            // the last sprite created for this event.
					            if(fxObject.TimeToLive < biggestTtl)
					            {
						            fxObject.TimeToLive = biggestTtl;
					            }
				            }
			            }				
		            }
	            }
            }

            if ((Flags & FxObject.Flag.UserSequencerTime) == 0)
            {
                SequencerTime += dt;
            }
        }

        /// <summary>
        /// Lays out a lens flare around the screen centre. The object moves to the centre and keeps
        /// a tiny Dir pointing toward where it was. Each sprite sits on that line at Offset.y times
        /// the distance, so 0.5 is halfway and negative values fall on the far side. BirthTime is
        /// moved back by the larger axis distance scaled by the inverse camera view, so a sprite's
        /// age depends on how far out it sits.
        /// </summary>
        public void UpdateLensFlare(FxManager fxManager, float screenCenterInWorldX, float screenCenterInWorldY, float invCameraViewX, float invCameraViewY, float nowTime, float lensFlareSpriteScale)
        {
            float dirx = PosX - screenCenterInWorldX;
            float diry = PosY - screenCenterInWorldY;
            float length = (float)Math.Sqrt(dirx * dirx + diry * diry);

            PosX = screenCenterInWorldX;
            PosY = screenCenterInWorldY;
            DirX = dirx * 0.0001f;
            DirY = diry * 0.0001f;

            // Intensity follows the parent object while it still exists.
            if (ParentInternalId != 0)
            {
                FxObject sunObject = fxManager.GetFxObjectInternalId(ParentInternalId);
                if(sunObject != null)
                {
                    Intensity = sunObject.Intensity;
                }
            }

            for (int i = 0, lastSprites = Sprites.Count; i < lastSprites; ++i)
            {
                FxSprite sprite = Sprites[i];
                float spriteOffsetY = sprite.Params.Offset.y;
                sprite.OffsetY = spriteOffsetY * length;
                sprite.Scale = lensFlareSpriteScale;
                float time1 = Math.Abs(spriteOffsetY * dirx) * invCameraViewX;
                float time2 = Math.Abs(spriteOffsetY * diry) * invCameraViewY;
                float time = time1 < time2 ? time2 : time1;

                sprite.BirthTime = nowTime - time;
            }
        }

        /// <summary>
        /// Per-frame step: counts down TimeToLive, moves the object, runs lens-flare layout or the
        /// event sequencer, updates sound, trail, gang and particle system, and on expiry marks it
        /// Dead and spawns the follow-up effect. usedDt is dt capped to the time left, so with 0.01
        /// s left and dt 0.016 the last move covers 0.01 s.
        /// </summary>
        public void Update(float dt, FxManager fxManager)
        {
            float usedDt = (TimeToLive < dt) ? TimeToLive : dt;
            TimeToLive -= dt;
            if (TimeToLive < 0.0f)
            {
                TimeToLive = 0.0f;
            }

            float oldPosX = PosX;
            float oldPosY = PosY;

            bool storeParentFlags = (Flags & Flag.ShowWhenParentDead) != 0;
            FxObject parent = null;

            // A missing parent either releases this child (ShowWhenParentDead) or forces it to
            // expire this frame.
            if (ParentInternalId != 0)
            {
                parent = fxManager.GetFxObjectInternalId(ParentInternalId);
                if(parent == null)
                {
                    if (storeParentFlags)
                    {
                        Intensity = 1.0f;
                        ParentInternalId = 0;
                    }
                    else
                    {
                        TimeToLive = 0.0001f; // to be 'dead'
                    }
                }
            }

            if (parent != null && (Flags & Flag.TrackParentPosition) != 0)
            {
                PosX = parent.PosX;
                PosY = parent.PosY;
            }
            else if (mPath != null)
            {
                // The path parameter runs from 0 to 1 over the lifetime. For example,
                // TotalLiveTime 2 with 0.5 left evaluates at 0.75.
                Vector2 p = mPath.Evaluate(1.0f - TimeToLive / TotalLiveTime);
                PosX = p.x;
                PosY = p.y;

                DirX = PosX - oldPosX;
                DirY = PosY - oldPosY;
            }
            else
            {
                PosX += DirX * usedDt;
                PosY += DirY * usedDt;
            }

            if ((Flags & Flag.LensFlare) != 0)
            {
                UpdateLensFlare(fxManager, fxManager.ScreenCenterInWorld.x, fxManager.ScreenCenterInWorld.y, fxManager.InvCameraView.x, fxManager.InvCameraView.y, FxManager.Time, fxManager.LensFlareSpriteScale);
            }
            else if (mParams != null)
            {
                UpdateEvents(usedDt, fxManager, oldPosX, oldPosY);
            }

            if (mParams != null && mParams.SoundInitParams_Flying != null)
            {
                OnFlyingSoundPosChanged();
            }

            if (Trail != null)
            {
                Trail.Update(dt);
            }

            if (Gang != null)
            {
                Gang.Update(dt);
            }

            if (UnityParticleSystem != null)
            {
                UnityParticleSystem.Update(this);
            }

            // Death applies only when not on user time. customFlags pass TargetShielded to the
            // spawned effect and route it to viewport 1 when the target was a ship.
            if((Flags & Flag.UserSequencerTime) == 0 && TimeToLive <= 0.001f)
            {
                Flags |= Flag.Dead;

                if ((Flags & Flag.DeathTypeCustom) != 0)
                {
                    Flag customFlags = Flags & Flag.TargetShielded;
                    if ((Flags & Flag.TargetShip) != 0)
                    {
                        customFlags |= Flag.UseViewport1;
                    }

                    uint id = 0;
                    // The Hit branch plays the hit and ricochet sounds at the death point, stops
                    // the flying sound and spawns the Hit effect. Otherwise the Miss effect is
                    // spawned if one is named.
                    if ((Flags & Flag.DeathTypeHit) != 0)
                    {
                        if (mParams.SoundInitParams_Hit != null)
                        {
                            mParams.SoundInitParams_Hit.SetPos(new Vector3(PosX, PosY, 0.0f));
                            AudioEngine.Inst.Play(mParams.SoundInitParams_Hit);
                        }

                        if (mParams.SoundInitParams_Ricochet != null)
                        {
                            mParams.SoundInitParams_Ricochet.SetPos(new Vector3(PosX, PosY, 0.0f));
                            AudioEngine.Inst.Play(mParams.SoundInitParams_Ricochet);
                            mParams.SoundInitParams_Ricochet = null;
                        }

                        if(mParams.SoundInitParams_Flying != null)
                        {
                            StopFlyingSound();
                        }

                        if (!String.IsNullOrEmpty(mParams.Hit))
                        {
                            id = fxManager.CreateFxObjectInternal(mParams.Hit, PosX, PosY, customFlags);
                        }
                    }
                    else if (!String.IsNullOrEmpty(mParams.Miss))
                    {
                        id = fxManager.CreateFxObjectInternal(mParams.Miss, PosX, PosY, customFlags);
                    }

                    // Scales the spawned effect for area damage. For example, ModAoESize 40 gives
                    // Intensity 2.0.
                    if(id != 0 && ModAoESize > 0.0f)
                    {
                        FxObject fxId = fxManager.GetFxObjectInternalId(id);
                        if(fxId != null)
                        {
                            fxId.Intensity = ModAoESize * 0.05f;
                        }
                    }
                }
            }
        }
    }
}
