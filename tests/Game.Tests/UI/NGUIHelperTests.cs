/*
 * Converts a world point into UI space and back using a main camera 3 units up and 10 back,
 * together with an orthographic UI camera. The test checks that x and y survive the round trip to
 * three decimal places, with camera inversion off.
 */
using Game.Utils;
using UnityEngine;

namespace Game.Tests.UI;

/// <summary>
/// A world position turned into UI space and back through the main camera and the UI camera.
/// </summary>
public class NGUIHelperTests
{
    [Fact]
    public void WorldPositionComesBackFromUISpace()
    {
        var main = new GameObject("Main") { tag = "MainCamera" }.AddComponent<Camera>();
        main.transform.position = new Vector3(0f, 3f, -10f);
        var ui = new GameObject("UI").AddComponent<Camera>();
        ui.orthographic = true;
        // The conversion uses UICamera.currentCamera, so it is set here and cleared in finally
        // along with both camera objects.
        UICamera.currentCamera = ui;
        try
        {
            Assert.False(InvertCamera.IsInverted);
            Vector3 world = new Vector3(2f, 1f, 0f);
            Vector3 back = NGUIHelper.NGUIToWorldPosition(NGUIHelper.WorldToNGUIPosition(world));
            Assert.Equal(world.x, back.x, 3);
            Assert.Equal(world.y, back.y, 3);
        }
        finally
        {
            UICamera.currentCamera = null;
            UnityEngine.Object.DestroyImmediate(main.gameObject);
            UnityEngine.Object.DestroyImmediate(ui.gameObject);
        }
    }
}
