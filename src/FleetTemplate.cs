/*
 * Stores inspector-set data describing a fleet. The class declares only serialized fields and a
 * static array of state names, and defines no methods. [ExecuteInEditMode] lets Unity run its
 * callbacks in the editor as well as in play mode.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Params;
using static Lib.Engine.Params.VisualParams;
using UnityEngine;

[ExecuteInEditMode]

public class FleetTemplate : Lib.Core.Components.TaldevexBehaviour
{
    #region private constants

    /// <summary>
    /// A static array of state names, shared by every instance rather than serialized per object.
    /// </summary>
    private static string[] mUpdateStatesInCode = new[]
    {
        "normal", "enemy", "battle", "enemybattle", "wartarget", "wartargetbattle", "alert",
        "alertbattle", "destroyed", "destroyedother", "destroyedvega"
    };
    #endregion

    #region Public members

    [SerializeField]
    private string Class;

    /// <summary>
    /// The default holds a {0} placeholder, so this is a format pattern rather than a literal name.
    /// </summary>
    [SerializeField]
    private string DisplayName = "fleet0{0}";

    [SerializeField]
    private Rect Area;

    [SerializeField]
    private string Viewport;

    /// <summary>
    /// With FinalFleetIndex, this gives a default fleet index range of 1 to 6.
    /// </summary>
    [SerializeField]
    private int StartingFleetIndex = 1;

    [SerializeField]
    private int FinalFleetIndex = 6;

    [SerializeField]
    private float StaticUrlZoomCutOff = 99999;

    [SerializeField]
    private bool StaticUrlTextScreenSize = true;

    [SerializeField]
    private Vector2 HotSpot;

    [SerializeField]
    private Texture2D HitMaskTexture;

    [SerializeField]
    private TextParamsData GameText;

    [SerializeField]
    private List<NameStringCouple> UpdateStates;

    [SerializeField]
    private GameObject InheritedFxPlacements;

    [SerializeField]
    private GameObject[] InheritedUpdateStates;

    [SerializeField]
    private GameObject[] GenericFxPlacements;

    #endregion
}
