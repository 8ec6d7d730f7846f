/*
 * Draws a debug ellipse around a point in the "Game" render action, easing its radius over a
 * countdown and its position toward an absolute target time. Callers set targets with SetRadius
 * and SetPosition, toggle Visible, and must call Update each frame, which advances both animations
 * and draws only while visible.
 */
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;

namespace Game.Visual
{
    class DebugCircle : Lib.Core.Process.Disposable
    {
        public DebugCircle() { }

        /// <summary>
        /// Hides the circle; radius and position are untouched, so the first Update still snaps the
        /// radius from its -1 sentinel.
        /// </summary>
        public void Init(UnityEngine.Color32 color)
        {
            mColor = color;
            mVisible = false;
        }

        /// <summary>
        /// Only a changed radius restarts the animation, so calling this every frame with the same
        /// value lets an ongoing ease finish.
        /// </summary>
        public void SetRadius(float radius, uint animTime = 0)
        {
            if (mTargetRadius != radius)
            {
                mTargetRadius = radius;
                mRadiusAnimTime = animTime;
            }
        }

        /// <summary>
        /// targetTime is an absolute time compared with Update's currTime; 0 or any time already
        /// passed makes the next Update jump straight to pos.
        /// </summary>
        public void SetPosition(UnityEngine.Vector2 pos, uint targetTime = 0)
        {
            if (mTargetPos.x != pos.x || mTargetPos.y != pos.y)
            {
                mTargetPos = pos;
                mTargetPosTime = targetTime;
            }
        }

        public bool Visible 
        {
            set
            {
                mVisible = value;
            }
        }

        public void Update (uint currTime, uint dt)
        {
            // Counts the remaining animation time down, clamping at zero so the unsigned value
            // cannot wrap.
            if (mRadiusAnimTime >= dt) {
                mRadiusAnimTime -= dt;
            } else {
                mRadiusAnimTime = 0u;
            }
            // A negative radius is the initial sentinel, so the first Update starts at the target
            // instead of growing from -1.
            if (mRadius < 0.0f)
            {
                mRadius = mTargetRadius;
            }
            // Eases by the fraction dt of the remaining time: radius 10, target 20, 100 left after
            // the countdown and dt 50 give 15.
            mRadius = mRadiusAnimTime > 0u 
                ? UnityEngine.Mathf.Lerp (mRadius, mTargetRadius, (float)dt / (float)mRadiusAnimTime) 
                : mTargetRadius;
            mPos = currTime <= mTargetPosTime 
                ? UnityEngine.Vector2.Lerp (mPos, mTargetPos, (float)dt / (float)(mTargetPosTime - currTime)) 
                : mTargetPos;
            
            if (mVisible)
            {
                // The server radius is converted along the x and y axes separately, so the circle
                // is drawn as a 16-segment ellipse in isometric space.
                float pixRadiusX = FxManager.mIso.serverToIsoLength (1.0f, 0.0f, mRadius);
                float pixRadiusY = FxManager.mIso.serverToIsoLength (0.0f, 1.0f, mRadius);
                Singleton<global::Lib.Engine.Graphics.Gfx>.Inst.GetRenderAction ("Game").Debug.AddEllipse (mPos.x, mPos.y, pixRadiusX, pixRadiusY, 16, mColor);
            }
        }
        float mRadius = -1.0f;
        uint mRadiusAnimTime;
        float mTargetRadius;
        uint mTargetPosTime;
        UnityEngine.Vector2 mTargetPos;
        UnityEngine.Vector2 mPos;
        UnityEngine.Color32 mColor;
        bool mVisible;

        public UnityEngine.Vector2 Pos {
            get {
                return mPos;
            }
            // Setting Pos directly moves the circle at once, skipping the easing.
            set {
                mPos = value;
            }
        }

        public UnityEngine.Vector2 TargetPos {
            get {
                return mTargetPos;
            }
            set {
                mTargetPos = value;
            }
        }
    }
}
