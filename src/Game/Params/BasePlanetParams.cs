using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Parsing;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.FileSystem;
using Lib.Core.Descriptor;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Core.Logging;
using Lib.Engine.Params;
using Game.Com.Enum;
using Game.Data.Enum;
using Game.Data;
using Game.Data.Calculator;
using Lib.Core.Net;
using Lib.Core.GameSpace;
using com.belvora.net.proto;
using Game.Com.Iface;
using Game.Com.Info.Combat;
using Game.Params;
using Lib.Core.Node.State;
using Lib.Core.Node;
using Lib.Core.Net.Netty;
using Lib.Core.Core;
using Lib.Core.Component;
using Game.Com.Info;
using Game.Params.Combat;
using Game.Params.Impl.Combat;
using Lib.Core.Components;
using Game.Com.Impl;
using Lib.Core.Procedure;

namespace Game.Params
{
    /// <summary>
    /// Display settings for each planet, such as its lens flare fx, looked up by name.
    /// </summary>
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
