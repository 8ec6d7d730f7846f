/*
 * Visual params that hold a list of per-planet render entries, each pairing a name with a lens
 * flare fx name; both default to empty strings rather than null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Core.Logging;
using Lib.Engine.Params;
using Game.Data;
using com.belvora.net.proto;
using Game.Params;
using Game.Params.Combat;
using Lib.Core.Components;

namespace Game.Params
{
    class BasePlanetParams : VisualParams
    {
        [Serializable]
        public class PlanetRenderData
        {
            public string Name = string.Empty;
            public string LensFlareFx = string.Empty;
        }

        public List<PlanetRenderData> PlanetData = new List<PlanetRenderData>();
    }
}
