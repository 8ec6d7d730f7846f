/*
 * Represents one sprite drawn from a texture atlas that a GfxSpriteAtlasInstance renders in
 * batches. Init picks the viewport, gets or reuses the atlas instance, looks up the atlas info for
 * the key, precalculates every frame and registers the sprite. Frame-bitmap sprites get a
 * FrameAnimator; Update advances it, and SetFrame moves the hotspot and visual position to the new
 * frame. Animators can be parked in a static cache keyed by CacheAnimationTimelineKey when a
 * sprite is disposed, and later sprites with the same key reuse that animator. Depth changes clear
 * the atlas instance's Sorted flag so it re-sorts with CompareTo.
 */
using System;
using Lib.Engine.Params;
using Lib.Engine.GameData;
using System.Collections.Generic;

using UnityEngine;
using Lib.Core.Utils;

namespace Lib.Engine.Graphics.Display
{
    public class GfxSprite : GfxDisplay, IComparable<GfxSprite>
    {
        protected DisplayParams mDisplayParams;
        protected GfxSpriteAtlasInstance mSpriteAtlasInstance = null;
        protected GfxTextureAtlasInfo mAtlasInfo;

        /// <summary>
        /// Sort key compared in CompareTo; derived from BitmapParams.Depth in InitShared and from
        /// the parent's depth in ParentDepth.
        /// </summary>
        public float mDepth;
 

        protected FrameAnimator mAnimator;
        protected bool mIsMirrored = false;
        public bool InViewFrustum = false;

        /// <summary>
        /// Frame requested before an animator exists; -1 means none, and InitAnimator applies it
        /// once the animator is built.
        /// </summary>
        public int mStartingFrameCache = -1;
        bool mIsFrameBitmap;

        // Duplicate filter.. Used for instance for map details.
        protected static Dictionary<string, FrameAnimator> mAnimTimelineCache = new Dictionary<string, FrameAnimator>();
        protected string mCacheAnimationTimelineKey;
        
        public GfxSprite()
        {
            // mDepth already starts at 0, so this assignment changes nothing and never reaches the
            // Depth setter's atlas-instance access.
            Depth = 0;
            mStartingFrameCache = -1;
        }


        //-----------------------------------------------       
        //-----------------------------------------------
        //unity stuff
        
        public GfxSpriteAtlasInstance SpriteAtlasInstance
        {
            get
            {
                return mSpriteAtlasInstance;
            }
        }

        public GfxTextureAtlasInfo AtlasInfo
        {
            get
            {
                return mAtlasInfo;
            }
        }

        public override FrameAnimator Animator
        {
            get
            {
                return mAnimator;
            }
        }

        public string CacheAnimationTimelineKey
        {
            // If an animator was already cached under this key, the sprite picks it up at once;
            // otherwise InitAnimator must be called later.
            set
            {
                mCacheAnimationTimelineKey = value;
                if (!string.IsNullOrEmpty(mCacheAnimationTimelineKey) && mAnimTimelineCache.ContainsKey(value))
                {
                    InitAnimator(null);
                }
            }
        }
        
        public override void OnStoredInCache()
        {
            base.OnStoredInCache();

            // Clear the animator because it might reference stuff not wanted to cache.
            mAnimator = null;
        }

        public override bool ForceRefresh
        {
            // The value is ignored; any assignment asks the atlas instance to refresh.
            set
            {
                if (mSpriteAtlasInstance != null)
                {
                    mSpriteAtlasInstance.ForceRefresh = true;
                }
            }
        }

        public override void OnLoadedFromCache()
        {
            base.OnLoadedFromCache();

            // OnStoredInCache cleared the animator, so frame-bitmap sprites rebuild it from the
            // kept display params.
            if (mIsFrameBitmap)
            {
                InitAnimator(mDisplayParams);
            }
        }

        public override void Dispose()
        {
            if (mSpriteAtlasInstance != null)
            {
                mSpriteAtlasInstance.RemoveSprite(this);
                mSpriteAtlasInstance = null;
            }

            // The animator is cached only for frame-bitmap sprites that have a key and have not
            // turned timeline caching off. It is stored before the fields are cleared because
            // those checks read them.
            if (mAnimator != null && mCacheAnimationTimelineKey != null && mDisplayParams != null && mDisplayParams.Type == DisplayParams.DisplayType.FrameBitmap && mDisplayParams.FrameBitmapParams.DisableTimelineCaching == false)
            {
                mAnimTimelineCache[mCacheAnimationTimelineKey] = mAnimator;
            }

            mAtlasInfo = null;
            mDisplayParams = null;
            mAnimator = null;

            base.Dispose();
        }



        /// <summary>
        /// Orders sprites by ascending mDepth, so lower depths come first; equal depths and NaN
        /// both return 0.
        /// </summary>
        public int CompareTo(GfxSprite a)
        {
            float diff = mDepth - a.mDepth;
            if (diff < 0) return -1;
            if (diff > 0) return 1;
            return 0;
        }


        //---------------------------
        //-------- Init -------------
        //---------------------------


        protected void InitShared(DisplayParams displayParams)
        {
            if (displayParams != null)
            {
                mHotSpot = displayParams.BitmapParams.HotSpot;
                if (displayParams.BitmapParams.Depth != -1)
                {
                    // This works out to about 1.0001 plus Depth, e.g. Depth 0 gives about 1.0001,
                    // the same as the default, and Depth 0.5 gives about 1.5001.
                    mDepth = 0.9f - (-0.100000024f - displayParams.BitmapParams.Depth - 0.0001f);
                }
                else
                {
                    mDepth = 1.0001f; // The default depth.
                }                
            }
        }

        public override bool IsLoaded
        {
            get
            {
                // True only when the whole chain down to the atlas texture exists.
                return SpriteAtlasInstance != null && SpriteAtlasInstance.TextureAtlas != null && SpriteAtlasInstance.TextureAtlas.AtlasBase != null && SpriteAtlasInstance.TextureAtlas.AtlasBase.Texture != null;
            }
        }

        public void Init(string viewportName, string atlasUrl, string atlasKey, GfxSpriteAtlasInstance spriteAtlasInstance, DisplayParams displayParams)
        {
            // If not override by forced view port use the default view port.
            viewportName = string.IsNullOrEmpty(viewportName) ? displayParams.BitmapParams.Viewport : viewportName;

            InitShared(displayParams);

            mDisplayParams = displayParams;

            // Read before the null check below, so displayParams must not be null here.
            mIsFrameBitmap = mDisplayParams.Type == DisplayParams.DisplayType.FrameBitmap;
 
            if (displayParams != null)
            {
                mArea = displayParams.BitmapParams.Area;                
            }

            //get the viewport
            GfxViewport viewport = Singleton<Gfx>.Inst.GetViewport(viewportName);      
            // Only asserts; if the viewport is missing and no atlas instance was passed in, the
            // lookup below has nothing to call.
            DebugUtils.Assert(viewport != null, "Unable to find viewport: ", viewportName, ", for atlasId: ", atlasKey);

            mSpriteAtlasInstance = spriteAtlasInstance;

            // If someone didn't pass in a Atlas to share then create a new one.
            if (mSpriteAtlasInstance == null)
            {
              // get the atlas instance
              mSpriteAtlasInstance = viewport.GetSpriteAtlasInstance(atlasUrl, displayParams);
            }

            // get the atlas texture
            if (mArea.width > 0 && mArea.height > 0 && viewportName == "topoverlay")
            {
                mAtlasInfo = mSpriteAtlasInstance.TextureAtlas.GetInfo(atlasKey, mArea);
            }
            else
            {
                mAtlasInfo = mSpriteAtlasInstance.TextureAtlas.GetInfo(atlasKey, IsMirrored);
            }
            DebugUtils.Assert(mAtlasInfo != null, "GfxSprite.Init failed to get atlas info for [" , atlasKey , "]");

            // pre calc out frustum vertices for all frames
            PreCalcSpriteInfo(mAtlasInfo);
            
            //add sprite
            mSpriteAtlasInstance.AddSprite(this);
        }

        public void UpdateDebugName()
        {
        }

        /// <summary>
        /// Static sprites that aren't connected to a timeline should be mirrored on init, else provide an accessor.
        /// </summary>
        public bool IsMirrored
        {
            get
            {
                return mIsMirrored;
            }

            set
            {
                mIsMirrored = value;
            }
        }

        public override float ParentDepth
        {
            set
            {
                if (mDisplayParams != null)
                {
                    float parentDepth = value;
                    float myDepth = mDisplayParams.BitmapParams.Depth;

                    if (myDepth != -1)
                    {
                        // This works out to parentDepth + own depth + 0.0001, e.g. parent 0.5 and
                        // own 0.2 give 0.7001. Without an own depth, the sprite sits 0.0001 above
                        // its parent.
                        mDepth = 0.9f - (0.9f - parentDepth - myDepth - 0.0001f);
                    }
                    else
                    {
                        mDepth = 0.9f - (0.9f - parentDepth - 0.0001f);
                    }

                    if (mSpriteAtlasInstance != null)
                    {
                        // Changing the depth breaks the batch's order, so the atlas instance is
                        // told to sort again.
                        mSpriteAtlasInstance.Sorted = false;
                    }

                    UpdateDebugName();
                }
            }
        }

        public override float Depth
        {
            get
            {
                return mDepth;
            }

            set
            {
                if (mDepth != value)
                {
                    mDepth = value;

                    // Assumes Init has already set the atlas instance.
                    mSpriteAtlasInstance.Sorted = false;
                }
            }
        }

        public override int StartingFrame
        {
            set
            {
                // Applied at once if an animator exists; it is also cached so a later InitAnimator
                // starts on this frame.
                if (mAnimator != null)
                {
                    SetFrame(value);
                }

                mStartingFrameCache = value;
            }
        }

        public void InitAnimator(DisplayParams frameDisplayParams)
        {
            // A cached animator keeps its own frame, and the sprite's hotspot is moved to match
            // it.
            if (!string.IsNullOrEmpty(mCacheAnimationTimelineKey) && mAnimTimelineCache.ContainsKey(mCacheAnimationTimelineKey))
            {
                mAnimator = mAnimTimelineCache[mCacheAnimationTimelineKey];
                SetFrame(mAnimator.CurrentFrame);
            }
            else
            {
                //frame stuff
                mAnimator = new FrameAnimator();
                mAnimator.Init(frameDisplayParams, mAtlasInfo.Count);
                if (mStartingFrameCache >= 0)
                {
                    // Wrapped into the atlas frame count, e.g. a cached frame 10 with 8 frames
                    // starts on frame 2.
                    mAnimator.CurrentFrame = mStartingFrameCache % mAtlasInfo.Count;
                }
                else
                {
                    if (mAnimator.Loops < 0)
                    {
                        // random starting frame for life time animations
                        mAnimator.CurrentFrame = (int)(UnityEngine.Random.value * (mAnimator.NumFrames - 1)) % mAtlasInfo.Count;
                    }
                }
            }
        }


        /// <summary>
        /// Set the frame based on progress in the animation.  Assumes animation does not wrap.
        /// </summary>
        /// <param name="progress"></param>
        public override void SetFrameProgress(float progress)
        {
            if (mAnimator != null)
            {
                // Example: progress 0.5 over 10 frames gives frame 5. Progress 1 gives 10, which
                // SetFrame wraps to 0 when the atlas also has 10 frames.
                int frame = Mathf.RoundToInt(mAnimator.NumFrames * progress);
                SetFrame(frame);
            }
        }

        private void SetFrame(int frame)
        {
            // C# % keeps the sign, so a negative frame stays negative, e.g. -1 % 4 = -1; the check
            // below then skips the hotspot update.
            mAnimator.CurrentFrame = frame % mAtlasInfo.Count;

            // Guard against a frame that is out of range.
            if (mAnimator.CurrentFrame < mAtlasInfo.Count && mAnimator.CurrentFrame >= 0)
            {
                float x, y;
                // Each frame carries its own hotspot, so the sprite's position is recomputed from
                // it.
                mAtlasInfo.GetHotSpot(mAnimator.CurrentFrame, out x, out y);

                mHotSpot.Set(x, y);

                UpdateVisualPos();
            }
        }

        //---------------------------
        //----Update Routines----
        //---------------------------

        public int GetFrameIndex()
        {
            return mAnimator != null ? mAnimator.CurrentFrame : 0;
        }

        public void PreCalcSpriteInfo(GfxTextureAtlasInfo atlasInfo)
        {
            for (int i = 0; i < atlasInfo.Count; i++)
            {
                atlasInfo.PreCalcSpriteInfo(i, IsMirrored);
            }
        }
        
        //--------------------------
        //-----------------

        public override Rect Area
        {
            get
            {
                // Frame bitmaps can have different sizes for each frame, so the area is rebuilt
                // from the current frame's registration offset and size on every read.
                if (mAtlasInfo != null && mIsFrameBitmap)
                {
                    float unregPosX, unregPosY, width, height;
                    mAtlasInfo.GetArea(GetFrameIndex(), out unregPosX, out unregPosY, out width, out height);

                    mArea.x = PosX - unregPosX + mIndent.x;
                    mArea.y = PosY - unregPosY + mIndent.y;
                    mArea.width = width;
                    mArea.height = height;
                }
                return mArea;
            }
        }

        public void Update(float dt)
        {
            if (mAnimator != null && !mAnimator.Finished)
            {
                // The hotspot is only touched when the animator reports a frame change.
                bool frameChanged = mAnimator.Update(dt);
                
                if (frameChanged)
                {
                    SetFrame(mAnimator.CurrentFrame);
                }
            }
        }

        public override void SetSize(float width, float height)
        {
            // dont call base cos we want to keep the scale the same.
        }
    }//end class
}
