/*
 * Counts NumFrames down each Update; once it reaches zero (the 31st Update for 30) it calls
 * StartPreInit and destroys this component.
 */
using Lib.Core;
using Lib.Core.Logging;
using UnityEngine;
using Game.Controllers.Base;
using Lib.Core.Components;
using Lib.Engine.GameData;

public class DelayedGameInit : TaldevexBehaviour
{
    public int NumFrames = 30;
    public int NumFramesWeb = 0;
    public int NumFramesEditor = 0;

    void Update()
    {
        if (NumFrames-- <= 0)
        {
            Game.Game.Inst.StartPreInit();
            DestroyObject(this);
        }
    }
}
