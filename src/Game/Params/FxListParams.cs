/*
 * Params asset that holds only a string array named FxObjectsParams.
 */
using Lib.Engine.Params;
using UnityEngine;

namespace Game.Params
{
    public class FxListParams : ParamsBase
    {
        public string[] FxObjectsParams;
    }
}
