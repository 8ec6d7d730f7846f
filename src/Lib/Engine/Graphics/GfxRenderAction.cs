/*
 * Runs one render pass tied to a Unity camera. It owns an ordered list of viewports, registers
 * each one with the Gfx singleton, and each frame renders them in list order, giving each a
 * separate block of 1000 command indices. Before the camera draws, it can blit a render texture
 * into the active target, and afterwards it draws optional debug output. Performance samples are
 * created in Start and removed on destroy, and Reset disposes the viewports and the debugging
 * object.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Profile;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Debug;
using Lib.Core.Components;

namespace Lib.Engine.Graphics
{
    /// <summary>
    /// Render action, also known as 'render queue'.
    /// Defines what subset of sprites, text, meshes, and particle effects
    /// are rendered in what pass.
    /// </summary>
    public class GfxRenderAction : TaldevexBehaviour
    {
        public string Name;

        /// <summary>
        /// Mirrors the camera depth and is set only through the Camera setter, so it stays 0 until
        /// a camera is assigned.
        /// </summary>
        public float Order { get; private set; }

        public bool DefaultVisible = true;

        public GfxLighting Lighting = new GfxLighting();
        public GfxViewFrustum ViewFrustum = new GfxViewFrustum();
        protected List<GfxViewport> mViewports = new List<GfxViewport>();
        protected GfxRenderActionDebug mRenderActionDebug;

        protected Camera mCamera;

        /// <summary>
        /// The setter reads depth right away, so assigning null throws.
        /// </summary>
        public Camera Camera
        {
            get
            {
                return mCamera;
            }
            set
            {
                mCamera = value;
                Order = mCamera.depth;
            }
        }

        /// <summary>
        /// True from ForceViewportRefresh until the end of the next Render call; viewports receive
        /// this action in their Render call.
        /// </summary>
        public bool ShouldForceViewportRefresh
        {
            get
            {
                return mForceViewportRefresh;
            }
        }

        /// True to preserve size of fonts was on the screen.
        public bool PreserveConstantScale;

        /// True to use physical pixels (times window scale) rather than 'normalized' (i.e. in game) units.
        public bool UseNGUIScale;

        public RenderTexture BlitRT;
        public Material BlitMaterial;

        private GameObject mDebuggingGameObject;
        /// <summary>
        /// Created on first access, named after Name and parented under the scene object found by
        /// the name "RenderActions", which must exist at that point. Reset destroys and clears it.
        /// </summary>
        public GameObject DebuggingGameObject
        {
            get
            {
                if (mDebuggingGameObject == null)
                {
                    mDebuggingGameObject = new GameObject(Name);
                    GameObject renderActions = GameObject.Find("RenderActions");
                    mDebuggingGameObject.transform.parent = renderActions.transform;
                }
                return mDebuggingGameObject;
            }
        }

        public PerformanceSample mPerformanceRenderAction;
        public PerformanceSample mPerformanceSprite;
        public PerformanceSample mPerformanceMesh;
        public PerformanceSample mPerformanceShape;
        public PerformanceSample mPerformanceFx;
        public PerformanceSample mPerformanceFxMath;
        public PerformanceSample mPerformanceFont;

        /// <summary>
        /// Render uses mPerformanceRenderAction, so it must not run before Start. The samples nest:
        /// FxMath sits under Fx, the rest under this action's sample, and that sample under Gfx's
        /// render-actions sample.
        /// </summary>
        private void Start()
        {
            mPerformanceRenderAction = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("RenderAction: " + Name, Singleton<Gfx>.Inst.mRenderActionsPerformanceSample);
            mPerformanceSprite = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Sprite: ", mPerformanceRenderAction);
            mPerformanceMesh = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Mesh: ", mPerformanceRenderAction);
            mPerformanceShape = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Shape: ", mPerformanceRenderAction);
            mPerformanceFx = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Fx: ", mPerformanceRenderAction);
            mPerformanceFxMath = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("FxMath: ", mPerformanceFx);
            mPerformanceFont = Singleton<PerformanceManager>.Inst.CreatePerformanceSample("Font: ", mPerformanceRenderAction);
        }

        /// <summary>
        /// The child samples are removed before their parent, then the base teardown runs.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceSprite);
            Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceMesh);
            Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceShape);
            Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceFx);
            Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceFxMath);
            Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceFont);
            Singleton<PerformanceManager>.Inst.RemoveSample(mPerformanceRenderAction);
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Unity calls this on scripts attached to the camera's object before that camera renders,
        /// so the blit lands beneath this pass. DiscardContents then marks the source texture's
        /// contents as no longer needed.
        /// </summary>
        private void OnPreRender()
        {
            // This blit must occur before rendering this render action.
            if (BlitRT != null)
            {
                if (BlitMaterial == null)
                {
                    UnityEngine.Graphics.Blit(BlitRT, RenderTexture.active);
                }
                else
                {
                    UnityEngine.Graphics.Blit(BlitRT, RenderTexture.active, BlitMaterial);
                }
                BlitRT.DiscardContents();
            }
        }

        public GfxViewport CreateViewport(string name, int cullingLayer)
        {
            // Uses depth 0 for both near and far, no material, places the viewport at the back of
            // the list and refreshes it every frame.
            return CreateViewport(name, cullingLayer, default(float), default(float), null, false, 1);
        }

        public GfxViewport CreateViewport(string name, int cullingLayer, float depthNear, float depthFar, Material viewportMaterial, bool atFront, int refreshFrequency = 1)
        {
            // The new viewport takes DefaultVisible and is registered with Gfx before it joins the
            // list; RemoveViewport undoes both.
            GfxViewport vp = new GfxViewport(this, name, cullingLayer, depthNear, depthFar, viewportMaterial, refreshFrequency);
            vp.Visible = DefaultVisible;
            Singleton<Gfx>.Inst.RegisterViewport(vp);
            AddViewport(vp, atFront);
            return vp;
        }

        public void AddViewport(GfxViewport v, bool atFront)
        {
            if (atFront)
            {
                // A viewport added at the front renders first in Render.
                mViewports.Insert(0, v);
            }
            else
            {
                mViewports.Add(v);
            }
        }

        public void RemoveViewport(GfxViewport vp)
        {
            Singleton<Gfx>.Inst.DeRegisterViewport(vp);
            mViewports.Remove(vp);
        }

        public GfxRenderActionDebug Debug
        {
            get
            {
                if (mRenderActionDebug == null)
                {
                    mRenderActionDebug = new GfxRenderActionDebug();
                }
                return mRenderActionDebug;
            }
        }

        bool mForceViewportRefresh = false; // Set this to true to force all viewports to render one more update.

        // This should be called when the scene changes and one wants to force repaint of render texture.
        public void ForceViewportRefresh()
        {
            mForceViewportRefresh = true;
        }
        
        public void Render(float dt)
        {
            mPerformanceRenderAction.Start();

            if (Camera != null)
            {
                if (PreserveConstantScale)
                {
                    float renderHeight = Singleton<Gfx>.Inst.RenderHeight;
                    // The orthographic size is half the view height, so the view spans
                    // RenderHeight world units vertically.
                    Camera.orthographicSize = renderHeight / 2;
                }
                ViewFrustum.Update(Camera, this);
            }

            for (int i = 0; i < mViewports.Count; i++)
            {
                // Each viewport gets its own command range: viewport 0 uses 0–999 and viewport 2
                // uses 2000–2999. The cmd value is passed by reference for the viewport to
                // advance, with cmdceiling as the upper bound.
                int cmdbase = 1000 * i;
                int cmdceiling = cmdbase + 1000 - 1;
                int cmd = cmdbase;
                mViewports[i].Render(this, ref cmd, cmdceiling, dt);
            }

            // The flag is cleared only after all viewports have rendered, so a forced refresh
            // covers exactly one Render call.
            mForceViewportRefresh = false;

            mPerformanceRenderAction.Stop();
        }

        /// <summary>
        /// Unity calls this after the camera finishes rendering, so the debug output is drawn over
        /// this pass.
        /// </summary>
        private void OnPostRender()
        {
            if (mRenderActionDebug != null)
            {
                mRenderActionDebug.Render();
            }
        }

        public void OnGUI()
        {
            if (mRenderActionDebug != null)
            {
                mRenderActionDebug.OnGUI();
            }
        }

        /// <summary>
        /// Deregisters and disposes each viewport, then drops the blit source and the debugging
        /// object; the camera and the performance samples are kept.
        /// </summary>
        public void Reset()
        {
            BlitRT = null;
            for (int i = 0; i < mViewports.Count; i++)
            {
                Singleton<Gfx>.Inst.DeRegisterViewport(mViewports[i]);
                mViewports[i].Dispose();
            }
            mViewports.Clear();
            if (mDebuggingGameObject != null)
            {
                GameObject.Destroy(mDebuggingGameObject);
                mDebuggingGameObject = null;
            }
        }
    } // GfxRenderAction
} // Lib.Engine.Graphics
