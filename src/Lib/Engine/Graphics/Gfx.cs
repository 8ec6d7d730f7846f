/*
 * Central graphics singleton that runs the per-frame render pass and holds the shared caches.
 * Render measures one screen pixel in world units, zeroes the static counters and advances the
 * frequency buckets. It then updates registered layers, raises AfterLayerUpdate, updates the
 * effect manager and runs render actions in ascending Order. Init must run once before Render,
 * because it creates the performance samples and FxManager that Render uses. Texture atlases and
 * dynamic-batching materials are cached by string through weak references, so dead entries are
 * rebuilt on the next request.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Entity;
using Lib.Engine.Params;
using System;
using Lib.Core.Utils;
using Lib.Core.Profile;
using Lib.Core.Data;
using Lib.Engine.Event;

namespace Lib.Engine.Graphics
{
    public class Gfx : Singleton<Gfx>, IKeyboardEvent
    {
        /// <summary>
        /// Each value is a distinct power of two, so options can be combined.
        /// </summary>
        [System.Flags] public enum DebugRender
        {
            None                    = 0,
            
            // Bounding Box Displays
            BoundingBoxDisplay      = 1,

            // Bounding Box Entity
            BoundingBoxEntity       = 2,

            // Bounding Box Text
            BoundingBoxText         = 4,

            // Bounding Box Fx
            BoundingBoxFx           = 8,

            ViewFrustum             = 16,

            ShieldTextures          = 32,

            RadarTextures           = 64,

            UiFxTextures            = 128,

            RenderTargetsTexture    = 256,
            VolumeShadowTexture     = 512,
            PostprocessMaskTexture  = 1024,
        }

        /// <summary>
        /// Additive and Default share the values of Add and Lerp, so SetMaterialAlphaBlendMode
        /// handles them in the same branches.
        /// </summary>
        public enum AlphaBlend
        {
            None = 0,
            Lerp = 1,
            Add = 2,
            Max = 3,
            Additive = Add,
            Default = Lerp,
        }

        /// <summary>
        /// Spreads periodic work over frames: Sequence advances once per Render and AvailableIndex
        /// once per handed-out number, both wrapping to 0 when they reach Frequency.
        /// </summary>
        public class FrequencyUpdateBucket
        {
            public FrequencyUpdateBucket(int frequency)
            {
                Frequency = frequency;
            }

            /// <summary>
            /// Wraps by resetting to 0, which matches modulo for the increments of 0 and 1 used
            /// here; with Frequency 1 both counters stay at 0.
            /// </summary>
            public void Update(int sequenceIncrement, int availableIndexIncrement)
            {
                Sequence += sequenceIncrement;
                if (Sequence >= Frequency)
                {
                    Sequence = 0;
                }
                AvailableIndex += availableIndexIncrement;
                if (AvailableIndex >= Frequency)
                {
                    AvailableIndex = 0;
                }
            }

            public int Sequence = 0;
            public int AvailableIndex = 0;
            public int Frequency = 1;
        }

        /// <summary>
        /// Holds at most one bucket per frequency, since GetFrequencyUpdateBucket only adds one
        /// when none matches.
        /// </summary>
        private List<FrequencyUpdateBucket> mFrequencyUpdateBuckets = new List<FrequencyUpdateBucket>();

        public GfxParametricCurves ParametricCurves = new GfxParametricCurves();

        /// <summary>
        /// World units covered by one screen pixel along X and Y, recomputed at the start of each
        /// Render.
        /// </summary>
        public float ScreenToWorldX = 0;
        public float ScreenToWorldY = 0;

        public float CurrentWorldToScreenVerticalMultiplier = 1.0f;

		public Gfx ()
		{
            Shader.EnableKeyword("USE_ALPHA_TEXTURES");
            mFont = new GfxFont();
		}
		
        /// <summary>
        /// Runs once; later calls return at once.
        /// </summary>
        public void Init(PerformanceSample parentPerformanceSample)
        {
            if (IsInitialised)
            {
                return;
            }
            
            InputManager.Inst.RegisterKeyboard(this);
            
            // GfxRender is the parent sample and the three others nest under it.
            mGfxRenderPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample("GfxRender", parentPerformanceSample);
            mLayerUpdatePerformanceSample = PerformanceManager.Inst.CreatePerformanceSample("EntityLayers Update", mGfxRenderPerformanceSample);
            mFxUpdatePerformanceSample = PerformanceManager.Inst.CreatePerformanceSample("FxUpdate", mGfxRenderPerformanceSample);
            mRenderActionsPerformanceSample = PerformanceManager.Inst.CreatePerformanceSample("RenderActions", mGfxRenderPerformanceSample);

            mFxManager = new FxManager();

            IsInitialised = true;
        }

        /// <summary>
        /// Returns the bucket for this frequency, creating it if needed, and hands out its current
        /// AvailableIndex as the caller's slot. It then advances AvailableIndex on every bucket.
        /// For example, with buckets for 2 and 3 both at 0, asking for 2 yields 0 and moves both to
        /// 1, so asking for 3 next yields 1.
        /// </summary>
        public FrequencyUpdateBucket GetFrequencyUpdateBucket(int frequency, out int bucketSequenceNumber)
        {
            FrequencyUpdateBucket bucket = null;
            for (int i = 0; i < mFrequencyUpdateBuckets.Count; ++i)
            {
                if (mFrequencyUpdateBuckets[i].Frequency == frequency)
                {
                    bucket = mFrequencyUpdateBuckets[i];
                }
            }

            if (bucket == null)
            {
                bucket = new FrequencyUpdateBucket(frequency);
                mFrequencyUpdateBuckets.Add(bucket);
            }

            bucketSequenceNumber = bucket.AvailableIndex;

            UpdateFrequencyBuckets(0, 1);

            return bucket;
        }

        private void UpdateFrequencyBuckets(int sequenceIncrement, int availableIndexIncrement)
        {
            for (int i = 0; i < mFrequencyUpdateBuckets.Count; ++i)
            {
                mFrequencyUpdateBuckets[i].Update(sequenceIncrement, availableIndexIncrement);
            }
        }

        public bool OnKeyDown(KeyboardEvent k)
        {
            return false;
        }

        public bool OnKeyUp(KeyboardEvent k)
        {
            return false;
        }

        public int RenderWidth { get { return Screen.width; } }
        public int RenderHeight { get { return Screen.height; } }
        
         public void ToggleFullScreen()
        {
            SetFullscreenEnabled(!Screen.fullScreen);
        }

        /// <summary>
        /// Returns early when already in the requested state; going fullscreen uses the display's
        /// current resolution.
        /// </summary>
        private void SetFullscreenEnabled(bool enabled)
        {
            UnityEngine.Debug.Log("Gfx.SetFullscreenEnabled, Current State:" + Screen.fullScreen + ". Setting to:" + enabled);

            if (Screen.fullScreen == enabled)
            {
                return;
            }

            if (enabled == false)
            {
                UnityEngine.Debug.Log("Gfx.SetFullscreenEnabled, switching to windowed mode");
                Screen.fullScreen = false;
            }
            else
            {
                UnityEngine.Debug.Log("Gfx.SetFullscreenEnabled, switching to fullscreen mode, res: " + Screen.currentResolution.width + " x " + Screen.currentResolution.height);
                Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
            }
        }

		public void EnforceMinResolution()
		{
        }

		/// <summary>
		/// Switches every still-alive cached atlas to high textures; collected entries are skipped
		/// but stay in the map.
		/// </summary>
		public void LoadHighTextures ()
		{
			foreach (KeyValuePair<string, WeakReference> kvp in mTextureAtlases) {
				WeakReference refer = kvp.Value;
				if (refer != null) {
					GfxTextureAtlas atlas = refer.Target as GfxTextureAtlas;

					if (atlas != null) {
						atlas.SetLoadHighTextures ();
					}
				}
			}
		}

		public void LoadLowTextures ()
		{
			foreach (KeyValuePair<string, WeakReference> kvp in mTextureAtlases) {
				WeakReference refer = kvp.Value;
				if (refer != null) {
					GfxTextureAtlas atlas = refer.Target as GfxTextureAtlas;

					if (atlas != null) {
						atlas.SetLoadLowTextures ();
					}
				}
			}
		}

		/// <summary>
		/// Unloads the live atlases, then empties the cache so GetTextureAtlas builds new atlases
		/// even for names seen before.
		/// </summary>
		public void UnloadTextures()
		{
			foreach(KeyValuePair<string, WeakReference> kvp in mTextureAtlases)
			{
				WeakReference refer = kvp.Value;
				if(refer != null)
				{
					GfxTextureAtlas atlas = refer.Target as GfxTextureAtlas;
					
					if(atlas != null)
					{
						atlas.Unload();
					}
				}
			}
			mTextureAtlases.Clear();
		}
		
		public void AddLayerGfx( Layer layer )
		{
			mLayers.Add(layer);
		}
		
		public void RemoveLayerGfx( Layer layer )
		{
			mLayers.Remove(layer);
		}

        public Dictionary<string, GfxViewport> GetViewports() { return mViewports; }
        public List<GfxRenderAction> GetRenderActions() { return mRenderActions; }
        public FxManager FxManager { get { return mFxManager; } }
        public GfxQualitySettings QualitySettings { get { return Singleton<GfxQualitySettings>.Inst; } }

        public static bool MinimizeHardwareLoad = false;

		public event System.Action AfterLayerUpdate;

        public DebugRender DebugRendering
        {
            get { return DebugRender.None; }
            set
            {
            }
        }
		
		// Returns the first render action with the specified name I think.
		public GfxRenderAction GetRenderAction( string name )
		{
			// List.Find yields null when no action has this name.
			return mRenderActions.Find( ( GfxRenderAction ra ) => { return ra.Name == name; } );
		}
		
		/// <summary>
		/// Re-sorts by ascending Order after each add, and Render walks the list in that order.
		/// </summary>
		public void RegisterRenderAction( GfxRenderAction ra )
		{
            DebugUtils.Assert(mRenderActions.Find((GfxRenderAction item) => { return item == ra; }) == null, "RegisterRenderAction: Unable to find item");
            mRenderActions.Add(ra);

            // Sort in order. Sorry for the complicated syntax.
            mRenderActions.Sort(delegate(GfxRenderAction x, GfxRenderAction y)
            {
                return x.Order < y.Order ? -1 : 1;
            });
		}
		
		public void DeRegisterRenderAction( GfxRenderAction ra )
		{
            bool success = mRenderActions.Remove(ra);
            DebugUtils.Assert(success, "DeRegisterRenderAction: not ok");
		}
		
		/// <summary>
		/// Names are unique keys: a duplicate trips the assert, and Dictionary.Add also throws.
		/// </summary>
		public void RegisterViewport( GfxViewport vp )
		{
            DebugUtils.Assert(mViewports.ContainsKey(vp.Name) == false, "Viewport is already registered: " + vp.Name);
			mViewports.Add(vp.Name, vp);
		}
		
		/// <summary>
		/// Removes by name, so it drops whichever viewport is registered under vp.Name.
		/// </summary>
		public void DeRegisterViewport( GfxViewport vp )
		{
			mViewports.Remove(vp.Name);
		}
		
		public GfxViewport GetViewport( string name )
		{
            GfxViewport viewport = null;
			mViewports.TryGetValue(name, out viewport);
			return viewport;
		}
		
		/// <summary>
		/// Keyed by the shader itself, so repeated adds keep one strong reference per shader.
		/// </summary>
		public void AddToShaderCache( Shader shader )
		{
			mShaderCache[shader] = shader;
		}

        /// <summary>
        /// Loads synchronously: MaterialTemplates/FxTrail becomes
        /// GameAssets/MaterialTemplates/FxTrail.mat. A missing asset leaves result null, and
        /// reading result.shader then throws.
        /// </summary>
        public Material GetMaterialTemplate(string name)
        {
            Material result = DataManager.Inst.LoadFromResourcesImmediately("GameAssets/" + name + ".mat") as Material;
            AddToShaderCache(result.shader);
            return result;
        }

        /// <summary>
        /// Drops only the cache entries; materials already handed out keep working, but the next
        /// request for an id makes a new copy.
        /// </summary>
        public void ClearMaterialsCache()
        {
            mDynamicBatchingMaterialCache.Clear();
        }

		/// <summary>
		/// Returns one shared copy of assetMaterial per id while anything keeps it alive. On a hit
		/// assetMaterial is ignored. A collected or destroyed entry compares equal to null under
		/// Unity's == and is replaced by a fresh copy.
		/// </summary>
		public Material GetDynamicBatchingMaterial(string id, Material assetMaterial)
		{
            Material result = null;

            WeakReference reference;
            mDynamicBatchingMaterialCache.TryGetValue(id, out reference);

            // If we had a valid weak reference, and it had expired.
            if (reference != null)
            {
                result = reference.Target as Material;
                if (result == null)
                {
                    mDynamicBatchingMaterialCache.Remove(id);
                }
            }

            if (result == null)
            {
                result = new Material(assetMaterial);
                mDynamicBatchingMaterialCache.Add(id, new WeakReference(result));
            }

            return result;
		}

        /// <summary>
        /// The size is scaled by the quality multiplier: 20 with a multiplier of 1.5 becomes 30.
        /// </summary>
        public GfxText CreateText(float fontSize, string viewportName)
        {
            float fontSizeActual = fontSize * Singleton<Gfx>.Inst.QualitySettings.FontSizeMultiplier;
            GfxText text = new GfxText(fontSizeActual);
            text.Init(mFont, viewportName);
            return text;
        }

        public GfxText CreateText(TextParamsData textParams)
        {
            GfxText text = CreateText(textParams.FontSize, textParams.Viewport);
            text.SetText(textParams.Text);
            text.Color = textParams.Color;
            text.SetSize(textParams.AreaSize.x, textParams.AreaSize.y);
            // An alignment other than Left, Center or Right keeps the text's own default.
            if (textParams.Alignment == TextParamsData.Align.Left)
            {
                text.Alignment = GfxText.TextOptions.AlignLeft;
            }
            else if (textParams.Alignment == TextParamsData.Align.Center)
            {
                text.Alignment = GfxText.TextOptions.AlignCenter;
            }
            else if (textParams.Alignment == TextParamsData.Align.Right)
            {
                text.Alignment = GfxText.TextOptions.AlignRight;
            }
            return text;
        }

        /// <summary>
        /// Atlases are cached by the part of the name before the first colon, so ui/icons:frame3
        /// and ui/icons:frame7 share ui/icons, and a colon at position 0 keeps the whole name. A
        /// live hit is reloaded and does not use abDescr; a collected one is dropped and rebuilt.
        /// </summary>
        public GfxTextureAtlas GetTextureAtlas(string name, GfxAtlasBase abDescr)
        {
            // normalize path
            string url = name;
            int i = url.IndexOf(":");
            if (i > 0)
            {
                url = name.Substring(0, i);
            }

            GfxTextureAtlas tex = null;
            WeakReference refer;
            mTextureAtlases.TryGetValue(url, out refer);
            if (refer != null)
            {
                tex = refer.Target as GfxTextureAtlas;
                if (tex == null)
                {
                    mTextureAtlases.Remove(url);
                }
                else
                {
                    tex.Reload();
                }
            }

            if (tex == null)
            {
                tex = new GfxTextureAtlas(url, abDescr);
                mTextureAtlases.Add(url, new WeakReference(tex));
            }
            return tex;
        }

        public void ForceViewportRefresh() 
        {
            for(int i=0;i<mRenderActions.Count;i++) 
            {
                mRenderActions[i].ForceViewportRefresh();
            }
        }

        /// <summary>
        /// Shows or hides the RenderActions GameObject to match MinimizeHardwareLoad.
        /// GameObject.Find sees only active objects, so the first lookup must happen while it is
        /// active, and the reference is kept afterwards. Render ignores the returned flag.
        /// </summary>
        private bool ShouldRender()
        {
            bool active = !MinimizeHardwareLoad;
            if (mRenderActionsGameObject == null)
            {
                mRenderActionsGameObject = GameObject.Find("RenderActions");
            }
            if (mRenderActionsGameObject != null && mRenderActionsGameObject.activeSelf != active)
            {
                mRenderActionsGameObject.SetActive(active);
            }
            return active;
        }

        public void Render(float dt)
        {
            mGfxRenderPerformanceSample.Start();

            // These are the display's current resolution, which can differ from RenderWidth and
            // RenderHeight in windowed mode.
            Singleton<GfxQualitySettings>.Inst.ScreenWidth = Screen.currentResolution.width;
            Singleton<GfxQualitySettings>.Inst.ScreenHeight = Screen.currentResolution.height;

            // Pixels (0,0) and (1,1) map to world space, and their difference is one pixel's size.
            // An orthographic camera of size 5 on a 1000-pixel-high screen gives 10 / 1000 = 0.01
            // for ScreenToWorldY; Abs keeps Y positive.
            Vector3 worldOrigin = Camera.main.ScreenToWorldPoint(new Vector3(0f, 0f, 0f));
            Vector3 worldUnit = Camera.main.ScreenToWorldPoint(new Vector3(1f, 1f, 0f));
            ScreenToWorldX = worldUnit.x - worldOrigin.x;
            ScreenToWorldY = Mathf.Abs(worldUnit.y - worldOrigin.y);

            // The static counters are zeroed here, and render code such as FxTrailAtlasInstance
            // adds to them during the frame.
            FrameIndex++;
            RenderCallCount = 0;
            FxSpritesRenderedCount = 0;
            SpritesRenderedCount = 0;
            ShapesRenderedCount = 0;
            FontsRenderedCount = 0;

            // Advances every bucket's Sequence by one per frame.
            UpdateFrequencyBuckets(1, 0);

            ShouldRender();

            mLayerUpdatePerformanceSample.Start();
            for (int i = 0; i < mLayers.Count; ++i)
            {
                Layer layer = mLayers[i];
                layer.GfxUpdate(0f, 0f);
            }
            mLayerUpdatePerformanceSample.Stop();

            // Subscribers run after all layers are updated and before effects and render actions.
            if (AfterLayerUpdate != null)
            {
                AfterLayerUpdate();
            }

            mFxUpdatePerformanceSample.Start();
            mFxManager.Update(dt);
            mFxUpdatePerformanceSample.Stop();

            mRenderActionsPerformanceSample.Start();
            for (int i = 0; i < mRenderActions.Count; ++i)
            {
                mRenderActions[i].Render(dt);
            }
            mRenderActionsPerformanceSample.Stop();

            mGfxRenderPerformanceSample.Stop();

            EnforceMinResolution();
        }

        public bool FontHasUnicode(char unicodeChar)
        {
            return true;
        }

        /// <summary>
        /// Case-sensitive substring match with add checked before max: fx_add_glow and add_max give
        /// Add, while MAX and Additive give Lerp; a null name throws.
        /// </summary>
        public static AlphaBlend AlphaBlendFromName(string name)
        {
            AlphaBlend ab = AlphaBlend.Lerp;
            if (name.IndexOf("add") >= 0)
            {
                ab = AlphaBlend.Add;
            }
            else if (name.IndexOf("max") >= 0)
            {
                ab = AlphaBlend.Max;
            }
            return ab;
        }

        /// <summary>
        /// Writes the blend op and alpha blend factors as material floats, which take effect only
        /// if the material's shader declares those properties; a value outside the named modes
        /// leaves the material untouched.
        /// </summary>
        public static void SetMaterialAlphaBlendMode(Material material, AlphaBlend ab)
        {
            if (ab == AlphaBlend.Add)
            {
                material.SetFloat("_BlendOp", 0);   // UnityEngine.Rendering.BlendOp.Add
                material.SetFloat("_AlphaSrcBlend", 5);   // UnityEngine.Rendering.BlendMode.SrcAlpha
                material.SetFloat("_AlphaDstBlend", 1);   // UnityEngine.Rendering.BlendMode.One
            }
            else if (ab == AlphaBlend.Lerp)
            {
                material.SetFloat("_BlendOp", 0);   // UnityEngine.Rendering.BlendOp.Add
                material.SetFloat("_AlphaSrcBlend", 5);   // UnityEngine.Rendering.BlendMode.SrcAlpha
                material.SetFloat("_AlphaDstBlend", 10);   // UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha
            }
            else if (ab == AlphaBlend.None)
            {
                material.SetFloat("_BlendOp", 0);   // UnityEngine.Rendering.BlendOp.Add
                material.SetFloat("_AlphaSrcBlend", 1);   // UnityEngine.Rendering.BlendMode.One
                material.SetFloat("_AlphaDstBlend", 0);   // UnityEngine.Rendering.BlendMode.Zero
            }
            else if (ab == AlphaBlend.Max)
            {
                material.SetFloat("_BlendOp", 4);   // UnityEngine.Rendering.BlendOp.Max
                material.SetFloat("_AlphaSrcBlend", 1);   // UnityEngine.Rendering.BlendMode.One
                material.SetFloat("_AlphaDstBlend", 1);   // UnityEngine.Rendering.BlendMode.One
            }
        }
        
        /// <summary>
        /// Stores the compare function's numeric value in _ZTest.
        /// </summary>
        public static void SetMaterialZTest(Material material, UnityEngine.Rendering.CompareFunction cf)
        {
            material.SetFloat("_ZTest", (float)cf);
        }

        protected GfxFont mFont;
        
        /// <summary>
        /// Found lazily by name in ShouldRender.
        /// </summary>
        protected GameObject mRenderActionsGameObject;

        protected FxManager mFxManager;

        public int FrameIndex = 0;

        /// <summary>
        /// Static per-frame statistics, zeroed at the start of each Render.
        /// </summary>
        public static int RenderCallCount = 0;
        public static int FxSpritesRenderedCount = 0;
        public static int SpritesRenderedCount = 0;
        public static int ShapesRenderedCount = 0;
        public static int FontsRenderedCount = 0;

        private PerformanceSample mLayerUpdatePerformanceSample = null;
        private PerformanceSample mFxUpdatePerformanceSample = null;
        public PerformanceSample mRenderActionsPerformanceSample = null;
        private PerformanceSample mGfxRenderPerformanceSample = null;

        public bool IsInitialised = false;

        protected Dictionary<Shader, Shader> mShaderCache = new Dictionary<Shader, Shader>();
        /// <summary>
        /// Weak references let unused materials and atlases be collected; lookups remove the dead
        /// entries they find.
        /// </summary>
        private Dictionary<string, WeakReference> mDynamicBatchingMaterialCache = new Dictionary<string, WeakReference>();
        protected Dictionary<string, GfxViewport> mViewports = new Dictionary<string, GfxViewport>();
        protected Dictionary<string, WeakReference> mTextureAtlases = new Dictionary<string, WeakReference>();
        protected List<GfxRenderAction> mRenderActions = new List<GfxRenderAction>();
        protected List<Layer> mLayers = new List<Layer>();
    }
}
