/*
 * Base combat object with a world position, a rotation kept both as an angle in radians and as a
 * unit vector, and a direction in degrees. InitWorldPositionable sets the current and target
 * values to the same values. Interpolate then moves rotation and position toward mTargetRot and
 * mTargetPos, reaching them at mTargetRotTime and mTargetPosTime. Each property setter raises its
 * event only when the stored value changes. Update does nothing except raise OnUpdate.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Math;
using Game.Controllers.Interfaces;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;

namespace Game.Controllers.Combat
{
    public class CombatWorldPositionable : CombatObjectController, IWorldPositionableController
    {
        public event Action<Vector2> OnPositionUpdated;
        public event Action<Vector2> OnRotationUpdated;
        public event Action<float> OnDirectionUpdated;
        
        private float mDirection = 0;

        private static Logger log = Log.GetLoggerForClass(typeof(CombatWorldPositionable));
        private Vector2 mRotation = Vector2.zero;
        private Vector2 mPosition = Vector2.zero;
        protected float mCurrRot;
        protected float mTargetRot;
        protected Vector2 mTargetPos = Vector2.zero;
        protected Vector2 mTargetRotVec = Vector2.zero;
        protected float mTargetRotTime;
        protected float mTargetPosTime;
        protected Vector2 mLastPosition = Vector2.zero;
        protected Vector2 mInitPos = Vector2.zero;
        protected float mLastDirection = 0f;
        
        /// <summary>
        /// Update does nothing else; any per-frame behaviour is attached through this event.
        /// </summary>
        public event Action<uint, uint> OnUpdate;
        public float CurrRot
        {
            get
            {
                return mCurrRot;
            }
        }

        public Vector2 Rotation
        {
            get { return mRotation; }
            protected set
            {
                if (mRotation == value)
                {
                    return;
                }
                mRotation = value;
                if (OnRotationUpdated != null)
                {
                    OnRotationUpdated(mRotation);
                }
            }
        }

        public Vector2 InitPosition
        {
            get { return mInitPos; }
        }

        public Vector2 Position
        {
            get { return mPosition; }
            protected set
            {
                if (mPosition == value)
                {
                    return;
                }
                mPosition = value;
                if (OnPositionUpdated != null)
                {
                    OnPositionUpdated(mPosition);
                }
            }
        }

        /// <summary>
        /// The offset still left to travel, from the current position to the interpolation target.
        /// </summary>
        public Vector2 MovementVector
        {
            get { return mTargetPos - mPosition; }
        }

        public float Direction
        {
            get { return mDirection; }
            protected set
            {
                if( mDirection == value )
                {
                    return;
                }
                // Equality is tested before the modulo, so setting 370 while 10 is stored still
                // raises the event. C# % keeps the sign, which is why callers add 360 first.
                mDirection = value % 360f;
                if (OnDirectionUpdated != null)
                {
                    OnDirectionUpdated(mDirection);
                }
            }
        }

        public virtual void InitWorldPositionable(float xPos, float yPos, float rotation, float height = 0, float health = 1, float shieldHealth = 1)
        {
            Position = mInitPos = mTargetPos = new Vector2(xPos, yPos);
            mCurrRot = mTargetRot = rotation;
            mTargetRotVec = Rotation = MathUtils.Vec2FromAngle(rotation);

            // Radians are converted to degrees and wrapped into [0,360): -π/2 gives -90+360=270,
            // and π/2 gives 450%360=90.
            Direction = (rotation * Mathf.Rad2Deg +360)%360;
        }

        public virtual void Update(uint currTime, uint dt)
        {
            if (OnUpdate != null)
            {
                OnUpdate(currTime, dt);
            }
        }

        /// <summary>
        /// Jumps straight to both targets without waiting for their target times.
        /// </summary>
        public void SnapToInterpolationTarget()
        {
            mCurrRot = mTargetRot;
            Rotation = MathUtils.Vec2FromAngle(mCurrRot);
            Direction = (mCurrRot * Mathf.Rad2Deg + 360)%360;
            Position = mTargetPos;
        }

        public void Interpolate(uint time, uint dt)
        {
            UpdateRotation(time, dt);
            UpdatePosition(time, dt);
        }

        public void UpdateRotation(uint time, uint dt)
        {
            // Once the target time is reached or past, the rotation snaps to the target.
            if (mTargetRotTime < (time + 1))
            {
                mCurrRot = mTargetRot;
                Rotation = MathUtils.Vec2FromAngle(mCurrRot);
                Direction = (mCurrRot * Mathf.Rad2Deg + 360)%360;
                return;
            }

            if (mTargetRotTime < time)
            {
                log.Remote("ERROR.BattleObject.updateRotation",
                        "BattleObject: Position current time: ", time, " target time: ", mTargetRotTime);
                throw new Exception(string.Format("BattleObject: Position current time: {0} target time: {1}", time, mTargetRotTime));
            }

            // The time left until the target. With 100 left and dt 20, t=0.2, so this frame covers
            // a fifth of the remaining arc; each later frame takes a larger fraction, and the
            // rotation lands on the target exactly at the target time.
            float elapsed = mTargetRotTime - time;
            if (elapsed > dt)
            {
                float t = dt / elapsed;
                Vector2 newRotation = Slerp(Rotation, mTargetRotVec, t);
                mCurrRot = Mathf.Atan2(newRotation.y, newRotation.x);
                Rotation = newRotation;
                Direction = (mCurrRot * Mathf.Rad2Deg + 360) % 360;
            }
            else
            {
                // When the time left is no more than this frame's dt, it snaps instead of
                // overshooting.
                mCurrRot = mTargetRot;
                Rotation = MathUtils.Vec2FromAngle(mCurrRot);
                Direction = (mCurrRot * Mathf.Rad2Deg + 360) % 360;
            }
        }

        /// <summary>
        /// Rotates the unit vector start toward end by the fraction t of the angle between them. It
        /// builds the unit vector perpendicular to start within their plane (end minus its
        /// projection on start), then combines cos and sin of the partial angle.
        /// </summary>
        private Vector2 Slerp(Vector2 start, Vector2 end, float t)
        {
            if (start == end)
            {
                return end;
            }
            
            float dot = Vector2.Dot(start, end);
            dot = Mathf.Clamp(dot, -1.0f, 1.0f);
            float theta = Mathf.Acos(dot) * t;
            float dotX = start.x * dot;
            float dotY = start.y * dot;
            float relativeX = end.x - dotX;
            float relativeY = end.y - dotY;
            float norm = Mathf.Sqrt(relativeX * relativeX + relativeY * relativeY);
            relativeX /= norm;
            relativeY /= norm;
            float contributionX1 = start.x * Mathf.Cos(theta);
            float contributionY1 = start.y * Mathf.Cos(theta);
            float contributionX2 = relativeX * Mathf.Sin(theta);
            float contributionY2 = relativeY * Mathf.Sin(theta);
            return new Vector2(contributionX1 + contributionX2, contributionY1 + contributionY2);
        }

        public void UpdatePosition(uint time, uint dt)
        {
            if (mTargetPosTime < (time + 1))
            {
                Position = mTargetPos;
                return;
            }
            if (mTargetPosTime < time)
            {
                log.Remote("ERROR.BattleObject.updatePosition",
                        "BattleObject: Position current time: ", time, " target time: ", mTargetPosTime);
                throw new Exception(string.Format("BattleObject: Position current time: {0} target time: {1}", time, mTargetPosTime));
            }

            float elapsed = mTargetPosTime - time;
            if (elapsed > dt)
            {
                // Linear step by dt over the time left: from (0,0) toward (10,0) with 50 left and
                // dt 10, it moves to (2,0).
                Position += (mTargetPos - Position) * (dt / elapsed);
            }
            else
            {
                Position = mTargetPos;
            }
        }
    }
}
