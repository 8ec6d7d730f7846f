/*
 * Checks how DependencyUtils reads an item's dependsOn list. The first dependency sets the state
 * and the primary requirement. Names with no object type are skipped. An item whose only
 * dependency is its own research lists that research's prerequisites instead.
 */
using Game.Utils;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class DependencyUtilsTests
{
    [Fact]
    public void RequirementsAndStateComeFromTheFirstDependency()
    {
        StartModel();
        // Gone has no object type, so only BpLaser and TechOptics become requirements.
        Type("LaserMk2", "Component", ("dependsOn", "BpLaser,TechOptics,Gone"), ("cb", 0));
        // Two of three pieces done leaves the blueprint unfinished. That is the state LaserMk2
        // reports, and CanBuild is false with it.
        Type("BpLaser", "Blueprint", ("completedItem", ">!/objects.LaserMk2"), ("pieces", 3), ("instance.curPieces", 2));
        Type("TechOptics", "Tech");
        var laser = DependencyUtils.GetDependencies("LaserMk2");
        Assert.Equal(DependencyObjectState.UnfinishedBlueprint, laser.State);
        Assert.Equal("/objects.BpLaser", laser.PrimaryRequirementContextString);
        Assert.Equal(new[] { "Blueprint", "Tech" }, laser.RequirementsData.Select(r => r.Tag));
        // A Tech requirement carries researchItem as its details.
        Assert.Equal("researchItem", laser.RequirementsData[1].Details);
        Assert.False(laser.CanBuild);
        Assert.Equal(DependencyObjectState.UnfinishedBlueprint, DependencyUtils.GetBlueprintState("LaserMk2"));
        // A first requirement that is not in the data gives the default state.
        Type("Cannon", "Component", ("dependsOn", "Gone,BpLaser"));
        Assert.Equal(DependencyObjectState.Default, DependencyUtils.GetBlueprintState("Cannon"));

        // Research of the item itself: its own prerequisites are listed instead.
        Type("Hull2", "Hull", ("dependsOn", "ResHull2"), ("cb", 1));
        // ResHull2's researchItem points back at Hull2. So Hull2 is Researchable, and its
        // requirements list Outpost3 rather than ResHull2.
        Type("ResHull2", "Tech", ("researchItem", ">!/objects.Hull2"), ("dependsOn", "Outpost3"), ("cb", 1));
        Type("Outpost3", "Outpost");
        var hull = DependencyUtils.GetDependencies("Hull2");
        Assert.Equal(DependencyObjectState.Researchable, hull.State);
        Assert.Equal("/objects.Outpost3", Assert.Single(hull.RequirementsData).Context);
        Assert.True(hull.CanBuild);

        // An unknown type gives an empty, unbuildable result rather than failing.
        var missing = DependencyUtils.GetDependencies("Nothing");
        Assert.False(missing.CanBuild);
        Assert.Empty(missing.RequirementsData);
    }
}
