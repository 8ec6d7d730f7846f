/*
 * Loads atlas frame data through the DataManager singleton and passes it to the caller only after
 * it has finished its own Init. The load calls OnAtlasFrameInfoLoaded, whose Init completion calls
 * OnAtlasLoaded, which forwards the params to the caller's callback.
 */
using UnityEngine;

using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine.Params;

public static class AtlasLoader
{
    public static void Load(string url, Call<AtlasFrameParams> atlasFrameParamsLoaded)
    {
        Singleton<DataManager>.Inst.Load(url, Call<object>.Make<Call<AtlasFrameParams>, string>(OnAtlasFrameInfoLoaded, atlasFrameParamsLoaded, url));
    }

    private static void OnAtlasFrameInfoLoaded(object atlas, Call<AtlasFrameParams> atlasFrameParamsLoaded, string url)
    {
        AtlasFrameParams atlasFrameParams = atlas as AtlasFrameParams;
        // A loaded object that is not an AtlasFrameParams is dropped here, so the caller's
        // callback is not run.
        if (atlasFrameParams != null)
        {
            atlasFrameParams.Init(Call<AtlasFrameParams>.Make<Call<AtlasFrameParams>, string>(OnAtlasLoaded, atlasFrameParamsLoaded, url));
        }
    }

    private static void OnAtlasLoaded(AtlasFrameParams atlas, Call<AtlasFrameParams> atlasFrameParamsLoaded, string url)
    {
        atlasFrameParamsLoaded.Process(atlas);
    }
}
