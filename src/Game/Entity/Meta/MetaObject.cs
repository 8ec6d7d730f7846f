/*
 * Shows an object on the meta map that is driven by a MetaObjectController. It copies the
 * controller's position and constant data, and turns select and alt-select input into context-menu
 * and action targets on its MetaView. It draws a base display, optional name and timer texts, and
 * two lists of FxManager effects. Each GfxUpdate converts the position to display space and culls
 * against an enlarged frustum, then either renders the object and its children or, on the frame it
 * leaves view, hides effects and parks visuals far away. SetView must come before the first
 * GfxUpdate, because culling, sorting and text scaling read the view without a null check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Params;
using Lib.Engine.Audio;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Event;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Visual;
using Game.Descriptor;
using Lib.Engine.Entity;
using Lib.Engine.Graphics.Display3D;

namespace Game.Entity.Meta
{
	public class MetaObject : ControlledEntity
	{
		/// <summary>
		/// Optional name text built from the params' GameText in InitVisual; it is drawn at the
		/// render position plus mStaticVisualOffset.
		/// </summary>
		protected GfxDisplay mStaticVisual;
		protected Vector2 mStaticVisualOffset = Vector2.zero;
		/// <summary>
		/// Optional countdown text built from the params' TimerText; Render refreshes its string
		/// and colour every frame while it is a GfxText.
		/// </summary>
		protected GfxDisplay mTimerVisual;
		protected Vector2 mTimerVisualOffset = Vector2.zero;
		/// <summary>
		/// Default of 99999 acts as "not configured": Render only applies view text colours when
		/// this value is below 99990, which happens once params supply a smaller cut-off.
		/// </summary>
		public float StaticUrlZoomCutOff = 99999f;
		public bool StaticUrlTextScreenSize;
		
		protected float mDynamicFxScale = 1.0f;
		/// <summary>
		/// State effects, disposed and rebuilt from the params' FxPlacements on every state change.
		/// </summary>
		protected List<MetaFxInstance> mEffects = new List<MetaFxInstance> ();
		/// <summary>
		/// Effects added on demand (the selection effect and PlayEffect effects); they survive
		/// state changes and are removed by StopEffect, DisposeSelectionEffect or Dispose.
		/// </summary>
		protected List<MetaFxInstance> mSpecialEffects = new List<MetaFxInstance> ();
		/// <summary>
		/// Starts true so that the first GfxUpdate that finds the object outside the frustum runs
		/// the hide path.
		/// </summary>
		protected bool mInViewFrustum = true;


		protected MetaView mView;
		
		protected bool mEffectsHighlight = false;
		protected bool mEffectsHighlightChanged = false;
		
		protected bool mEffectsInLocalSpace = false;
		
		/// <summary>
		/// Extra width and height added to Area in the frustum test, set per controller type in
		/// InitController; zero for other types.
		/// </summary>
		protected float mCullAreaExtraWidth  = 0.0f;
		protected float mCullAreaExtraHeight = 0.0f;
		
		public bool DontWaitForVisualLoading = false;
		
		/// <summary>
		/// Position in the parent's space from the last GfxUpdate; used instead of display
		/// coordinates when effects are in local space.
		/// </summary>
		protected float mLocalPosX = 0.0f;
		protected float mLocalPosY = 0.0f;

		private static Logger log = Log.GetLoggerForClass (typeof(MetaObject));

        protected static string mSelectedEffectUrl = "fxsystem/hud/meta_asteroid_01";

        /// <summary>
        /// Timer text colours: normal above 60 seconds or with no timer, mid at 31 to 60 seconds,
        /// low at 30 seconds or less.
        /// </summary>
        private static Color ColorTimerNormal = Color32Utils.ToColor32 ("0x676767");
        private static Color ColorTimerMid = Color32Utils.ToColor32 ("0xA7A7A7");
        private static Color ColorTimerLow = Color32Utils.ToColor32 ("0xFFFFFF");

        /// <summary>
        /// Cache key for mTimerDisplayString, so the time string is only reformatted when
        /// RemainingTime changes. It starts at 0, so a first value of exactly 0 keeps the empty
        /// string.
        /// </summary>
        private float mPreviousTimerDisplayValue = 0.0f;
        private string mTimerDisplayString = string.Empty;

        public Vector2 RenderPos = Vector2.zero;
        protected bool IsDesktopPlatform = false;

        /// <summary>
        /// Controller rotation in degrees, or 0 when the controller is not a MetaObjectController;
        /// UpdateEffects derives effect directions from it.
        /// </summary>
        protected float DisplayRotation
        {
            get { return GetMetaObjectController != null ? GetMetaObjectController.DisplayRotation : 0.0f; }
        }

        /// <summary>
        /// When false, UpdateEffects keeps every effect zero-intensity and out of frustum;
        /// subclasses override this.
        /// </summary>
        public virtual bool IsSectorObjectVisible
        {
            get { return true; }  
        }

		public MetaObjectController GetMetaObjectController
		{
			get { return mController as MetaObjectController; }	
		}

        protected virtual string SelectedEffectUrl
        {
            get { return mSelectedEffectUrl; }
        }

		public override void Init()
		{
			base.Init();

            IsDesktopPlatform = Gfx.Inst.QualitySettings.IsAnyDesktopPlatform();
		}

		public void SetView(MetaView view)
		{
			mView = view;
		}
		
		/// <summary>
		/// Releases the text visuals and every effect id held in both lists with FxManager before
		/// dropping the view and handing over to the base class.
		/// </summary>
		public override void Dispose()
		{
			Disposable.SafeDispose(ref mStaticVisual);
			Disposable.SafeDispose(ref mTimerVisual);
			DisposeAllEffects(mEffects);
			DisposeAllEffects(mSpecialEffects);

			mView = null;
			base.Dispose();
		}
		
		public override bool HasDisplay
		{
			get
			{
				// Reports a display as present while the visual is still loading, so callers that
				// wait for HasDisplay go on without it.
				if (DontWaitForVisualLoading)
					return true;
				
				return base.HasDisplay;	
			}
		}
		
		public override void InitController(ObjectController controller)
		{
			base.InitController(controller);
			
			// Widens the cull area per controller type so that large or offset visuals are not
			// culled while partly on screen. The checks run in order and only the first matching
			// type applies.
			if (controller is MetaFleetController)
			{
				mCullAreaExtraWidth = 600.0f;
				mCullAreaExtraHeight = 100.0f;
			}
			else if (controller is PlanetAsteroidController)
			{
				mCullAreaExtraWidth = 100.0f;
				mCullAreaExtraHeight = 60.0f;
			}
			else if (controller is PlanetBaseController)
			{
				mCullAreaExtraWidth = 2000.0f;
				mCullAreaExtraHeight = 2000.0f;
			}
		}
		
		protected override void UpdateController()
		{
			// Pushes the controller's current position and, if already loaded, its constant data
			// right away; later changes arrive through the events subscribed in
			// RegisterForControllerEvents.
			base.UpdateController();
			
			var metaObj = GetMetaObjectController;
			
			if (metaObj != null)
			{
				OnControllerPosChanged(metaObj.Pos);
				
				if (metaObj.ConstVarsLoaded)
					OnConstDataLoaded(metaObj);
			}
		}
		
		public override void Select()
		{
            // Adds the selection effect to mSpecialEffects before the base selection logic runs;
            // Deselect removes only the special effects marked as selection effects.
            LoadCustomEffect(SelectedEffectUrl);
			base.Select();
		}
		
		public override void Deselect()
		{
            RemoveSelectionEffect();
			base.Deselect();
		}
		
		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();
			
			var metaObj = GetMetaObjectController;
			
			if (metaObj != null)
			{
				// These handlers must be removed in ClearControllerEvents with the same
				// controller, or the controller keeps calling this entity.
				metaObj.OnPosChanged += OnControllerPosChanged;
				metaObj.OnConstVarsLoaded += OnConstDataLoaded;
			}
		}
		
		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();
			
			var metaObj = GetMetaObjectController;
			
			if (metaObj != null)
			{
				metaObj.OnPosChanged -= OnControllerPosChanged;
				metaObj.OnConstVarsLoaded -= OnConstDataLoaded;
			}
		}
		
		public virtual void OnMessageForViewReceived(ObjectController.MessageForView message, ObjectController obj)
		{
			
		}

		public override bool OnInputChanged(int action)
		{
			// Input is ignored while no view is current.
			if (RootView.Inst.CurrentView == null)
				return false;

			return Input(action);
		}

		public bool Input(int action)
		{
			// Select is checked before AltSelect; an action matching neither is not consumed.
			if (IsMetaObjectSelect(action))
			{
				return MetaObjectSelect();
			}
			else if (IsMetaObjectAltSelect(action))
			{
				return MetaObjectAltSelect();
			}

			return false;
		}

		private bool IsMetaObjectSelect(int action)
		{
			// A select counts only when the pointer has not moved far enough to be a drag, so
			// panning the map does not select objects.
			return action == (int)InputManager.GameInputAction.Select && !InputManager.Inst.IsValidDragDistance();
		}

		public virtual bool MetaObjectSelect()
		{
			var metaObjectController = GetMetaObjectController;

			// Planet bases are selected without the generic select sound.
			if (metaObjectController != null && !(metaObjectController is PlanetBaseController))
			{
				AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiselectobject"));
			}

			InputManager.Inst.LastProcessedAction = "MetaObjectSelect";

			// The context menu and the subclass PlaySelectAudio hook only run when the view
			// accepts this object as the new target. The method returns true either way, so the
			// input is always treated as handled.
			if (mView != null && mView.OnNewContextMenuTarget(this))
			{
				RootView.Inst.SetContextMenuController(GetMetaObjectController);
				PlaySelectAudio();
			}

			return true;
		}

		private bool IsMetaObjectAltSelect(int action)
		{
			return action == (int)InputManager.GameInputAction.AltSelect;
		}

		public virtual bool MetaObjectAltSelect()
		{
			InputManager.Inst.LastProcessedAction = "DefaultMetaObjectSelect";

			// Alt-select only does something while a fleet is selected and available for
			// interaction. Then this object becomes the context-menu target and, if accepted, the
			// action target for that fleet.
			if (mView != null && FleetManager.Inst.CurrentSelectedFleet != null)
			{
				if (FleetManager.Inst.CurrentSelectedFleet.IsAvailableForInteraction())
				{
					if (mView.OnNewContextMenuTarget(this))
					{
						mView.OnActionNodeTarget(this);
					}
				}
			}

			return true;
		}

		protected virtual void PlaySelectAudio()
		{

		}

		public void FollowObject(float time = 0.8f)
		{
			// Scrolls to the object over the given time, then makes the camera keep following it;
			// nothing happens without a view or scroll camera.
			if (mView != null && mView.ScrollCamera != null)
			{
				mView.ScrollToMetaObject(this, time);
				mView.ScrollCamera.FollowTarget = this;
			}
		}

		/// <summary>
		/// Looks up the sound by bank name only on the first call and stores it through the ref
		/// parameter, so later calls reuse the caller's cached params. If the lookup returns null,
		/// nothing plays.
		/// </summary>
		protected void PlaySoundAtPosition(Vector2 pos, ref SoundInitParams param, string soundBank, IAudioPropertyProvider provider = null)
		{
			if (param == null)
				param = AudioEngine.Inst.GetSoundFromBankName(soundBank, provider);

			if (param != null)
			{
				param.SetPos(pos.ToVector3 ());
				AudioEngine.Inst.Play(param);
			}
		}
		
		protected virtual void OnConstDataLoaded(MetaObjectController metaObj)
		{
			// Only checks that the callback belongs to the current controller; subclasses override
			// this to read constant data.
			DebugUtils.Assert(metaObj == GetMetaObjectController, "OnConstDataLoaded called but metaObj is not this meta object controller");
		}
		
		protected virtual void OnControllerPosChanged(Vector2 obj)
		{
			Pos = obj;
		}

		public override bool OnEnter()
		{
			return false;
		}

		public override bool OnLeave()
		{
			return false;
		}

		protected override void OnStateChanged(string label)
		{
			// State effects are fully rebuilt: old ids are released, then placements for the new
			// state and the "default" state are created.
			DisposeAllEffects(mEffects);

            MetaObjectParams mobjParams = mParams as MetaObjectParams;

            if (mobjParams != null)
            {
                EffectsCreateForState(label, mobjParams.FxPlacements, mEffects);
                // Marks that the state effects changed; RenderFx clears the flag after the next
                // update of mEffects.
                mEffectsHighlightChanged = true;
            }
			
			base.OnStateChanged(label);

			// Forces the frustum flag true so the next GfxUpdate re-evaluates visibility for the
			// new visuals.
			VisualChanged();
		}

		public override void UpdateState()
		{
			base.UpdateState();

			// Passes the state update on to every child as a Visual.
			mChildren.ForEach((x) => (x as Lib.Engine.Entity.Visual).UpdateState());
		}

		protected void SetupLocalEffectsInSectorView()
		{
			// Only in a SectorView are effects placed in the parent's local space instead of
			// display space.
			if (mView is SectorView)
				mEffectsInLocalSpace = true;
		}

		public void VisualChanged()
		{
			// Setting the flag true means that, if the next frustum test fails, GfxUpdate sees a
			// visible-to-hidden transition and hides the new visuals and effects.
			mInViewFrustum = true;
		}
		
		protected override void SetDisplay3D(GfxDisplay3D disp)
		{
			base.SetDisplay3D(disp);
			
			VisualChanged();
		}
		
		public override void DrawDebugBoundingBoxEntity()
		{
			Lib.Engine.Entity.Layer layer = this.GetLayer();

			if (layer != null && RootView.Inst.CurrentView != null && mCurrentDisplay != null) 
			{
				Rect visualArea = this.Area;

				// The area is re-anchored on the display's actual position minus the hot spot, and
				// drawn one pixel larger on every side so it stays visible around the visual.
				visualArea.x = mCurrentDisplay.PosX - HotSpot.x;
				visualArea.y = mCurrentDisplay.PosY - HotSpot.y;

				layer.RenderAction.Debug.AddBox2D(visualArea.x - 1, visualArea.y - 1, visualArea.width + 2, visualArea.height + 2, Color32Utils.Yellow);

				if (Parent != null)
				{
					Rect parentArea = Parent.AbsArea;
					Vector2 visualCenter = visualArea.GetCenter();
					Vector2 parentCenter = parentArea.GetCenter();

					// Links the entity's box centre to its parent's centre.
					layer.RenderAction.Debug.AddLine2D(visualCenter.x, visualCenter.y, parentCenter.x, parentCenter.y, Color32Utils.DarkRed);
				}
			}
		}

		public virtual void AudioPositionUpdate(float x, float y)
		{
			// Stores the render position; subclasses override this to position sounds.
			RenderPos.x = x;
			RenderPos.y = y;
		}

		protected virtual bool IsInViewFrustum(float x, float y)
		{
			// Uses Area grown by the per-type extra size from InitController, so the object stays
			// "visible" while its larger effects or labels could still reach the screen.
			return mView.mGameRenderAction.ViewFrustum.IsAreaVisible(x, y, Area.width + mCullAreaExtraWidth, Area.height + mCullAreaExtraHeight);
		}

		public override void GfxUpdate(float posX, float posY)
		{
			// Local position is the parent's offset plus this entity's Pos; it is then converted
			// to display coordinates of the current view.
			mLocalPosX = posX + Pos.x;
			mLocalPosY = posY + Pos.y;
			
			float viewPosX, viewPosY;
			RootView.Inst.CurrentView.ToDisplayPos(mLocalPosX, mLocalPosY, out viewPosX, out viewPosY);
			
			// Sound follows display coordinates, or local coordinates when effects use local
			// space, so both stay in the same space.
			if (!mEffectsInLocalSpace)
				AudioPositionUpdate(viewPosX, viewPosY);
			else
				AudioPositionUpdate(mLocalPosX, mLocalPosY);
			
			bool was = mInViewFrustum;
			
			mInViewFrustum = this.IsInViewFrustum(viewPosX, viewPosY);

			if ((Gfx.Inst.DebugRendering & Gfx.DebugRender.BoundingBoxEntity) != 0)
				mView.mGameRenderAction.Debug.AddBox2D(viewPosX - Area.width * 0.5f, viewPosY - Area.height * 0.5f, Area.width, Area.height, mInViewFrustum ? Color32Utils.DeepPink : Color32Utils.Pink);

			// The hide work runs only on the frame the object leaves the frustum, not on every
			// hidden frame. Children get the far position so their own frustum tests fail and they
			// hide too.
			if (was && !mInViewFrustum)
			{
				HideEffects(mEffects);
				HideEffects(mSpecialEffects);
				HideVisuals();

				int count = mChildren.Count;
				
				for (int j = 0; j < count; ++j)
					mChildren[j].GfxUpdate(999999f, 99999f);
			}
					
			// Children are updated with this object's display position as their parent offset; the
			// static text is queued for overlay sorting after rendering.
			if (mInViewFrustum)
			{
				Render(viewPosX, viewPosY);

				int count = mChildren.Count;
				
				for (int j = 0; j < count; ++j)
					mChildren[j].GfxUpdate(viewPosX, viewPosY);

                SortStaticVisual();
			}
		}
		
		protected virtual void HideVisuals()
		{
			// Each visual is moved to the fixed far coordinates instead of being destroyed, so it
			// can be reused when the object comes back into view.
			if (mCurrentDisplay != null)
				mCurrentDisplay.SetPosition(999999f, 99999f);
			
			if (mCurrentDisplay3D != null)
				mCurrentDisplay3D.SetTransform(new Vector3(999999f, 99999f, 0.0f), Vector3.zero, Quaternion.identity);
			
			if (mStaticVisual != null)
				mStaticVisual.SetPosition(999999f, 99999f);

			if (mTimerVisual != null)
				mTimerVisual.SetPosition(999999f, 99999f);
		}

        protected void SortStaticVisual()
        {
            // Adds the static text to the view's overlay sorter at dynamic priority each visible
            // frame; without a sorter it is not queued.
            if (mStaticVisual != null && mView.GetDisplayOverlaySorter() != null)
                mView.GetDisplayOverlaySorter().AddDisplay(DisplayOverlaySorter.Priority.Dynamic, mStaticVisual);
        }
		
		public override void Render(float posX, float posY)
		{
			base.Render(posX, posY);

            if (mStaticVisual != null)
            {
                mStaticVisual.SetPosition(posX + mStaticVisualOffset.x, posY + mStaticVisualOffset.y);

                if (StaticUrlTextScreenSize)
                    mStaticVisual.SetScale(mView.ConstantScreenSizeTextMultiplier);

                // View text colours and alpha only apply once a cut-off below the default has been
                // loaded from params.
                if (StaticUrlZoomCutOff < 99990f)
                    mStaticVisual.Color = mView.AsteroidLevelTextColor;

                // On the web device type, the first text element of a planet base's label
                // container gets its alpha from a parametric fade curve.
                if (Gfx.Inst.QualitySettings.CurrentDevice == com.belvora.net.proto.DeviceTypes.WEB
                    && GetMetaObjectController is PlanetBaseController
                    && mStaticVisual is GfxContainer)
                {
                    GfxContainer container = mStaticVisual as GfxContainer;

                    if (container.Elements.Count > 0 && container.Elements[0] is GfxText)
                    {
                        GfxText name = container.Elements[0] as GfxText;
                        name.AlphaOverrideIndex = 2;
                        name.AlphaOverride = Gfx.Inst.ParametricCurves.Get(ParametricCurvesParams.CurveName.BaseNameTextFade).Byte;
                    }
                }
            }
				
			if (mTimerVisual != null)
            {
				mTimerVisual.SetPosition(posX + mTimerVisualOffset.x, posY + mTimerVisualOffset.y);

                if (mTimerVisual is GfxText)
                {
                    float remainingTime = GetMetaObjectController.RemainingTime;

                    // A RemainingTime of -1 means no timer: the text is empty and the colour stays
                    // normal. For example 45 gives the mid colour, 30 gives the low colour and 61
                    // the normal one.
                    if (mPreviousTimerDisplayValue != remainingTime)
                    {
                        mTimerDisplayString = remainingTime == -1 ? string.Empty : StringUtil.FormatFleetTimeStr(remainingTime);
                        mPreviousTimerDisplayValue = remainingTime;
                    }

                    GfxText text = mTimerVisual as GfxText;
                    text.SetText(mTimerDisplayString);

                    Color32 color = ColorTimerNormal;

                    if (remainingTime != -1)
                    {
                        float remainingSecondsTotal = remainingTime;

                        if (remainingSecondsTotal <= 30)
                            color = ColorTimerLow;
                        else if (remainingSecondsTotal <= 60)
                            color = ColorTimerMid;
                    }

                    // Only the alpha is taken from the view's fleet text colour; the RGB still
                    // encodes how much time is left.
                    if (StaticUrlZoomCutOff < 99990f)
                        color.a = mView.FleetTextColor.a;

                    text.Color = color;

                    // The timer text is scaled by the camera zoom multiplier.
                    if (StaticUrlTextScreenSize)
                        mTimerVisual.SetScale(mView.ScrollCamera.CurrentZoomSizeMultiplier);
                }
            }

            // Effects are only updated while the frustum test passed, so hidden effects keep the
            // zero intensity set by HideEffects.
            if (mInViewFrustum)
            {
                RenderFx(posX, posY);
            }
		}

        protected void RenderFx(float posX, float posY, float textOffsetX = 0, float textOffsetY = 0)
        {
            float effPosX = posX;
            float effPosY = posY;

            // In local space, effects get the local position while the display position is still
            // passed on as the default for placements that override local space.
            if (mEffectsInLocalSpace)
            {
                effPosX = mLocalPosX;
                effPosY = mLocalPosY;
            }

            UpdateEffects(effPosX, effPosY, mEffects, posX, posY, textOffsetX, textOffsetY);
            mEffectsHighlightChanged = false;
            // Special effects use the same positions but are not affected by the highlight flag.
            UpdateEffects(effPosX, effPosY, mSpecialEffects, posX, posY, textOffsetX, textOffsetY);
        }
		
		protected virtual void HideEffects(List<MetaFxInstance> collection)
		{
			FxManager fxm = Gfx.Inst.FxManager;
			int count = collection.Count;

			for (int j = 0; j < count; ++j)
			{
				// Ids whose fx object no longer exists are skipped here; UpdateEffects removes
				// them from the list later.
				FxObject fx = fxm.GetFxObjectInternalId (collection[j].Id);
				
				if (fx != null)
				{
					fx.InViewFrustum = false;
					fx.Intensity = 0.0f;
				}
			}
		}

		protected virtual void UpdateEffects(float posX, float posY, List<MetaFxInstance> collection, float defaultPosX, float defaultPosY, float textOffsetX, float textOffsetY)
		{
			int count = collection.Count;

			if (collection.Count > 0)
			{
				// Default direction is the rotation turned back a quarter turn. For example 90
				// degrees gives (1, 0), and 0 degrees gives about (0, -1), which is up in screen
				// space.
				float angleDeg = DisplayRotation;
				float angleRad = (angleDeg - 90.0f) * Mathf.Deg2Rad;
				float dirX = Mathf.Cos(angleRad);
				float dirY = Mathf.Sin(angleRad);
				
				// For fleets, a point one unit away along the rotated direction is projected into
				// display space. The display-space offset is turned a quarter turn back and scaled
				// by 0.0001, so the direction follows the view's projection.
				if (this is MetaFleet)
				{
					Vector2 targetPos = Vector2.zero;
					mView.ToDisplayPos(Pos.x - dirY, Pos.y + dirX, out targetPos.x, out targetPos.y);
					dirX = (targetPos.y - posY) * 0.0001f;
					dirY = -(targetPos.x - posX) * 0.0001f;
				}
	
				var fxm = Gfx.Inst.FxManager;
				
				for (int i = 0; i < count; ++i)
				{
					MetaFxInstance instance = collection[i];
					FxPlacementDescr placement = instance.FxPlacement;
					FxPlacementParams placementParams = instance.FxPlacementParams;

					FxObject fx = fxm.GetFxObjectInternalId(instance.Id);
					
					// An instance whose fx object is gone is removed, and i and count are
					// decremented so the element that moved into slot i is still visited.
					if (fx != null)
					{
						fx.InViewFrustum = true;

                        if (IsSectorObjectVisible)
                        {
                            float fxPosX = posX;
                            float fxPosY = posY;

							// FxPlacementParams take precedence over FxPlacementDescr. Each can
							// anchor the effect at the default (display) position or at the text
							// offset before adding its own offset and scale, and DynamicScale
							// multiplies intensity by mDynamicFxScale.
							if(placementParams != null)
							{
	                            if (placementParams.OverrideLocalSpaceFX)
	                            {
	                                fxPosX = defaultPosX;
	                                fxPosY = defaultPosY;
	                            }
	                            else if (placementParams.UtilisePlanetTextOffset)
	                            {
	                                fxPosX = textOffsetX;
	                                fxPosY = textOffsetY;
	                            }

	                            fx.PosX = fxPosX + placementParams.Offset.x;
	                            fx.PosY = fxPosY + placementParams.Offset.y;
	                            fx.Intensity = placementParams.Scale;

	                            if (placementParams.DynamicScale)
	                                fx.Intensity *= mDynamicFxScale;
							}
							else if(placement != null)
							{
								if (placement.OverrideLocalSpaceFX)
                                {
                                    fxPosX = defaultPosX;
                                    fxPosY = defaultPosY;
                                }
                                else if (placement.UtilisePlanetTextOffset)
                                {
                                    fxPosX = textOffsetX;
                                    fxPosY = textOffsetY;
                                }

								fx.PosX = fxPosX + placement.OffsetX;
								fx.PosY = fxPosY + placement.OffsetY;
								fx.Intensity = placement.Scale;

                                if (placement.DynamicScale)
                                    fx.Intensity *= mDynamicFxScale;
							}
							else
							{
								// Instances with no placement, such as the selection effect, sit
								// exactly on the object at full intensity.
								fx.PosX = posX;
								fx.PosY = posY;
								fx.Intensity = 1.0f;
							}
	
	                        // Effects pinned upward point straight up and encode the rotation in
	                        // the sequencer time instead. The rotation plus a quarter turn is
	                        // wrapped into 0 to 2π and mapped onto 0 to 66; for example 0 degrees
	                        // gives a quarter turn and a time of 16.5.
	                        if (instance.DirectionAlwaysUp)
	                        {
	                            fx.DirX = 0.0f;
	                            fx.DirY = -1.0f;

	                            angleRad = (angleDeg + 90.0f) * Mathf.Deg2Rad;

	                            if (angleRad < 0.0f)
	                                angleRad += Mathf.PI * 2.0f;

	                            if (angleRad > Mathf.PI * 2.0f)
	                                angleRad -= Mathf.PI * 2.0f;

	                            fx.SequencerTime = (angleRad / (Mathf.PI * 2.0f)) * 66.0f;
	                        }
	                        else if (placement != null && placement.AngleSet)
	                        {
	                            fx.DirX = placement.DirX;
	                            fx.DirY = placement.DirY;
	                        }
	                        else if (placementParams != null && placementParams.AngleSet)
	                        {
	                            fx.DirX = placementParams.DirX;
	                            fx.DirY = placementParams.DirY;
	                        }
	                        else if (placement == null && placementParams == null)
	                        {
	                            fx.DirX = 0.0f;
                            	fx.DirY = -1.0f;
	                        }
							else
	                        {
	                            fx.DirX = dirX;
	                            fx.DirY = dirY;
	                        }
                        }
                        else
                        {
                            fx.InViewFrustum = false;
                            fx.Intensity = 0.0f;
                        }
					}
					else
					{
						collection.RemoveAt(i);
						
						--i;
						--count;
					}
				}
			}
		}
		
		public void EffectsCreateForState(string stateName, FxPlacementParams[] placements, List<MetaFxInstance> collection)
		{
			// Hidden entities create no effects. Placements are skipped when they name a different
			// skin or a view flag other than Both or the current view type.
			if (IsHidden == false && placements != null)
			{
				var fxm = Gfx.Inst.FxManager;
                FxPlacementParams.ViewFlag view = (mView is SectorView) ? FxPlacementParams.ViewFlag.Sector : FxPlacementParams.ViewFlag.Local;

                foreach (var placement in placements)
				{
                    bool defaultState = placement.State == "default";

                    if (!System.String.IsNullOrEmpty(placement.Skin) && placement.Skin != base.Skin)
                        continue;

                    if (placement.DisplayInView != FxPlacementParams.ViewFlag.Both && placement.DisplayInView != view)
                        continue;
					
					// Placements for the "default" state are created for every state in addition
					// to those matching stateName.
					if (defaultState || placement.State == stateName)
					{
						uint id = fxm.CreateFxObjectInternal(placement.Fx, placement.Offset.x, placement.Offset.y, FxObject.Flag.None);
							
						// FxManager returns 0 when creation fails; failed placements are dropped
						// without an entry.
						if (id != 0) // Success
						{
							collection.Add(new MetaFxInstance(id, placement, false, false));
							VisualChanged();
						}
					}
				}
			}
		}
		
		public void EffectsCreateForState(string stateName, FxPlacementDescr[] placements, List<MetaFxInstance> collection)
		{
			if (IsHidden == false && placements != null)
			{
				var fxm = Gfx.Inst.FxManager;
				
				foreach (var placement in placements)
				{
					// Same rules as the FxPlacementParams overload, without the skin and view
					// filters.
					bool defaultState = placement.State == "default";
					
					if (defaultState || placement.State == stateName)
					{
						uint id = fxm.CreateFxObjectInternal(placement.Fx, placement.OffsetX, placement.OffsetY, FxObject.Flag.None);
							
						if (id != 0) // Success
						{
							collection.Add(new MetaFxInstance(id, placement, false, false));
							VisualChanged();
						}
					}
				}
			}
		}

        protected void LoadCustomEffect(string effectsURL)
        {
            // A disposed entity adds no effect, so Select after Dispose leaves nothing to clean
            // up.
            if(IsDisposed == true)
            {
                return;
            }
            uint fxid = Gfx.Inst.FxManager.CreateFxObjectInternal(effectsURL, 0, 0, FxObject.Flag.None);

            if (fxid != 0)
            {
                // No placement: UpdateEffects keeps it on the object at intensity 1, facing up. It
                // is marked as a selection effect so DisposeSelectionEffect can find it.
                mSpecialEffects.Add(new MetaFxInstance(fxid, (FxPlacementParams)null, false, true));
                VisualChanged();
            }
        }

        protected void PlayEffect(string effectType, bool useRootFx = false)
        {
            // Nothing is created if an effect for this state already exists in mSpecialEffects, so
            // repeated calls do not stack. Special placements are preferred; the root placements
            // are used only when useRootFx is set and no special list exists.
            if (GetEffectID(effectType, mSpecialEffects) == -1)
            {
                MetaObjectParams mobjParams = mParams as MetaObjectParams;

                if (mobjParams != null)
                {
                    if (mobjParams.SpecialFxPlacements != null && mobjParams.SpecialFxPlacements.FxPlacements != null)
                        EffectsCreateForState(effectType, mobjParams.SpecialFxPlacements.FxPlacements, mSpecialEffects);
                    else if (useRootFx == true && mobjParams.FxPlacements != null)
                        EffectsCreateForState(effectType, mobjParams.FxPlacements, mSpecialEffects);
                }
            }
        }

        protected void StopEffect(string effectType)
        {
            // Removes only the first special effect whose placement state matches.
            DisposeEffect(effectType, mSpecialEffects);
        }

        protected void RemoveSelectionEffect()
        {
            DisposeSelectionEffect();
        }

		protected void DisposeEffect(string stateName, List<MetaFxInstance> collection)
		{
			// GetEffectID gives a list index, not an FxManager id, so the index is used to find
			// and remove the entry.
			var id = GetEffectID(stateName, collection);
			
			if (id == -1)
				return;
			
			Gfx.Inst.FxManager.DisposeFxObjectInternalId(collection[id].Id);
			
			collection.RemoveAt(id);
		}

        protected void DisposeSelectionEffect()
        {
            if (mSpecialEffects.Count == 0)
                return;

            var fxm = Gfx.Inst.FxManager;

            int count = mSpecialEffects.Count;

            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = count - 1; i >= 0; i--)
            {
                MetaFxInstance fxInstance = mSpecialEffects[i];

                if (fxInstance.SelectionEffect == true)
                {
                    fxm.DisposeFxObjectInternalId(fxInstance.Id);
                    mSpecialEffects.RemoveAt(i);
                }
            }

        }

		protected void DisposeAllEffects(List<MetaFxInstance> collection)
		{
			if (collection.Count == 0)
				return;
				
			var fxm = Gfx.Inst.FxManager;
			
			// Every id is released before the list is cleared, so no FxManager object is left
			// without an owner.
			foreach (MetaFxInstance i in collection)
				fxm.DisposeFxObjectInternalId(i.Id);
			
			collection.Clear();
		}
		
		protected int GetEffectID(string stateName, List<MetaFxInstance> collection)
		{
			int count = collection.Count;
			
			for (int i = 0; i < count; ++i)
			{
                // Returns the index of the first instance whose descriptor or params state equals
                // stateName, or -1. Instances without a placement, such as the selection effect,
                // never match.
                if (collection[i].FxPlacement != null)
                {
				    if (collection[i].FxPlacement.State == stateName)
					    return i;
                }

                if (collection[i].FxPlacementParams != null)
                {
                    if (collection[i].FxPlacementParams.State == stateName)
                        return i;
                }
			}
			
			return -1;
		}
		
		public override void UpdateVisualPosition()
		{
			base.UpdateVisualPosition();

			// Positions are only restored while visible; otherwise they would overwrite the far
			// parking set by HideVisuals.
			if (mInViewFrustum)
			{
				if (mCurrentDisplay != null)
					mCurrentDisplay.SetPosition(mArea.x, mArea.y);

				if (mStaticVisual != null)
					mStaticVisual.SetPosition(mArea.x, mArea.y);
			}
		}
		
		protected override void InitVisual()
		{
			base.InitVisual();

            MetaObjectParams mobjParams = mParams as MetaObjectParams;

            // Name and timer texts are only created when their params text is non-empty. The zoom
            // cut-off and screen-size flag are copied along with the name text.
            if (mobjParams != null && !System.String.IsNullOrEmpty(mobjParams.GameText.Text))
            {
                mStaticVisual = Gfx.Inst.CreateText(mobjParams.GameText);
                mStaticVisual.SetContext(CurrentContext);
                StaticUrlZoomCutOff = mobjParams.StaticUrlZoomCutOff;
                StaticUrlTextScreenSize = mobjParams.StaticUrlTextScreenSize;
                mStaticVisualOffset = mobjParams.GameText.AreaOffset;
            }

            if (mobjParams != null && !string.IsNullOrEmpty(mobjParams.TimerText.Text))
            {
                mTimerVisual = Gfx.Inst.CreateText(mobjParams.TimerText);
                mTimerVisualOffset = mobjParams.TimerText.AreaOffset;
            }
		}

		private void OnStaticVisualsLoaded(GfxDisplay disp)
		{
			// Adopts a loaded display as the static visual. Cut-off settings are only copied when
			// the params have a StaticUrl, and VisualChanged forces a fresh visibility check.
			mStaticVisual = disp;
			mStaticVisual.SetContext(CurrentContext);

            MetaObjectParams mobjParams = mParams as MetaObjectParams;

            if (mobjParams != null && mobjParams.StaticUrl != null)
            {
                StaticUrlZoomCutOff = mobjParams.StaticUrlZoomCutOff;
                StaticUrlTextScreenSize = mobjParams.StaticUrlTextScreenSize;
            }

            VisualChanged();
		}
	}
}
