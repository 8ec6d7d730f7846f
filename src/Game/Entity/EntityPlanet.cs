/*
 * Planet visual for 3D views, plus the geometry that fits its atmosphere ring. Once the 3D display
 * loads, the "sphere" and "atmosphere" child transforms are found and cached, and the sphere
 * methods and Update act only after that. A lens-flare effect is created by InitLensFlare and
 * released in Dispose. Each UpdateLensFlare call moves it to the planet's screen projection and
 * fades it toward a target intensity set by whatever entity covers that spot.
 * PlanetMath.UpdateRing places and scales the atmosphere on the silhouette seen from the camera.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display3D;
using UnityEngine;

namespace Game.Entity
{
    public class EntityPlanet : Lib.Engine.Entity.Visual
    {
        public EntityPlanetType PlanetType;

        private static Logger log = Log.GetLoggerForClass(typeof(EntityPlanet));

        /// <summary>
        /// Look direction given to a BasePlanet sphere on load, which fixes its tilt.
        /// </summary>
        private Vector3 mPlanetRotationAxis = new Vector3(-0.6f, -0.6f, 1f);

        private Transform mSphereTransform;
        private Transform mAtmosphereTransform;

        /// <summary>
        /// Zero means no lens flare exists; InitLensFlare and Dispose both rely on this.
        /// </summary>
        private uint mLensFlareFxId;
        /// <summary>
        /// Current eases toward target by at most 0.15 per UpdateLensFlare call.
        /// </summary>
        private float mLensFlareCurrentIntensity = 1f;
        private float mLensFlareTargetIntensity = 1f;


        public override void Dispose()
        {
            if (mLensFlareFxId != 0)
            {
                Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mLensFlareFxId);
                mLensFlareFxId = 0;
            }
            base.Dispose();
        }

        public override bool HasDisplay
        {
            get { return mCurrentDisplay3D != null; }
        }

        public void RotateSphereAroundRootForward(float angle)
        {
            if (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null && mSphereTransform != null)
            {
                mSphereTransform.Rotate(mCurrentDisplay3D.Root.transform.forward, angle);
            }
        }

        public void SetSphereTextureOffset(string slot, Vector2 offset)
        {
            if (mSphereTransform != null)
            {
                mSphereTransform.gameObject.GetComponent<Renderer>().material.SetTextureOffset(slot, offset);
            }
        }

        protected override void OnDisplay3DLoad(GfxDisplay3D disp, string dispUrl)
        {
            base.OnDisplay3DLoad(disp, dispUrl);

            if (mCurrentDisplay3D != null && (mCurrentDisplay3D.Root != null))
            {
                if (mSphereTransform == null)
                {
                    mSphereTransform = mCurrentDisplay3D.Root.transform.Find("sphere");
                }

                if (mAtmosphereTransform == null)
                {
                    mAtmosphereTransform = mCurrentDisplay3D.Root.transform.Find("atmosphere");
                }

                if (PlanetType == EntityPlanetType.BasePlanet && mSphereTransform != null)
                {
                    // Only base planets get the fixed orientation; other types keep the rotation
                    // of the loaded display.
                    mSphereTransform.rotation = Quaternion.LookRotation(mPlanetRotationAxis);
                }
            }
        }


        public void InitLensFlare(string lensFlareFx)
        {
            // The id check stops a second call from creating a second effect.
            if (!string.IsNullOrEmpty(lensFlareFx) && mLensFlareFxId == 0)
            {
                mLensFlareFxId = Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal(lensFlareFx, 0, 0, Lib.Engine.Graphics.Fx.FxObject.Flag.None);
            }
        }

        public void UpdateLensFlare(CommonView view, Camera camera3d, Camera cameraGame, float intensity, float backdropSizeMultiplierInv, Lib.Engine.Entity.Entity entityBlockingLensflare)
        {
            if (mLensFlareFxId != 0)
            {
                var fxObj = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId(mLensFlareFxId);
                if (fxObj != null)
                {
                    // Projects the planet into the 3D camera's screen space and scales it by
                    // backdropSizeMultiplierInv to match the game camera's screen. It then
                    // converts the result back to world space for the effect.
                    var total = camera3d.WorldToScreenPoint(this.Pos3) * backdropSizeMultiplierInv;
                    var posWorldPoint = cameraGame.ScreenToWorldPoint(total);

                    fxObj.PosX = posWorldPoint.x;
                    fxObj.PosY = posWorldPoint.y;

                    if ((entityBlockingLensflare) != null)
                    {
                        var x_independent = total.x;
                        // Screen y is flipped against RenderHeight for the hit test. In a
                        // PlanetView the test coordinates come instead from FromDisplayPos on the
                        // effect's world position.
                        var y_independent = (Singleton<Gfx>.Inst.RenderHeight - total.y);

                        if (view is PlanetView)
                        {
                            view.FromDisplayPos(posWorldPoint.x, posWorldPoint.y, 0, 0, out x_independent, out y_independent);
                        }

                        var entityAtScreen = entityBlockingLensflare.FindAt(x_independent, y_independent);
                        if ((entityAtScreen) != null)
                        {
                            var entityAtLocalPosition = entityAtScreen.FindAtLocalPosition;

                            var entityVisual = entityAtScreen as Lib.Engine.Entity.Visual;
                            if ((entityAtScreen as Lib.Engine.Entity.Visual) != null)
                            {
                                // Coverage of the covering visual, sampled from -4 to +4 in x
                                // around the hit point, dims the flare: full coverage gives 0 and
                                // none gives 1. A hit that is not a Visual hides the flare, and no
                                // hit shows it fully.
                                mLensFlareTargetIntensity = 1 - entityVisual.FindThisCoverageAt(entityAtLocalPosition.x, entityAtLocalPosition.y, relativeCheckMinX: -4, relativeCheckMaxX: 4);
                            }
                            else
                            {
                                mLensFlareTargetIntensity = 0;
                            }
                        }
                        else
                        {
                            mLensFlareTargetIntensity = 1;
                        }

                        float lensFlareSpeed = 0.15f;

                        // Step toward the target, capped at 0.15. Example: going from 1 to 0.3
                        // gives 0.85, 0.7, 0.55, 0.4, and then the gap of 0.1 snaps it to 0.3 on
                        // the fifth call.
                        float nextStep = Mathf.Min(Mathf.Abs(mLensFlareTargetIntensity - mLensFlareCurrentIntensity), lensFlareSpeed) * Mathf.Sign(mLensFlareTargetIntensity - mLensFlareCurrentIntensity);
                        mLensFlareCurrentIntensity += nextStep;
                        if (Mathf.Abs(mLensFlareTargetIntensity - mLensFlareCurrentIntensity) < lensFlareSpeed)
                        {
                            mLensFlareCurrentIntensity = mLensFlareTargetIntensity;
                        }
                    }

                    // Without a blocking entity the smoothed value is left unchanged, and its last
                    // value keeps scaling the caller's intensity.
                    fxObj.Intensity = intensity * mLensFlareCurrentIntensity;
                }
            }
        }

        public void Update(Camera camera, float ringScaleMultiplier)
        {
            if (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null && mAtmosphereTransform != null)
            {
                PlanetMath.UpdateRing(camera, mCurrentDisplay3D.Root.transform, mAtmosphereTransform, ringScaleMultiplier, false);
            }
        }

        public enum EntityPlanetType
        {
            Generic,
            BasePlanet,
            PlanetPlanet,
        }
    }

    public class PlanetMath
    {
        public static void UpdateRing(Camera camera, Transform root, Transform atmosphere, float ringScaleMultiplier, bool rotateRing90d)
        {
            Vector3 planetPos = root.position;
            Vector3 cameraPos = camera.transform.position;

            Vector3 lookVector = planetPos - cameraPos;
            float distance = lookVector.magnitude;
            // Radius comes from the root's x scale times a fixed factor. The ring is placed only
            // while the camera is outside that radius.
            float planetTrueRadius = root.localScale.x * 1.674f;
            if (distance > planetTrueRadius && planetTrueRadius > 0)
            {
                 // Pythagoras theorem is sweet like that
                float shorterCateto = Mathf.Sqrt(distance * distance - planetTrueRadius * planetTrueRadius);
                // Height of the right triangle formed by camera, centre and tangent point,
                // measured to the line of sight. It is the silhouette circle's radius: 4*3/5 =
                // 2.4.
                float sectionBetweenHeights = shorterCateto * planetTrueRadius / distance;
                // Distance along the look vector from the camera to the silhouette circle's
                // centre: sqrt(16 - 5.76) = 3.2.
                float horizontalRadius = Mathf.Sqrt(shorterCateto * shorterCateto - sectionBetweenHeights * sectionBetweenHeights);

                Vector3 closestRingPos = cameraPos + (lookVector.normalized * horizontalRadius);

                atmosphere.position = closestRingPos;
                atmosphere.LookAt(cameraPos);
                if (rotateRing90d) atmosphere.Rotate(Vector3.right, 90);
                // Scales by silhouette radius over true radius, so 2.4/3 gives 0.8 times the
                // multiplier.
                float scaleMult = ringScaleMultiplier * sectionBetweenHeights / planetTrueRadius;
                atmosphere.localScale = new Vector3(scaleMult, scaleMult, scaleMult);
            }
        }
    }
}
