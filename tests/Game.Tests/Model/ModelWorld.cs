using Game.Comms.Base;
using Game.Comms.Platform;
using Game.Entity;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Tests.Model;

/// <summary>
/// Starts the model the way Game.Init does (fresh Context, RootView.Init with a GameState) and
/// feeds it server lines the way the base connection hands them on (comma tokens).
/// </summary>
static class ModelWorld
{
    public static void StartModel(BaseGatewayConnection baseComms = null, IPlatformComms platform = null)
    {
        Singleton<Scheduler>.RecreateSingleton();
        Singleton<CostModifier>.RecreateSingleton();
        // The last test's objects are disposed before the tree is renewed, so they write into the old one.
        Singleton<RootView>.RecreateSingleton();
        Context.Init();
        RootView.Inst.Init(platform, null, null, null, baseComms, null, new GameState(), null);
        // RootView.OnDataReady without the requests it sends (no gateway here).
        RootView.Inst.BaseControl.OnDataReady();
        RootView.Inst.AllianceControl.Init();
    }

    /// <summary>An object type as GameState leaves it under "objects.&lt;type&gt;".</summary>
    public static Context Type(string type, string tag, params (string, object)[] values)
    {
        Context c = Context.Root.Get("objects." + type);
        c["type"] = type;
        if (tag != null) c["tag"] = tag;
        foreach (var (k, v) in values) c[k] = v;
        return c;
    }

    public static void Base(string line) => RootView.Inst.DispatchBase(line.Split(','));

    /// <summary>A base "s"/"i" property, written as Game writes it before telling RootView.</summary>
    public static void Prop(string id, string name, object value)
    {
        Context.Root["instances.base." + id + "." + name] = value;
        RootView.Inst.OnBasePropertySet(id, name, value, true);
    }

    public static void Tick(float dt) => Singleton<Scheduler>.Inst.Update(dt);
}
