/*
 * Keeps the render instances that belong to one viewport and draws them in a fixed order each
 * frame. Fx sprite, fx trail, sprite, shape and font instances are created the first time a Get
 * method asks for their key, then cached. Mesh atlas instances and wrapped Unity game objects are
 * added and removed by callers. Everything created or added here gets the viewport's culling
 * layer. Render walks the groups in order, giving each item the next render order value through
 * the caller's counter. Dispose releases the cached instances and mesh lists and destroys both
 * materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Graphics.Keyframer;
using Lib.Engine.Params;
using Logger = Lib.Core.Logging.Logger;

namespace Lib.Engine.Graphics
{
	//-------------------------------------------------------------------------
	public class GfxViewport : Disposable
	{
        //-------------------------------
        static Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GfxViewport));

        //-------------------------------
        public string			Name;
		public bool				Visible;
		public GfxRenderAction  RenderAction;
        public bool             AutoSort;
        
        /// <summary>
        /// Every instance created or added by this viewport gets this layer, and so does every game
        /// object wrapped as a GfxUnityMesh.
        /// </summary>
        protected int           mCullingLayer;

        /// <summary>
        /// The depth range is passed only to sprite atlas instances when they are created.
        /// </summary>
        float                   mDepthNear;
        float                   mDepthFar;

        /// <summary>
        /// These three flags gate Render for fx sprites, shapes and fonts. Fx trails have no flag
        /// and are always rendered.
        /// </summary>
        bool                    mFxRenderEnabled = true;
        bool                    mFontRenderEnabled = true;
        bool                    mShapeRenderEnabled = true;
        public RenderPropertiesData RenderProperties = new RenderPropertiesData();

        public Material         ViewportMat;
        public Material         ShapeLineMat;

        /// <summary>
        /// Render treats sprite atlases as updating this frame only when the bucket's Sequence
        /// equals the number handed out at construction, or when the render action forces a
        /// refresh.
        /// </summary>
        Gfx.FrequencyUpdateBucket                   mFrequencyUpdateBucket;
        int                                         mBucketSequenceNumber = 0;

        //-------------------------------
        public class RenderPropertiesData
        {
            public UnityEngine.Rendering.CompareFunction FxDepthCompare     = UnityEngine.Rendering.CompareFunction.LessEqual;
        }
        
        //-------------------------------
        public int CullingLayer  { get { return mCullingLayer; } } 

        public float DepthNear   { get { return mDepthNear; } }

        /// <summary>
        /// Each list is searched linearly by key. Insertion order sets the order of rendering
        /// within each group, so the first instance created draws first.
        /// </summary>
        protected List<KeyValuePair<string,Fx.FxSpriteAtlasInstance>>   mFxSpriteAtlasInstances  = new List<KeyValuePair<string,Fx.FxSpriteAtlasInstance>>();
        protected List<KeyValuePair<string,Fx.FxTrailAtlasInstance>>    mFxTrailAtlasInstances   = new List<KeyValuePair<string,Fx.FxTrailAtlasInstance>>();
        protected List<KeyValuePair<string,GfxSpriteAtlasInstance>>     mSpriteAtlasInstances   = new List<KeyValuePair<string,GfxSpriteAtlasInstance>>();
		protected List<KeyValuePair<string,GfxShapeAtlasInstance>>	    mShapeAtlasInstances	= new List<KeyValuePair<string,GfxShapeAtlasInstance>>();
		protected List<KeyValuePair<string,GfxFontInstance>>            mFontInstances          = new List<KeyValuePair<string,GfxFontInstance>>();

        /// <summary>
        /// These are not keyed and are not created here; callers add and remove them directly.
        /// </summary>
        protected List<GfxMeshAtlasInstance>                            mMeshAtlasInstances     = new List<GfxMeshAtlasInstance>();
        
        // Mesh is the generic class to handle all objects with renderer (static mesh, skinned mesh or particle system), 
        // This should belong to the tree structure but I don't want to tie any scene graph concept to Mesh
        // whose existence is only for sorting out the RenderQueue value
        protected List<GfxUnityMesh>                                    mUnityMeshes            = new List<GfxUnityMesh>();
     
        //-------------------------------
        public class GfxUnityMesh : Disposable
        {
            private GameObject          mGameObject;
            public Renderer             MeshRender;
            public ParticleSystemRenderer ParticleRenderer;
            public string               Name;
            public bool                 IsRoot;

            public enum MaterialType
            {
                Material,
                SharedMaterial
            }
            public MaterialType         UsedMaterialType;

            /// <summary>
            /// A MeshRenderer is preferred, with SkinnedMeshRenderer as the fallback. The particle
            /// renderer is looked up independently, and the object is moved onto the viewport's
            /// culling layer.
            /// </summary>
            public GfxUnityMesh(GameObject go, int cullingLayer)
            {
                mGameObject = go;
                MeshRender  = go.GetComponent<MeshRenderer>();
                if (MeshRender == null)
                {
                    MeshRender  = go.GetComponent<SkinnedMeshRenderer>();
                }

                ParticleRenderer = go.GetComponent<ParticleSystemRenderer>();
                
                Name        = go.name;
                go.layer    = cullingLayer;
            }
            public GameObject GameObject 
            { 
                get 
                { 
                    return mGameObject; 
                } 
            }

            /// <summary>
            /// Only the renderer reference is dropped; the wrapped game object is not destroyed
            /// here.
            /// </summary>
            public override void Dispose()
            {
                MeshRender  = null;
                base.Dispose();
            }

            /// <summary>
            /// In Unity, writing through material changes this renderer's own copy, while
            /// sharedMaterial changes the queue for every renderer using that material. An object
            /// with no mesh renderer but a particle renderer gets lastRenderOrder instead of its
            /// own slot, though Render still advances the counter for it.
            /// </summary>
            public void Update(int renderOrder, int lastRenderOrder, GfxViewport viewport)
            {
                if (MeshRender != null)
                {
                    if (UsedMaterialType == MaterialType.Material)
                    {
                        MeshRender.material.renderQueue = renderOrder;
                    }
                    else
                    {
                        MeshRender.sharedMaterial.renderQueue = renderOrder;
                    }
                }
                else if (ParticleRenderer != null)
                {
                    ParticleRenderer.material.renderQueue = lastRenderOrder;
                }
            }
        }
            
        //-------------------------------
		public GfxViewport(GfxRenderAction ra, string name, int cullingLayer, float depthNear = 0, float depthFar = 0, Material viewportMaterial = null, int refreshFrequency = 1)
		{
			// The refresh frequency picks a shared update bucket from the Gfx singleton, which
			// also returns the sequence number this viewport later compares against in Render.
			this.RenderAction	= ra;
			this.Name			= name;
            this.mCullingLayer  = cullingLayer;
			this.Visible		= true;
            this.mDepthNear     = depthNear;
            this.mDepthFar      = depthFar;

            this.ViewportMat    = viewportMaterial;
       
            mFrequencyUpdateBucket  = Singleton<Gfx>.Inst.GetFrequencyUpdateBucket(refreshFrequency, out mBucketSequenceNumber);
		}

		//-------------------------------
		public override void Dispose()
		{
			// dispose instantiated atlas
			int	count = mFxSpriteAtlasInstances.Count;
			// Each keyed group is disposed and then cleared, so later Get calls would create fresh
			// instances.
			for(int i = 0; i < count; i++)
			{
				mFxSpriteAtlasInstances[i].Value.Dispose();
			}
			mFxSpriteAtlasInstances.Clear();

			count = mFxTrailAtlasInstances.Count;
			for(int i = 0; i < count; i++)
			{
				mFxTrailAtlasInstances[i].Value.Dispose();
			}
			mFxTrailAtlasInstances.Clear();

			count = mSpriteAtlasInstances.Count;
			for(int i = 0; i < count; i++)
			{
				mSpriteAtlasInstances[i].Value.Dispose();
			}
			mSpriteAtlasInstances.Clear();
			
			count = mShapeAtlasInstances.Count;
			for(int i = 0; i < count; i++)
			{
				mShapeAtlasInstances[i].Value.Dispose();
			}
			mShapeAtlasInstances.Clear();

			count = mFontInstances.Count;
			for(int i = 0; i < count; i++)
			{
				mFontInstances[i].Value.Dispose();
			}
			mFontInstances.Clear();

            // Mesh atlas instances are disposed here even though callers added them, so a caller
            // must not dispose them again.
            SafeDispose(ref mMeshAtlasInstances);
            SafeDispose(ref mUnityMeshes);
			        
            // The viewport material passed into the constructor is destroyed here, so the caller
            // loses it along with the viewport.
            if (ViewportMat != null)
            {
                UnityEngine.GameObject.Destroy(ViewportMat);
                ViewportMat = null;
            }

            if (ShapeLineMat != null)
            {
                UnityEngine.GameObject.Destroy(ShapeLineMat);
                ShapeLineMat = null;
            }
      			
			mFrequencyUpdateBucket	= null;

            base.Dispose();
		}

        //-------------------------------
		public Fx.FxSpriteAtlasInstance GetFxSpriteAtlasInstance(string name, GfxTextureAtlas atlas, Gfx.AlphaBlend ab)
		{
			// This is a get-or-create lookup: a linear search by name, then on a miss a new
			// instance on this viewport's layer. The atlas and blend arguments only matter on that
			// first creation.
			Fx.FxSpriteAtlasInstance	instance = null;
			int							count = mFxSpriteAtlasInstances.Count;
			for(int i = 0;i < count;i++)
			{
				if(mFxSpriteAtlasInstances[i].Key == name)
				{
					instance = mFxSpriteAtlasInstances[i].Value;
					break;
				}
			}

			if(instance == null)
			{
				instance = new Fx.FxSpriteAtlasInstance(atlas, this, ab, RenderAction.DebuggingGameObject);
                instance.SetCullingLayer(mCullingLayer);

				mFxSpriteAtlasInstances.Add(new KeyValuePair<string, Fx.FxSpriteAtlasInstance>(name, instance));
			}

			return instance;
		}

		//-------------------------------
		public Fx.FxTrailAtlasInstance GetFxTrailAtlasInstance(string name, GfxTextureAtlas atlas, Gfx.AlphaBlend ab)
		{
			Fx.FxTrailAtlasInstance	instance = null;
			int						count = mFxTrailAtlasInstances.Count;
			for(int i = 0;i < count;i++)
			{
				if(mFxTrailAtlasInstances[i].Key == name)
				{
					instance = mFxTrailAtlasInstances[i].Value;
					break;
				}
			}

			if(instance == null)
			{
                // Unlike fx sprites, trail instances also receive the render action's camera.
                instance = new Fx.FxTrailAtlasInstance(atlas, this, ab, RenderAction.DebuggingGameObject, RenderAction.Camera);

                instance.SetCullingLayer(mCullingLayer);
				mFxTrailAtlasInstances.Add(new KeyValuePair<string, Fx.FxTrailAtlasInstance>(name, instance));
			}

			return instance;
		}

		//-------------------------------
		public GfxSpriteAtlasInstance GetSpriteAtlasInstance(string name, DisplayParams displayParams)
		{
			// The key is the name alone. A later call with the same name but different
			// displayParams returns the existing instance built from the first call's atlas
			// description.
			string						atlasName = name;

			GfxSpriteAtlasInstance	instance = null;
		
			int	count = mSpriteAtlasInstances.Count;
			for(int i = 0;i < count;i++)
			{
				if(mSpriteAtlasInstances[i].Key == atlasName)
				{
					instance = mSpriteAtlasInstances[i].Value;
					break;
				}
			}

			if(instance == null)
			{
				instance = new GfxSpriteAtlasInstance(atlasName, displayParams.AtlasDescr, this, RenderAction.DebuggingGameObject, mDepthNear, mDepthFar, ViewportMat);
                instance.SetCullingLayer(mCullingLayer);

				mSpriteAtlasInstances.Add(new KeyValuePair<string,GfxSpriteAtlasInstance>(atlasName, instance));
			}

			return instance;
		}

        //-----------------------------
        public GfxShapeAtlasInstance GetShapeAtlasInstance(string name, ShapeParams shapeDescr, int shapeShareId)
		{
            // Anything from the first ':' onward is dropped before building the key. For example,
            // "hud:glow" with shape type T, blend B and share id 2 gives the key "hud_T_B_2".
            int         hxVfxSeparator  = name.IndexOf(':');
            string      atlasName       = hxVfxSeparator > -1 ? name.Substring(0, hxVfxSeparator) : name;
			
			GfxShapeAtlasInstance	instance;

			atlasName = atlasName + "_" + shapeDescr.Type.ToString() + "_" + shapeDescr.AlphaBlendMode.ToString() + "_" + shapeShareId;

            instance = null;
            int count = mShapeAtlasInstances.Count;
            for (int i = 0; i < count; i++)
            {
                if (mShapeAtlasInstances[i].Key == atlasName)
                {
                    // Full instances are skipped, so several entries can share one key. A new one
                    // is appended when every match is full.
                    if (!mShapeAtlasInstances[i].Value.IsFull())
                    {
                        instance = mShapeAtlasInstances[i].Value;
                        break;
                    }
                }
            }

			if(instance == null)
			{
				instance = new GfxShapeAtlasInstance(atlasName, shapeDescr, this, RenderAction.DebuggingGameObject, ShapeLineMat);
                instance.SetCullingLayer(mCullingLayer);

				mShapeAtlasInstances.Add(new KeyValuePair<string,GfxShapeAtlasInstance>(atlasName, instance));
			}

			return instance;
		}

		//-----------------------------
        public GfxFontInstance GetFontInstance(GfxFont font, Gfx.AlphaBlend alphaBlendMode)
		{
            DebugUtils.Assert(font != null, "font is null");
			// Fonts are cached per URL and blend mode together, so one font used with two blend
			// modes yields two instances.
			string	name = font.Descr.Url + "_alpha:" + alphaBlendMode;

            GfxFontInstance	instance = null;
			int count = mFontInstances.Count;
			for (int i = 0; i < count; i++)
			{
				if(mFontInstances[i].Key == name)
				{
					instance = mFontInstances[i].Value;
					break;
				}
			}

			if(instance == null)
			{
                instance = new GfxFontInstance(font, this, alphaBlendMode, RenderAction.DebuggingGameObject);
                instance.SetCullingLayer(mCullingLayer);

				mFontInstances.Add(new KeyValuePair<string, GfxFontInstance>(name, instance));
			}

			return instance;
	    }

        //-----------------------------
        public void RemoveUnityMesh(GameObject meshGO, bool recursive = true, bool rootLevel = true)
        {
            // Only the top call detaches from its parent. The recursive calls pass rootLevel
            // false, so the children keep their hierarchy.
            if (rootLevel && meshGO.transform != null)
            {
                meshGO.transform.parent    = null;
            }

            // All wrappers for this object are removed, including duplicates left by adding it
            // twice. The wrappers are not disposed.
            mUnityMeshes.RemoveAll(m => { return m.GameObject == meshGO; });
            if (recursive)
            {
                Transform transf = meshGO.transform;
                for (int i = transf.childCount - 1; i >= 0; i--)
                {
                    RemoveUnityMesh(transf.GetChild(i).gameObject, recursive, false);
                }
            }
        }

        //-----------------------------
        public void AddUnityMesh(GameObject go, bool recursive = true, bool isRoot = true)
        {
            // No duplicate check is made, so adding the same object twice wraps and renders it
            // twice. Objects tagged with the shared-material tag switch Update to sharedMaterial.
            var mesh = new GfxUnityMesh(go, mCullingLayer) { IsRoot = isRoot };
            mesh.Name = go.name;
            if (go.tag == GfxMesh.SharedMaterialTag)
            {
                mesh.UsedMaterialType = GfxUnityMesh.MaterialType.SharedMaterial;
            } 
            // Only objects without a parent are moved under the debugging object. Children added
            // recursively already have a parent and are left in place.
            if (RenderAction.DebuggingGameObject != null && go.transform.parent == null)
            {
                go.transform.parent = RenderAction.DebuggingGameObject.transform;
            }

            mUnityMeshes.Add(mesh);
            if (recursive)
            {
                // Descendants are added with isRoot false, depth-first, so they take consecutive
                // render order slots right after their parent.
                for (int i = 0; i < go.transform.childCount; i++)
                {
                    AddUnityMesh(go.transform.GetChild(i).gameObject, recursive, false);
                }
            }
        }

        //-----------------------------
        public void AddMeshAtlasInstance(GfxMeshAtlasInstance mai)
        {
            mai.SetCullingLayer(mCullingLayer);
            mMeshAtlasInstances.Add(mai);
        }

        //-----------------------------
        public void RemoveMeshAtlasInstance(GfxMeshAtlasInstance mai)
        {
            // Removal does not dispose the instance and does not reset its culling layer.
            mMeshAtlasInstances.Remove(mai);
        }

        //-----------------------------
        public void SetFxVisibility(bool value)
        {
            // Only instances that already exist are switched. Ones created later are not set
            // inactive here, but Render still skips the whole group while the flag is false.
            mFxRenderEnabled = value;
            int count = mFxSpriteAtlasInstances.Count;
            for (int i = 0; i < count; i++)
            {
                mFxSpriteAtlasInstances[i].Value.Active = value;
            }
        }

        //-----------------------------
        public void SetFontVisibility(bool value)
        {
            mFontRenderEnabled = value;
            int count = mFontInstances.Count;
            for (int i = 0; i < count; i++)
            {
                mFontInstances[i].Value.Active = value;
            }
        }

        //-----------------------------
        public void SetShapeVisibility(bool value)
        {
            mShapeRenderEnabled = value;
            int count = mShapeAtlasInstances.Count;
            for (int i = 0; i < count; i++)
            {
                mShapeAtlasInstances[i].Value.Active = value;
            }
        }

        //-----------------------------
        public void Render(GfxRenderAction ra, ref int renderOrder, int lastRenderOrder, float dt)
        {
            //render atlas
            int     count               = 0;
            // Sprite atlases receive this flag and can skip heavy updates on frames when their
            // bucket is not due.
            bool    bucketIsUpdating    = (mFrequencyUpdateBucket.Sequence == mBucketSequenceNumber) || ra.ShouldForceViewportRefresh;

			// Unity meshes take the first slots. With renderOrder 3000 and two meshes, they get
			// 3000 and 3001, and the first sprite atlas gets 3002.
			int N2Process =  mUnityMeshes.Count;
			for(int i = 0; i < N2Process; ++i)
			{
				GfxUnityMesh m = mUnityMeshes[i];
				m.Update(renderOrder++, lastRenderOrder, this);				
			}

            // The scaled delta is passed only to sprite atlases; no other group in this method
            // receives dt.
            dt *= TimeManager.TimeScale;

			ra.mPerformanceSprite.Start();
            {
                count = mSpriteAtlasInstances.Count;
                for (int i = 0; i < count; i++)
                {
                    // Sprite atlases have no visibility flag and are rendered even when the
                    // viewport's Visible is false.
                    mSpriteAtlasInstances[i].Value.Render(ra, this, renderOrder++, dt, bucketIsUpdating);
                }
            }
			ra.mPerformanceSprite.Stop();

			ra.mPerformanceMesh.Start();
			{
				count = mMeshAtlasInstances.Count;
				for(int i = 0; i < count; i++)
				{
					mMeshAtlasInstances[i].Render(ra, renderOrder++);
				}
			}
			ra.mPerformanceMesh.Stop();

			ra.mPerformanceShape.Start();
            // A disabled group does not advance the counter, so every later group shifts down by
            // that group's count.
            if (mShapeRenderEnabled)
            {
				count = mShapeAtlasInstances.Count;
				for (int i = 0; i < count; i++)
				{
					mShapeAtlasInstances[i].Value.Render(ra, renderOrder++);
				}
            }
			ra.mPerformanceShape.Stop();

			ra.mPerformanceFx.Start();
            if(mFxRenderEnabled)
			{
				count = mFxSpriteAtlasInstances.Count;
				for (int i = 0; i < count; i++)
				{
					mFxSpriteAtlasInstances[i].Value.Render(ra, renderOrder++);
				}
			}
			
			// Trails sit inside the fx timing but outside mFxRenderEnabled, so hiding fx still
			// renders trails.
			count = mFxTrailAtlasInstances.Count;
			for (int i = 0; i < count; i++)
			{
				mFxTrailAtlasInstances[i].Value.Render(ra, renderOrder++);
			}
			ra.mPerformanceFx.Stop();


			ra.mPerformanceFont.Start();
			// render fonts
			if(mFontRenderEnabled)
			{
				count = mFontInstances.Count;
				for (int i = 0; i < count; i++)
				{
					// Fonts draw last and get the highest render order values. On return,
					// renderOrder holds the next free value for the caller.
					mFontInstances[i].Value.Render(ra, renderOrder++);
				}
			}
            ra.mPerformanceFont.Stop();
        }
	}

}
