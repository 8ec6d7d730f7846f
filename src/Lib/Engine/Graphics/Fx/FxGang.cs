/*
 * Drives a group of effect members that share one effect's parameters, with subclasses supplying
 * the Simulate, Render and InitPositions behaviour. Init stores the parameters and owning
 * FxObject. Update splits elapsed time into steps of at most 1/30 s, ramps the target-switch blend
 * on each step, and renders once at the end. InitMesh requests one mesh per member and attaches
 * each result by its index when it arrives. FireProjectiles spawns projectiles at random from
 * members through the shared FxManager. Dispose resets every member and releases their effects and
 * visuals.
 */
using System;
using UnityEngine;
using Lib.Core.Utils;
using Game.Params;
using Lib.Core.Process;
using Lib.Engine.Entity;

namespace Lib.Engine.Graphics.Fx
{
    public class FxGang : Disposable
    {
        // ------------------------------------------------------------------------
        public enum SimulationType
        {
            Follow,
            Simulate,
            StopAtTarget
        }

        public enum TargetType
        {
            Parent,
            ParentVariation,
            OrbitParent2D
        }

        public enum ActionType
        {
            Follow,
            Attack,
            Idle
        }

        // ------------------------------------------------------------------------
        public class Member
        {
            public Vector3              Position;
            public Vector3              Velocity;
            public Vector3              Target;
            public Vector3              Offset;
            public Vector3              Scale3;
            public uint                 FxId;
            public Visual               MeshVisual;
            private float               mIntensity = 1.0f;
            /// <summary>
            /// Random.value lies in [0,1], so each member keeps a fixed value in [0.1,1.1].
            /// FireProjectiles subtracts 0.5 from it, which spreads shots from -0.4 to +0.6 of
            /// TargetRadius around the aim point.
            /// </summary>
            public float                RandomValue0 = UnityEngine.Random.value + 0.1f;
            public float                RandomValue1 = UnityEngine.Random.value + 0.1f;


            public float Intensity
            {
                get { return mIntensity; }
                set
                {
                    // Only a value above 0.99 touches the display, and it can only make the
                    // display visible. Lower values just store the number and never hide a visual
                    // that is already shown.
                    if(value > 0.99f && MeshVisual != null && MeshVisual.CurrentDisplay3D != null)
                    {
                        MeshVisual.CurrentDisplay3D.Visible = true;
                    }
                    mIntensity = value;
                }
            }

            public virtual void Reset()
            {
                // An FxId of 0 means the member has no effect. A non-zero id is only flagged dead
                // in FxManager, which disposes the effect on its next Update, and the id is
                // cleared so a repeated Reset does nothing.
                if(FxId != 0)
                {
                    Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(FxId);
                    FxId = 0;
                }

                SafeDispose(ref MeshVisual);
            }
        }

        // ------------------------------------------------------------------------
        public SimulationType                           CurrentSimulationType;
        /// <summary>
        /// Blend progress toward the current target type. It is reset to 0 whenever the type
        /// changes and is advanced toward 1 by Update.
        /// </summary>
        protected TargetType                            mCurrentTargetType = TargetType.OrbitParent2D;
        protected ActionType                            mCurrentActionType= ActionType.Follow;
        public int                                      VisibleMembersOnDead;

        /// <summary>
        /// The blend rises by this many units per second, so at the default 0.5 a target switch
        /// takes 2 seconds to reach 1.
        /// </summary>
        public float                                    TargetSwitchoverSpeed = 0.5f;
        protected float                                 TargetSwitchoverFactor = 1.0f;
        public Vector2                                  AverageCenter = Vector2.zero;

        // ------------------------------------------------------------------------
        protected FxObjectEventParams                   mParams;
        protected FxObject                              mFxObject;
        protected Member[]                              mMembers;

        // ------------------------------------------------------------------------
        public virtual TargetType CurrentTargetType
        {
            get { return mCurrentTargetType; }
            set
            {
                mCurrentTargetType          = value;
                // Restarts the blend so the new target type is faded in over the following Update
                // calls rather than applied at once.
                TargetSwitchoverFactor      = 0.0f;
            }
        }

        public virtual ActionType CurrentActionType
        {
            get { return mCurrentActionType; }
            set { mCurrentActionType = value; }
        }

        // ------------------------------------------------------------------------
        public FxObjectEventParams Params
        {
            get { return mParams; }
        }

        // ------------------------------------------------------------------------
        public override void Dispose()
        {
            // The array may already be null after an earlier Dispose, so this check keeps a second
            // Dispose from failing on Count.
            if(mMembers != null)
            {
                for(int i = 0, e = Count; i < e; i++)
                {
                    Member member = GetMember(i);
                    member.Reset();
                }
                mMembers = null;
            }

            mParams          = null;
            mFxObject        = null;
            base.Dispose();
        }

        /// <summary>
        /// Stores the shared references only. The member array is not created here, so Count and
        /// GetMember cannot be used until mMembers has been assigned.
        /// </summary>
        public virtual void Init(FxObjectEventParams p, FxObject fxo)
        {
            mParams       = p;
            mFxObject     = fxo;
        }

        //-------------------------------------------------------------------------
        public GangProjectile GetProjectileParams()
        {
            // Any event type other than Swarm reads from BoidData, so a Swarm event must have
            // SwarmData set and every other type must have BoidData set.
            if(mParams.Type == FxObjectEventParams.EventType.Swarm)
            {
                return mParams.SwarmData.Projectile;
            }

            return mParams.BoidData.Projectile;
        }

        //-------------------------------------------------------------------------
        public GangCore GetCoreParams()
        {
            if(mParams.Type == FxObjectEventParams.EventType.Swarm)
            {
                return mParams.SwarmData.Core;
            }

            return mParams.BoidData.Core;
        }

        //-------------------------------------------------------------------------
        protected virtual void Simulate(float dt)
        {

        }

        //-------------------------------------------------------------------------
        protected virtual void Render()
        {

        }

        //-------------------------------------------------------------------------
        public void Update(float totalDt)
        {
            // Sub-steps the simulation so that no single Simulate call sees more than 1/30 s. For
            // example, 0.05 s runs one step of 0.0333 s and then one of 0.0167 s. A remainder of
            // 0.001 s or less is dropped, and Render runs once after all steps.
            while(totalDt > 0.001f)
            {
                float dt = totalDt;
                if(dt > (1f / 30f)) dt = (1f / 30f);

                totalDt                 -= dt;
                TargetSwitchoverFactor  = Mathf.Clamp01(TargetSwitchoverFactor + (TargetSwitchoverSpeed * dt));
                Simulate(dt);
            }
            Render();
        }

        //-------------------------------------------------------------------------
        public int Count
        {
            // Reads mMembers directly, so it throws if the array is null, as it is before a
            // subclass fills it or after Dispose.
            get {return mMembers.Length;}
        }

        //-------------------------------------------------------------------------
        public Member GetMember(int index)
        {
            // An out-of-range index returns null instead of throwing, which lets OnMeshLoaded
            // ignore results for members that no longer exist.
            if(index >= 0 && index < mMembers.Length) return mMembers[index];
            return null;
        }

        //-------------------------------------------------------------------------
        public virtual void InitPositions(Vector3 pos)
        {

        }

        //-------------------------------------------------------------------------
        protected void InitMesh(string url, string skin)
        {
            // Starts one load of the same params prefab for each member. Each callback carries the
            // skin and the member index, so results can arrive in any order and still attach to
            // the right member.
            string paramsUrl                = "GameAssets/" + url + "/params.prefab";
            for(int i = 0; i < Count; i++)
            {
                Singleton<Entity.EntityManager>.Inst.LoadParams(paramsUrl, Call<Entity.Entity>.Make<string, int>(OnMeshLoaded, skin, i), string.Empty);
            }
        }

        protected void OnMeshLoaded(Entity.Entity entity, string skin, int memberIndex)
        {
            // A load that finishes after the gang is disposed, or that yields something other than
            // a Visual, is discarded.
            if(IsDisposed) return;
            
            if(entity is Entity.Visual)
            {
                Member member               = GetMember(memberIndex);
                if(member != null)
                {
                    member.MeshVisual       = entity as Entity.Visual;
                    member.MeshVisual.Skin  = skin;
                    member.MeshVisual.Init();
                }
            }
        }

        public FxObject FireProjectiles(Vector3 target, FxObject.Flag flags, float dt)
        {
            FxObject result                = null;

            if(mParams != null)
            {
                GangProjectile projectile   = GetProjectileParams();
                FxManager fxManager         = Singleton<Gfx>.Inst.FxManager;

                for(int i = 0, e = Count; i < e; i++)
                {
                    Member member           = GetMember(i);
                    // The chance of firing per call is FxProjectileFrequency * dt. For example, a
                    // frequency of 2 with dt = 1/30 gives about 6.7%. Members with intensity at or
                    // below 0.001 never fire.
                    if(member.Intensity > 0.001f && UnityEngine.Random.value < projectile.FxProjectileFrequency * dt)
                    {
                        // Flight time is the member's distance to its own Target divided by
                        // projectile speed; for example, distance 12 at speed 6 gives 2 s. Shots
                        // needing 3 s or more are skipped.
                        float dtt           = (member.Position - member.Target).magnitude / projectile.FxProjectileSpeed;
                        if(dtt < 3.0f)
                        {
                            uint id         = fxManager.CreateFxObjectInternal(projectile.FxProjectileName,
                                                                               member.Position.x,
                                                                               member.Position.y,
                                                                               FxObject.Flag.DeathTypeHit | flags);
                            // The projectile lives exactly as long as its flight time, so it
                            // expires as it reaches the target. It is created with DeathTypeHit
                            // added to the caller's flags.
                            result          = fxManager.GetFxObjectInternalId(id);
                            result.TimeToLive       = dtt;
                            result.TotalLiveTime    = dtt;
                            result.PosZ             = member.Position.z;
                            // Each member aims at the caller's target plus its own fixed offset,
                            // so shots from one member always land at the same point relative to
                            // that target.
                            result.SetTarget(target.x + ((member.RandomValue0 - 0.5f) * projectile.TargetRadius),
                                             target.y + ((member.RandomValue1 - 0.5f) * projectile.TargetRadius));
                        }
                    }
                }
            }
            // Only the last projectile created in this call is returned. The result is null if no
            // member fired.
            return result;
        }
    }
}
