/*
 * Moves a group of member effects around a parent effect object, with each member owning its own
 * internal FxObject created through the FxManager. Init builds the members. Simulate picks a point
 * for each member from the current target type, blends it with the member's captured offset by
 * TargetSwitchoverFactor, and then moves the member according to the current simulation type.
 * Render copies each member's position, velocity and intensity into its FxObject and averages the
 * centre of the members that are still visible. Setting CurrentTargetType records each member's
 * offset from the parent, so a switch begins from the formation the members already hold.
 */
using UnityEngine;
using Lib.Core.Utils;
using Game.Params;

namespace Lib.Engine.Graphics.Fx
{
    public class FxSwarm : FxGang
    {
        /// <summary>
        /// Grows by FollowRotationSpeed once per Simulate call, not per second, and turns the orbit
        /// pattern.
        /// </summary>
        private float FollowAngleOffset;
        private float FollowRotationSpeed;
        /// <summary>
        /// The speed that the Simulate and StopAtTarget modes renormalise velocity to.
        /// </summary>
        private float SimulationSpeed = 100;
        public float SimulationReactionSpeed = 10;
        public float FollowReactionSpeed = 50;
        private float ParentOffsetRadius = 1;

        public FxSwarm() : base()
        {

        }

        public override TargetType CurrentTargetType
        {
            set
            {
                // Offsets are captured after the new type is stored, measured from the parent's
                // current position.
                mCurrentTargetType = value;
                CaptureOffset();
            }
            get
            {
                return base.CurrentTargetType;
            }
        }

        public void Init(int count, Vector3 startPosition, string fxObjName, float simulationSpeed, 
            float simulationReactionSpeed, float followRotationSpeed, float parentOffsetRadius)
        {
            SimulationSpeed = simulationSpeed;
            SimulationReactionSpeed = simulationReactionSpeed;
            FollowRotationSpeed = followRotationSpeed;
            ParentOffsetRadius = parentOffsetRadius;

            FxManager mgr = Singleton<Gfx>.Inst.FxManager;
            // Each member starts at the given position with full intensity; its FxObject is
            // created at (0, 0) and is placed only when Render first copies the member's position
            // into it.
            mMembers = new Member[count];
            for (int i = 0; i < count; ++i)
            { 
                mMembers[i] = new Member { Position = startPosition, Intensity = 1.0f };
                mMembers[i].FxId = mgr.CreateFxObjectInternal(fxObjName, 0, 0, FxObject.Flag.None);
            }
        }

        public override void Init(FxObjectEventParams descr, FxObject fxo)
        {
            base.Init(descr, fxo);
            VisibleMembersOnDead = 1;

            // The count comes from the params, plus the extra members when the quality settings
            // allow extra gang members.
            int maxSwarmCount = mParams.SwarmData.Core.Count;
            if (Singleton<Gfx>.Inst.QualitySettings.ExtraGangMembers)
            {
                maxSwarmCount += mParams.SwarmData.Core.ExtraCountHigh;
            }

            Init(maxSwarmCount,
                new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ), 
                mParams.SwarmData.Core.FxObjectName,
                mParams.SwarmData.SimulationSpeed, 
                mParams.SwarmData.SimulationReactionSpeed,
                mParams.SwarmData.FollowRotationSpeed,
                mParams.SwarmData.ParentOffsetRadius
                );
        }

        private void CaptureOffset()
        {
            // Without a parent object the offsets are left as they were.
            if (mFxObject != null)
            {
                var posEnd = new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ);

                for (int i = 0; i < mMembers.Length; ++i)
                {
                    var m = mMembers[i];
                    m.Offset = m.Position - posEnd;
                }
            }
        }

        public override void InitPositions(Vector3 pos)
        {
            // Moves every member to the given position and zeroes its velocity, so steering starts
            // fresh.
            for (int i = 0; i < mMembers.Length; ++i)
            {
                var m = mMembers[i];
                m.Position = pos;
                m.Velocity = Vector3.zero;
            }
        }

        protected override void Simulate(float dt)
        {
            Vector3 dir = new Vector3(mFxObject.DirX, mFxObject.DirY, 0);
            Vector3 dirN = dir.normalized;
            Vector3 posEnd = new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ);

            // Spreads the members evenly around the orbit; e.g. 6 members sit 60 degrees apart.
            float followAngle = 360f / ((float)mMembers.Length);

            for (int i = 0; i < mMembers.Length; ++i)
            {
                var mem = mMembers[i];

                Vector3 velocity = dir;
                var to = Vector3.zero;

                switch (mCurrentTargetType)
                {
                    case TargetType.Parent:
                        to = posEnd;
                        // Parent targeting zeroes the captured offset, so later blends head
                        // straight for the parent.
                        mem.Offset.Set(0, 0, 0);
                        break;
                    case TargetType.ParentVariation:
                        {
                            // Shifting the random values to ±0.5 gives a point inside a square of
                            // side ParentOffsetRadius around the parent; the target is halfway
                            // between that point and where the member is now.
                            var randomOffset = new Vector3(mem.RandomValue0 - 0.5f, mem.RandomValue1 - 0.5f, 0) * ParentOffsetRadius;
                            to = (Vector3.Lerp(posEnd + randomOffset, mem.Position, 0.5f));
                            break;
                        }
                    case TargetType.OrbitParent2D:
                        {
                            // Rotating Vector3.forward about the parent direction gives a spoke
                            // around the parent; each spoke's angle is the member's slot plus the
                            // growing FollowAngleOffset, and both its length and the shift along
                            // the direction scale with RandomValue0 - 0.5.
                            var offset = (Quaternion.AngleAxis(FollowAngleOffset * mem.RandomValue0 + (i * followAngle), dir) * Vector3.forward) * ParentOffsetRadius * (mem.RandomValue0 - 0.5f);
                            to = posEnd + offset + dirN * (((mem.RandomValue0 - 0.5f) * ParentOffsetRadius));
                            break;
                        }
                }

                // At factor 0 the target is the parent plus the captured offset; at 1 it is the
                // point from the current target type.
                mem.Target = Vector3.Lerp(posEnd + mem.Offset, to, TargetSwitchoverFactor);


                switch (CurrentSimulationType)
                {
                    case SimulationType.Follow:
                        // Vector3.Lerp clamps its factor at 1, so with FollowReactionSpeed 50 any
                        // dt of 0.02 or more snaps straight to the target.
                        mem.Position = Vector3.Lerp(mem.Position, mem.Target, FollowReactionSpeed * dt);
                        mem.Velocity = velocity;
                        break;
                    case SimulationType.Simulate:
                        {
                            var directionVec = (mem.Target - mem.Position).normalized;
                            // Steering turns the velocity toward the target by a step scaled with
                            // dt and then renormalises it to SimulationSpeed, so the speed stays
                            // fixed and only the heading changes.
                            var magic = SimulationReactionSpeed * 30.0f * dt;
                            mem.Velocity = (mem.Velocity + directionVec * magic).normalized * SimulationSpeed;
                            // The target is replaced by the next step ahead, and the member covers
                            // 40% of that step.
                            mem.Target = mem.Position + mem.Velocity * dt;
                            mem.Position = Vector3.Lerp(mem.Position, mem.Target, 0.4f);
                        }
                        break;
                    case SimulationType.StopAtTarget:
                        {
                            var directionVec = (mem.Target - mem.Position).normalized;
                            var magic = SimulationReactionSpeed * 30.0f * dt;
                            mem.Velocity = (mem.Velocity + directionVec * magic).normalized * SimulationSpeed;
                            var proposedPos = mem.Position + mem.Velocity * dt;
                            mem.Position = Vector3.Lerp(mem.Position, proposedPos, 0.4f);

                            //stop close to target
                            if ((mem.Position - mem.Target).magnitude < 20)
                            {
                                mem.Position = mem.Target;
                                mem.Intensity = 0;
                            }

                            break;
                        }
                }
            }

            FollowAngleOffset += FollowRotationSpeed;
        }

        protected override void Render()
        {
            int avgCount = 0;
            AverageCenter.Set(0, 0);
            FxManager mgr = Singleton<Gfx>.Inst.FxManager;
            for (int i = 0; i < mMembers.Length; ++i)
            {
                var mem = mMembers[i];
                // A member whose FxObject has gone is not updated, but it can still count toward
                // the average.
                FxObject fxo = mgr.GetFxObjectInternalId(mem.FxId);
                if (fxo != null)
                {
                    fxo.PosX = mem.Position.x;
                    fxo.PosY = mem.Position.y;
                    fxo.PosZ = mem.Position.z;
                    // Velocity is scaled by 0.0001 to become the object's direction; e.g. a speed
                    // of 100 gives 0.01.
                    fxo.DirX = mem.Velocity.x * 0.0001f;
                    fxo.DirY = mem.Velocity.y * 0.0001f;
                    fxo.Intensity = mFxObject.Intensity * mem.Intensity;
                }

                // The average uses only the x and y of members above the 0.001 intensity
                // threshold; if there are none, AverageCenter stays at zero.
                if (mem.Intensity > 0.001f)
                {
                    avgCount += 1;
                    AverageCenter.x += mem.Position.x;
                    AverageCenter.y += mem.Position.y;
                }
            }
            if (avgCount > 0)
                AverageCenter /= avgCount;

        }
    }
}
