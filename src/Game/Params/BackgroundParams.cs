/*
 * Describes backgrounds as nested serializable data: elements sit inside layers, layers sit inside
 * named meshes, and viewports refer to a mesh by its name. BackgroundParams.Init resolves each
 * viewport's MeshName into a direct reference to the matching BackgroundMeshParams. That reference
 * is kept in a private field that Unity does not serialize, so it is empty after loading until
 * Init runs. BackgroundViewportParams.Atlas walks the linked mesh's layers, so it can only be read
 * after Init has linked a mesh. A failed link is reported to the log, the remote error channel and
 * the on-screen debug text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Params;
using Random = UnityEngine.Random;


namespace Game.Params
{
    [Serializable]
    public class ElementParams
    {
        /// <summary>
        /// A null or empty Url makes Atlas skip this element.
        /// </summary>
        public string Url = null;

        public bool ScaleToBackgroundSize = false;

        public float Width = 25.0f;
        public float Height = 25.0f;

        //texture repetition factor in uv-mapping
        public Vector2 UVScaleFactor = new Vector2(1.0f, 1.0f);
    }

    [Serializable]
    public class LayerParams
    {
        public float ZMin;
        public float ZMax;

        public float MinRadius = -1.0f;
        public float MaxRadius = -1.0f;

        public float XOffset = -1.0f;
        public float YOffset = -1.0f;

        public bool Rotate = true;
        public bool DistanceSpread = true;

        public float FogZMin = -1.0f;
        public float FogZMax = -1.0f;
        public Color32 FogColor = new Color32(255,255,255, 255);

        public Texture2D DistributionMap;

        public int Count;

        public List<ElementParams> Elements;
    }

    [Serializable]
    public class BackgroundMeshParams
    {
        public string MeshName;
        public float DistanceMultiplier = 3.5f;

        public Gfx.AlphaBlend AlphaBlendMode = Gfx.AlphaBlend.Lerp;
        public Color32 Color = new Color32(255, 255, 255, 255);

        public List<LayerParams> Layers;
        public Vector2 BackgroundSize;

        /// <summary>
        /// These four getters return constants and ignore the Layers data: MinRadius and MaxRadius
        /// give -1, TotalZMin gives 8500 and TotalZDistance gives 7500.
        /// </summary>
        public float MinRadius { get { return -1.0f; } }
        public float MaxRadius
        {
            get
            {
                return -1.0f;
            }
        }

        public float TotalZMin
        {
            get
            {
                return 8500f;
            }
        }
        public float TotalZDistance {
            get
            {
                return 7500f;
                        }
        }
    }

    [Serializable]
    public class BackgroundViewportParams
    {
        /// <summary>
        /// Private and not marked SerializeField, so Unity does not save it. It stays null until
        /// BackgroundParams.Init links the mesh with the same name.
        /// </summary>
        private BackgroundMeshParams mBackgroundMeshParams = null;
        public string MeshName;
        public string Viewport;
        public string DynamicViewportName;
        public bool PlanetSpace = false;
        public int AnimatedTextureCount;
        public float AnimatedTextureSpeed;

        /// <summary>
        /// Scans the layers in order, then each layer's elements in order. For each element with a
        /// non-empty Url, it asks the atlas manifest about the Url with its extension stripped, and
        /// returns the first non-empty answer. It returns null when nothing matches. It
        /// dereferences mBackgroundMeshParams, so MeshParams must already be set.
        /// </summary>
        public string Atlas
        {
            get
            {
                foreach (LayerParams layer in mBackgroundMeshParams.Layers)
                {
                    foreach (ElementParams element in layer.Elements)
                    {
                        if (!string.IsNullOrEmpty(element.Url))
                        {
                            string atlas = Singleton<AtlasManifestLoader>.Inst.GetAtlas(MiscUtils.StripExtension(element.Url));
                            if (!string.IsNullOrEmpty(atlas))
                            {
                                return atlas;
                            }
                        }
                    }
                }
                return null;
            }
        }

        public BackgroundMeshParams MeshParams
        {
            get
            {
                return mBackgroundMeshParams;
            }
            set
            {
                mBackgroundMeshParams = value;
            }
        }
    }

    [Serializable]
    public class BackgroundViewportsParams
    {
        public string Name;
        public List<BackgroundViewportParams> BackgroundViewports;
    }

   [Serializable]
    public class BackgroundLightingParams
    {
        public Color32 ShipTint = new Color32(255, 255, 255, 128);
    }

     public class BackgroundParams : ParamsBase
    {
         public string Name;
         public BackgroundLightingParams Lighting;

         public List<BackgroundMeshParams> BackgroundMeshes;
         public List<BackgroundViewportsParams> Backgrounds;

         private static readonly Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(BackgroundParams));

         /// <summary>
         /// For each viewport of each background, Init links the first mesh in BackgroundMeshes
         /// whose MeshName is equal to the viewport's, so a duplicate mesh name after the first is
         /// never used. A failure does not stop the loop. Every viewport with a missing mesh is
         /// reported in one pass, and the result is false if any of them failed.
         /// </summary>
         public bool Init()
         {
             bool initSuccessful = true;

             foreach (BackgroundViewportsParams bgVp in Backgrounds)
             {
                 foreach (BackgroundViewportParams vpInfo in bgVp.BackgroundViewports)
                 {
                     // Clears the link first, so a link left over from an earlier Init cannot hide
                     // a mesh that is now missing.
                     vpInfo.MeshParams = null;
                     foreach (BackgroundMeshParams backgroundMesh in BackgroundMeshes)
                     {
                         if (vpInfo.MeshName == backgroundMesh.MeshName)
                         {
                             vpInfo.MeshParams = backgroundMesh;
                             break;
                         }
                     }

                     // Reached when no mesh name matched, including when BackgroundMeshes is
                     // empty.
                     if(vpInfo.MeshParams == null)
                     {
                         string errorMsg = "Unable to load background '" + Name + "' - '" + vpInfo.MeshName + "' mesh not found";
                         log.Error(errorMsg);
                         log.RemoteGameError("LOADING", "Unable to load background");
                         Singleton<Services>.Inst.DebugText.Add(errorMsg, 30f);
                         initSuccessful = false;
                     }
                 }
             }

             return initSuccessful;
        }
    }
}
