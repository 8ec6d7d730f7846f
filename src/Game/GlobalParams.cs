/*
 * Declares serializable global parameters: starting settings for several views, shield meshes and
 * types, and a list of toast HUD definitions. The nested classes are plain data containers with
 * defaults set by field initializers, and ViewInitParams groups one settings object per view.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Math;
using Lib.Engine.Params;

namespace Game
{
    public class GlobalParams : ParamsBase
    {
        public ViewInitParams ViewInit;
        public ShieldsParams Shields;
        public List<CommonViewParams.SingleHudParams> ToastHuds;

        [System.Serializable]
        public class ViewParams
        {
            public string ZoomLevelSettingsPath;
        }

        /// <summary>
        /// This nested GameViewParams is a separate type from Game.GameViewParams; inside
        /// GlobalParams the short name resolves to this one.
        /// </summary>
        [System.Serializable]
        public class GameViewParams : ViewParams
        {
            public float TileSize;
            public float ViewAngle;
            public Vector2 Cells;
        }

        [System.Serializable]
        public class ViewInitParams
        {
            public GameViewParams BaseView;
            public GameViewParams CombatReplayView;
            public GameViewParams CombatView;
            /// <summary>
            /// Planet and sector views use the base ViewParams, so they carry only a zoom settings
            /// path and no tile or cell data.
            /// </summary>
            public ViewParams PlanetView;
            public ViewParams SectorView;
        }

        [System.Serializable]
        public class ShieldTypeParams
        {
            public string Name;
            public string MeshName;
            public float OffsetY;
            public float UVOffsetU;
            public float UVScaleU = 1.0f;
            public Color32 Color = Color32Utils.White;
            public int ShipGradientDuration = 2000;
            public int ModuleGradientDuration = 10000;
        }

        [System.Serializable]
        public class ShieldMeshParams
        {
            public string Name;
            public string Mesh;
            public string MeshHigh;
        }

        [System.Serializable]
        public class ShieldsParams
        {
            public float ScrollSpeed = 0.1f;
            public ShieldMeshParams[] Meshes;
            public List<ShieldTypeParams> ShieldTypes;
        }
    }
}
