/*
 * Base class for the game's views: it finds the scene's named cameras, registers their render
 * actions with Gfx, and creates the viewports that HUD, overlay, background and UI effect content
 * draws into. Depending on quality settings it routes the backdrop and game cameras into
 * off-screen render textures, and rebuilds them when the render size changes or a texture is lost.
 * InitGfx must run before InitPostGfx, because the latter creates viewports on the render actions
 * InitGfx fills. OnUpdate then drives the view-switch worker, cameras, HUD interpolators, curves,
 * clear color, HUD meshes, UI effects and backgrounds in a fixed order each frame. DoneGfx and
 * Dispose undo that setup, and the class also handles back-button logic, shortcut keys and process
 * sounds.
 */
using System;
using System.Collections.Generic;
using Lib.Engine.Event;
using Lib.Engine.Entity;
using Lib.Core.Math;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Logging;

using Lib.Engine.Params;

using Game.Params;

using Game.Entity;
using Game.Test;

using Lib.Engine.Graphics;
using Game.Controllers;

using Game.UIControllers;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.NUX;
using Game.UIControllers.Toasts;
using Game.Visual;
using Game.Utils;

using Lib.Core.Profile;
using Lib.Engine.Audio;
using Lib.Engine.UIManagement;
using Lib.Engine.Graphics.Keyframer;
using Lib.Engine.Graphics.Fx;

using UnityEngine;


namespace Game
{
	/// <summary>
	/// Subclasses override the virtual hooks (CommonViewParams, DispatchEvent, coordinate mapping
	/// and others). The base versions either do nothing or map coordinates unchanged, and
	/// CommonViewParams returns null, so several per-frame steps need a subclass that returns real
	/// parameters.
	/// </summary>
	public class CommonView : Disposable, ISchedule
	{
		/// <summary>
		/// Raised as the very last step of Dispose, after base.Dispose, so handlers see a view that
		/// is already torn down.
		/// </summary>
		public event System.Action OnViewDisposed;

		private static Logger log = Log.GetLoggerForClass(typeof(CommonView));

		/// <summary>
		/// Used by Init to build ScreenBounds. For a 1920x1080 screen the Rect gets x 288, y 162,
		/// width 1632 and height 918.
		/// </summary>
		private const float boundingBoxWidthRatio = 0.15f;
		private const float boundingBoxHeightRatio = 0.15f;

		public enum PerformanceGraphingType {
			Small,
			Tile
		};

		public static PerformanceGraphingType PerformanceGraphing = PerformanceGraphingType.Small;
		public static bool PerformancePeekReportingEnabled = false;

		public enum BackgroundStyle
		{
			Normal,
			Black,
			Green
		}

		/// <summary>
		/// Each value is cast to int and passed as a layer number to CreateViewport and
		/// BackgroundList.InitGfx, so a render action only picks up content on its matching layer.
		/// </summary>
		[System.Flags]
		public enum CullingLayer
		{
			GfxForeground = 9,
			GfxUiFx = 10,
			GfxRadar = 11,
			GfxBackgroundPlanet = 12,
			GfxShieldShip = 13,
			GfxShieldBuilding = 14,
			GfxBackground = 15,
			GfxBuilding = 16,
			GfxShip = 17,
			GfxFx = 18,
			GfxHud = 19,
			GfxSolarSystem = 20,
			GfxFleet = 21,
			GfxVolumeShadow = 22,
			GfxBackUiFx = 23,
			GfxPostprocessMask = 24,
			GfxDebug = 25,
		}

		/// <summary>
		/// These stay null until InitGfx fills them through SetupRenderAction, and most of the
		/// class dereferences them without checking.
		/// </summary>
		public GfxRenderAction mBackgroundRenderAction;
		public GfxRenderAction mBackgroundPlanetRenderAction;
		public GfxRenderAction mGameRenderAction;
		public GfxRenderAction mHudRenderAction;
		public GfxRenderAction mUiFxRenderAction;
		public GfxRenderAction mBackUiFxRenderAction;
		public GfxRenderAction mDebugRenderAction;
		public GfxRenderAction ForegroundRenderAction {
			get {
				return mForegroundRenderAction;
			}
		}

		/// <summary>
		/// Filled together with the matching render actions in InitGfx. The backdrop and game
		/// cameras may be pointed at mRT0/mRT1 by InitRenderTargetRendering.
		/// </summary>
		public Camera mBackgroundPlanetCamera;
		public Camera mBackgroundCamera;
		public Camera mGameCamera;
		public Camera mHudCamera;
		public Camera mUiFxCamera;
		public Camera mBackUiFxCamera;
		public Camera mDebugCamera;
		public Camera ForegroundCamera {
			get {
				return mForegroundCamera;
			}
		}

		/// <summary>
		/// Filled in InitGfx. When the backdrop is downscaled, this render action's BlitRT receives
		/// mRT0.
		/// </summary>
		protected GfxRenderAction mForegroundRenderAction;
		protected Camera mForegroundCamera;
		protected GfxViewport mViewportForeground;

		protected VolumeShadow mVolumeShadow = null;

		/// <summary>
		/// The first field holds the previous frame's GetCameraMovementForHud value. The second is
		/// a countdown in seconds that is reset to EndMovementDelay whenever movement jumps past
		/// the threshold.
		/// </summary>
		protected float mLastCameraMovement = 0.0f;
	   	protected float mLastCameraMovementTime = 0.0f;

		/// <summary>
		/// Both are kept in 0..1. The hold variant does not decay while the left mouse button is
		/// down.
		/// </summary>
		private float mCameraMovementIntensity;
		private float mCameraMovementIntensityHold;

		protected GfxViewport mViewportUiFx;
		protected GfxViewport mViewportUiFxAdd;
		protected GfxViewport mBackViewportUiFx;
		protected GfxViewport mBackViewportUiFx0;
		protected GfxViewport mBackViewportUiFxAdd;		

		public RenderTexture RTUiFx = null;

		/// <summary>
		/// mRT0 is the reduced-size backdrop target and mRT1 is the full-size game target with a
		/// 16-bit depth buffer. Either stays null when its quality option is off.
		/// </summary>
		protected RenderTexture mRT0;
		protected RenderTexture mRT1;
	   
		/// <summary>
		/// The render size these targets were last built for. DoneRenderTargetRendering sets both
		/// to -1 so that the next size check always differs and forces a rebuild.
		/// </summary>
		private int mRenderTargetLastWidth;
		private int mRenderTargetLastHeight;

		protected BackgroundList mBackgrounds = null;
		protected Postprocess mPostprocess = null;

		protected List<HudMesh> mHudMeshes = new List<HudMesh>();

		protected ScrollCamera mScrollCamera = null;

		public ScrollCamera ScrollCamera {
			get {
				return mScrollCamera;
			}
		}

		public Rect ScreenBounds;

		protected GameController mController = null;

		protected GfxViewport mViewportHud;
		protected GfxViewport mViewportHudNeg1;
		protected GfxViewport mViewportTopOverlay;
		protected GfxViewport mViewportOverlay;
		protected GfxViewport mViewportOverlay1;
		protected GfxViewport mViewportBackgroundPlanet;
		protected GfxViewport mViewportBackgroundPlanetNeg1;
		protected GfxViewport mViewportBackgroundPlanetPos1Add;

		protected GfxViewport mToastHud;

		protected Lib.Engine.Entity.Entity mRootEntity = null;

		/// <summary>
		/// One slot per InterpolatorType name. Indexing by the enum's int value relies on those
		/// values running from zero with no gaps.
		/// </summary>
		public float[] HudKeyframeInterpolators = new float[System.Enum.GetNames(typeof(GfxKeyframeData.InterpolatorType)).Length];

		/// <summary>
		/// Reset to false in Init and set to true once the multi-stage load callback reaches
		/// OnViewFinishedLoading.
		/// </summary>
		protected bool mWaitForVisualsToLoaded = false;
		protected bool mIgnoreEmptySpaceClick = false;

		protected List<Lib.Engine.Entity.Visual> mGenericVisuals = new List<Lib.Engine.Entity.Visual>();
		protected List<ToastController> mToastMeshes = new List<ToastController> ();

		/// <summary>
		/// Polled once per OnUpdate until it reports completion or failure, or throws. After that
		/// it is set to null and never polled again.
		/// </summary>
		private IWorker mViewSwitchWorker;

		protected RealtimeParameters<BackgroundParams> mBackgroundViewParams;

		private Lib.Engine.Graphics.Fx.FxTest mFxTest = null;
		private VisualTest mVisualTest = null;

		protected Lib.Engine.Entity.Entity mCurrentSelectedEntity = null;

		/// <summary>
		/// Resets the performance buckets so figures collected for the previous view do not carry
		/// over into this one.
		/// </summary>
		public CommonView()
		{
			Singleton<PerformanceManager>.Inst.ResetBuckets();
		}

		public BackgroundParams BackgroundParams {
			get {
				// Null until mBackgroundViewParams has been assigned.
				return mBackgroundViewParams == null ? null : mBackgroundViewParams.Data;
			}
		}

		public Lib.Engine.Entity.Entity SelectedEntity {
			get {
				return this.mCurrentSelectedEntity;
			}
			// Assigning the current value does nothing. Otherwise the old entity is deselected
			// before the new one is selected, and assigning null only deselects.
			set {
				if(this.mCurrentSelectedEntity == value)
				{
					return;
				}
				if(this.mCurrentSelectedEntity != null)
				{
					this.mCurrentSelectedEntity.Deselect();
					this.mCurrentSelectedEntity = null;
				}
				if(value != null)
				{
					this.mCurrentSelectedEntity = value;
					this.mCurrentSelectedEntity.Select();
				}
			}
		}

		public bool DrawBounds { get; set; }

		protected GlobalParams.ViewParams mParams;

		public Lib.Engine.Entity.Entity RootEntity {
			get {
				return mRootEntity;
			}
		}

		public GameController Controller {
			get {
				return mController;
			}
		}

		public bool IgnoreEmptySpaceClick {
			get {
				return mIgnoreEmptySpaceClick;
			}
			set {
				mIgnoreEmptySpaceClick = value;
			}
		}

		/// <summary>
		/// The base view always reports itself as loaded; subclasses can override this.
		/// </summary>
		public virtual bool IsLoaded { get { return true; } }

		protected MultiStageCallback mViewDataLoaded;

		protected BackgroundStyle mBackgroundStyle = BackgroundStyle.Normal;

		public virtual void DestroySelf() {
			;
		}

		/// <summary>
		/// Teardown order: the scroll camera, background params, the fx test and tracked UI effects
		/// are released first. The controller reference is then dropped, base.Dispose runs, and
		/// only then do listeners hear OnViewDisposed.
		/// </summary>
		public override void Dispose() {
			if (mScrollCamera != null) {
				mScrollCamera.Dispose();
				mScrollCamera = null;
			}

			Disposable.SafeDispose(ref mBackgroundViewParams);
			Disposable.SafeDispose(ref mFxTest);
			DisposeEffects();
			mController = null;
			base.Dispose();	
			if (OnViewDisposed != null) {
				OnViewDisposed();
			}
		}

		/// <summary>
		/// Init stores the worker, builds a multi-stage load callback named after the runtime type
		/// that ends in OnViewFinishedLoading, reports a full item to the loading screen, and
		/// attaches a fresh root entity under the entity manager's root. It also sets up the debug
		/// HUD text style.
		/// </summary>
		public virtual void Init(GlobalParams.ViewParams viewParams, GameController controller, IWorker viewSwitchWorker) {
			mViewSwitchWorker = viewSwitchWorker;
			mWaitForVisualsToLoaded = false;
			mViewDataLoaded = MultiStageCallback.Create(this.GetType().Name+".ViewLoading", new Lib.Core.Process.Delegate(OnViewFinishedLoading));

			mController = controller;

			mParams = viewParams;

			mRootEntity = new Lib.Engine.Entity.Entity();

			DebugUtils.Assert(Game.Inst.LoadingScreen != null, "CommonView.Init: LoadingScreen is null");
			Game.Inst.LoadingScreen.ItemFinishedLoading(1.0f);

			// Built from the current screen size at Init time only, so a later window resize
			// leaves this rectangle unchanged.
			ScreenBounds = new Rect(Screen.width * boundingBoxWidthRatio, Screen.height * boundingBoxHeightRatio, Screen.width * (1 - boundingBoxWidthRatio), Screen.height * (1 - boundingBoxHeightRatio));

			DebugUtils.Assert(EntityManager.Inst.EntityRoot != null, "CommonView.Init: EntityRoot is null");
			EntityManager.Inst.EntityRoot.AddChild(mRootEntity);


			DebugUtils.Assert(mGUIStyleTempHud != null, "CommonView.Init: mGUIStyleTempHud is null");
			DebugUtils.Assert(mGUIStyleTempHud.normal != null, "CommonView.Init: mGUIStyleTempHud.normal is null");
			mGUIStyleTempHud.fontStyle = FontStyle.Bold;
			// The base size 22 is divided by the quality multiplier and truncated. For example, a
			// multiplier of 2.0 gives 11 and 1.5 gives 14.
			mGUIStyleTempHud.fontSize = (int)(k_debug_screen_fontsize / Gfx.Inst.QualitySettings.ExtaMinZoomMultiplier);
			mGUIStyleTempHud.normal.textColor = Color.cyan;
		}

		public void StartVisualTest(VisualTest vt) {
			Disposable.SafeDispose(ref mVisualTest);
			mVisualTest = vt;
		}

		public virtual CommonViewParams CommonViewParams()
		{
			return null;
		}

		/// <summary>
		/// Sets up the off-screen targets. If BackdropSizeMultiplier is below 0.99, the backdrop
		/// cameras render into mRT0 at the reduced size; for example, 1920x1080 at 0.5 gives
		/// 960x540, and the foreground blits mRT0. If PostprocessingDivider is above zero, the game
		/// and foreground cameras render into the full-size mRT1, which the HUD blits. Existing
		/// textures are released and resized rather than recreated.
		/// </summary>
		private void InitRenderTargetRendering()
		{
			GfxQualitySettings qs = Gfx.Inst.QualitySettings;

			mBackdropSizeMultiplier = qs.BackdropSizeMultiplier;
			mBackdropSizeMultiplierInv = 1.0f/mBackdropSizeMultiplier;
			bool backdropMultiplierEnabled = mBackdropSizeMultiplier < 0.99;
			bool postprocessingEnabled = qs.PostprocessingDivider > 0;

			int w, h;
			if(backdropMultiplierEnabled) {
				w = (int)(Gfx.Inst.RenderWidth * mBackdropSizeMultiplier);
				h = (int)(Gfx.Inst.RenderHeight * mBackdropSizeMultiplier);
				if (mRT0 == null)
				{
					mRT0 = new RenderTexture(w, h, 0, RenderTextureFormat.Default);
					mRT0.name = "RT0-BackdropRenderTexture";
					mRT0.useMipMap = false;
					mRT0.isPowerOfTwo = false;
					mRT0.filterMode = FilterMode.Bilinear;
					mRT0.anisoLevel = 0;
				}
				else
				{
					// Detaches any camera that uses this texture and releases it before the size
					// is changed, because Unity only allows resizing a render texture that is not
					// currently created.
					ReleaseRenderTarget(mRT0);
					mRT0.width = w;
					mRT0.height = h;
				}
				AssignBackdropTargetTexture(mRT0, true);
			}

			if(postprocessingEnabled) {
				if (mRT1 == null)
				{
					mRT1 = new RenderTexture(Gfx.Inst.RenderWidth, Gfx.Inst.RenderHeight, 16, RenderTextureFormat.Default);
					mRT1.name = "RT1-GameRenderTexture";
					mRT1.useMipMap = false;
					mRT1.isPowerOfTwo = false;
					mRT1.filterMode = FilterMode.Bilinear;
					mRT1.anisoLevel = 0;
				}
				else
				{
					ReleaseRenderTarget(mRT1);
					mRT1.width = Gfx.Inst.RenderWidth;
					mRT1.height = Gfx.Inst.RenderHeight;
				}
				AssignGameTargetTexture(mRT1);
				// Without a downscaled backdrop, the backdrop cameras draw into the same full-size
				// mRT1 as the game camera. The foreground BlitRT is not touched in this case.
				if(!backdropMultiplierEnabled) {
					AssignBackdropTargetTexture(mRT1, false);
				}
			}

			// Records the size so GameTargetTextureUpdate can detect the next change. It is
			// recorded even when neither target was built.
			mRenderTargetLastWidth = Gfx.Inst.RenderWidth;
			mRenderTargetLastHeight = Gfx.Inst.RenderHeight;

		}

		private void AssignRTToCamera(Camera cam, RenderTexture rt, float aspect)
		{
			if(cam != null) {
				cam.targetTexture = rt;
				cam.aspect = aspect;
			}
		}

		/// <summary>
		/// Points the foreground and game cameras at rt, with the aspect ratio taken from the
		/// render size (1920x1080 gives about 1.778), and has the HUD blit from it. Passing null
		/// sends both cameras back to the screen.
		/// </summary>
		private void AssignGameTargetTexture(RenderTexture rt)
		{
			float aspect = (float)Gfx.Inst.RenderWidth / (float)Gfx.Inst.RenderHeight;

			// The foreground clears only depth, so color already present in the shared target is
			// kept.
			mForegroundCamera.clearFlags = CameraClearFlags.Depth;
			AssignRTToCamera(mForegroundCamera, rt, aspect);
			AssignRTToCamera(mGameCamera, rt, aspect);
			mHudRenderAction.BlitRT = rt;
		}

		/// <summary>
		/// When blitToForeground is set, the foreground render action also takes rt as its blit
		/// source, but only if that render action exists.
		/// </summary>
		private void AssignBackdropTargetTexture(RenderTexture rt, bool blitToForeground) {
			float aspect = (float)Gfx.Inst.RenderWidth / (float)Gfx.Inst.RenderHeight;
			AssignRTToCamera(mBackgroundPlanetCamera, rt, aspect);
			AssignRTToCamera(mBackgroundCamera, rt, aspect);
			if(blitToForeground && mForegroundRenderAction != null) {
				mForegroundRenderAction.BlitRT = rt;
			}
		}

		/// <summary>
		/// A null texture counts as not disposed, so a target that is switched off never triggers a
		/// rebuild. An existing texture whose IsCreated is false does trigger one.
		/// </summary>
		private bool IsTargetDisposed(RenderTexture rt) {
			if(rt != null) {
				return !rt.IsCreated();
			}
			return false;
		}

		/// <summary>
		/// Runs every frame from OnUpdate. It refreshes the HUD blit material from the
		/// post-process, then rebuilds both targets if the render size changed or either texture
		/// was lost.
		/// </summary>
		private void GameTargetTextureUpdate()
		{
			if(mPostprocess != null) {
				mHudRenderAction.BlitMaterial = mPostprocess.GetMaterial();
			}

			bool rebuildRT = false;

			if(mRenderTargetLastWidth != Gfx.Inst.RenderWidth ||
				mRenderTargetLastHeight != Gfx.Inst.RenderHeight) {
				rebuildRT = true;
			}

			if(IsTargetDisposed(mRT0) || IsTargetDisposed(mRT1)) {
				rebuildRT = true;
			}

			// The rebuild reruns the full setup, so a quality option that has changed since the
			// last build is also applied here.
			if(rebuildRT) {
				InitRenderTargetRendering();
			}
		}

		/// <summary>
		/// Cameras are detached only if they currently point at rt. The game camera check detaches
		/// both the game and foreground cameras, and the background camera check detaches both
		/// backdrop cameras.
		/// </summary>
		public void ReleaseRenderTarget(RenderTexture rt, bool blitToForeground = true)
		{
			if (rt != null) {
				if (mGameCamera != null && mGameCamera.targetTexture == rt) {
					AssignGameTargetTexture(null);
				}
				if(mBackgroundCamera != null && mBackgroundCamera.targetTexture == rt) {
					AssignBackdropTargetTexture(null, blitToForeground);
				}

				rt.Release();
			}
		}

		/// <summary>
		/// Releases both targets and sends their cameras back to the screen. The -1 sizes make the
		/// next GameTargetTextureUpdate rebuild from scratch.
		/// </summary>
		public void DoneRenderTargetRendering()
		{
			mRenderTargetLastWidth = -1;
			mRenderTargetLastHeight = -1;

			if (mRT0 != null) {
				ReleaseRenderTarget(mRT0);
				mRT0 = null;
			}

			if (mRT1 != null)
			{
				ReleaseRenderTarget(mRT1);
				mRT1 = null;
			}
		}

		private void DisplayRenderTargetTextures()
		{
		}

		/// <summary>
		/// End of the multi-stage load started in Init. It re-sorts fleet tabs if they exist, then
		/// tells RootView this view is ready.
		/// </summary>
		protected virtual void OnViewFinishedLoading()
		{
			mWaitForVisualsToLoaded = true;
			if(RootView.Inst.FleetTabs != null) {
				RootView.Inst.FleetTabs.ResortIfRequired(true);
			}
			RootView.Inst.OnCommonViewReady();
		}

		/// <summary>
		/// Disposes the load callback through SafeDispose, then lets RootView process feed calls
		/// that were held back while the controller data was loading.
		/// </summary>
		protected virtual void OnControllerDataLoaded()
		{
			log.Info("Controller data has loaded. Multistage callback ", (mViewDataLoaded == null ? "is null" : "exists"));
			Disposable.SafeDispose(ref mViewDataLoaded);

			RootView.Inst.ProcessPendingFeedCalls();
		}

		/// <summary>
		/// Holds at most one entity per controller. RegisterControllerToEntity replaces any earlier
		/// entry for the same controller rather than throwing on the duplicate key.
		/// </summary>
		protected Dictionary<ObjectController, Lib.Engine.Entity.Entity> mControllerToEntityMap = new Dictionary<ObjectController, Lib.Engine.Entity.Entity> ();
		public Lib.Engine.Entity.Entity GetEntityFromController(ObjectController controller)
		{
			if(controller == null) return null;

			Lib.Engine.Entity.Entity entity;
			if (mControllerToEntityMap.TryGetValue(controller, out entity)) {
				return entity;
			}

			return null;
		}
		
		public virtual void RegisterControllerToEntity(ObjectController controller, Lib.Engine.Entity.Entity entity)
		{
			if (mControllerToEntityMap.ContainsKey(controller)) {
				mControllerToEntityMap.Remove(controller);
			}
			mControllerToEntityMap.Add(controller, entity);
		}

		public virtual void RemoveControllerToEntityMapping(ObjectController controller, Lib.Engine.Entity.Entity entity)
		{
			Lib.Engine.Entity.Entity currEntity;
			// An entry is removed only if it still maps to the given entity, so removing a stale
			// entity cannot drop a newer mapping for the same controller.
			if(mControllerToEntityMap != null && mControllerToEntityMap.TryGetValue(controller, out currEntity)) {
				if(currEntity == entity) {
					mControllerToEntityMap.Remove(controller);
				}
			}
		}

		public int GetSectorIndex()
		{
			// Needs mController to be set, which is the case between Init and Dispose.
			return MetaUtils.GetSectorIndex(mController.MapId);
		}

		protected bool IsBackgroundLoaded()
		{
			if (mBackgrounds != null)
			{
				return mBackgrounds.IsLoaded();
			}
			return false;
		}

		/// <summary>
		/// Any style other than Normal hides both background render actions' debugging objects.
		/// UpdateClearColor then paints the backdrop black or green.
		/// </summary>
		public virtual void ToggleGreenScreen(BackgroundStyle style) 
		{
			mBackgroundStyle = style;
			mBackgroundRenderAction.DebuggingGameObject.SetActive(mBackgroundStyle == BackgroundStyle.Normal);
			mBackgroundPlanetRenderAction.DebuggingGameObject.SetActive(mBackgroundStyle == BackgroundStyle.Normal);
		}

		protected bool mHUDOverlay = true;

		public virtual void ToggleHUDOverlay(bool visible) 
		{
			mHUDOverlay = visible;
			mHudRenderAction.DebuggingGameObject.SetActive(mHUDOverlay);
		}

		public virtual void ToggleFleetNames(bool visible) 
		{
			mViewportOverlay.SetFontVisibility(visible);
		}

		public virtual void ReloadBackground() 
		{
		}

		public virtual void ReloadMainPlanet() 
		{
		}

		protected virtual void OnBackgroundInited() {}

		protected void InitBackground(BackgroundViewportsParams backgroundParams, bool isPlanet)
		{
			// Each entry goes to the planet background render action, camera and layer when
			// PlanetSpace is set; otherwise it goes to the normal background ones. The index bi is
			// passed through so BackgroundList can address that slot.
			int count = backgroundParams.BackgroundViewports.Count;

			mBackgrounds = new BackgroundList(this, count, isPlanet);

			for (int bi = 0; bi < count; ++bi)
			{
				var bvpp = backgroundParams.BackgroundViewports[bi];

				CommonView.CullingLayer layer = CommonView.CullingLayer.GfxBackground;
				GfxRenderAction ra = mBackgroundRenderAction;
				Camera cam = mBackgroundCamera;

				if(bvpp.PlanetSpace) {
					ra = mBackgroundPlanetRenderAction;
					layer = CommonView.CullingLayer.GfxBackgroundPlanet;
					cam = mBackgroundPlanetCamera;
				}

				mBackgrounds.InitGfx(bi, bvpp, ra, cam, bvpp.Viewport, bvpp.DynamicViewportName, layer);
			}

			OnBackgroundInited();
		}

		public void LoadGenericVisual(string url, Call<Lib.Engine.Entity.Visual> call)
		{
			// Nothing happens, and the callback is never invoked, if the callback target is
			// already disposed or the url is null or empty.
			if (call.IsCallbackTargetDisposed()) return;

			if (!string.IsNullOrEmpty(url))
			{
				EntityManager.Inst.LoadParams(url, Lib.Core.Process.Call<Lib.Engine.Entity.Entity>.Make<Lib.Core.Process.Call<Lib.Engine.Entity.Visual>>(new Lib.Core.Process.Delegate<Lib.Engine.Entity.Entity, Lib.Core.Process.Call<Lib.Engine.Entity.Visual>>(OnGenericVisualLoaded), call));
			}
		}

		public virtual void OnGenericVisualEntityLoad(Lib.Engine.Entity.Visual vis) {}

		private void OnGenericVisualLoaded(Lib.Engine.Entity.Entity entity, Call<Lib.Engine.Entity.Visual> call)
		{
			// Both the view and the callback target are checked again when the entity arrives. An
			// entity that is not a Visual is dropped without calling back.
			if (IsDisposed || call.IsCallbackTargetDisposed()) return;

			Lib.Engine.Entity.Visual vis = entity as Lib.Engine.Entity.Visual;

			if (vis != null)
			{
				// Loaded visuals are set to the "normal" state and tracked so that DoneGfx can
				// dispose them. The subclass hook then runs before the caller's callback.
				vis.SetState("normal");
				mGenericVisuals.Add(vis);
				OnGenericVisualEntityLoad(vis);

				call.Process(vis);
			}
		}

		private void CleanupGenericVisuals()
		{
			// Called from DoneGfx to dispose every visual gathered by OnGenericVisualLoaded.
			foreach (Lib.Engine.Entity.Visual v in mGenericVisuals)
			{
				v.Dispose();
			}
		}

		public virtual void Clear()
		{
		}

		public virtual void DispatchBase(string[] tokens)
		{
			// Only the first token selects the route: "v" goes to DispatchEvent and every other
			// value is ignored. The array must hold at least one token.
			switch (tokens[0])
			{
			case "v":
				DispatchEvent(tokens);
				break;
			}
		}

		public virtual void DispatchMeta(string[] tokens, int mapId) {}

		public virtual void DispatchEvent(string[] tokens) {}


		public GfxViewport CreateGameViewport(bool isScene, string name, CommonView.CullingLayer cullingLayer, int viewportRefreshFrequency = 1, float depthNear = 0, float depthFar = 0, Material viewportMaterial = null) {
			// The new viewport is kept in mGameViewports as well as being returned to the caller.
			GfxViewport viewport = mGameRenderAction.CreateViewport(name, (int)cullingLayer, depthNear, depthFar, viewportMaterial, false, viewportRefreshFrequency);
			mGameViewports.Add(viewport);
			return viewport;
		}
 
		protected List<GfxViewport> mGameViewports = new List<GfxViewport>();
		protected List<uint> mUIEffects = new List<uint>();

		GUIStyle mGUIStyleTempHud = new GUIStyle();

		const int k_debug_screen_fontsize = 22;

		protected float mBackdropSizeMultiplier = 1.0f;
		protected float mBackdropSizeMultiplierInv = 1.0f;

		public float ConstantScreenSizeTextMultiplier = 1.0f;

		protected void UpdateDebugText()
		{
		}

		protected void UpdateLighting(CommonViewParams.ForegroundParams fp)
		{
			GfxLighting lighting = mGameRenderAction.Lighting;
			// The sector index picks an entry in both tint arrays, so each array needs an entry
			// for every sector index this view can have.
			int sectorIndex = this.GetSectorIndex();
			lighting.TintColorShadow = fp.TintShadow[sectorIndex];
			lighting.TintColorHighlight = fp.TintHighlight[sectorIndex];
		}

		protected static void UpdateLight(GameObject lightObject, CommonViewParams.LightParams lightParams, int colorIndex)
		{
			// A missing object, missing params or an out-of-range color index leaves the light
			// unchanged.
			if (lightObject != null && lightParams != null && colorIndex >= 0 && colorIndex < lightParams.Colors.Length) {
				Light light = lightObject.GetComponent<Light>();
				if (light != null) {
					light.color = lightParams.Colors [colorIndex];
					// Intensity comes from the color's alpha scaled by 4, so an alpha of 0.5 gives
					// an intensity of 2.0. The light is then placed at the origin and rotated by
					// the configured pitch and yaw with zero roll.
					light.intensity = light.color.a * 4.0f;
					lightObject.transform.position = new Vector3(0, 0, 0);
					lightObject.transform.rotation = Quaternion.Euler (lightParams.EulerAngles.x, lightParams.EulerAngles.y, 0);
				}
			}
		}

		protected static void UpdateCameraParameters(ScrollCamera camera, CommonViewParams.CameraParams cp)
		{
			if (camera != null && cp != null) {
				// Skipped when either argument is null.
				camera.SetWorldZoomSizes (cp.ZoomMax, cp.ZoomMinMultiplier);
			}
		}

		public virtual void UpdateCamera(float dt)
		{
			// Camera keyframes are applied only after the scroll camera has updated, so they act
			// on this frame's camera state.
			if (mScrollCamera != null) {
				mScrollCamera.OnUpdate(dt);
				if(RootView.Inst.CameraKeyframes != null) {
					RootView.Inst.CameraKeyframes.Update(mScrollCamera);
				}
			}
		}

		// Limit FOV angle on wide desktop screens.
		private float AdjustFOVLimit(float fov) {
			// Only non-planet views on desktop platforms are narrowed, and only when the screen is
			// wider than 2:1. For example, at 3440x1440 the ratio is about 2.389, so a 60 degree
			// FOV becomes 60 / 1.194, about 50.2.
			if (!(this is PlanetView)) {
				if (Gfx.Inst.QualitySettings.CurrentPlatform == GfxQualitySettings.Platform.Desktop ||
					Gfx.Inst.QualitySettings.CurrentPlatform == GfxQualitySettings.Platform.DesktopLow)
				{
					if (Screen.height != 0) {
						const float wantedRatio = 2.0f;
						float curScreenRatio = (float)Screen.width / (float)Screen.height;
						if (curScreenRatio > wantedRatio) {
							// To get to max (wanted) ratio, divide our FOV  with ratio correction.
							fov = fov / (curScreenRatio / wantedRatio);
						}
					}
				}
			}
			return fov;
		}

		public virtual void UpdateCameraBackground(float dt)
		{
			if (Controller == null) return;

			// Zoom is the game camera's orthographic size over 10000, clamped to 0..1. A size of
			// 2500 gives 0.25, a quarter of the way from each FOV minimum to its maximum.
			float zoom = Mathf.Clamp01(mGameCamera.orthographicSize / 10000f);

			// This base returns null here, so a subclass that has a controller must override
			// CommonViewParams.
			CommonViewParams cp = this.CommonViewParams ();
			
			// The background camera follows the game camera shifted down by the vertical center of
			// the controller bounds, while the planet camera follows it exactly. Both are kept
			// unrotated.
			mBackgroundCamera.transform.position = mGameCamera.transform.position + new Vector3(0, -Controller.Bounds.center.y, 0);
			mBackgroundCamera.transform.rotation = Quaternion.Euler(0, 0, 0);
			mBackgroundCamera.fieldOfView = Mathf.Lerp(AdjustFOVLimit(cp.GameCamera.BackgroundFieldOfViewMin), AdjustFOVLimit(cp.GameCamera.BackgroundFieldOfViewMax), zoom);

			mBackgroundPlanetCamera.transform.position = mGameCamera.transform.position;
			mBackgroundPlanetCamera.transform.rotation = Quaternion.Euler(0, 0, 0);

			mBackgroundPlanetCamera.fieldOfView = Mathf.Lerp(AdjustFOVLimit(cp.GameCamera.ForegroundFieldOfViewMin), AdjustFOVLimit(cp.GameCamera.ForegroundFieldOfViewMax), zoom);
		}

		public virtual void OnGUI() {
			// The UI fx, render target and debug displays are empty here; the volume shadow and
			// post-process draw their own textures when they exist.
			DisplayUiFxTexture();
			DisplayRenderTargetTextures();

			if(mVolumeShadow != null) {
				mVolumeShadow.DisplayTexture();
			}

			if(mPostprocess != null) {
				mPostprocess.DisplayTexture();
			}

		}

		protected virtual float GetCameraMovementForHud() {
			return 0;
		}

		protected void UpdateHudKeyframeInterpolators()
		{
			CommonViewParams.HudBehaviourParams behaviorParams = CommonViewParams().HUD.Behaviour;
			// The base returns 0 every frame, so movement never passes the threshold unless a
			// subclass overrides GetCameraMovementForHud.
			float newMovement = GetCameraMovementForHud();
			if (Mathf.Abs(newMovement - mLastCameraMovement) > behaviorParams.MovementTreshhold)
			{
				// A jump larger than MovementTreshhold restarts the countdown, so intensities keep
				// rising until EndMovementDelay seconds pass without another jump.
				mLastCameraMovementTime = behaviorParams.EndMovementDelay;
			}
			mLastCameraMovement = newMovement;

			mLastCameraMovementTime -= TimeManager.GetDt();

			// Step size per frame. With MovementAnimSpeed 2 and a 0.1 s frame the step is 0.2, so
			// an intensity goes from 0 to 1 in five frames.
			float deltaTransitionFlag = behaviorParams.MovementAnimSpeed * TimeManager.GetDt();

			if (mLastCameraMovementTime <= 0)
			{
				mCameraMovementIntensity -= deltaTransitionFlag;
				// The hold value stays put while the left mouse button is down, so HUD elements
				// driven by it stay out during a drag.
				if (!Input.GetMouseButton(0))
				{
					mCameraMovementIntensityHold -= deltaTransitionFlag;
				}
			}
			else
			{
				mCameraMovementIntensity += deltaTransitionFlag;
				mCameraMovementIntensityHold += deltaTransitionFlag;
			}

			mCameraMovementIntensity = Mathf.Clamp01(mCameraMovementIntensity);
			mCameraMovementIntensityHold = Mathf.Clamp01(mCameraMovementIntensityHold);

			DebugUtils.Assert(mScrollCamera != null, "Scroll camera should not be null");

			float zoom = mScrollCamera.GetZoom();
			float currentInterpolator = Mathf.Clamp01(mCameraMovementIntensity);
			float currentHoldInterpolator = Mathf.Clamp01(mCameraMovementIntensityHold);

			HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.Zoom] = zoom;
			HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.CameraMovement] = currentInterpolator;
			// The combined slots are plain averages. With movement 1.0 and zoom 0.4, this slot
			// becomes 0.7.
			HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.CameraMovementZoom] = (currentInterpolator + zoom) * 0.5f;
			HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.CameraAutoHold] = currentHoldInterpolator;
			HudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.CameraAutoHoldZoom] = (currentHoldInterpolator + zoom) * 0.5f;
		}

		private void UpdateLensFlareScale()
		{
			CommonViewParams cp = this.CommonViewParams();
			if(cp != null && mScrollCamera != null) {
				// The lens flare sprite scale runs from the near value at zoom 0 to the far value
				// at zoom 1.
				Gfx.Inst.FxManager.LensFlareSpriteScale = Mathf.Lerp(cp.GameCamera.LensFlareScaleNear, cp.GameCamera.LensFlareScaleFar, mScrollCamera.GetZoom());
			}
		}

		protected void SetupRenderActionVisibility(GfxRenderAction ra) {
			// SetActive is called only when the active state differs from
			// RootView.ShowGameObjects, which avoids toggling the object every frame.
			if(ra != null && ra.DebuggingGameObject != null && ra.DebuggingGameObject.activeInHierarchy != RootView.Inst.ShowGameObjects) {
				ra.DebuggingGameObject.SetActive(RootView.Inst.ShowGameObjects);
			}
		}

		private void UpdatePerformance(float dt) {
			Singleton<PerformanceManager>.Inst.Update(dt);
		}

		/// <summary>
		/// The order matters: render targets are checked before the cameras move, and the camera
		/// and interpolator updates run before the HUD meshes that read them. This base always
		/// returns false.
		/// </summary>
		public virtual bool OnUpdate(float dt)
		{
			UpdatePerformance(dt);

			if(mViewSwitchWorker != null) {
				UpdateViewSwitchWorker();
			}

			if(mFxTest != null) {
				mFxTest.OnUpdate(dt);
			}

			if(mVisualTest != null) {
				mVisualTest.OnUpdate();
			}

			InvertCamera.CameraReset(mGameCamera);
			InvertCamera.CameraReset(mBackgroundCamera);
			InvertCamera.CameraReset(mBackgroundPlanetCamera);

			if(mPostprocess != null) {
				mPostprocess.GfxUpdate(mGameCamera);
			}

			GameTargetTextureUpdate();

			if(mHUDOverlay) {
				SetupRenderActionVisibility(mGameRenderAction);
				SetupRenderActionVisibility(mHudRenderAction);
			}

			UpdateCamera(dt);
			UpdateCameraBackground(dt);
			UpdateLensFlareScale();
			UpdateHudKeyframeInterpolators();
			// CommonViewParams() is dereferenced directly here, so this step also needs a subclass
			// that returns parameters.
			UpdateParametricCurves(CommonViewParams().ParametricCurves);
			UpdateClearColor();

			UpdateDebugText();
			UpdateUiFxRendering();

			UpdateHudMeshes(dt);

			UpdateTextScale ();

			UpdateUIEffects();

			DisplayBounds();

			if(mBackgrounds != null) {
				mBackgrounds.Update(dt, mGameCamera);
			}

			if(mVolumeShadow != null) {
				mVolumeShadow.Update();
			}

			return false;
		}

		private void UpdateViewSwitchWorker() {
			if(mViewSwitchWorker == null) {
				return;
			}
			
			// Each frame calls DoneWork exactly once. Completed, Failed, an unknown result and an
			// exception all clear the worker; only InProgress keeps it for the next frame.
			try {
				WorkResult res = mViewSwitchWorker.DoWork();
				switch(res) {
				case WorkResult.Completed:
					log.Info("Finished view switch");
					mViewSwitchWorker = null;
					break;
				case WorkResult.Failed:
					log.Error("Failed view switch: ", mViewSwitchWorker.WorkerInfo(StringUtil.EmptyStringBuilder));
					log.Remote("ERROR.CommonView.UpdateViewSwitchWorker", "View switch failed. View: ", this.GetType().Name);
					mViewSwitchWorker = null;
					break;
				case WorkResult.InProgress:
					break;
				default:
					log.Error("Unknown work result: ", res, ", from worker: ",  mViewSwitchWorker.WorkerInfo(StringUtil.EmptyStringBuilder));
					log.Remote("ERROR.CommonView.UpdateViewSwitchWorker", "Unknown view switch work result: ", res);
					mViewSwitchWorker = null;
					break;
				}
			}
			catch(Exception e) {
				mViewSwitchWorker = null;
				log.Remote("CRITICAL.CommonView.UpdateViewSwitchWorker", "Exception thrown while processing view switch: ", e);
			}

		}

		private void UpdateParametricCurves(ParametricCurvesParams par)
		{
			var parametricCurves = Singleton<Gfx>.Inst.ParametricCurves;
			// The shared curve set is cleared every frame and rebuilt, so a null par leaves it
			// empty.
			parametricCurves.Clear();
			if (par != null)
			{
				for (int i = 0; i < par.Curves.Length; i++)
				{
					ParametricCurvesParams.ParametricCurveParams curveParams = par.Curves[i];
					float sourceValue = 0.0f;
					switch (curveParams.Parameter)
					{
						// Zoom is the only source this switch handles. Any other parameter
						// triggers the assert and is sampled at 0.
						case ParametricCurvesParams.CurveParameter.Zoom:
							{
								sourceValue = mScrollCamera.GetZoom();
								break;
							}
						default:
							{
								DebugUtils.Assert(false, "Parameter ", curveParams.Parameter, " is not handled");
								break;
							}
					}
					float resultSample = curveParams.Curve.Evaluate(sourceValue);
					parametricCurves.Set(curveParams.Name, resultSample);
				}
			}
		}

		private void UpdateTextScale() {
			float scaleMultiplyer = 1.0f;
			// Copies the scroll camera's current zoom size multiplier, which needs the scroll
			// camera to exist.
			ConstantScreenSizeTextMultiplier = this.ScrollCamera.CurrentZoomSizeMultiplier * scaleMultiplyer;
		}

		public float Zoom {
			get {
				return this.ScrollCamera.GetZoom();
			}
		}

		protected virtual Color GetBackgroundClearColor() {
			Color result = Color.black;
			CommonViewParams cvp = this.CommonViewParams();
			// Black is kept when no clear colors are configured or when the sector index falls
			// past the end of the list.
			if(cvp.ClearColors != null) {
				int sectorIndex = this.GetSectorIndex();
				if (sectorIndex < cvp.ClearColors.Colors.Length) {
					result = cvp.ClearColors.Colors[sectorIndex];
				}
			}
			return result;
		}

		private void UpdateClearColor()
		{
			Color clearColor = GetBackgroundClearColor();
			if (mBackgroundStyle != BackgroundStyle.Normal)
			{
				// Non-Normal styles replace the sector color with black for Black and with pure
				// green for Green.
				clearColor = mBackgroundStyle == BackgroundStyle.Black ? new Color(0.0f, 0.0f, 0.0f) : new Color(0.0f, 1.0f, 0.0f);
			}
			mBackgroundCamera.backgroundColor = clearColor;
		}

		private void DisplayBounds()
		{
			if (mGameRenderAction != null && DrawBounds)
			{
				GfxRenderAction debugBoundsRenderAction = mGameRenderAction;
				// Sector views draw the bounds through the background planet render action; all
				// other views use the game render action.
				if (this is SectorView)
				{
					debugBoundsRenderAction = mBackgroundPlanetRenderAction;
				}

				var bounds = Controller.Bounds;

				// The four calls trace the edges of the controller bounds in order: bottom, right,
				// top, then left.
				debugBoundsRenderAction.Debug.AddLine2D(bounds.xMin, bounds.yMin, bounds.xMax, bounds.yMin, Color.green);
				debugBoundsRenderAction.Debug.AddLine2D(bounds.xMax, bounds.yMin, bounds.xMax, bounds.yMax, Color.green);
				debugBoundsRenderAction.Debug.AddLine2D(bounds.xMax, bounds.yMax, bounds.xMin, bounds.yMax, Color.green);
				debugBoundsRenderAction.Debug.AddLine2D(bounds.xMin, bounds.yMax, bounds.xMin, bounds.yMin, Color.green);
			}
		}

		private void UpdateUiFxRendering()
		{
		}

		private void ReleaseUiFxRTs()
		{
		}

		private void DisplayUiFxTexture()
		{
		}

		public void OnDone()
		{
			return;
		}

		public virtual void InitPostGfx()
		{
			// These viewports are created on the HUD and game render actions, so InitGfx must
			// already have filled those actions. The render targets are built last, once every
			// camera exists.
			mViewportHudNeg1 = mHudRenderAction.CreateViewport("hud-1", (int)CullingLayer.GfxHud);
			mViewportHud = mHudRenderAction.CreateViewport("hud", (int)CullingLayer.GfxHud);

			mViewportTopOverlay = mHudRenderAction.CreateViewport("topoverlay", (int)CullingLayer.GfxHud);
			mViewportTopOverlay.AutoSort = true;

			mViewportOverlay = mGameRenderAction.CreateViewport("overlay", (int)CullingLayer.GfxFleet);
			mViewportOverlay1 = mGameRenderAction.CreateViewport("overlay1", (int)CullingLayer.GfxFleet);

			mToastHud = mHudRenderAction.CreateViewport("toast-hud", (int)CullingLayer.GfxHud);
			
			InitRenderTargetRendering();
		}

		public static void SetupRenderAction(string name, out Camera camera, out GfxRenderAction ra)
		{
			// Looks up the scene object by name, reads its Camera and GfxRenderAction components,
			// links the two, and registers the action with Gfx. DoneGfx deregisters it.
			GameObject go = GameObject.Find(name);
			DebugUtils.Assert(go != null, "Camera object in SetupRenderAction should not be null");

			camera = go.GetComponent<Camera>();
			ra = go.GetComponent<GfxRenderAction>();
			DebugUtils.Assert(ra != null, "Null render action: ", name);

			ra.Camera = camera;
			Gfx.Inst.RegisterRenderAction(ra);
		}

		public static ScrollCamera GetScrollCameraComponent(string name)
		{
			GameObject go = GameObject.Find(name);
			DebugUtils.Assert(go != null, "Camera object in GetScrollCameraComponent should not be null");

			return go.GetComponent<ScrollCamera>();
		}

		public virtual void InitGfx()
		{
			// This subscription is undone at the start of DoneGfx.
			Gfx.Inst.AfterLayerUpdate += OnAfterLayerUpdate;

			SetupRenderAction("BackgroundPlanetCamera", out mBackgroundPlanetCamera, out mBackgroundPlanetRenderAction);
			mBackgroundPlanetCamera.transparencySortMode = TransparencySortMode.Orthographic;

			mViewportBackgroundPlanetNeg1 = mBackgroundPlanetRenderAction.CreateViewport("backgroundPlanet-1", (int)CullingLayer.GfxBackgroundPlanet);
			mViewportBackgroundPlanet = mBackgroundPlanetRenderAction.CreateViewport("backgroundPlanet", (int)CullingLayer.GfxBackgroundPlanet);
			mViewportBackgroundPlanetPos1Add = mBackgroundPlanetRenderAction.CreateViewport("backgroundPlanet+1add", (int)CullingLayer.GfxBackgroundPlanet);
			mViewportBackgroundPlanetPos1Add.RenderProperties.FxDepthCompare = UnityEngine.Rendering.CompareFunction.LessEqual;

			SetupRenderAction("BackgroundCamera", out mBackgroundCamera, out mBackgroundRenderAction);
		
			//camera is populated via setup render action but caching so I don't have to go find it ever somewhere else
			SetupRenderAction("GameCamera", out mGameCamera, out mGameRenderAction);
			SetupRenderAction("_UiFxCamera", out mUiFxCamera, out mUiFxRenderAction);
			mViewportUiFx = mUiFxRenderAction.CreateViewport("uifx", (int)CullingLayer.GfxUiFx);
			mViewportUiFxAdd = mUiFxRenderAction.CreateViewport("uifxadd", (int)CullingLayer.GfxUiFx);

			SetupRenderAction("_BackUiFxCamera", out mBackUiFxCamera, out mBackUiFxRenderAction);
			mBackViewportUiFx = mBackUiFxRenderAction.CreateViewport("uifx-1", (int)CullingLayer.GfxBackUiFx);
			mBackViewportUiFxAdd = mBackUiFxRenderAction.CreateViewport("uifxadd-1", (int)CullingLayer.GfxBackUiFx);
			mBackViewportUiFx0 = mBackUiFxRenderAction.CreateViewport("uifx-0", (int)CullingLayer.GfxBackUiFx);


			SetupRenderAction("HudCamera", out mHudCamera, out mHudRenderAction);

			SetupRenderAction("ForegroundCamera", out mForegroundCamera, out mForegroundRenderAction);
			mViewportForeground = mForegroundRenderAction.CreateViewport("foreground", (int)CullingLayer.GfxForeground);

			SetupRenderAction("DebugCamera", out mDebugCamera, out mDebugRenderAction);

			Gfx.Inst.FxManager.SetLensFlareCamera(mGameCamera);

			// Toggle semantics: this creates a Postprocess only when none exists. If one already
			// exists, calling InitGfx again disposes it instead.
			TogglePostprocessing();
		}

		protected virtual void OnAfterLayerUpdate() {}

		public void TogglePostprocessing() {
			if(mPostprocess == null) {
				mPostprocess = new Postprocess("_PostprocessMaskCamera");
			} else {
				DisposePostprocessing();
			}
		}

		private void DisposePostprocessing() {
			Disposable.SafeDispose(ref mPostprocess);
		}

		protected void RemoveViewport(ref GfxViewport vp)
		{
			// A null viewport is ignored. Otherwise it is detached from its own render action,
			// disposed, and the caller's field is set to null.
			if(vp != null) {
				vp.RenderAction.RemoveViewport(vp);
				vp.Dispose();
				vp = null;
			}
		}

		protected void DisposeBackgrounds()
		{
			Disposable.SafeDispose(ref mBackgrounds);
		}

		public virtual void DoneGfx()
		{
			// Teardown runs from content to infrastructure. HUD meshes, backgrounds, the root
			// entity, render targets, effects and visuals go first, then the named viewports, and
			// finally each render action is reset before being deregistered from Gfx.
			Gfx.Inst.AfterLayerUpdate -= OnAfterLayerUpdate;
			Gfx.Inst.FxManager.Reset();

			DisposeHud();
			DisposeBackgrounds();

			// The root entity is unlinked from the entity root before it is disposed.
			if (mRootEntity != null) {
				mRootEntity.Unlink();
			}

			Disposable.SafeDispose(ref mRootEntity);

			ReleaseUiFxRTs();
			DoneRenderTargetRendering();

			Disposable.SafeDispose(ref mVolumeShadow);
			DisposePostprocessing();
			CleanupGenericVisuals ();
			Disposable.SafeDispose(ref mVisualTest);
			
			RemoveViewport(ref mViewportHudNeg1);
			RemoveViewport(ref mViewportHud);
			RemoveViewport(ref mViewportTopOverlay);
			RemoveViewport(ref mViewportOverlay);
			RemoveViewport(ref mViewportOverlay1);
			RemoveViewport(ref mViewportBackgroundPlanet);
			RemoveViewport(ref mViewportBackgroundPlanetNeg1);
			RemoveViewport(ref mViewportBackgroundPlanetPos1Add);
			RemoveViewport(ref mViewportUiFx);
			RemoveViewport(ref mViewportUiFxAdd);
			RemoveViewport(ref mBackViewportUiFxAdd);
			RemoveViewport(ref mBackViewportUiFx);
			RemoveViewport(ref mBackViewportUiFx0);
			RemoveViewport(ref mViewportForeground);

			mGameRenderAction.Reset();
			mBackgroundPlanetRenderAction.Reset();
			mBackgroundRenderAction.Reset();

			mHudRenderAction.Reset();
			mUiFxRenderAction.Reset();
			mBackUiFxRenderAction.Reset();

			mDebugRenderAction.Reset();
			mForegroundRenderAction.Reset();

			Gfx.Inst.DeRegisterRenderAction(mGameRenderAction);
			Gfx.Inst.DeRegisterRenderAction(mBackgroundRenderAction);
			Gfx.Inst.DeRegisterRenderAction(mBackgroundPlanetRenderAction);
			Gfx.Inst.DeRegisterRenderAction(mHudRenderAction);
			Gfx.Inst.DeRegisterRenderAction(mUiFxRenderAction);
			Gfx.Inst.DeRegisterRenderAction(mDebugRenderAction);
			Gfx.Inst.DeRegisterRenderAction(mBackUiFxRenderAction);
			Gfx.Inst.DeRegisterRenderAction(mForegroundRenderAction);
		}

		protected void CreateHuds()
		{
			CommonViewParams viewParams = CommonViewParams();
			CommonViewParams.HudParams hudParams = viewParams.HUD;
			// During combat, a GameViewParams view switches to its combat HUD set. A null HUD set
			// creates no meshes, but the refresh flag and HudReady still run.
			if (RootView.Inst.IsCombat() && viewParams is GameViewParams) {
				hudParams = (viewParams as GameViewParams).HUDCombat;
			}
			if (hudParams != null) {
				for (int i = 0; i < hudParams.Huds.Count; i++) {
					CreateHudMesh(hudParams.Huds[i]);
				}
			}
			// Makes sure the next UpdateHudMeshes runs once even on low-end tablets, where updates
			// are otherwise skipped.
			ForceRefreshHud = true;
			RootView.Inst.HudReady();
		}

		public Transform GetBoneFromHud(string hudName, string bone)
		{
			if (mHudMeshes != null) {
				for (int i = 0; i < mHudMeshes.Count; i++) {
					// The first HUD mesh with a matching name wins. Null is returned if no mesh
					// matches or the bone lookup finds nothing.
					if (mHudMeshes [i].Name == hudName) {
						return mHudMeshes [i].GetBoneByName(bone);
					}
				}
			}
			return null;
		}

		public void CreateHudMesh(CommonViewParams.SingleHudParams hudMeshParam)
		{
			if (hudMeshParam != null) {
				HudMesh hudMesh = HudMesh.Create(hudMeshParam);
				// A null parameter or a failed create adds nothing. A mesh with no root is tracked
				// and updated but never added to a viewport.
				if (hudMesh == null) {
					return;
				}
				mHudMeshes.Add(hudMesh);

				if(hudMesh != null && hudMesh.Root != null) {
					// The viewport is looked up by name on Gfx, so it must already exist, for
					// example one of those created in InitGfx or InitPostGfx.
					GfxViewport viewport = Gfx.Inst.GetViewport(hudMeshParam.ViewportName);
					viewport.AddUnityMesh(hudMesh.Root, true, true);
				}
			}
		}

		private bool ForceRefreshHud;
		private void UpdateHudMeshes(float dt)
		{
			GfxQualitySettings.Platform platform = Gfx.Inst.QualitySettings.CurrentPlatform;
			// Only a GameView on TabletLow throttles updates. There, meshes update only on the
			// frame after CreateHuds; every other view and platform updates them every frame.
			bool hudRefreshRequired = this is GameView;
			bool hudReducetHudUpdateFrequency = true;
			if (hudRefreshRequired && platform == GfxQualitySettings.Platform.TabletLow) {
				hudReducetHudUpdateFrequency = ForceRefreshHud;
			}
			// The flag is consumed on every call, so a forced refresh applies to one frame only.
			ForceRefreshHud = false;
			for (int i = 0; i < mHudMeshes.Count; i ++) {
				if (hudReducetHudUpdateFrequency) {
					mHudMeshes [i].Update(dt);
				}
			}
		}

		private void DisposeHud()
		{
			for (int i = 0; i < mHudMeshes.Count; i ++) {
				mHudMeshes [i].Dispose();
			}
			// Toast entries are dropped from the list without being disposed here.
			mHudMeshes.Clear ();
			mToastMeshes.Clear ();

		}

		public virtual void InitCameraPosition(UnityEngine.Transform cameraTransform) {
			UnityEngine.Vector3 pos = cameraTransform.position;
			// Only x and y are reset to the origin; the camera keeps its z distance.
			pos.x = 0.0f;
			pos.y = 0.0f;
			cameraTransform.position = pos;
		}

		public virtual void SetScrollPos(ref float x, ref float y, UnityEngine.Transform cameraTransform)
		{
			UnityEngine.Vector3 pos = cameraTransform.position;

			Rect bounds = Controller.Bounds;
			// Both coordinates are clamped to the controller bounds and written back through the
			// ref parameters. With bounds 0..1000 on x, an x of 1200 becomes 1000.
			x = MathUtils.Clamp(x, bounds.xMin, bounds.xMax);
			y = MathUtils.Clamp(y, bounds.yMin, bounds.yMax);

			pos.x = x;
			pos.y = y;
			cameraTransform.position = pos;
		}

		public virtual void GameToScrollPos(Vector2 pos, ref Vector2 outPos)
		{
			// The base mapping is the identity. Subclasses with other coordinate spaces override
			// this and the display-position pair below.
			outPos.x = pos.x;
			outPos.y = pos.y;
		}

		public virtual void ToDisplayPos(float x, float y, out float displayX, out float displayY) 
		{
			displayX = x;
			displayY = y;
		}

		public virtual void FromDisplayPos(float x, float y, float screenX, float screenY, out float gameX, out float gameY) 
		{
			gameX = x;
			gameY = y;
		}

		public virtual Vector2 CalculateClosestVector(Vector2 v1, Vector2 v2) {
			// The base returns the plain difference v1 - v2.
			return new Vector2(v1.x - v2.x, v1.y - v2.y);
		}

		public virtual void ScreenToGamePos(float x, float y, UnityEngine.Camera camera, out float gameX, out float gameY)
		{
			// Converts the screen point at depth 0 into world space, then passes it through
			// FromDisplayPos, which returns it unchanged in this base.
			UnityEngine.Vector3 pos = camera.ScreenToWorldPoint(new UnityEngine.Vector3(x, y, 0.0f));
			FromDisplayPos(pos.x, pos.y, x, y, out gameX, out gameY);
		}

		public virtual void OnContextMenuClick(ObjectController controller, ContextMenuController.ContextButton type)
		{
		}

		public virtual bool OnSystemAction(int action)
		{				
			// Only the go-back action is handled here; every other action returns false.
			if (IsGoBackCommand(action))
			{
				return GoBack(action);
			}

			return false;
		}

		public virtual bool OnEmptySpaceAction(int action)
		{
			// This check is true for any view that is not a CombatView. Combat views therefore
			// never get fleet-tab or context-menu shortcuts from empty-space input.
			if (!((this as CombatView) is CombatView))
			{
				if (IsSelectFleetTab(action))
				{
					// The tab index comes from the last number key the InputManager recorded, not
					// from the action itself.
					return SelectFleetTab(InputManager.Inst.LastNumKey);
				}

				if (IsContextMenuTrigger(action))
				{
					return ContextMenuKeyboardTrigger(action);
				}
			}

			return false;
		}

		public virtual bool OnLockRemoved()
		{
			return true;
		}

		public void PlayProcessStartSound(String name)
		{
			// Names not listed here play nothing. "conship" and "craft" share a sound, as do
			// "upgrade" and "concomp".
			if (name == "build")
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimodulebuild"));
			}
			else if (name == "research")
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uitechresearch"));
			}
			else if (name == "conship")
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uishipbuild"));
			}
			else if (name == "craft")
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uishipbuild"));
			}
			else if (name == "upgrade")
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimoduleupgrade"));
			}
			else if (name == "repair")
			{
				// Base repair audio plays only while the base view is current.
				PlayBaseRepairAudio();
			}
				else if (name == "repairfleet")
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uirepair"));
			}
			else if (name == "concomp")
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimoduleupgrade"));
			}
		}

		public void PlayProcessCompleteSound(String name)
		{
			// Both checks can run for one call. Each plays the completion sound only in the view
			// types it lists.
			if (name == "repair" && RootView.Inst.CurrentViewType == RootView.ViewType.Base)
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uirepaircomplete"));
			}

			if (name == "repairfleet")
			{
				if (RootView.Inst.CurrentViewType == RootView.ViewType.Base || RootView.Inst.CurrentViewType == RootView.ViewType.Planet || RootView.Inst.CurrentViewType == RootView.ViewType.Sector)
				{
					AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uirepaircomplete"));
				}
			}

		}

		private void PlayBaseRepairAudio()
		{
			if (RootView.Inst.CurrentViewType == RootView.ViewType.Base)
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uirepair"));
			}
		}

		public virtual void BookmarkObjectAt(Vector2 location) {}
		public virtual void BookmarkObject(Lib.Engine.Entity.Entity target) {}

		public virtual void ChatObjectAt(Vector2 location) {}

		private bool IsSelectFleetTab(int action)
		{
			// Both shortcut checks are false whenever shortcut keys are disabled on RootView.
			return (RootView.Inst.ShortcutKeysEnabled && (action == InputActionType.SelectFleetTab));
		}

		private bool SelectFleetTab(int index)
		{
			if (RootView.Inst.SelectFleetTab(index))
			{
				return true;
			}
			return false;
		}

		private bool IsContextMenuTrigger(int action)
		{
			return (RootView.Inst.ShortcutKeysEnabled && ((action == InputActionType.ContextMenuAttack) || (action == InputActionType.ContextMenuDefend) || (action == InputActionType.ContextMenuMergeFleets) || (action == InputActionType.ContextMenuPatrol) || (action == InputActionType.ContextMenuMove)));
		}

		private bool ContextMenuKeyboardTrigger(int action)
		{
			if (RootView.Inst.TriggerContextMenuFromKey(action))
			{
				return true;
			}
			return false;
		}

		private void OnSkipContextMenuDialogResult(GameObject obj)
		{
			// Only the OK button acts, and only while a trigger is still running; then the active
			// trigger is cancelled.
			var controller = RootView.Inst.BaseControl;
			var triggerSystem = controller != null ? controller.ScriptTriggerSystem : null;

			if (obj.name == GenericPopupDialogController.kOk && triggerSystem != null && triggerSystem.IsTriggerRunning) {
				triggerSystem.Cancel(triggerSystem.ActiveTrigger); 
			}
		}

		private bool IsGoBackCommand(int action)
		{
			return (action == InputActionType.GoBack);
		}

		/// <summary>
		/// Checks run in priority order and return at the first match: close the quit dialog,
		/// handle the tutorial, handle the combat tutorial, offer to cancel a base script trigger,
		/// close any fullscreen dialog, collapse the chat, and finally step back according to the
		/// current view type.
		/// </summary>
		private bool GoBack(int action)
		{
			// quit game dialog present , back button is used to close it
			if (RootView.Inst.IsQuitGameVisible())
			{
				UIManager.Inst.CloseCurrentVisibleFullscreenDialog();
				return true;
			}

			// back while in  tutorial , should show quit game dialog .
			if (RootView.Inst.TutorialState == RootView.TutorialStateType.Active)
			{
				RootView.Inst.SpawnQuitGamePopup((int)GenericPopupPriority.Popup_Mr, (int)GenericPopupSort.QuitFullScreen);
				return true;
			}

			// we are in a combat tutorial view
			var combatTutView = this as CombatTutorialView;
			if (combatTutView != null)
			{
				var dialog = UIManager.Inst.GetOpenDialogOfType<ScriptedPopupDialog>();
				// With no scripted dialog open, or one that cannot be dismissed, back offers to
				// quit; otherwise it closes that dialog.
				if (dialog == null || !dialog.IsDismissable)
				{
					RootView.Inst.SpawnQuitGamePopup((int)GenericPopupPriority.Popup_Mr, (int)GenericPopupSort.QuitFullScreen);
				}
				else
				{
					dialog.BackButtonClose();
				}
				return true;
			}

			// we are in a base script trigger
			var baseController = RootView.Inst.BaseControl;
			// The tag lookup keeps a second cancel prompt from being queued while the first one is
			// still open.
			if (baseController != null && baseController.ScriptTriggerSystem != null && baseController.ScriptTriggerSystem.IsTriggerRunning && 
				UIManager.Inst.GetDialogPackageWithTag(GameEventManager.Inst.GetGenericPopupTag("CANCEL_SCRIPTTRIGGER")) == null)
			{
				// Two buttons, OK and cancel. OnSkipContextMenuDialogResult only acts on the OK
				// id.
				GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2];

				buttons[0] = new GenericPopupDialogController.ButtonSetup();
				buttons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
				buttons[0].id = GenericPopupDialogController.kOk;
				buttons[0].label = "[/s.ok:U]";

				buttons[1] = new GenericPopupDialogController.ButtonSetup();
				buttons[1].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
				buttons[1].id = GenericPopupDialogController.kCancel;
				buttons[1].label = "[/s.contextbutton_cancel:U]";

				GameEventManager.Inst.AddPopupDialog("CANCEL_SCRIPTTRIGGER", "[/s.dialog_mr_title]", "[/s.dialog_tutSkip_message]", buttons, Lib.Core.Process.Call<UnityEngine.GameObject>.Make(OnSkipContextMenuDialogResult), true, true, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", (int)GenericPopupPriority.Popup_Mr, (int)GenericPopupSort.QuitFullScreen, string.Empty);
				return true;
			}

			// see if there is a visible dialog to be dismissed
			bool resut = UIManager.Inst.CloseCurrentVisibleFullscreenDialog();

			// Once a fullscreen dialog has been closed, nothing further happens for this back
			// press.
			if (!resut)
			{
				// is chat currently expanded? collapse it
				if (RootView.Inst.ChatController != null && RootView.Inst.ChatController.IsExpanded)
				{
					RootView.Inst.ChatController.OnExpandClick();
					return true;
				}

				// see if go back to a previous view is possible
				switch (RootView.Inst.CurrentViewType)
				{
				    case RootView.ViewType.Base:
					{
						// exit the game?
						RootView.Inst.SpawnQuitGamePopup((int)GenericPopupPriority.Popup_Mr, (int)GenericPopupSort.QuitFullScreen);
						return true;
					}
                    case RootView.ViewType.BaseCombat:
					{
						// Back from the base combat view offers to quit while the base is in
						// combat; otherwise it returns to the previous view.
						if (RootView.Inst.BaseInCombat)
						{
							RootView.Inst.SpawnQuitGamePopup((int)GenericPopupPriority.Popup_Mr, (int)GenericPopupSort.QuitFullScreen);
						}
						else
						{
							RootView.Inst.RequestPreviousView();
						}
						return true;
					}
					case RootView.ViewType.Planet:
					case RootView.ViewType.Sector:
					{
						RootView.Inst.RequestBaseView();
						return true;
					}
                    case RootView.ViewType.Combat:
                    case RootView.ViewType.CombatReplay:
                        {
							if(RootView.Inst.CombatControl != null)
							{
								// A fleet attack on the player's own base offers to quit rather
								// than leave the fight. Every other combat, and the case with no
								// combat controller, returns to the previous view.
								if (RootView.Inst.CombatControl.BattleType == CombatType.Fleet2Base && RootView.Inst.CombatControl.BaseOwner == Config.Inst.USER_ID_INT)
								{
									RootView.Inst.SpawnQuitGamePopup((int)GenericPopupPriority.Popup_Mr, (int)GenericPopupSort.QuitFullScreen);
								}
								else
								{
									RootView.Inst.RequestPreviousView();
								}
							}
							else
							{
								RootView.Inst.RequestPreviousView();
							}
                            return true;
                        }
				    default:
					{
						//do nothing.
						break;
					}
				}
			}

			// False only when no dialog closed, the chat was not expanded, and the view type has
			// no case above.
			return resut;
		}

		protected void DisposeEffects() {
			// Disposes every tracked UI effect through the fx manager and then empties the list.
			// An empty list skips the fx manager lookup.
			if(mUIEffects.Count == 0) {
				return;
			}
			FxManager fx = Gfx.Inst.FxManager;
			foreach (uint fxId in mUIEffects) {
				fx.DisposeFxObjectInternalId(fxId);
			}
			mUIEffects.Clear();
		}

		public Lib.Engine.Graphics.Fx.FxObject PlayUIEffect(string effect, GameObject obj)
		{
			// The object's position is projected from the UI camera into viewport space and back
			// out through the UI fx camera, so the effect appears where the object sits on screen.
			Vector3 pos = UICamera.currentCamera.WorldToViewportPoint(obj.transform.position);
			pos = mUiFxCamera.ViewportToWorldPoint(pos);
			
			uint id = Gfx.Inst.FxManager.CreateFxObjectInternal(effect, pos.x, pos.y, Lib.Engine.Graphics.Fx.FxObject.Flag.None);
			Lib.Engine.Graphics.Fx.FxObject retval = Gfx.Inst.FxManager.GetFxObjectInternalId(id);

			// The id is tracked only when the fx manager returns an object for it; otherwise the
			// caller gets null.
			if(retval != null) {
				mUIEffects.Add(id);
				return retval;
			}
			return null;
		}

		public Lib.Engine.Graphics.Fx.FxObject PlayUIEffect(string effect, UnityEngine.Vector2 screenPosition)
		{
			// The screen position is passed straight through as the effect's coordinates, without
			// any camera conversion.
			uint id = Gfx.Inst.FxManager.CreateFxObjectInternal(effect, screenPosition.x, screenPosition.y, Lib.Engine.Graphics.Fx.FxObject.Flag.None);
			Lib.Engine.Graphics.Fx.FxObject retval = Gfx.Inst.FxManager.GetFxObjectInternalId(id);

			if(retval != null) {
				mUIEffects.Add(id);
				return retval;
			}
			return null;
		}

		protected void UpdateUIEffects() {

			int len1 = mUIEffects.Count;

			// Drops ids whose effect object no longer exists. After RemoveAt, the index and length
			// both step back so the entry that shifted into the freed slot is not skipped.
			if(mUIEffects.Count > 0) {
				FxManager fx = Gfx.Inst.FxManager;
				for(int fxi = 0; fxi < len1; fxi++) {

					Lib.Engine.Graphics.Fx.FxObject obj = fx.GetFxObjectInternalId(mUIEffects[fxi]);

					if(obj == null) {
						mUIEffects.RemoveAt(fxi);
						fxi--;
						len1--;
						continue;
					}
				}
			}
		}

		public ToastController PlayToast(string toastId) {
			// Queues a simple toast through the UI manager. No ToastController is returned, so
			// callers always get null.
			UIManager.Inst.QueueSimpleToast("NewDebugToast", toastId, 10.0f);
			return null;
		}

	}
}
