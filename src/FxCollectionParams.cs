using Lib.Core.Components;
using Lib.Core.Parsing;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Descriptor;
using Game.Params;
using UnityEngine;
using Lib.Engine.Params;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Core.Scenegraph;
using Game.Data;
using com.belvora.net.proto;
using Game.Com.Enum;
using Assets.Game.Src.Game.Params;
using Game.Com.Info;
using Lib.Core.Node.State;
using Game.Data.Enum;
using Game.Data.Calculator;
using Lib.Engine.Net;
using Lib.Core.Net;
using Lib.Core.Node;
using Lib.Core.Procedure;

/// <summary>
/// Scene component that holds a list of fx placements and initialises each one when Unity calls
/// Start.
/// </summary>
public class FxCollectionParams : TaldevexBehaviour
{        
    public FxPlacementParams[] FxPlacements;

    private void Start()
    {
        // Throws if FxPlacements is null; an empty array simply does nothing.
        foreach( var placement in FxPlacements) { placement.Init(); }
    }
}
