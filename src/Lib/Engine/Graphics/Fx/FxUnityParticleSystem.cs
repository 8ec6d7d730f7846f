/*
 * Drives one pooled Unity particle prefab for an effect object. Init takes a GameObject for
 * Params.Url from the free pool, attaches it to the configured viewport and plays every particle
 * system under it. Update places it each frame at the effect's position plus the XY offset, facing
 * the effect's XY direction. Reset clears the particles, detaches the object and returns it to the
 * pool. Without a viewport, Init only logs an error and Root stays null, so Update and Reset leave
 * it alone.
 */
using Lib.Core.Logging;
using UnityEngine;
using Game.Params;

namespace Lib.Engine.Graphics.Fx
{
    public class FxUnityParticleSystem
    {
        public FxObjectEventParams Params = null;

        private GameObject Root;

        private ParticleSystem[] ParticleSystems;

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(FxUnityParticleSystem));

        public void Init(FxObjectEventParams p, FxObject fxo)
        {
            Params = p;
            Params.UnityParticleSystemData.InitUnityParticleData();

            if (Params.UnityParticleSystemData.Viewport != null)
            {
                Root = FxManager.FreeGameObjectPool.Alloc(Params.Url);
                Params.UnityParticleSystemData.Viewport.AddUnityMesh(Root, false, true);
                // GetComponentsInChildren also searches the root object itself and returns an
                // empty array when there are none.
                ParticleSystems = Root.GetComponentsInChildren<ParticleSystem>();
                if (ParticleSystems != null)
                {
                    for (int i = 0; i < ParticleSystems.Length; ++i)
                    {
                        ParticleSystems[i].Play();
                    }
                }
            }
            else
            {
                log.Error("FX ", fxo.Params.Name, " doesn't have viewport specified for UnityParticleSystem with url",
                          p.Url);
            }
        }

        public void Reset()
        {
            if (Root != null)
            {
                if (Params.UnityParticleSystemData.Viewport != null)
                {
                    Params.UnityParticleSystemData.Viewport.RemoveUnityMesh(Root, false, true);
                }
                if (ParticleSystems != null)
                {
                    for (int i = 0; i < ParticleSystems.Length; ++i)
                    {
                        ParticleSystems[i].Clear();
                    }
                    ParticleSystems = null;
                }
                // The name is set back to the Url before the object returns to the pool under that
                // same key.
                Root.name = Params.Url;
                FxManager.FreeGameObjectPool.Free(Params.Url, Root);
                Root = null;
            }
            Params = null;
        }

        public void Update(FxObject fxo)
        {
            if (Root != null)
            {
                // Z comes straight from the effect; only X and Y get the offset.
                Root.transform.localPosition = new Vector3(fxo.PosX + Params.Offset.x, fxo.PosY + Params.Offset.y, fxo.PosZ);
                // The forward axis points along (DirX, DirY, 0).
                Root.transform.localRotation = Quaternion.LookRotation(new Vector3(fxo.DirX, fxo.DirY, 0f));
            }
        }
    }
}
