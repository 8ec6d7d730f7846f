using System.Globalization;
using Game.Entity;
using UnityEngine;
using static Game.Tests.Model.ModelWorld;

namespace Game.Tests.Model;

public class HomePlanetTests
{
    [Fact]
    public void HomePlanetCoordinatesReadTheSameOnACommaDecimalLocale()
    {
        StartModel();
        var culture = CultureInfo.CurrentCulture;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        CultureInfo.CurrentCulture = comma;
        try
        {
            Base("mid,0,12.5,7.25,100,100,Earth;x");
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal(new Vector2(12.5f, 7.25f), RootView.Inst.PlanetViewBaseCoordinates);
    }
}
