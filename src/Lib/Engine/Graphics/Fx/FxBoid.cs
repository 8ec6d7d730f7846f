/*
 * Simulates a flock of boid members around an FX object's position and renders them as meshes and
 * child FX objects. The members first spawn with zero intensity, and InitPositions scatters them
 * around a point and brings them to full intensity. On each frame Simulate steers every live
 * member using follow, separation, alignment and orbit weights. These weights blend toward the
 * parameter set of the current action type. Render then writes the members' positions into mesh
 * transforms and child FX objects and recomputes AverageCenter.
 */
using Game;
using Game.Params;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Graphics.Fx
{
   public class FxBoid : FxGang
   {
      private static Logger log = Log.GetLoggerForClass(typeof(FxBoid));

      /// <summary>
      /// Parameter set chosen by the current action type; mActionParams moves toward it in
      /// Simulate.
      /// </summary>
      private FxObjectEventBoidActionParams mTargetActionParams;

      private Vector3 mFxSmoothPos = new Vector3();
      private float ZDepth = -800f;
      private float mCurrentActionTypeBlendInFactor = 1f;
      /// <summary>
      /// Pitch in degrees applied to every member mesh, derived from the FX manager's view angle in
      /// radians.
      /// </summary>
      private float mViewAngle = 180.0f - FxManager.ViewAngleRad * Mathf.Rad2Deg;
      private FxObjectEventBoidActionParams mActionParams = new FxObjectEventBoidActionParams(); // action type of the boid

      public override FxGang.ActionType CurrentActionType
      {
         get { return base.CurrentActionType; }
         set
         { 
            base.CurrentActionType = value;

            // Restarting the blend at 0 makes Simulate move the live parameters gradually toward
            // the new target.
            mCurrentActionTypeBlendInFactor = 0f;

            if (value == ActionType.Attack)
            {
               mTargetActionParams = mParams.BoidData.Attack;
            }
            else if (value == ActionType.Idle)
            {
               mTargetActionParams = mParams.BoidData.Idle;
            }
            else
            {
               mTargetActionParams = mParams.BoidData.Move;
            }

            mActionParams.Activate();
         }
      }

      public void Init(int count, Vector3 startPosition)
      {
         var fxManager = Singleton<Gfx>.Inst.FxManager;

         mFxSmoothPos = startPosition;
         // Every member's mesh gets a uniform scale of MeshScale plus a random share of
         // MeshScaleRange, for example 1 + 0.5 × 0.4 = 1.2.
         mMembers = new Member[count];

         for (int i = 0; i < count; ++i)
         {
            var scale = mParams.BoidData.Core.MeshScale + Random.value * mParams.BoidData.Core.MeshScaleRange;

            mMembers[i] = new Member
            {
               Position = Vector3.zero,
               Velocity = Vector3.zero,
               Intensity = 0f, // set intensity to 0 so that each boid appear from the center;
               FxId = string.IsNullOrEmpty(mParams.BoidData.Core.FxObjectName) ? 0u : fxManager.CreateFxObjectInternal(mParams.BoidData.Core.FxObjectName),
               Scale3  = new Vector3(scale, scale, scale)
            };
         }

         if (!string.IsNullOrEmpty(mParams.BoidData.Core.MeshName))
         {
            InitMesh(mParams.BoidData.Core.MeshName, mParams.BoidData.Core.MeshSkin);
         }
      }

      public override void Init(FxObjectEventParams descr, FxObject fxo)
      {
         base.Init(descr, fxo);

         // Live and target parameters both start from the Move set, and the blend factor starts at
         // 1, so no blend runs until the action type changes.
         mActionParams = mParams.BoidData.Move;
         mTargetActionParams = mParams.BoidData.Move;

         int count = mParams.BoidData.Core.Count;
         // The count is fixed when the members array is created; for example, Count 10 plus
         // ExtraCountHigh 5 gives 15 members when the quality setting allows extra members.
         if (Singleton<Gfx>.Inst.QualitySettings.ExtraGangMembers)
         {
            count += mParams.BoidData.Core.ExtraCountHigh;
         } 

         Init(count, new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ));
      }


      public override void InitPositions(Vector3 pos)
      {
         mFxSmoothPos = pos;

         for (int i = 0; i < mMembers.Length; ++i )
         {
            var member = mMembers[i];

            // Members that are already live keep their state; only faded-out members respawn
            // within SpawnRadius of pos.
            if (member.Intensity < 0.5f)
            {
               member.Position = pos + MathUtils.ToVector3(Random.insideUnitCircle * mParams.BoidData.Core.SpawnRadius);
               member.Velocity = new Vector3();
               member.Intensity = 1f;
            }
         }
      }


      protected override void Simulate(float dt)
      {
         // gradually blend the action params towards target
         if (mCurrentActionTypeBlendInFactor < 1)
         {
            float blendDuration = 0.05f;
            // The factor grows by 0.05 × dt, so at dt 0.016 it rises by 0.0008 per step; because
            // the result of each Lerp is fed back into the next, the parameters approach the
            // target faster than the factor alone would suggest.
            mCurrentActionTypeBlendInFactor += blendDuration * dt;
            if (mCurrentActionTypeBlendInFactor > 1)
            {
               mCurrentActionTypeBlendInFactor = 1;
            }

            mActionParams.Lerp(mActionParams, mTargetActionParams, mCurrentActionTypeBlendInFactor);
         }

         mActionParams.Update(dt);

         var target = new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ);
         var targetVelocity = new Vector3(mFxObject.DirX, mFxObject.DirY, 0f);

         // The smoothed centre moves 3% of the remaining distance toward the FX object on each
         // step.
         mFxSmoothPos = Vector3.Lerp(mFxSmoothPos, target, 0.03f);


         const float epsilon = 0.00001f;

         // Factors near zero skip their computation; this matters most for separation and
         // alignment, which loop over every other member.
         bool followFactorEnabled = Mathf.Abs(mActionParams.FollowFactor) > epsilon;
         bool separationFactorEnabled = Mathf.Abs(mActionParams.SeparationFactor) > epsilon;
         bool alignmentFactorEnabled = Mathf.Abs(mActionParams.AlignmentFactor) > epsilon;
         bool orbitFormationFactorEnabled = Mathf.Abs(mActionParams.OrbitFormationFactor) > epsilon;

         int memberCount = mMembers.Length;
         for (int i = 0; i < memberCount; ++i)
         {
            var member = mMembers[i];

            if (member.Intensity > 0.001f)
            {
               member.Target = target;

               var followV = Vector3.zero;
               var separationV = Vector3.zero;
               var alignmentV = Vector3.zero;
               if (followFactorEnabled)
               {
                  followV = ComputeFollow(member, mFxSmoothPos, targetVelocity);
               }
               if (separationFactorEnabled || alignmentFactorEnabled)
               {
                  this.ComputeSeparationAndAlignment(member, out separationV, out alignmentV);
               }

               member.Velocity += mActionParams.FollowFactor*followV + mActionParams.SeparationFactor*separationV +
                                  mActionParams.AlignmentFactor*alignmentV;
               // Motion is kept in the XY plane; depth comes from ZDepth at render time.
               member.Velocity.z = 0;
               // limit speed
               float maxVelocity = mActionParams.MaxVelocity;
               // Speed is clamped by comparing squared lengths; with a max of 10, a velocity of
               // (12,16) with length 20 becomes (6,8).
               if (member.Velocity.sqrMagnitude > maxVelocity*maxVelocity)
               {
                  member.Velocity = member.Velocity.normalized*maxVelocity;
               }

               member.Position += dt * member.Velocity;
               
               if (orbitFormationFactorEnabled)
               {
                  var orbitTarget = ComputeOrbit(member, mFxSmoothPos);

                  // Orbit is applied after integration and pulls the position toward a ring point
                  // by OrbitFormationFactor, where 1 snaps it onto the ring.
                  member.Position = Vector3.Lerp(member.Position, orbitTarget, mActionParams.OrbitFormationFactor);
               }
            }
         }
      }

      protected override void Render()
      {
         var fxManager = Singleton<Gfx>.Inst.FxManager;

         // AverageCenter becomes the mean XY position of live members, and it stays at zero when
         // none are live.
         AverageCenter.Set(0f, 0f); // reset it
         int aliveCount = 0;

         var centerPos = new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ);

         int memberCount = mMembers.Length;
         for (int i = 0; i < memberCount; ++i)
         {
            var member = mMembers[i];

            FxObject fxObject = null;
            if (member.FxId != 0u)
            {
               fxObject = fxManager.GetFxObjectInternalId(member.FxId);
            }

            if (member.Intensity > 0.001f)
            {
               

               if (member.MeshVisual != null && member.MeshVisual.CurrentDisplay3D != null)
               {
                  var pos = new Vector3(member.Position.x, member.Position.y, ZDepth);
                  
                  // make sure the rotation remain within 30, -30 degree irrespective of the velocity angle on z
                  var quatAlign = Quaternion.FromToRotation(Vector3.up, member.Velocity);
                  var rotation = Quaternion.Euler(mViewAngle, 0, -quatAlign.eulerAngles.z);

                  member.MeshVisual.CurrentDisplay3D.SetTransform(pos, member.Scale3, rotation);
               }

               aliveCount++;

               AverageCenter.x += member.Position.x;
               AverageCenter.y += member.Position.y;

               if (fxObject != null)
               {
                  fxObject.PosX = member.Position.x;
                  fxObject.PosY = member.Position.y;
                  fxObject.PosZ = ZDepth;

                  // Velocity is scaled down by 0.0001 before it is written as the direction of the
                  // child FX object.
                  fxObject.DirX = member.Velocity.x * 0.0001f;
                  fxObject.DirY = member.Velocity.y * 0.0001f;

                  // The child's intensity is the product of the parent's intensity, the member's
                  // intensity and the action's FX intensity, for example 1 × 1 × 0.5 = 0.5.
                  fxObject.Intensity = mFxObject.Intensity * member.Intensity * mActionParams.FxIntensity;
               }
            }
            else
            {
               // Dead members hide their mesh and zero their FX intensity instead of being
               // removed, so the array keeps its size.
               if (member.MeshVisual != null && member.MeshVisual.CurrentDisplay3D != null)
               {
                  member.MeshVisual.CurrentDisplay3D.Visible = false;
               }

               if (fxObject != null)
               {
                  fxObject.Intensity = 0;
               }
            }
         }

         if (aliveCount > 0f)
         {
            AverageCenter = AverageCenter / (float)aliveCount;
         }


      }


      /// <summary>
      /// Returns an acceleration toward target that grows with the square of the distance: at
      /// distance 100 the factor is 0.1, so the acceleration has length 10.
      /// </summary>
      private Vector3 ComputeFollow(Member member, Vector3 target, Vector3 targetVelocity)
      {
         var dv = target - member.Position;
         var dv2 = (target + targetVelocity) - (member.Position + member.Velocity);

         float dist = dv.magnitude;
         float distFactor = dist * 0.001f;
         Vector3 acceleration = (dv) * distFactor;
         return acceleration;
      }

      private Vector3 ComputeOrbit(Member member, Vector3 target)
      {
         // Each member orbits at its own radius, spread by its RandomValue0, along the XY
         // direction from the centre to the member.
         float r = mActionParams.OrbitRadiusAnimated + (member.RandomValue0 * mActionParams.OrbitSpread); 
         var relative = new Vector3(member.Position.x - target.x, member.Position.y - target.y, 0).normalized;
         return (target + relative * r);
      }

      private void ComputeSeparationAndAlignment(Member member, out Vector3 separationV, out Vector3 alignmentV)
      {
         separationV = Vector3.zero;
         alignmentV = Vector3.zero;

         int alignmentCount = 0;

         float separationRadiusSquared = mActionParams.SeparationRadiusSquared;
         float alignmentRadiusSquared = mActionParams.AlignmentRadiusSquared;

         int memberCount = mMembers.Length;
         for (int i = 0; i < memberCount; ++i)
         {
            var other = mMembers[i];

            // Skips the member itself and any neighbour that has faded out.
            if (other == member)
            {
               continue;
            }

            if (other.Intensity <= 0.001f)
            {
               continue;
            }

            var q = other.Position - member.Position;

            float distSquared = q.sqrMagnitude;
            // Each close neighbour adds its negated offset, which pushes the member away from it.
            if (distSquared < separationRadiusSquared)
            {
               separationV -= q;
            }

            if (distSquared < alignmentRadiusSquared)
            {
               alignmentV += other.Velocity;
               alignmentCount++;
            }
         }

         if (alignmentCount > 0)
         {
            alignmentV /= (float)alignmentCount;
         }

         // Averaged neighbour velocity minus the member's own: neighbours at (2,0) and (4,0) with
         // own (1,0) give (2,0); with no neighbours in range the result is the negated own
         // velocity.
         alignmentV -= member.Velocity;
      }
   }
}
