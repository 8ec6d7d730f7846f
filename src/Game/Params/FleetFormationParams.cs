/*
 * Holds a list of named fleet formations. Each formation has two Vector2 arrays (Positions and
 * OverridePositions), attack, alignment and debug-render flags, and a ScaleRange that defaults to
 * -1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Core.Logging;
using Lib.Engine.Params;
using Game.Data;
using com.belvora.net.proto;
using Game.Params;
using Game.Params.Combat;
using Lib.Core.Components;
using WebSocketSharp;

namespace Game.Params
{
    public class FleetFormationParams : ParamsBase
    {
        [Serializable]
        public class Formation
        {
            public string Name;
            public bool IsAttack;
            public bool AlignToX;
            public bool DebugRender;

            public Vector2[] Positions;
            public Vector2[] OverridePositions;

            public float ScaleRange = -1f;
        }

        public List<Formation> Formations = new List<Formation>();

        /// <summary>
        /// Turns off DebugRender on every formation in the list; an empty list leaves nothing to
        /// change.
        /// </summary>
        public void ResetRendered()
        {
            foreach (Formation f in Formations)
            {
                f.DebugRender = false;
            }
        }

        public void Export()
        {
        }
    }
}
