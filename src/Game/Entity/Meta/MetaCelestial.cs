/*
 * Draws planets, stars and comets in the sector map view. Init takes mesh scale and spin speed
 * from the planet params entry whose Name matches Skin. Each Render call places, scales and spins
 * the 3D display from the controller position and game time, and updates the atmosphere ring and
 * the sphere's light direction. IsInViewFrustum refreshes the projected radius through
 * UpdateEntityRadius before testing visibility, and FindThisAt and the label offset reuse that
 * radius. MetaComet adds a looping move sound whose SoundObject arrives later through play and
 * dispose callbacks.
 */
using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;

namespace Game.Entity.Meta {
using global::Game.Controllers.Meta;
using global::Game.Controllers.Meta.Sector;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Entity;
using Lib.Engine.Event;
using Lib.Engine.Graphics.Display3D;
using Logging = Lib.Core.Logging;
using global::Game.Params;
using UnityEngine;

public class MetaCelestial : MetaObject, ISchedule {
    static private Logging.Logger         log = Logging.Log.GetLoggerForClass(typeof(MetaCelestial));
    /// <summary>
    /// Multiplier from the perspective-projected radius to the radius used for picking and culling.
    /// </summary>
    private const float ProjectedRadiusScale = 2.5f;

    protected float                       mEntityRadius;
    protected float                       mMeshScale;

    /// <summary>
    /// Static, so every celestial shares this tilt; it is applied on top of the per-instance spin
    /// about Z.
    /// </summary>
    static private Quaternion             mFixedPlanetRotation = Quaternion.Euler(-50, 0, 0);
    protected float                       mRotationSpeed;

    protected float                       ViewFrustumRadiusScale = 1.6f;
    private bool                          mRegisteredForUpdate;
    private Transform                     mAtmosphereTransform;
    private Transform                     mSphereTransform;

    #region MetaObject
    override public void Init() {
        base.Init();
        // With no meshes the scale defaults to 1, but a matching PlanetData entry below still
        // overrides it.
        if (mParams != null && mParams is MetaPlanetParams) {
            MetaPlanetParams p = mParams as MetaPlanetParams;
            if (p.Meshes == null || p.Meshes.Count == 0) {
                mMeshScale = 1f;
            }
            // The first entry whose Name equals Skin wins; later duplicates are ignored.
            foreach (MetaPlanetParams.PlanetRenderData r in p.PlanetData) {
                if (r.Name == Skin) {
                    mMeshScale = r.SizeSectorView;
                    mRotationSpeed = r.RotationSpeed;
                    break;
                }
            }

            // Reached when no entry matched and nothing set the scale earlier. It only logs, so
            // rendering goes on with a zero or negative scale.
            if (mMeshScale <= 0) {
                log.Error(mParams.ResourceName, " doesn't contain PlanetData info for ", Skin ?? "null");
            }
        }       
    }

    override public void Dispose() {
        // Leaves the scheduler before base teardown.
        UnRegisterForUpdate();
        base.Dispose();
    }

    override public void Render(float posX, float posY) {
        if (mAtmosphereTransform != null) {
            // Stars get no ring and a distance offset of 0.485; every other celestial gets a ring
            // and an offset of 1.
            bool drawRing = this is MetaStar ? false : true;
            float distanceOffset = this is MetaStar ? 0.485f : 1f;
            PlanetMath.UpdateRing(mView.mBackgroundPlanetCamera, mCurrentDisplay3D.Root.transform, mAtmosphereTransform, distanceOffset, drawRing);
        }

        if (mController != null && mController is SectorPlanetController && mSphereTransform != null) {
            SectorPlanetController spc = mController as SectorPlanetController;
            // The 2D light direction points from the planet toward its orbit point and is passed
            // to the shader with zero z and w.
            Vector2 lightDir = (spc.OrbitPoint - spc.Pos).normalized;
            Vector4 v4lightDir = new Vector4(lightDir.x, lightDir.y, 0, 0);
            var sphereRenderer = mSphereTransform.gameObject.GetComponent("MeshRenderer") as Renderer;
            if (sphereRenderer != null && sphereRenderer.material != null) {
                sphereRenderer.material.SetVector("_LightDir", v4lightDir);
            }
        }

        MetaObjectController mtCtrl = Controller as MetaObjectController;
        Pos3                = new Vector3(mtCtrl.Pos.x, mtCtrl.Pos.y, 0);
        Scale3              = new Vector3(mMeshScale, mMeshScale, mMeshScale);
        // Example: speed 10 and 3 s of game time give a 30° spin about forward, and then the
        // shared -50° X tilt.
        Rot3                = mFixedPlanetRotation * Quaternion.AngleAxis(TimeManager.GetGameTimeSeconds() * mRotationSpeed, Vector3.forward);

        base.Render(posX,posY);
    }

    override protected void OnDisplay3DLoad(GfxDisplay3D disp, string dispUrl) {
        base.OnDisplay3DLoad(disp, dispUrl);
        if (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null) {
            // Children are searched only while not yet found, so transforms found on an earlier
            // load are kept.
            if (mSphereTransform == null) {
                mSphereTransform = mCurrentDisplay3D.Root.transform.Find("sphere");
            }
            if (mAtmosphereTransform == null) {
                mAtmosphereTransform = mCurrentDisplay3D.Root.transform.Find("atmosphere");
            }
        }
    }

    /// <summary>
    /// Example: the point is first clamped into the frustum with margin 0.2. Take scale 10, fov 45°
    /// (tan 1), depth 100: realRadius is 0.1, and orthographicSize 50 gives 0.1·2.5·50 = 12.5. At a
    /// depth of 0.1 or less the radius is 0. The FX scale is mesh scale / 33.
    /// </summary>
    public void UpdateEntityRadius(float x, float y) {
        if (mView != null) {
            float cx = x, cy = y;
            mView.mGameRenderAction.ViewFrustum.ClampToFrustum(ref cx, ref cy, 0.2f);

            float distToCam = Vector3.Dot(new Vector3(cx, cy, 0) - mView.mBackgroundPlanetCamera.transform.position, mView.mBackgroundPlanetCamera.transform.forward);
            if (distToCam > 0.1f) {
                float fovRadian = mView.mBackgroundPlanetCamera.fieldOfView * Mathf.Deg2Rad;
                float realRadius = mMeshScale * (1f / Mathf.Tan(fovRadian)) / distToCam; // Real radius
                mEntityRadius = realRadius * ProjectedRadiusScale * mView.mGameCamera.orthographicSize; // The planet can be zoomed out in world
            }
            else mEntityRadius = 0;
            mDynamicFxScale = mMeshScale / 33.0f;
        }
    }

    /// <summary>
    /// Hit test in display coordinates: the query point and own position are both converted, then
    /// the squared distance is compared strictly with the squared radius. A radius of 0 never hits.
    /// </summary>
    public override Entity FindThisAt(Vector2 pos) {
        Vector2 posvec;
        Vector2 loc;
        mView.ToDisplayPos(pos.x, pos.y, out posvec.x, out posvec.y);
        mView.ToDisplayPos(Pos.x, Pos.y, out loc.x, out loc.y);
        bool ret = (posvec-loc).sqrMagnitude < mEntityRadius*mEntityRadius;
        if ( ret ) {
            FindAtLocalPosition.Set(pos.x,pos.y);
            return this;
        }
        return null;
    }

    protected override bool IsInViewFrustum(float x, float y) {
        // Refreshes mEntityRadius as a side effect, so picking and label placement use the radius
        // from the last frustum test.
        UpdateEntityRadius(x, y);
        bool inFrustum = mView.mGameRenderAction.ViewFrustum.IsCircleVisible(x, y, mEntityRadius * ViewFrustumRadiusScale);
        if (!inFrustum) {
            // Off-screen celestials get FX scale 0, which overrides the value UpdateEntityRadius
            // just set.
            mDynamicFxScale = 0f;
        }

        return inFrustum;
    }

    protected float GetPlanetTextOffsetX() {
        // Example: radius 12.5, scale 10, zoom 0.5 gives 12.5 + 14·0.5 = 19.5. At zoom 1 only the
        // radius remains.
        return mEntityRadius + ((mMeshScale + 4f) * (1 - mView.ScrollCamera.GetZoom()));
    }

    public virtual void RenderText(float posX, float posY) {
        if (mStaticVisual != null) {
            var offsetX = GetPlanetTextOffsetX();
            mStaticVisual.SetPosition(posX + offsetX, posY - 25f);
            if (StaticUrlTextScreenSize) {
                mStaticVisual.SetScale(mView.ScrollCamera.CurrentZoomSizeMultiplier);
            }
        }

    }
    #endregion
    #region ISchedule
    protected void RegisterForUpdate() {
        // The flag keeps a single Scheduler registration, so repeated calls do nothing.
        if ( !mRegisteredForUpdate ) {
            mRegisteredForUpdate = true;
            Singleton<Scheduler>.Inst.Register(this);
        }
    }
    protected void UnRegisterForUpdate() {
        if ( mRegisteredForUpdate ) {
            mRegisteredForUpdate = false;
            Singleton<Scheduler>.Inst.Unregister(this);
        }
    }
    public void OnDone() {
        // Clearing the flag lets a later RegisterForUpdate register again, and stops Dispose from
        // unregistering twice.
        mRegisteredForUpdate = false;
    }
    public virtual bool OnUpdate(float dt) {
        return true;
    }
    #endregion
}
} // ~Game.Entity.Meta

public class MetaComet : Game.Entity.Meta.MetaCelestial {
    private const string COMET_SELECTION_EFFECT = "meta_bloodambercomet_selection_01";
    private SoundObject mLoopSound;
    private SoundInitParams mSoundInitParams_Loop = null;

    #region MetaObject
    protected override string SelectedEffectUrl {
        get { return COMET_SELECTION_EFFECT; }
    }

    public override void Dispose() {
        if (mLoopSound != null) {
            // The sound fades instead of stopping, and the reference is dropped so later callbacks
            // don't touch it.
            mLoopSound.FadeOut();
            mLoopSound = null;
        }
        base.Dispose();
    }

    protected override bool IsInViewFrustum(float x, float y) {
        // The base call still refreshes the radius and zeroes the FX scale when off-screen.
        // Returning true keeps the comet treated as visible.
        base.IsInViewFrustum(x, y);
        return true;    // Comet is always visible in sound
    }

    override public void Init() {
        base.Init();
        SetupLocalEffectsInSectorView();

        // Loop sound
        mSoundInitParams_Loop = Singleton<AudioEngine>.Inst.GetSoundFromBankName("cometmove");
        // Play doesn't hand back the SoundObject here; it arrives through the OnPlay callback.
        if (mSoundInitParams_Loop != null) {
            mSoundInitParams_Loop.OnPlay.Add(OnLoopSoundPlayed);
            mSoundInitParams_Loop.OnDispose.Add(OnLoopSoundDisposed);
            // Placeholder start position until AudioPositionUpdate supplies real coordinates.
            mSoundInitParams_Loop.SetPos(new Vector3(999, 999, 999));
            Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Loop);
        }
    }

    public override void AudioPositionUpdate(float x, float y) {
        if (mLoopSound != null) {
            mLoopSound.OnPosChanged(new Vector2(x, y));
        }
        base.AudioPositionUpdate(x, y);
    }
    #endregion

    private void OnLoopSoundDisposed(SoundObject so) {
        // Only clears when the disposed sound is the one held, so a stale callback can't drop a
        // newer sound.
        if (mLoopSound == so) {
            mLoopSound = null;
        }
    }

    public void OnLoopSoundPlayed(SoundObject so) {
        // The sound may start after Dispose has already run; Dispose won't fade it then, so it is
        // stopped here.
        if (IsDisposed) {
            so.Stop();
            return;
        }
        mLoopSound = so;
    }
}
