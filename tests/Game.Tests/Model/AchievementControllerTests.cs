using Game.Comms.Base;
using Game.Comms.Platform;
using Game.Comms.Platform.Implementation;
using Game.Descriptor.Achievements;
using Lib.Core.Process;
using Game.Comms;
using Game.Controllers.Base;
using Game.Entity;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class AchievementControllerTests
{
    /// <summary>Plays the platform plugin: an empty list at once, and records each post for the test to answer.</summary>
    sealed class RecordingPlatform : NullPlatformComms, IPlatformComms
    {
        public readonly List<(int cur, Call<IPlatformAchievementResultDesc> answer)> Posts = new();
        public new bool AppendGameAndEnvToAchievements => false;
        public new void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback) =>
            callback.Process(new PlatformAchievementListResponseDescr { platform = "TEST" });
        public new void ReportAchievementProgress(string id, int curent, int max, float progress, Call<IPlatformAchievementResultDesc> response) =>
            Posts.Add((curent, response));
    }

    [Fact]
    public void ALowerProgressEventLeavesThePendingResendOfTheHigherOne()
    {
        var platform = new RecordingPlatform();
        // Base comms that are down: the list request that the controller sends is dropped.
        var baseComms = new BaseGatewayConnection(new GameServiceProvider(), null);
        baseComms.Dispose();
        StartModel(baseComms, platform);
        Type("Ach", "Achievements");
        Base("t,40,Ach");
        // As the server's "hs" (all base data sent) tells each base object.
        RootView.Inst.BaseControl.FindObj<AchievementController>("40").OnInitialBaseDataLoaded();

        Base("v,40,ac,A,5,10");
        platform.Posts[0].answer.Process(new PlatformAchievementPostResultDescr { error = "offline", needsRetry = true });
        Base("v,40,ac,A,3,10");
        Assert.Single(platform.Posts);
        Tick(2.5f);
        Assert.Equal(2, platform.Posts.Count);
        Assert.Equal(5, platform.Posts[1].cur);
    }
}
