/*
 * Holds the geometry, colour and texture coordinates for one line or arc shape that a shared
 * GfxShapeAtlasInstance draws. Init resolves the viewport through the Gfx singleton, gets the
 * atlas instance keyed by the shape's Url and share id, computes UVs and registers the shape with
 * that instance. Setters and Update change state here and then call SetDirty, which flags the
 * shared atlas instance so it rebuilds its mesh; this object does not draw anything itself. Arc
 * shapes also own a GameObject whose transform carries position and rotation. Animation frames are
 * stacked vertically in one atlas entry, and UpdateUVs picks the current frame's band.
 */
using System;
using Lib.Engine.Params;
using Lib.Core.Math;
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Lib.Engine.Graphics.Display
{
    public class GfxShape : Disposable
    {
        bool mVisible = true;
        Color32 mColor = Color32Utils.White;
        Color mColorF = UnityEngine.Color.white;
        /// <summary>
        /// Number of quads the mesh is built from; setting it marks the atlas instance dirty.
        /// </summary>
        int mNumQuads = 16; //must be squared for rect.

        /// <summary>
        /// V height of one animation frame, taken as the atlas entry's V span divided by NumFrames.
        /// </summary>
        float mFrameHeight;
        /// <summary>
        /// Atlas entry for frame 0; each later frame is offset from it by mFrameHeight in V.
        /// </summary>
        SpriteInfoParams mFrame;

        int mCurrentFrame;
        float mTimeAccum = 0f;
        
        /// <summary>
        /// Shared renderer that owns the mesh for all shapes with the same Url and share id; null
        /// until Init finds a viewport, and null again after Dispose.
        /// </summary>
        protected GfxShapeAtlasInstance mShapeAtlasInstance;

        Vector2 mTexCoordRepeat = new Vector2( 1.0f, 1.0f ); // how much should the texture repeat in mesh

        /// <summary>
        /// Unity GameObject that is used to hold transform if this is an arc shape.
        /// </summary>
        public GameObject GameObject = null;

        /// <summary>
        /// Kept so Clone can join the same shared atlas instance.
        /// </summary>
        int mShapeShareId;

        /// <summary>
        /// Scratch vector shared by every shape, so the transform setters don't allocate on each
        /// call.
        /// </summary>
        static Vector3 mStaticVec3 = new Vector3();

        // Texture mesh bleeding protection.
        public float TextureBleedOffset = 1;

        /// <summary>
        /// Starting values give a full-circle arc with inner radius 1 and outer radius 2, and UVs
        /// that cover the whole frame once.
        /// </summary>
        public GfxShape()
        {
            UScale = 1.0f;
            VScale = 1.0f;
            AngleRange = Mathf.PI*2.0f;
            InsideRadiusX = 1;
            InsideRadiusY = 1;
            OutsideRadiusX = 2;
            OutsideRadiusY = 2;
            Width = 10;
        }

        //--------------------------------------------------------
        //--------------------------------------------------------

        public bool Visible
        {
            get
            {
                return mVisible;
            }

            set
            {
                // Only marks dirty on a real change, so setting the same value each tick doesn't
                // force a mesh rebuild.
                if (mVisible != value)
                {
                    mVisible = value;
                    SetDirty();
                }
            }
        }

        public Color32 Color
        {
            get
            {
                return mColor;
            }

            // Keeps mColorF in step with the byte colour so ColorF never needs converting on read.
            set
            {
                mColor = value;
                mColorF = Color32Utils.ToColor(mColor);
                SetDirty();
            }
        }
        public Color ColorF
        {
            get
            {
                return mColorF;
            }           
        }
        public int NumQuads 
        { 
            get
            { 
                return mNumQuads; 
            } 

            set
            {
                mNumQuads = value;
                SetDirty();
            }
        }
        
        public Vector2 TexCoordRepeat
        {
            get
            {
                return mTexCoordRepeat; 
            }

            set
            {
                mTexCoordRepeat = value;
                SetDirty();
            }
        }
        
        //--------------------------------------------------------
        //--------------------------------------------------------

        public float StartX { get; private set; }
        public float StartY { get; private set; }

        public float EndX { get; private set; }
        public float EndY { get; private set; }

        public float Width { get; private set; }
        public float StartAngle { get; private set; }
        public float AngleRange { get; private set; }

        public float InsideRadiusX { get; private set; }
        public float InsideRadiusY { get; private set; }
        public float OutsideRadiusX { get; private set; }
        public float OutsideRadiusY { get; private set; }

        public float MinU { get; private set; }
        public float MinV { get; private set; }
        public float MaxU { get; private set; }
        public float MaxV { get; private set; }

        public float UScale { get; private set; }
        public float VScale { get; private set; }
        public float UOffset { get; private set; }
        public float VOffset { get; private set; }

    
        //--------------------------------------------------------
        //--------------------------------------------------------

        public float TimeAccum
        {
            get
            {
                return mTimeAccum;
            }

            // Example: TimeAccum 1.25, FrameSpeed 0.1, NumFrames 4 gives (int)12.5 = 12, then 12 %
            // 4 = frame 0. UpdateUVs reads the atlas instance and Descr, so Init must have run
            // with a viewport that was found.
            set
            {
                mTimeAccum = value;
                mCurrentFrame = ((int)(TimeAccum / Descr.FrameSpeed)) % Descr.NumFrames;
                UpdateUVs();
            }
        }

        public GfxShapeAtlasInstance ShapeAtlasInstance
        {
            get
            {
                return mShapeAtlasInstance;
            }
        }

        public ShapeParams Descr { get; private set; }

        //--------------------------------------------------------
        //--------------------------------------------------------

        void SetDirty()
        {
            // A shape without an atlas instance has nothing to rebuild, so changes made before
            // Init or after Dispose are only stored.
            if (mShapeAtlasInstance != null)
            {
                mShapeAtlasInstance.Dirty = true;
            }
        }

        public override void Dispose()
        {
            // Unregister from the shared atlas instance first so it stops building geometry for
            // this shape, then drop the reference.
            if (mShapeAtlasInstance != null)
            {
                mShapeAtlasInstance.RemoveShape(this);
                mShapeAtlasInstance = null;
            }

            if (GameObject != null)
            {
                // It does seem like we need to destroy the game object.
                GameObject.Destroy(GameObject);
                GameObject = null;
            }

            Descr = null;

            base.Dispose();
        }

        /// <summary>
        /// The copy joins the same atlas instance through the shared id. It takes colour and width
        /// from Descr, not from this shape's current values. With no viewport name, it reads the
        /// viewport from this shape's atlas instance, so this shape must still be initialised.
        /// </summary>
        public GfxShape Clone(string viewportName = null)
        {
            var inst = new GfxShape();
            inst.Init(Descr, viewportName != null ? viewportName : mShapeAtlasInstance.Viewport.Name, mShapeShareId);
            inst.TextureBleedOffset = TextureBleedOffset;

            return inst;
        }

        public void SetColorIgnoreAlpha(Color32 col)
        {
            // Copies only r, g and b, so any fade already set through SetAlpha is kept.
            mColor.r = col.r;
            mColor.g = col.g;
            mColor.b = col.b;
            mColorF = Color32Utils.ToColor(mColor);

            SetDirty();
        }
        public void SetAlpha(byte a)
        {
            mColor.a = a;
            mColorF = Color32Utils.ToColor(mColor);

            SetDirty();
        }
        public void SetWidth(float width)
        {
            Width = width;
        }

        //Line
        public void SetLine(Vector2 start, Vector2 end)
        {
            StartX = start.x;
            StartY = start.y;
            EndX = end.x;
            EndY = end.y;
        }
        public void SetLine(float startx, float starty, float endx, float endy)
        {
            StartX = startx;
            StartY = starty;
            EndX = endx;
            EndY = endy;
        }

        //Arc
        public void SetArcPosition(float posx, float posy)
        {
            StartX = posx;
            StartY = posy;

            // Only arc shapes have a GameObject; line shapes just store the start point.
            if (GameObject != null)
            {
                mStaticVec3.Set(posx, posy, 0);
                GameObject.transform.localPosition = mStaticVec3;
            }
        }
    
        public void SetArcAngles(float start, float range)
        {
            StartAngle = start;

            // The rotation goes on the transform, so changing the start angle never rebuilds the
            // mesh.
            if (GameObject != null)
            {
                mStaticVec3.Set(0, 0, start * Mathf.Rad2Deg);
                GameObject.transform.localEulerAngles = mStaticVec3;
            }

            // The range is baked into the mesh, so it is only replaced, and the mesh rebuilt, when
            // it moves by more than 0.001 radians; tiny float noise does not trigger a rebuild.
            if (Mathf.Abs(range - AngleRange) > 0.001f)
            {
                AngleRange = range;

                SetDirty();
            }
        }

        public void SetArcRadiuses(float insideX, float insideY,float outsideX,float outsideY)
        {
            InsideRadiusX = insideX;
            InsideRadiusY = insideY;
            OutsideRadiusX = outsideX;
            OutsideRadiusY = outsideY;
            
            SetDirty();
        }

        //--------------------------------------------------------
        //--------------------------------------------------------

        //Utility

        public void Init(ShapeParams shapeDescr, string viewportName, int shapeShareId)
        {
            Descr = shapeDescr;

            mShapeShareId = shapeShareId;

            // If it's a arc we can't use the unified meshes and we have to create one per shape.
            // To be able to fully transform it. Unified meshes just allow translation not rot or scale.
            if (shapeDescr.Type == ShapeParams.ShapeType.Arc)
            {
                // The GameObject is named after the shape's Url.
                GameObject = new GameObject(shapeDescr.Url);
            }

            GfxViewport viewport = Singleton<Gfx>.Inst.GetViewport(viewportName);
            // When the viewport is missing, the shape keeps Descr but gets no atlas instance, so
            // SetDirty and drawing do nothing.
            if (viewport != null)
            {
                //get the atlas instance
                mShapeAtlasInstance = viewport.GetShapeAtlasInstance(shapeDescr.Url, shapeDescr, shapeShareId); 

                // The first UpdateUVs runs before the frame info is read; the second one, after
                // mFrame is set, computes the final UVs.
                UpdateUVs();

                //then add this sprite
                mShapeAtlasInstance.AddShape(this);

                //deal with rest of params                

                Color = shapeDescr.Color;
                SetWidth(shapeDescr.Width);

                GfxTextureAtlasInfo info = mShapeAtlasInstance.TextureAtlas.GetInfo(shapeDescr.AtlasKey, false);
                if (info != null)
                {
                    mFrame = info.GetInfo(0);

                    // Example: Vmin 0.2, Vmax 0.6 and 4 frames give a frame height of 0.1, so
                    // frame 2 starts at V 0.4.
                    mFrameHeight = (mFrame.Vmax - mFrame.Vmin) / shapeDescr.NumFrames;
                    mCurrentFrame = 0;

                    UpdateUVs();
                }
            }
        }
        public void ResetAnim()
        {
            // Setting TimeAccum to 0 already gives frame 0 and refreshes the UVs.
            TimeAccum = 0.0f;
            mCurrentFrame = 0;
        }
       
        //returns true if updating caused a frame to restart
        public bool Update(float dt)
        {
            // Return true if there was an anim end this frame.
            bool after = false;
            if (Descr != null)
            {
                // Scaling by the global time scale makes animation and scrolling slow down or
                // pause with the game clock.
                dt *= TimeManager.TimeScale;
                mTimeAccum += dt;

                if (Descr.NumFrames > 1)
                {
                    int previousFrame = mCurrentFrame;
                    mCurrentFrame = ((int)(mTimeAccum / Descr.FrameSpeed)) % Descr.NumFrames;

                    UpdateUVs();
                    // The frame index only drops when the animation wraps, e.g. from 3 back to 0
                    // with 4 frames, which is what the return value reports.
                    after = mCurrentFrame < previousFrame;
                    SetDirty();
                }

                if (Descr.ScrollSpeedU > 0)
                {
                    float width = MaxU - MinU;
                    // The integer part is removed so the offset stays in [0,1). Example: speed 0.5
                    // and time 3.4 give 1.7, which becomes 0.7, and MaxU is 0.7 plus the old
                    // width.
                    MinU = Descr.ScrollSpeedU * mTimeAccum;
                    MinU -= (int)MinU;

                    MaxU = MinU + width;
                    SetDirty();
                }

                if (Descr.ScaleU > 0)
                {
                    float x = EndX - StartX;
                    float y = EndY - StartY;
                    float len = Mathf.Sqrt(x * x + y * y);
                    // Makes the texture repeat with line length. Example: ScaleU 2 on a line from
                    // (0,0) to (30,40), which is 50 long, gives MaxU = MinU + 1.0.
                    MaxU = MinU + Descr.ScaleU * len * 0.01f;
                    SetDirty();
                }

            }

            return after;
        }

        /// <summary>
        /// Only stores the values; they take effect the next time UpdateUVs runs, on a frame change
        /// or a TimeAccum set.
        /// </summary>
        public void UVScaleOffset(float uScale, float vScale, float uOffset, float vOffset)
        {
            UScale = uScale;
            VScale = vScale;
            UOffset = uOffset;
            VOffset = vOffset;
        }
   
        private void UpdateUVs()
        {
            // UOffset and UScale are fractions of the frame's width. Example: Umin 0.2, Umax 0.4,
            // UOffset 0.5 and UScale 1 give MinU 0.3 and MaxU 0.5.
            MinU = mFrame.Umin + UOffset * (mFrame.Umax - mFrame.Umin);
            MaxU = MinU + (mFrame.Umax - mFrame.Umin) * UScale;
            // Adds one frame height for each frame index, plus VOffset measured in frame heights.
            MinV = mFrame.Vmin + mFrameHeight * mCurrentFrame + VOffset * mFrameHeight;
            MaxV = MinV + mFrameHeight * VScale;

            // Shrink UV's in half a texel length to prevent bleed.
            float minuv = mShapeAtlasInstance.TextureAtlas.TextureWidthInv * TextureBleedOffset;
            // Example: a 1024-wide texture with an offset of 1 moves each U edge inward by 1/1024.
            MinU += minuv;
            MaxU -= minuv;

            minuv = mShapeAtlasInstance.TextureAtlas.TextureHeightInv * TextureBleedOffset; 
            MinV += minuv;
            MaxV -= minuv;
                
            SetDirty(); 
        }
    }
}
