/*
 * A behaviour that holds an array of fx placements set on the component and calls Init on each of
 * them once, when Unity runs Start.
 */
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Data;
using Game.Params;
using UnityEngine;
using Lib.Engine.Params;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Game.Data;
using com.belvora.net.proto;
using Assets.Game.Src.Game.Params;

public class FxCollectionParams : TaldevexBehaviour
{        
    public FxPlacementParams[] FxPlacements;

    private void Start()
    {
        foreach( var placement in FxPlacements) { placement.Init(); }
    }
}
