/*
 * Plain value structs bundle the settings handed to combat setup and to meta-map setup. Because
 * they are structs, assigning or passing one copies it, so changing a property on the copy leaves
 * the caller's value as it was.
 */
using Dest.Math;
using Game.Controllers;
using Game.Entity;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// A new CombatInitParams() starts with every flag false, every string and the worker null, and
    /// both integers 0, so any property the caller does not set keeps that default.
    /// </summary>
    public struct CombatInitParams
    {
        public bool IsTutorial { get; set; }
        public String BattleId { get; set; }
        public String BattleUID { get; set; }
        public String BattleLocClientCoords { get; set; }
        public bool IsSpectator { get; set; }
        public bool IsBaseCombat { get; set; }
        public bool ReturnToBase { get; set; }
        public bool IsClientBase { get; set; }
        public Lib.Core.Worker.IWorker ReturnWorker { get; set; }
        public int TestBattleSide { get; set; }
        public String EncounterId { get; set; }
        public int FleetId { get; set; }
    }

    public struct MetaInitParams
    {
        public int MapId { get; set; }
        public global::Game.Controllers.MetaConnectionHandle PrimaryConnection { get; set; }
        public global::Game.Controllers.MetaConnectionHandle SecondaryConnection { get; set; }
        public String ViewFleetId { get; set; }
    }
}
