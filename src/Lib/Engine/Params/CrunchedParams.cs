/*
 * Serializable data that nests from CrunchedDataParams down to single textures. Each mesh, found
 * by its Unity object name, holds skins. Each skin lists the high-resolution textures to apply,
 * each giving the target object, texture slot, source Url and batching material ID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Engine.Params
{
    [Serializable]
    public class MeshCrunchedParams
    {
        public string UnityObjectName;
        public List<MaterialSkinCrunchedParams> Skins;
    }

    [Serializable]
    public class CrunchedDataParams
    {
        public List<MeshCrunchedParams> Meshes;
    }

    [Serializable]
    public class MaterialReplacementParams
    {
        public string GameObjectName;
        public string MaterialName;
    }
    
    [Serializable]
    public class SkinParams
    {
        public string SkinName;
        public string UnityObjectName;
    }

    [Serializable]
    public class HighResTextureCrunchedParams
    {
        public string GameObjectName;
        public string TextureSlotName;
        public string Url;
        public string BatchingMaterialID;
    }

    [Serializable]
    public class MaterialSkinCrunchedParams
    {
        public string SkinName;
        public List<HighResTextureCrunchedParams> HighResTextures;
    }
}
