using System;
using System.Collections.Generic;
using Lib.Engine.Graphics;
using Lib.Core.Math;
using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using com.belvora.net.proto;
using Game.Data;
using Lib.Engine.Params;
using Lib.Core.Components;

namespace Game.Params.Combat
{
    [Serializable]
    public class AnimParams
    {
        public bool TriggerByDistance = true;
        //determines how far the planet center have to move away relative to planet radius before particular fx (self) is activated.
        //< 1.0 - the fx is activated closer to the battle viewport center
        //> 1.0 - the fx is activated more to the edge of the periphery of the battle viewport
        public float TriggerDistanceMultiplier = 2.0f;

        public bool TriggerByMovement = true;
        public float TriggerBySpeedFactor = 0.5f;

        public bool TriggerBySpawnServerEvent = true;

        /// <summary>
        ///  This time is expected to be less or equal to the duration needed by the battle fx which it is associated with to get activated by the player
        ///  Request: the default or generic spawn for all ships
        /// </summary>
        public float SpawnActiveAnimationDuration = 1;

        /// <summary>
        /// Duration for the visible ship bit in case client has spawned the ship.
        /// </summary>
        public float SpawnInactiveAnimationDuration = 1;
    }

    [Serializable]
    public class DamageParams
    {
        public bool EnableDamageVolumes = false;
    }

    [Serializable]
    public class WarmupParams
    {
        public float MeshGlowIntensity = 20f;
        public float MeshFlowFadeOutTime = 1f;

    }

    [Serializable]
    public class WarpParams
    {
        public string FxName = "fxsystem/striker/test"; 
    }

    [Serializable]
    public class DeathParams
    {     
        public float ExtraLifeTime;      
        public float RollRange = 80f;  
        public float Darkening = -0.8f;
    }

    [Serializable]
    public class GlowAnimationParams
    {
        /// <summary>
        /// In seconds per period
        /// </summary>
        public float GlowAnimationFrequency;

        public float GlowAnimationMinValue;
        public float GlowAnimationMaxValue = 1;    
    }

    /// <summary>
    /// Display and animation settings for a ship.
    /// </summary>
    public class ShipParams : VisualParams
    {       
        public WarpParams FxWarp;
        public DeathParams Death;
        public AnimParams Animation;
        public DamageParams Damage;
        public WarmupParams Warmup;
                  
        public float SelectionEffectSize = 1;
        public float ClickableSize = 50.0f;
        /// <summary>
        /// Extra scale used on mobile; 1.3 draws ships 30% larger.
        /// </summary>
        public float MobileVisualScale = 1.3f;
        
        public float RollRange = 45f;
        public float RollSpeed = 0.01f;     
        public GlowAnimationParams GlowAnimation;

        [SerializeField] //status icon placement objects are inside prefab
        public GameObject StatusIconPlacements;
    }

    /// <summary>
    /// Placement lists for status icon fx and modifier fx; only the modifier placements are
    /// initialised in Start.
    /// </summary>
    public class IconStatusParam : TaldevexBehaviour
    {
        public List<FxPlacementStatusParam> StatusFxPlacements; // icon status fx placement params
        public FxPlacementParams[] ModifiersFxPlacements;          // icon modifier params

        private void Start()
        {
            foreach (var placement in ModifiersFxPlacements) { placement.Init(); }
        }
    }

    public class MegaShipParams : ShipParams
    {
        [Header("Megaship data")]
        public Material Material;
    }
}
