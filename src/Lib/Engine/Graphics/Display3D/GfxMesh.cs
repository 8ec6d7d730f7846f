/*
 * Wraps a Unity GameObject hierarchy as a 3D display. The hierarchy comes either from loading a
 * mesh asset by url or from an existing object passed in. Both paths meet in ProcessAssignedMesh,
 * which works in this order: strip empty leaf objects, build FX prefabs, collect mesh behaviours,
 * map animator triggers, gather particle systems, register with the viewport, then start loads of
 * high-resolution textures for the selected skin. After setup, SetTransform, TriggerAnimation and
 * SetAnimationSpeed drive the collected components every frame. Dispose unregisters the hierarchy
 * from the viewport.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Engine.Graphics;
using Lib.Core.Logging;

using Lib.Core.Utils;
using Lib.Engine.Params;
using Game;


namespace Lib.Engine.Graphics.Display3D
{
   public class GfxMesh : GfxDisplay3D
   {
      private static Logger log = Log.GetLoggerForClass(typeof(GfxMesh));

      /// <summary>
      /// Tag put on a child GameObject when its renderer has been switched to a dynamic batching
      /// material obtained from Gfx.
      /// </summary>
      public static string SharedMaterialTag = "KX_USES_SHARED_MATERIAL";

      private Animator mAnimator = null;
      private Dictionary<string, int> mAnimationTriggers = null;
      private List<ParticleSystem> mParticleSystems = null;
      private MeshBehaviourComponent mRootMeshBehaviour = null;
      /// <summary>
      /// Mesh behaviours below the root; the one on the root object itself is kept apart in
      /// mRootMeshBehaviour.
      /// </summary>
      private List<MeshBehaviourComponent> mMeshBehavious = null;
      private List<FxQualityLevelComponent> mFxComponents = null;

      public Dictionary<string, int> AnimationTriggers { get { return mAnimationTriggers; } }

      public override void Dispose()
      {
         // Root is null when no load has completed, so there is nothing to remove from the
         // viewport.
         if (Viewport != null && Root != null)
         {
            Viewport.RemoveUnityMesh(Root, recursive:true, rootLevel:true);
         }
         mRootMeshBehaviour = null;
         mMeshBehavious = null;
         mParticleSystems = null;
         mFxComponents = null;

         base.Dispose();
      }

      public override void SetTransform(Vector3 pos, Vector3 scale, Quaternion rot)
      {
         if (Root != null)
         {
            // The root behaviour is updated before the transform is written, so that a local
            // rotation it changed can be combined into rot (rot * local rotation) this same frame.
            if (mRootMeshBehaviour != null)
            {
               mRootMeshBehaviour.UpdateBehaviour();
               if (mRootMeshBehaviour.LocalRotationChanged)
               {
                  rot = rot * mRootMeshBehaviour.LocalRotation;
               }
            }

            var tr = Root.transform;
            tr.localPosition = pos;
            tr.localScale = scale;
            tr.localRotation = rot;

            // Child behaviours run only after the root transform has been set, so they see the new
            // parent pose.
            UpdateMeshBehaviours();
         }
      }

      public void Load(string url, Call<GfxDisplay3D> callerOnLoad, VisualParams visualParams, string skin)
      {
         // "ships/hull" becomes "ships/hull.fbx", while "ships/hull.prefab" is left unchanged; the
         // callback still receives the original url, which later names Root and is matched against
         // the crunched mesh data.
         string meshName = Path.HasExtension(url) == true ? url : url + ".fbx";

         Singleton<DataManager>.Inst.Load(meshName,
                                          Call<object>.Make(OnLoad, url, callerOnLoad, visualParams, skin));
      }


      /// <summary>
      /// Per-texture state that a high-res texture load carries through to OnTextureHighLoaded.
      /// </summary>
      private class OnTextureLoadParameters
      {
         public Material            MeshMaterial = null;
         public string              texturePropertyName = null;
         public MultiStageCallback  waitForTextureCallback = null;
      }


      private void OnTextureHighLoaded(object obj, OnTextureLoadParameters loadParams)
      {
         // Texture loads are asynchronous and may finish after this mesh has been disposed.
         if (IsDisposed) return;

         Material meshMat = loadParams.MeshMaterial;
         string   texturePropertyName = loadParams.texturePropertyName;

         if (obj != null && meshMat != null && texturePropertyName != null)
         {
            Texture2D t = obj as Texture2D;
            if (t != null)
            {
               meshMat.SetTexture(texturePropertyName, t);
            }
         }

         // The child call exists only for textures that were already on disk when the load
         // started, so it is often null.
         if (loadParams.waitForTextureCallback != null)
         {
            loadParams.waitForTextureCallback.Dispose();
         }
      }


      /// <summary>
      /// Recursively destroys leaf objects that have neither a MeshRenderer nor a ParticleSystem,
      /// and returns true when obj itself was destroyed.
      /// </summary>
      private bool RemoveDummies(GameObject obj)
      {
         int children = obj.transform.childCount;
         if (children > 0)
         {
            for (int i = 0; i < children; ++i)
            {
               var child = obj.transform.GetChild(i).gameObject;
               if (RemoveDummies(child))
               {
                  // DestroyImmediate takes the child out of the hierarchy at once, so later
                  // children shift down by one; stepping back keeps the loop from skipping the
                  // next one.
                  children--;
                  i--;
               }
            }
         
            // An object that had children is kept, even if all of them were removed.
            return false;
         }
         else
         if (obj.GetComponent<MeshRenderer>() == null &&
             obj.GetComponent<ParticleSystem>() == null)
         {
            GameObject.DestroyImmediate(obj);
            return true;
         }
         
         return false;
      }


      private void LoadChildPrefabs(GameObject obj)
      {
         if (obj != null)
         {
            var fxComponents = obj.GetComponentsInChildren<FxQualityLevelComponent>();
            if (fxComponents != null)
            {
               // Each component creates its prefabs here and is kept so that TriggerAnimation can
               // forward animation names to it.
               mFxComponents = new List<FxQualityLevelComponent>();
               foreach (var comp in fxComponents)
               {
                  comp.CreatePrefabs();
                  mFxComponents.Add(comp);
               }
            }
         }
      }


      private void UpdateMeshBehaviours()
      {
         if (mMeshBehavious != null)
         {
            int count = mMeshBehavious.Count;
            for (int i = 0; i < count; ++i)
            {
               var meshBehav = mMeshBehavious[i];
               meshBehav.UpdateBehaviour();
            }
         }
      }


      private void CollectMeshBehaviours(GameObject obj)
      {
         if (obj != null)
         {
            var meshBehaviourComponents = obj.GetComponentsInChildren<MeshBehaviourComponent>();
            if (meshBehaviourComponents != null && meshBehaviourComponents.Length > 0)
            {
               mMeshBehavious = new List<MeshBehaviourComponent>();
               foreach (var comp in meshBehaviourComponents)
               {
                  // GetComponentsInChildren also returns components on obj itself; that one
                  // becomes the root behaviour used by SetTransform.
                  if (comp.gameObject == obj)
                  {
                     mRootMeshBehaviour = comp;
                     continue;
                  }
                  mMeshBehavious.Add(comp);
               }
            }
         }
      }


      public override void TriggerAnimation(string name)
      {
         int hash;
         // Names are looked up in the map built by ProcessAnimator, so unknown names are ignored
         // by the animator.
         if (mAnimationTriggers != null &&
             mAnimationTriggers.TryGetValue(name, out hash))
         {
            mAnimator.SetTrigger(hash);
         }

         // FX components receive every name, whether or not the animator has a trigger with that
         // name.
         if (mFxComponents != null)
         for (int i = 0; i < mFxComponents.Count; ++i)
         {
            mFxComponents[i].TriggerAnimation(name);
         }

      }

      public override void SetAnimationSpeed(float speed)
      {
         if (mAnimator != null)
         {
            mAnimator.speed = speed;
         }

         if (mParticleSystems != null)
         for (int i = 0; i < mParticleSystems.Count; ++i)
         {
            mParticleSystems[i].playbackSpeed = speed;
         }
      }

      public override bool HasAnimationTriggers
      { 
         get
         {
            return mAnimationTriggers != null && mAnimationTriggers.Count > 0;
         } 
      }

      private void ProcessAnimator()
      {
         mAnimationTriggers = null;
         mAnimator = Root.GetComponent<Animator>();
         // An animator that is not initialized is treated like no animator at all, so
         // SetAnimationSpeed and TriggerAnimation skip it.
         if (mAnimator != null && mAnimator.isInitialized)
         {
            mAnimationTriggers = new Dictionary<string, int>();
            var param = mAnimator.parameters;
            foreach (var p in param)
            {
               // get triggers
               if (p.type == AnimatorControllerParameterType.Trigger)
               {
                  // Hashes are computed once here so that SetTrigger can be called with an int
                  // rather than a string.
                  var hash = Animator.StringToHash(p.name);
                  mAnimationTriggers.Add(p.name, hash);
               }
            }
         }
         else
         {
            mAnimator = null;
         }
      }

      private void ProcessParticleSystems()
      {
         var particleSys = Root.GetComponentsInChildren<ParticleSystem>();
         if (particleSys != null && particleSys.Length > 0)
         {
            mParticleSystems = new List<ParticleSystem>(particleSys);
         }
      }

      private void OnLoaded(Call<GfxDisplay3D> callerOnLoad)
      {
         if (callerOnLoad != null && !callerOnLoad.IsCallbackTargetDisposed())
         {
            callerOnLoad.Process(this);
         }
      }

      protected void DummyCallback(GfxDisplay3D disp)
      { }

      /// <summary>
      /// Adopts an existing object as Root without instantiating it or zeroing its scale;
      /// DummyCallback is used because no caller is waiting.
      /// </summary>
      public void AssignMesh(GameObject mesh, string url, VisualParams visualParams, string skin)
      {
         if (mesh != null)
         {
            Root = mesh;
            ProcessAssignedMesh(url, Call<GfxDisplay3D>.Make(DummyCallback), visualParams, skin);
         }
      }

      private void OnLoad(object o, string url, Call<GfxDisplay3D> callerOnLoad, VisualParams visualParams, string skinName)
      {
         if (o != null)
         {
            Root = UnityEngine.Object.Instantiate((GameObject)o, new Vector3(0.0f, 0.0f, 0.0f), Quaternion.identity) as GameObject;
            // Zero scale keeps the new instance invisible until the first SetTransform writes a
            // real scale.
            Root.transform.localScale = new Vector3(0.0f, 0.0f, 0.0f);

            ProcessAssignedMesh(url, callerOnLoad, visualParams, skinName);
         }
      }

      private void ProcessAssignedMesh(string url, Call<GfxDisplay3D> callerOnLoad, VisualParams visualParams, string skinName)
      {
         if (Viewport == null)
         {
            log.Error("Mesh ", url, " doesn't have viewport set, or the viewport doesn't exist");
         }

         if (Root != null)
         {

            Root.layer = Viewport.CullingLayer;
            Root.name = url;

            // Dummies are removed first so that objects destroyed here are never collected into
            // the component lists below.
            RemoveDummies(Root);
            LoadChildPrefabs(Root);
            CollectMeshBehaviours(Root);
            ProcessAnimator();
            ProcessParticleSystems();

            Viewport.AddUnityMesh(Root, recursive:true, isRoot:true);

            // OnLoaded is wrapped so the caller's callback is tied to the texture loads started
            // below, each of which takes a child call of it.
            var loadCompleteCallback = MultiStageCallback.Create(url, Call.Make<Call<GfxDisplay3D>>(OnLoaded, callerOnLoad));

            // The finally block disposes the parent callback even if the texture setup throws.
            try
            {
               OnTextureLoadParameters loadParams;

               if (visualParams != null && 
                   visualParams.CrunchedData != null && 
                   visualParams.CrunchedData.Meshes != null)
               {
            
                  // The mesh entry is matched by the url without the ".fbx" appended in Load, and
                  // the skin entry is matched by skinName.
                  var thisMeshData = visualParams.CrunchedData.Meshes.Find(m => m.UnityObjectName == url);
                  if (thisMeshData != null)
                  {
                     var meshSkinsData = thisMeshData.Skins;
                     if (meshSkinsData != null && meshSkinsData.Count > 0)
                     {
                        var currentMeshSkin = meshSkinsData.Find(s => s.SkinName == skinName);
                        if (currentMeshSkin != null)
                        {
                           var highResTex = currentMeshSkin.HighResTextures;
                           if (highResTex != null)
                           {
                              foreach (var hiRes in highResTex)
                              {
                                 if (hiRes.TextureSlotName != null)
                                 {
                                    // The texture goes on the root's renderer unless the root has
                                    // children and Transform.Find locates GameObjectName among
                                    // them.
                                    var go = Root.transform;
                                    if (Root.transform.childCount > 0)
                                    {
                                       var child = Root.transform.Find(hiRes.GameObjectName);
                                       if (child != null)
                                       {
                                          go = child;
                                       }
                                    }

                                    if (go != null)
                                    {
                                       MeshRenderer mr = go.GetComponent<MeshRenderer>();

                                       // A material that has a non-empty tag named after the
                                       // texture slot is skipped (fallbacks are not searched).
                                       if (mr != null && mr.sharedMaterial != null &&
                                           string.IsNullOrEmpty(mr.sharedMaterial.GetTag(hiRes.TextureSlotName, false)))
                                       {
                                          Material meshMat = null;
                                          // With a batching ID, the renderer is switched to a
                                          // shared material from Gfx and the object is tagged with
                                          // SharedMaterialTag; otherwise reading mr.material gives
                                          // this renderer its own material instance, so changing
                                          // the texture does not affect other meshes.
                                          if (!string.IsNullOrEmpty(hiRes.BatchingMaterialID))
                                          {
                                             meshMat = Lib.Core.Utils.Singleton<Gfx>.Inst.GetDynamicBatchingMaterial(hiRes.BatchingMaterialID, mr.sharedMaterial);
                                             mr.sharedMaterial = meshMat;
                                             go.gameObject.tag = SharedMaterialTag;
                                          }
                                          else
                                          {
                                             meshMat = mr.material;
                                          }

                                          loadParams = new OnTextureLoadParameters();
                                          loadParams.MeshMaterial = meshMat;
                                          loadParams.texturePropertyName = hiRes.TextureSlotName;

                                          // Only textures already on disk add a child stage to the
                                          // completion callback; others load without holding it
                                          // up.
                                          bool isHighQuality = Lib.Core.Utils.Singleton<DataManager>.Inst.IsFileOnDisk(hiRes.Url);
                                          if (isHighQuality)
                                          {
                                             loadParams.waitForTextureCallback = loadCompleteCallback.CreateChildCall(hiRes.Url);
                                          }
                                          
                                          Lib.Core.Utils.Singleton<DataManager>.Inst.Load(hiRes.Url, OnTextureHighLoaded, loadParams);
                                       }
                                    }
                                 }
                              }
                           }
                        }
                     }
                  }
               }
            }
            finally
            {
               if (loadCompleteCallback != null)
               {
                  loadCompleteCallback.Dispose();
               }
            }
         }
      }
   }
}
