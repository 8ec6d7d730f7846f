/*
 * Serializable footprint visual data: an array of fx placements, plus a small struct that pairs a
 * numeric id with one placement.
 */
using Lib.Engine.Params;

namespace Assets.Game.Src.Game.Params
{
    public struct FxVisualInstance
    {
        public uint Id;
        public FxPlacementParams FxPlacement;

        public FxVisualInstance(uint id,FxPlacementParams fxPlacement)
        {
            Id = id;
            FxPlacement = fxPlacement;
        }
    }

    public class FootprintParams : VisualParams
    {
        public FxPlacementParams[] FxPlacements;
    }
}
