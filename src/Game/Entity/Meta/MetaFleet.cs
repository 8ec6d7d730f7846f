/************************************************************************\

	Disposable fleet entity in meta space.

	Selecting a fleet will show the navigation line between its position
	and its destination and use a MetaActionNode to set the direction of
	travel.

\************************************************************************/
using UnityEngine;

using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Math;


using Lib.Engine.Params;
using Lib.Engine.Event;
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Audio;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.UIManagement;
using Game.Controllers;
using Game.Controllers.Meta;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Controllers.Base;
using Game.Controllers.Alliance;
using Game.Entity.Meta.MetaUI;

namespace Game.Entity.Meta
{
	/// <summary>
	/// MetaFleet is the view-side entity for one fleet in meta space. It gets all game state from
	/// its MetaFleetController and turns that controller's events into state labels, effects,
	/// selection visuals, movement and target lines, a jump range arc, and sounds. Most members
	/// read FleetController on each call and hold no copy of its state; the fields below only track
	/// what is currently shown or playing.
	/// </summary>
	public class MetaFleet : MetaObject
	{
		//
		// Static constants
		//
		public const string STATE_ENEMY					= "enemy";                  // Enemies
		/// <summary>
		/// These state labels are returned by CurrentState and passed through SetState. Each
		/// relation label has a "battle" variant, which CurrentState picks while the controller's
		/// ActivityState equals STATE_BATTLE.
		/// </summary>
		public const string STATE_BATTLE				= "battle";
		public const string STATE_ENEMY_BATTLE			= "enemybattle";

		public const string STATE_ENEMY_WAR				= "wartarget";              // Enemies during war or civil unrest
		public const string STATE_ENEMY_WAR_BATTLE		= "wartargetbattle";

		public const string STATE_ENEMY_ALERT			= "alert";                  // Foelisted fleets or enemies of alliance at war
		public const string STATE_ENEMY_ALERT_BATTLE	= "alertbattle";

        // Events
		public const string FX_STOP					= "fx-stop";
		/// <summary>
		/// These effect names are passed to PlayEffect and StopEffect. FX_VIPICON is used as a
		/// prefix with the rank number appended, so VIP rank 2 plays "fx-vipicon2".
		/// </summary>
		public const string FX_SELECT				= "fx-select";
		public const string FX_ESCORTED				= "fx-escorted";
        public const string FX_HOSTILE              = "fx-hostile";
	    public const string FX_IDLE					= "fx-idle";
        public const string FX_VALID_TARGET         = "fx-validtarget";
		public const string FX_GUARD				= "fx-guard";
        public const string FX_WARN                 = "fx-warn";
        public const string FX_PATROL               = "fx-patrol";
        public const string FX_CHASE                = "fx-chase";
		public const string FX_THIEF				= "fx-thief";
		public const string FX_GROUP				= "fx-group";
		public const string FX_EXCLAIM				= "fx-exclaim";
        public const string FX_VIPICON              = "fx-vipicon";

		/// <summary>
		/// OnRemove passes three of these view effect names to mView.AddEffect, together with the
		/// controller's position.
		/// </summary>
		public const string META_EFFECT_EXPLOSION = "explosion";
		public const string META_EFFECT_WARP_IN = "warpin";
		public const string META_EFFECT_WARP_OUT = "warpout";
		public const string META_EFFECT_WARP_10 = "warp_10";
		public const string META_EFFECT_ALIENBASE_REMOVED = "alienbase_removed";
		public const string META_EFFECT_ALIENBASE_DESTROYED = "alienbase_destroyed";

		/// <summary>
		/// OnRemove compares its reason string with these. "resource taken" and "drift finished"
		/// both produce a destruction effect and the explosion sound. "damaged" produces only the
		/// base-removed effect.
		/// </summary>
		public const string ON_REMOVE_REASON_RESOURCE_TAKEN = "resource taken";
		public const string ON_REMOVE_REASON_DRIFT_FINISHED = "drift finished";
		public const string ON_REMOVE_REASON_DAMAGED = "damaged";

		/// <summary>
		/// These are effect paths loaded through LoadCustomEffect. SelectedEffectUrl chooses among
		/// the non-flagship paths, and GetFlagshipSelectEffect chooses among the FLAGSHIP_* paths.
		/// </summary>
		private const string VEGA_SELECTION_EFFECT = "fxsystem/hud/meta_enemy_fleet_01";
		private const string PLAYER_SELECTION_EFFECT = "fxsystem/hud/select_friend_fleet_meta_01";
        private const string ENEMY_SELECTION_EFFECT = "fxsystem/hud/meta_enemy_fleet_01";
        private const string ALIEN_SELECTION_EFFECT = "fxsystem/hud/meta_select_alien";
		private const string ALIEN_BASE_SELECTION_EFFECT = "fxsystem/alien/alien_meta_base_selection_01";
		private const string ALIEN_BASE_SELECTION_EFFECT_2 = "fxsystem/alien/alien_meta_base_selection_02";
        /// <summary>
        /// Flagship selection paths, chosen by relation in GetFlagshipSelectEffect.
        /// HandleOnHealthChanged also swaps in the destroyed path when a flagship's health reaches
        /// exactly zero.
        /// </summary>
        private const string FLAGSHIP_PLAYER_SELECTION_EFFECT = "fxsystem/flagship_selection_player";
        private const string FLAGSHIP_ENEMY_SELECTION_EFFECT = "fxsystem/flagship_selection_otherplayer";
        private const string FLAGSHIP_ALLIANCE_SELECTION_EFFECT = "fxsystem/flagship_selection_allianceplayer";
        private const string FLAGSHIP_ALERT_SELECTION_EFFECT = "fxsystem/flagship_selection_alertplayer";
        private const string FLAGSHIP_FRIENDLY_SELECTION_EFFECT = "fxsystem/flagship_selection_alliancefriendly";
        private const string FLAGSHIP_WAR_SELECTION_EFFECT = "fxsystem/flagship_selection_warplayer";
        private const string FLAGSHIP_DESTROYED_SELECTION_EFFECT = "fxsystem/flagship_selection_destroyed";
        /// <summary>
        /// CurrentState returns the destroyed labels whenever controller health is not above zero.
        /// They are split by owner: the local player, player id "1", or anyone else.
        /// </summary>
        public const string STATE_FRIENDLY             = "friendly";
        public const string STATE_FRIENDLY_BATTLE      = "friendlybattle";

        public const string STATE_DESTROYED             = "destroyed";
        public const string STATE_DESTROYED_OTHER       = "destroyedother";
        public const string STATE_DESTROYED_VEGA        = "destroyedvega";

		/// <summary>
		/// The combat effect replaces the escort effect while a flagship is in battle.
		/// GetFlagshipEscortEffect picks one of the escort effect names from the fleet's relation
		/// to the local player.
		/// </summary>
		public const string FX_FLAGSHIP_COMBAT = "fx-flagship-combat";
        public const string FX_FLAGSHIP_ESCORT_PLAYER = "fx-flagship-escortplayer";
        public const string FX_FLAGSHIP_ESCORT_ENEMY = "fx-flagship-escortenemy";
        public const string FX_FLAGSHIP_ESCORT_ALLIANCE = "fx-flagship-escortalliance";
        public const string FX_FLAGSHIP_ESCORT_ALERT = "fx-flagship-escortalert";
        public const string FX_FLAGSHIP_ESCORT_FRIENDLY = "fx-flagship-escortfriendly";
        public const string FX_FLAGSHIP_ESCORT_WAR = "fx-flagship-escortwar";
        public const string FX_FLAGSHIP_ESCORT_DESTROYED = "fx-flagship-escortdestroyed";

		// Distance and battle indicator alpha levels
		private const float READY_RANGE_ALPHA = 100f;
		/// <summary>
		/// Alpha targets for the jump range arc, eased in GfxUpdate on a 0 to 100 scale. The value
		/// is clamped to that range and then cast to a byte for SetAlpha.
		/// </summary>
		private const float COOLDOWN_RANGE_ALPHA = 20f;
		private const float ZERO_RANGE_ALPHA = 0f;

		//
		// Instance variables
		//
        private float mTimeInit;

        /// <summary>
        /// Filled in asynchronously by OnEffectsLoaded after CreateSelectedVisual queues the
        /// prefab. It is null until then, so every use checks it first.
        /// </summary>
        public FleetEffectsController mEffectsUI;

        /// <summary>
        /// These shapes are requested asynchronously by InitMovementLines and InitRangeShape and
        /// stay null until their load callbacks run. Dispose releases all three.
        /// </summary>
        private GfxShape mMovementLine;
        private GfxShape mTargetLine;
        private GfxShape mRangeShape;

        /// <summary>
        /// Current alpha of the range arc. GfxUpdate moves it each frame toward READY_RANGE_ALPHA,
        /// COOLDOWN_RANGE_ALPHA or ZERO_RANGE_ALPHA.
        /// </summary>
        private float mRangeArcAlpha;
		/// <summary>
		/// Mesh scale taken from MetaFleetParams.VisualScale in Construct. Render multiplies it
		/// into the view's two fleet scales; it stays 1 when the params are not MetaFleetParams.
		/// </summary>
		private float VisualMeshScale = 1.0f;

		/// <summary>
		/// Path of the flagship selection effect currently loaded, or empty when none is loaded.
		/// HandleOnHealthChanged replaces it with the destroyed effect only when it is non-empty.
		/// </summary>
		private string mCurrentSelectedEffect = string.Empty;
		/// <summary>
		/// Name of the escort effect that is playing, or paused for combat or warp. Empty means the
		/// fleet is not an escort target, and OnUpdateRelation refreshes the effect only when this
		/// is non-empty.
		/// </summary>
		private string mCurrentEscortEffect = string.Empty;

		// Sounds
		private SoundInitParams mSoundInitParams_FleetSelect;
		private SoundInitParams mSoundInitParams_UIFleetMove;
		private SoundInitParams mSoundInitParams_MoveStop;
		private SoundInitParams mSoundInitParams_FleetExplode;
        private SoundInitParams mSoundInitParams_PursuitLoopSip;
        private SoundInitParams mSoundInitParams_ThiefAlarmSip;
        private SoundInitParams mSoundInitParams_ShareCargoSip;
		private SoundInitParams mSoundInitParams_ThiefAlarmOneShot;
        /// <summary>
        /// Live sound instances, captured in OnPlay callbacks. Keeping them lets the code fade or
        /// stop them, and lets AudioPositionUpdate move them with the fleet.
        /// </summary>
        private SoundObject mPursuitLoopSound;
        private SoundObject mThiefAlarmSound;

        /// <summary>
        /// Time.time stamps set in OnActivityStateChanged. GfxUpdate reads them to delay the stop
        /// sound by 0.1 s, and to add the arrival voice line after moves that lasted more than 60
        /// s.
        /// </summary>
        private float mLastMoveTime;
        private float mLastMoveStopTime;
        /// <summary>
        /// Set when the fleet goes from move to idle. GfxUpdate then plays the stop sound only if
        /// the fleet is still idle 0.1 s later, and clears the flag if the fleet starts moving
        /// again first.
        /// </summary>
        private bool mDelayStopSound;
		/// <summary>
		/// True while this fleet pursues a fleet known to FleetManager. OnPursuitLoopSoundPlayed
		/// checks it, so a loop that starts after the pursuit has ended is stopped at once.
		/// </summary>
		private bool mIsInPursuitOfPlayer;
        /// <summary>
        /// Whether the thief alarm loop should be playing. OnThiefAlarmSoundPlayed stops any alarm
        /// instance that arrives after this flag has been cleared.
        /// </summary>
        private bool mThiefSoundActive;
        /// <summary>
        /// Remembered thief state, so that thief effects can be shown again when the fleet undocks
        /// from the black market.
        /// </summary>
        private bool mIsThief;
		/// <summary>
		/// True from the start of a warp until the activity state leaves "warp". While set, the
		/// escort effect stays stopped, and Dispose skips the stop sound.
		/// </summary>
		private bool mWarpingOut;

        /// <summary>
        /// HandleOnEscortStateChanged sets this on escort state 3 and clears it on state 0. While
        /// it is set, PlaySound and both PlayVoiceActor overloads do nothing; calls that go
        /// straight to AudioEngine or VoiceActor are not affected.
        /// </summary>
        private bool mMuted;

	    /// <summary>
	    /// Whether the flagship combat effect is showing, so that battle start and end events each
	    /// toggle it only once.
	    /// </summary>
	    private bool mInCombat;

		/// <summary>
		/// Result of IsBaseFleet, cached in Init. It selects the base selection and removal
		/// effects, and it keeps the valid-target marker off.
		/// </summary>
		private bool mIsBaseFleet;

        private MetaActionNode mActionNode;

        //
        // Property accessors/modifiers
        //
        public MetaActionNode ActionNode
		{
            get
            {
                return this.mActionNode;
            }
            set
            {
                // The setter keeps the node's draggability in step with the controller's
                // interaction availability, then positions the node through UpdateActionNode.
                // Assigning null skips the draggable step, and UpdateActionNode then does nothing.
                this.mActionNode = value;
                if (this.mActionNode != null)
                {
                    this.mActionNode.Draggable = this.FleetController.IsAvailableForInteraction();
                } 

                UpdateActionNode();
            }
		}

        /// <summary>
        /// Casts the base controller field. The result is null when the controller is not a
        /// MetaFleetController, which is why many members check it.
        /// </summary>
        public MetaFleetController FleetController
        {
            get
            {
                return this.mController as MetaFleetController;
            }
        }

        private static Logger log = Log.GetLoggerForClass(typeof(MetaFleet));

        public override string CurrentState
        {
            get
            {
                // Any update state other than normal takes precedence over all of the
                // relation-based labels below.
                string defaultReturnValue = CurrentUpdateState;
                if (defaultReturnValue != Lib.Engine.Entity.Visual.STATE_NORMAL)
                {
                    return defaultReturnValue;
                }
                MetaFleetController controller = FleetController;
                if (controller != null)
                {
                    bool isOwnedByPlayer = controller.IsOwnedByLocalPlayer;

                    // Health above zero selects a relation label; zero or less falls through to
                    // the destroyed labels at the end.
                    if (controller.Health > 0f)
                    {
                        // Looks up an active civil war that is not yet completed. A null result
                        // skips the civil-war rule in both branches below.
                        CivilWarController cwCtrl = RootView.Inst.BaseControl.FindObj<CivilWarController>((CivilWarController c) => c.IsActive && !c.EventCompleted);
                        FriendsController fCtrl = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
                        var sectorId = RootView.Inst.BaseControl.PlayerInfo.SectorId;

                        // This battle branch mirrors the non-battle branch that follows, returning
                        // the *_BATTLE variant of each label.
                        if (controller.ActivityState == STATE_BATTLE)
                        {
                            if (!isOwnedByPlayer)
                            {
                                // Civil-war rule: for a fleet not allied with the local player
                                // whose home sector is a civil-war enemy of the local sector, a
                                // friendly stance still wins. Otherwise the fleet is an alert
                                // target before the event starts and a war target after. For
                                // example, an AT_WAR stance with the event not yet started gives
                                // STATE_ENEMY_ALERT_BATTLE.
                                if (cwCtrl != null && !GetMetaObjectController.IsAlliedWithLocalPlayer && cwCtrl.IsCivilWarEnemy(sectorId, controller.HomeSector))
                                {
                                    if (controller.Relation == AllianceRelationsController.Stances.FRIENDLY)
                                    {
                                        return STATE_FRIENDLY_BATTLE;
                                    }

                                    if (!cwCtrl.EventStarted)
                                    {
                                        return STATE_ENEMY_ALERT_BATTLE;
                                    }
                                    return STATE_ENEMY_WAR_BATTLE;
                                }
                                switch (controller.Relation)
                                {
                                    case AllianceRelationsController.Stances.FRIENDLY:
                                        return STATE_FRIENDLY_BATTLE;
                                    case AllianceRelationsController.Stances.AT_WAR:
                                        return STATE_ENEMY_WAR_BATTLE;
                                    case AllianceRelationsController.Stances.ON_ALERT:
                                        return STATE_ENEMY_ALERT_BATTLE;
                                    // With no alliance stance to go by, social friends count as
                                    // friendly and foelisted players count as war targets;
                                    // everyone else is a plain enemy.
                                    default:
                                        if (RootView.Inst.SocialFriendsController.IsFriend(controller.PlayerId))
                                        {
                                            return STATE_FRIENDLY_BATTLE;
                                        }

                                        if (fCtrl.IsFoelisted(controller.PlayerId))
                                        {
                                            return STATE_ENEMY_WAR_BATTLE;
                                        }
                                        return STATE_ENEMY_BATTLE;
                                }
                            }
                            // Only the local player's own fleet reaches this point while in
                            // battle.
                            return STATE_BATTLE;
                        }
                        else
                        {
                            if (!isOwnedByPlayer)
                            {
                                if (cwCtrl != null && !GetMetaObjectController.IsAlliedWithLocalPlayer && cwCtrl.IsCivilWarEnemy(sectorId, controller.HomeSector))
                                {
                                    if (controller.Relation == AllianceRelationsController.Stances.FRIENDLY)
                                    {
                                        return STATE_FRIENDLY;
                                    }

                                    if (!cwCtrl.EventStarted)
                                    {
                                        return STATE_ENEMY_ALERT;
                                    }
                                    return STATE_ENEMY_WAR;
                                }
                                switch (controller.Relation)
                                {
                                    case AllianceRelationsController.Stances.FRIENDLY:
                                        return STATE_FRIENDLY;
                                    case AllianceRelationsController.Stances.AT_WAR:
                                        return STATE_ENEMY_WAR;
                                    case AllianceRelationsController.Stances.ON_ALERT:
                                        return STATE_ENEMY_ALERT;
                                    default:
                                        if (RootView.Inst.SocialFriendsController.IsFriend(controller.PlayerId))
                                        {
                                            return STATE_FRIENDLY;
                                        }

                                        if (fCtrl.IsFoelisted(controller.PlayerId))
                                        {
                                            return STATE_ENEMY_WAR;
                                        }
                                        return STATE_ENEMY;
                                }
                            }
                            // The local player's own fleet uses the normal state when not in
                            // battle.
                            return Lib.Engine.Entity.Visual.STATE_NORMAL;

                        }
                    }
                    else
                    {
                        if (isOwnedByPlayer)
                        {
                            return STATE_DESTROYED;
                        }
                        if (controller.PlayerId == "1")
                        {
                            return STATE_DESTROYED_VEGA;
                        }
                        return STATE_DESTROYED_OTHER;
                    }
                }

                // Reached only when there is no fleet controller.
                return base.CurrentState;
            }
        }

        protected override string SelectedEffectUrl
        {
            get
            {
                // Priority is flagship first, then the local player's own fleet, then player id
                // "1", then the generic enemy path.
                if (FleetController != null)
                {
                    if (FleetController.HasAllianceFlagship)
                    {
                        return GetFlagshipSelectEffect();
                    }
                    if (FleetController.IsOwnedByLocalPlayer)
                    {
                        return PLAYER_SELECTION_EFFECT;
                    }

                    if (FleetController.PlayerId == "1")
                    {
	                    // Base fleets choose their effect by GetBaseFleetType. A type of -1 falls
	                    // out of this block to base.SelectedEffectUrl.
	                    if (mIsBaseFleet)
	                    {
		                    int type = GetBaseFleetType();
		                    if (type == 1)
		                    {
			                    return ALIEN_BASE_SELECTION_EFFECT;
		                    }
				    		else if (type == 2)
		                    {
			                    return ALIEN_BASE_SELECTION_EFFECT_2;
		                    }
	                    }
	                    else
	                    {
		                    if (FleetController.FleetType == "AlienFleet")
		                    {
			                    return ALIEN_SELECTION_EFFECT;
		                    }
		                    return ENEMY_SELECTION_EFFECT;
	                    }
                    }
                    else
                    {
                        return ENEMY_SELECTION_EFFECT;
                    }
                }
                return base.SelectedEffectUrl;
            }
        }

        public override void Init()
		{
		    // Base-fleet status is decided once here after base initialisation and is cached. Base
		    // fleets also set up local effects in the sector view.
		    base.Init();

			mIsBaseFleet = IsBaseFleet();
			if (mIsBaseFleet)
			{
				SetupLocalEffectsInSectorView();
			}
        }

	    /// <summary>
	    /// Scans every faction under "factions" in the root context for one whose overrideId equals
	    /// this fleet's playerIdOverride and whose factionType is "AlienBase". Both lookups default
	    /// to -1, so a fleet without an override matches an AlienBase faction that also has no
	    /// overrideId.
	    /// </summary>
	    private bool IsBaseFleet()
	    {
            ContextMap factions = Context.Root.Get("factions") as ContextMap;
            int playerIdOverride = FleetController.CurrentContext.GetValueOrElse<int>("fleetTemplate.playerIdOverride", -1);
            foreach (string factionType in factions.Keys)
            {
                int factionPlayerId = factions.GetValueOrElse<int>(factionType + ".overrideId", -1);
                string factionClassName = factions.GetValueOrElse<string>(factionType + ".factionType", string.Empty);
                if (factionPlayerId == playerIdOverride && factionClassName == "AlienBase")
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Maps the context value "type.type" to 1 or 2 for the two base templates named here. Any
		/// other or missing value gives -1.
		/// </summary>
		private int GetBaseFleetType()
	    {
	        string type = FleetController.CurrentContext.GetValueOrElse("type.type", string.Empty);
	        switch(type)
	        {
					case "FleetAlienBase01":
						return 1;
					case "FleetAlienBase02":
						return 2;
	            default:
	                return -1;
	        }
	    }

		public override void Construct(EntityParams p)
		{
			// The mesh scale is read after base construction has stored the params in mParams.
			base.Construct(p);

			MetaFleetParams param = mParams as MetaFleetParams;
			if(param != null)
			{
				this.VisualMeshScale = param.VisualScale;
			}
		}

		/// <summary>
		/// Tears down the selection UI dialog, the three shapes, the action node, both looping
		/// sounds, the thief registration and the FleetManager subscriptions, all before
		/// base.Dispose runs.
		/// </summary>
		public override void Dispose()
		{
            if (mEffectsUI != null)
            {
                mEffectsUI.GetComponent<DialogController>().Close();
            }

            Disposable.SafeDispose(ref mMovementLine);
            Disposable.SafeDispose(ref mTargetLine);
            Disposable.SafeDispose(ref mRangeShape);

            // Assigning null goes through the ActionNode setter. Because the node is now null,
            // UpdateActionNode does nothing.
            if (this.ActionNode != null)
			{
                this.ActionNode.Visible = false;
                this.ActionNode = null;
            }

            // Both loop sounds are ended here. The thief alarm is stopped at once rather than
            // faded.
            StopPursuitSound();
            ForceStopThiefAlarmSound();

            if (RootView.Inst.CurrentView is MetaView)
            {
                (RootView.Inst.CurrentView as MetaView).RemoveThief(this);
            }

            // OnConstDataLoaded adds these handlers only for other players' fleets. Removing a
            // handler that was never added has no effect on a C# event.
            FleetManager.Inst.OnFleetSelected -= HandleOnPlayerFleetSelected;
            FleetManager.Inst.OnSelectedFleetLayoutChange -= HandleOnPlayerFleetLayoutChange;

            // The stop sound plays only for the local player's fleets, only when no view change is
            // pending, and not after a warp-out.
            if (FleetController.IsOwnedByLocalPlayer)
            {
                if (!RootView.Inst.ChangeViewPending)
                {
                    if (!mWarpingOut)
                    {
                        PlayStopSound(this.RenderPos, false);
                    }
                }
            }

			base.Dispose();
		}

        protected override void ClearControllerEvents()
        {
            // Must mirror RegisterForControllerEvents: every handler added there is removed here,
            // including the free-battle-slots handler that is added only for co-op fleets.
            base.ClearControllerEvents();

            MetaFleetController fleetController = this.FleetController;
            if (fleetController != null)
            {
                fleetController.OnActivityStateChanged -= OnActivityStateChanged;
                fleetController.OnWarpOut -= OnWarpOut;
                fleetController.OnMove -= OnMove;
                fleetController.OnTarget -= OnTarget;
                fleetController.OnSelect -= OnFleetSelected;
                fleetController.OnPlayFleetSelect -= PlayFleetSelectSound;
                fleetController.OnPlayFleetDefeated -= PlayFleetDefeatedSound;
                fleetController.OnPlayShareCargo -= PlayShareCargoSound;
                fleetController.OnRemove -= OnRemove;
                fleetController.OnMessageForView -= OnMessageFromController;
                fleetController.OnAggressionStateChange -= HandleOnAggressionStateChange;
                fleetController.OnNameAttrSet -= HandleOnNameAttrSet;
                fleetController.OnHealthChanged -= HandleOnHealthChanged;
                fleetController.OnGuardBase -= HandleOnGuardBase;
				fleetController.OnDockedToBlackMarket -= OnDockedToBlackMarket;
                fleetController.OnUpdateRelation -= OnUpdateRelation;
                fleetController.OnThiefStateChange -= HandleOnThiefStateChanged;
                fleetController.OnEscortStateChange -= HandleOnEscortStateChanged;
                fleetController.OnPlayFlagshipEscortFull -= PlayFlagshipEscortFull;
                fleetController.OnBattleStateChange -= HandleOnBattleStateChanged;
                fleetController.OnEscortTargetStateChange -= HandleOnEscortTargetStateChange;
				fleetController.OnControllerReady -= HandleOnControllerReady;
                fleetController.OnFreeBattleSlotsChanged -= HandleOnFreeBattleSlotsChanged;
            }

            // Foelist changes alter relation labels and colors, so the fleet subscribes to the
            // FriendsController when one exists. A missing controller is logged remotely.
            FriendsController fCtrl = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
            if (fCtrl != null)
            {
                fCtrl.OnAddedToFoelist -= HandleOnChangeToFoelist;
                fCtrl.OnRemovedFromFoelist -= HandleOnChangeToFoelist;
            }
            else
            {
                log.Remote("ERROR.MetaObjectController.Init", "Failed finding Friends Controller as it does not exist yet.");
            }
        }

		protected override void RegisterForControllerEvents()
        {
            // After subscribing, this method replays the controller's current state through the
            // same handlers: selection, aggression, guard base, black market dock, thief, battle
            // or escort, co-op slots and VIP rank. That way a fleet whose controller is already in
            // one of these states shows it at once.
            base.RegisterForControllerEvents();

            MetaFleetController fleetController = this.FleetController;

            if (fleetController != null)
            {
                fleetController.OnActivityStateChanged += OnActivityStateChanged;
                fleetController.OnWarpOut += OnWarpOut;
                fleetController.OnMove += OnMove;
                fleetController.OnTarget += OnTarget;
                fleetController.OnSelect += OnFleetSelected;
                fleetController.OnPlayFleetSelect += PlayFleetSelectSound;
                fleetController.OnPlayFleetDefeated += PlayFleetDefeatedSound;
                fleetController.OnPlayShareCargo += PlayShareCargoSound;
                fleetController.OnRemove += OnRemove;
                fleetController.OnMessageForView += OnMessageFromController;
                fleetController.OnAggressionStateChange += HandleOnAggressionStateChange;
                fleetController.OnNameAttrSet += HandleOnNameAttrSet;
                fleetController.OnHealthChanged += HandleOnHealthChanged;
                fleetController.OnGuardBase += HandleOnGuardBase;
				fleetController.OnDockedToBlackMarket += OnDockedToBlackMarket;
                fleetController.OnUpdateRelation += OnUpdateRelation;
                fleetController.OnThiefStateChange += HandleOnThiefStateChanged;
                fleetController.OnEscortStateChange += HandleOnEscortStateChanged;
                fleetController.OnPlayFlagshipEscortFull += PlayFlagshipEscortFull;
                fleetController.OnBattleStateChange += HandleOnBattleStateChanged;
                fleetController.OnEscortTargetStateChange += HandleOnEscortTargetStateChange;
				fleetController.OnControllerReady += HandleOnControllerReady;

                // The local player's fleets get the effects UI, movement lines, range arc and
                // current selection. Flagships skip the UI because they use LoadCustomEffect
                // selection effects instead. Other players' fleets only refresh the valid-target
                // marker.
                if (fleetController.IsOwnedByLocalPlayer)
                {
                	if (!FleetController.HasAllianceFlagship)
	                {
	                	CreateSelectedVisual();
	                }
                    InitMovementLines();
                    InitRangeShape();
                    OnFleetSelected(fleetController.IsSelected); 
                }
                else
                {
                    HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
                }

                // Replays aggression with an old state of -1. HandleOnAggressionStateChange treats
                // -1 as an initial state and starts the pursuit loop directly instead of the
                // pursuit voice line. A missing "aggressionTarget" becomes an empty string.
                if (fleetController.AggressionState > (int)AggressionStates.DISABLED)
                {
                    string targetId;
                    if (!fleetController.CurrentContext.TryGetValue("aggressionTarget", out targetId))
                    {
                        targetId = string.Empty;
                    }

                    HandleOnAggressionStateChange(-1,fleetController.AggressionState, targetId);
                }

                string guardBaseId;
                if (fleetController.CurrentContext.TryGetValue("guardBase", out guardBaseId) && !string.IsNullOrEmpty(guardBaseId))
                {
                    HandleOnGuardBase(guardBaseId);
                }
               
				// Docked fleets take the dock path, which stops thief effects, so mIsThief is
				// stored afterwards for when the fleet undocks. Undocked thieves get their effect
				// with fromEvent false, which means no alarm.
				if (fleetController.IsDockedToBlackMarket)
                {
                    OnDockedToBlackMarket(true);
                    mIsThief = fleetController.IsThief;
                }
                else if (fleetController.IsThief)
                {
                    AdjustThiefEffects(true, false);
                }

                // Battle takes priority over the escort effect. The escort-state replay below runs
                // only for fleets that are not escort targets, and it sets or clears the mute
                // flag.
                if (fleetController.IsInBattle)
                {
                    mInCombat = true;
                    PlayEffect(FX_FLAGSHIP_COMBAT, false);
                }
                else if (fleetController.IsEscortTarget())
                {
                    mCurrentEscortEffect = GetFlagshipEscortEffect();
                    PlayEffect(mCurrentEscortEffect, false);
                }

                if (!fleetController.IsEscortTarget())
                {
                    HandleOnEscortStateChanged(fleetController.EscortState());
                }

	            // Co-op fleets show the group effect and subscribe to free-slot changes here, then
	            // apply the current slot count at once.
	            if (fleetController.IsCoopFleet)
	            {
		            PlayEffect(FX_GROUP, false);
                    fleetController.OnFreeBattleSlotsChanged += HandleOnFreeBattleSlotsChanged;
					HandleOnFreeBattleSlotsChanged(fleetController.FreeBattleSlots);
	            }

                FriendsController fCtrl = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
                if (fCtrl != null)
                {
                    fCtrl.OnAddedToFoelist += HandleOnChangeToFoelist;
                    fCtrl.OnRemovedFromFoelist += HandleOnChangeToFoelist;
                }
                else
                {
                    log.Remote("ERROR.MetaObjectController.Init", "Failed finding Friends Controller as it does not exist yet.");
                }

                // Both feature flags must be on, and a rank of zero or less shows no icon.
                if (RootView.Inst.IsFeatureEnabled("vip") && RootView.Inst.IsFeatureEnabled("vip_mark_display"))
                {
                    if (fleetController.PlayerVIPRank > 0)
                        PlayEffect(FX_VIPICON + fleetController.PlayerVIPRank, false);
                }

            }
        }

        /// <summary>
        /// Foelist events carry a player id. Only a fleet owned by that player refreshes its label
        /// and escort effect.
        /// </summary>
        private void HandleOnChangeToFoelist(string playerId)
        {
            if (FleetController.PlayerId == playerId)
            {
                OnUpdateRelation();
            }
        }

		private void HandleOnControllerReady()
		{
        
            // The alien spawn effect plays only for "AlienFleet" fleets, and only when a loading
            // screen object exists but is not active and enabled. A null loading screen also
            // suppresses the effect.
            if (RootView.Inst.CurrentView != null && FleetController.FleetType == "AlienFleet" && RootView.Inst.LoadingScreen != null && !RootView.Inst.LoadingScreen.isActiveAndEnabled)
            {
                ((MetaView)RootView.Inst.CurrentView).AddEffect("alien_spawn", this.Pos, true);
            }
        }

        /// <summary>
        /// Only flagships react. "starting" swaps the escort effect for the combat effect; "none"
        /// removes the combat effect. The mInCombat flag keeps repeated events from toggling the
        /// effect twice.
        /// </summary>
        private void HandleOnBattleStateChanged(string state)
	    {
			if (FleetController.HasAllianceFlagship)
			{
                if (!mInCombat && state == "starting")
                {
                    mInCombat = true;
                    StopEffect(mCurrentEscortEffect);
                    PlayEffect(FX_FLAGSHIP_COMBAT, false);
                }
                else if (mInCombat && state == "none")
                {
                    mInCombat = false;
                    StopEffect(FX_FLAGSHIP_COMBAT);
                }
            }
        }

        /// <summary>
        /// Only escort state 0, which unmutes, and escort state 3, which mutes, change anything;
        /// any other value leaves the mute flag as it is.
        /// </summary>
        private void HandleOnEscortStateChanged(int state)
        {
            if (state == 0 && mMuted)
            {
                mMuted = false;
            }
            else if (state == 3 && !mMuted)
            {
                mMuted = true;
            }
        }

        private void HandleOnThiefStateChanged(bool thiefState)
        {
            AdjustThiefEffects(thiefState, true);
        }

        /// <summary>
        /// The escort effect name is stored even while combat or warp holds it back.
        /// OnActivityStateChanged plays the stored name when the warp ends.
        /// </summary>
        private void HandleOnEscortTargetStateChange(bool state)
        {
            if (FleetController.HasAllianceFlagship)
            {
                if (state)
                {
                    mCurrentEscortEffect = GetFlagshipEscortEffect();
                    if (!mInCombat && !mWarpingOut)
                    {
                        PlayEffect(mCurrentEscortEffect, false);
                    }
                }
                else
                {
                    StopEffect(mCurrentEscortEffect);
                    mCurrentEscortEffect = string.Empty;
                }
            }
        }

        private void AdjustThiefEffects(bool thiefState, bool fromEvent)
        {
            // The flag is stored first so that later calls from the dock path can restore the
            // state.
            mIsThief = thiefState;
            if (thiefState)
            {
                PlayEffect(FX_THIEF, false);
                // Alarm only for live events, and not within 0.01 s of mTimeInit, so replays
                // during setup stay silent. The one-shot sound is fetched again on each play and
                // is skipped when invalid.
                if (fromEvent && Time.time - mTimeInit > 0.01f)
                {
	                mSoundInitParams_ThiefAlarmOneShot = AudioEngine.Inst.GetSoundFromBankName("uicargothiefalarmonce", this);
	                if (mSoundInitParams_ThiefAlarmOneShot.IsValid)
	                {
		                mSoundInitParams_ThiefAlarmOneShot.SetPos(RenderPos.ToVector3());
                        AudioEngine.Inst.Play(mSoundInitParams_ThiefAlarmOneShot);
                    }
                }

                // Add to threats
                if (RootView.Inst.CurrentView is MetaView)
                {
                    (RootView.Inst.CurrentView as MetaView).AddThief(this);
                }
            }
            else
            {
                // Turning thief off also stops the looping alarm at once.
                StopEffect(FX_THIEF);
                ForceStopThiefAlarmSound();

                // Remove from threats
                if (RootView.Inst.CurrentView is MetaView)
                {
                    (RootView.Inst.CurrentView as MetaView).RemoveThief(this);
                }
            }
        }

	    /// <summary>
	    /// Recomputes the state label from the current relation and, for escort targets only,
	    /// switches the escort effect to match.
	    /// </summary>
	    private void OnUpdateRelation()
		{
            SetState(this.CurrentState);

            if (!string.IsNullOrEmpty(this.mCurrentEscortEffect))
            {
                OnEscortEffectChanged();
            }
        }

        public override bool HasDisplay
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Docking turns off input events, clears the markers, the alarm, the context menu and the
        /// selection, and moves camera follow to the home market if the camera was following this
        /// fleet. Undocking reselects the visuals if this is still the selected fleet, turns events
        /// back on and restores thief effects without an alarm.
        /// </summary>
        private void OnDockedToBlackMarket(bool docked)
        {
            
            if (docked)
            {
                SetOption(Lib.Engine.Entity.Entity.Option.NoEvents);

                if (mEffectsUI != null)
                {
                    mEffectsUI.Deselect();
                }
                StopEffect(FX_VALID_TARGET);
                StopEffect(FX_IDLE);
                StopEffect(FX_THIEF);
				// Called with its default argument, which meets the 0.01 threshold, so the alarm
				// fades out.
				StopThiefAlarmSound();

                if (this.Controller != null && RootView.Inst.ContextMenu != null && RootView.Inst.ContextMenu.IsCurrentContextTarget(Controller))
                {
                    // Clean up "select and move" context menu.
                    RootView.Inst.ContextMenu.Hide();
                }

                if (IsSelected)
                {
                    Deselect();
                }

                // Camera follow is handed over only when the controller chain and a non-empty
                // "blackMarketId" exist, and only when the view has an entity for that market.
                if (mView != null && mView.ScrollCamera != null && mView.ScrollCamera.FollowTarget == this)
                {
                    string homeBlackMarketId;
                    if (this.FleetController != null && 
                        this.FleetController.Controller != null && 
                        this.FleetController.CurrentContext != null && 
                        this.FleetController.CurrentContext.TryGetValue("blackMarketId", out homeBlackMarketId) && 
                        !string.IsNullOrEmpty(homeBlackMarketId))
                    {
						// Find the black market controller, find the appropriate metaobject for that controller (which is the black market), start the camera following
                        MetaMarketController controller = this.FleetController.Controller.FindObj<MetaMarketController>(homeBlackMarketId);
						if (controller != null)
						{
							MetaObject metaMarket = mView.GetEntityFromController(controller) as MetaObject;
							if(metaMarket != null)
							{
		                        metaMarket.FollowObject(0.8f);
							}
                        }
                    }
                }
            }
            else
            {
                // Undocking shows the selection visuals again only when FleetManager still holds
                // this fleet as selected.
                if (FleetManager.Inst.CurrentSelectedFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet == FleetController)
                {
                    OnFleetSelected(FleetController.IsSelected);
                }

                ClearOption(Lib.Engine.Entity.Entity.Option.NoEvents);

                if (mIsThief)
                {
                    AdjustThiefEffects(true, false);
                }
            }
        }

        private void HandleOnNameAttrSet()
	    {
	        // A name change re-runs the valid-target check against the currently selected fleet.
	        HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
	    }

        private void HandleOnPlayerFleetLayoutChange(ProxyFleet obj)
        {
            // A layout change to the selected fleet can change its state or level, so the marker
            // is re-evaluated.
            HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
        }

        private void HandleOnPlayerFleetSelected(ProxyFleet obj)
        {
            // The valid-target marker is considered only when a fleet is selected, FleetManager
            // shows valid targets, and this fleet is not owned by or allied with the local player
            // and is not docked. Every other case stops the marker.
            if (obj != null && FleetController != null && FleetManager.Inst.ShowValidFleetTargets && !FleetController.IsOwnedByLocalPlayer && !FleetController.IsAlliedWithLocalPlayer && !FleetController.IsDockedToBlackMarket)
            {
                // The marker is hidden when the selected fleet's simple state is "empty", when
                // this fleet is in aggressive pursuit, or when this fleet has no health left.
                if (obj.GetSimpleState() == "empty" || FleetController.AggressionState == (int)AggressionStates.AGGRESSIVE_PURSUIT || FleetController.Health <= 0.0f)
                {
                    StopEffect(FX_VALID_TARGET);
                }
                else if (MetaController.IsSafeFleetTarget(obj.Level, FleetController.Level) && !mIsBaseFleet)
                {
                    PlayEffect(FX_VALID_TARGET, false);
                }
                else
                {
	                StopEffect(FX_VALID_TARGET);
                }
            }
            else
            {
                StopEffect(FX_VALID_TARGET);
            }
        }

        private void OnRemove(string reason)
		{
			// Applies only to fleets on the view's map whose PlayerId parses to a number below
			// 1000. int.Parse throws on a non-numeric id.
			if(FleetController.MapId == mView.MapId && int.Parse(FleetController.PlayerId) < 1000)
			{
                if (reason == ON_REMOVE_REASON_RESOURCE_TAKEN || reason == ON_REMOVE_REASON_DRIFT_FINISHED)
				{
					if (mIsBaseFleet)
					{
						mView.AddEffect(META_EFFECT_ALIENBASE_DESTROYED, FleetController.Pos);
					}
					else
					{
						mView.AddEffect(META_EFFECT_EXPLOSION, FleetController.Pos);
					}
					
					PlayExplosionSound(this.RenderPos);
                    // RootView's TimeFleetDepleted is read by OnMessageFromController. A
                    // CollectCargo message within 0.1 s of it plays the depleted voice line.
                    if (reason == ON_REMOVE_REASON_RESOURCE_TAKEN)
                    {
                        RootView.Inst.TimeFleetDepleted = Time.time;
                    }
                }
				else if (reason == ON_REMOVE_REASON_DAMAGED)
				{
					mView.AddEffect(META_EFFECT_ALIENBASE_REMOVED, FleetController.Pos);
				}
			}
		}

		protected override void OnConstDataLoaded(MetaObjectController obj)
		{
			// Runs once constant data is available. For the local player's fleets it repeats the
			// selection-visual setup without the range arc. For other fleets it re-subscribes to
			// FleetManager using remove-then-add, so repeated calls never stack handlers.
			base.OnConstDataLoaded(obj);
			
            var fleetController = this.FleetController;

            if (fleetController != null && fleetController.IsOwnedByLocalPlayer)
            {
                if (!FleetController.HasAllianceFlagship)
                {
                	CreateSelectedVisual();
                }

                InitMovementLines();
                OnFleetSelected(fleetController.IsSelected);
            }
            else if (fleetController != null && !fleetController.IsOwnedByLocalPlayer)
            {
                FleetManager.Inst.OnFleetSelected -= HandleOnPlayerFleetSelected;
                FleetManager.Inst.OnFleetSelected += HandleOnPlayerFleetSelected;

                FleetManager.Inst.OnSelectedFleetLayoutChange -= HandleOnPlayerFleetLayoutChange;
                FleetManager.Inst.OnSelectedFleetLayoutChange += HandleOnPlayerFleetLayoutChange;
                HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
            }
			// mTimeInit is the reference for the 0.01 s checks that keep setup-time thief alarms
			// and move sounds silent.
			mTimeInit = Time.time;
        }

        private void CreateSelectedVisual()
		{
			// Does nothing once the UI exists. The dialog is named after the entity Id and is
			// placed on the scene layer.
			if(mEffectsUI != null)
			{
				return;
			}

			UIManager.Inst.QueueDialog(
               "MetaUI_" + this.Id,
				"UIAssets/Prefabs/UI/MetaHUD/FleetEffects.prefab",
				Call<GameObject>.Make(this.OnEffectsLoaded),
				RootView.LAYER_SCENE, 1);
			
		}

		private void OnEffectsLoaded(object obj)
		{
			// Any earlier UI dialog is closed before the new one is taken over.
			if(mEffectsUI != null)
			{
				mEffectsUI.GetComponent<DialogController>().Close();
			}

			mEffectsUI = (obj as GameObject).GetComponent<FleetEffectsController>();
			mEffectsUI.Target = this;

			//our fleet specific selection logic needs to be fired off here.
			if (FleetManager.Inst.CurrentSelectedFleet != null && FleetManager.Inst.CurrentSelectedFleet.MetaFleet == FleetController)
			{
			   // The new UI is selected only if this is FleetManager's selected fleet and it is
			   // not docked.
			   if (FleetController != null && !FleetController.IsDockedToBlackMarket)
			    {
					// Select the effects
					mEffectsUI.Select();
				}
			}
		}

        public override void Select()
		{
			// The local player's flagship fleets skip the generic selection effect;
			// OnFleetSelected handles their flagship effect instead.
			if (FleetController != null && FleetController.IsOwnedByLocalPlayer && FleetController.HasAllianceFlagship)
			{
				return;
			}

			LoadCustomEffect(SelectedEffectUrl);
			base.Select();
		}

		public override void Deselect()
		{
			// Same exception as Select, so the local player's flagship selection effect is removed
			// only through OnFleetSelected.
			if (FleetController != null && FleetController.IsOwnedByLocalPlayer && FleetController.HasAllianceFlagship)
			{
				return;
			}

			RemoveSelectionEffect();
			base.Deselect();
		}

        public void InitMovementLines()
        {
	        // Lines exist only in SectorView. Each shape is requested only while its field is
	        // null, but the request is asynchronous, so the field stays null until the callback
	        // runs.
	        if (mView is SectorView)
	        {
		        if (mMovementLine == null)
		        {
					GameFactory.Inst.CreateShape(
                            "fleetmovement/moving",
                        "solarsystem-1",
                        Call<GfxShape>.Make(OnMovementLineLoad));
		        }
                
                if (mTargetLine == null)
                {
					GameFactory.Inst.CreateShape(
                            "fleetmovement/target",
                        "solarsystem-1",
                        Call<GfxShape>.Make(OnTargetLineLoad));
                }
	        }
        }

        private void OnMovementLineLoad(GfxShape shape)
        {
            // Any earlier shape is released. The new line is collapsed to a point and hidden until
            // UpdateMovementLine shows it.
            Disposable.SafeDispose(ref mMovementLine);
            shape.SetLine(0,0,0,0);
            mMovementLine = shape;
            mMovementLine.Visible = false;
        }

        private void OnTargetLineLoad(GfxShape shape)
        {
            Disposable.SafeDispose(ref mTargetLine);
            shape.SetLine(0, 0, 0, 0);
            mTargetLine = shape;
            mTargetLine.Visible = false;
        }

        private void UpdateMovementAndTargetLines()
        {
            // The movement line runs first because its horizontal direction is needed to correct
            // the target line for wrap-around.
            float linearDirection = UpdateMovementLine();
            UpdateTargetLine(linearDirection);
        }

        /// <summary>
        /// Returns +1 when the destination lies to the right of or level with the fleet, and -1
        /// when it lies to the left. For example, Pos.x 500 with endPoint.x 200 returns -1. The
        /// endpoint is the controller's EndPos when there is no node or the fleet is following a
        /// target, and the node's world position otherwise.
        /// </summary>
        private float UpdateMovementLine()
        {
            float lineXGradient = 1.0f;

            if (mMovementLine != null)
            {
                mMovementLine.Visible = FleetController.IsSelected;
            }

            if (FleetController.IsSelected)
            {
                // If we're following a target, activate the target line instead
                Vector2 endPoint = ((ActionNode == null) || (FleetController.Target != null)) ? FleetController.EndPos : ActionNode.WorldPosition;

                // If we're viewing via PlanetView, we'll use the PlanetView movement line
                if (RootView.Inst.CurrentView is PlanetView)
                {
                    if (FleetController.IsSelected)
                    {
                        var movementLine = ((PlanetView)RootView.Inst.CurrentView).MovementLine;
                        movementLine.Visible = true;
                        movementLine.Draw(this.Pos, endPoint);
                    }
                }
                else if (mMovementLine != null)
                {
                    mMovementLine.SetLine(this.Pos, endPoint);
                    // The SectorView line is repositioned and advanced by the frame delta; in
                    // PlanetView the view's shared line is drawn instead.
                    mMovementLine.Update(TimeManager.GetDt());
                }

                // Keep track of whether or not we've moved across the sector boundary.
                if (this.Pos.x > endPoint.x)
                {
                    lineXGradient = -1;
                }
            }

            return lineXGradient;
        }

        private void UpdateTargetLine(float lineXGradient)
        {
            // Nothing happens at all when TargetId is "1", not even hiding the line.
            if (FleetController.TargetId != "1")
            {
                // The line is drawn only for a selected fleet that has a target and whose EndPos
                // differs from its position; otherwise the SectorView line is hidden.
                if (FleetController.IsSelected && FleetController.Target != null && !FleetController.EndPos.Equals(this.Pos))
                {
                    Vector2 endPoint = FleetController.Target.Pos;

                    // If we're viewing via PlanetView, we'll use the PlanetView target line
                    if (RootView.Inst.CurrentView is PlanetView)
                    {
                        // We must account for wrap-around
                        float sectorWidth = RootView.Inst.CurrentView.Controller.Bounds.width;
                        // When the target is more than a quarter of the sector width away and lies
                        // in the opposite direction to the movement line, the endpoint is shifted
                        // by one sector width. For example, with width 1000, Pos.x 900, target x
                        // 50 and a gradient of +1: the distance 850 exceeds 250 and the direction
                        // is -1, so x becomes 1050.
                        if (Mathf.Abs(this.Pos.x - endPoint.x) > (sectorWidth * 0.25))
                        {
                            float newLinearDirection = (this.Pos.x < endPoint.x) ? 1 : -1;
                            if (lineXGradient != newLinearDirection)
                            {
                                endPoint.x = endPoint.x + (lineXGradient * sectorWidth);
                            }
                        }

                        var targetLine = ((PlanetView)RootView.Inst.CurrentView).TargetLine;
                        targetLine.Visible = true;
                        targetLine.Draw(this.Pos, endPoint);
                    }
                    else if (mTargetLine != null)
                    {
                        mTargetLine.Visible = true;
                        mTargetLine.SetLine(this.Pos, endPoint);
                        mTargetLine.Update(TimeManager.GetDt());
                    }
                }
                else if (mTargetLine != null)
                {
                    mTargetLine.Visible = false;
                }
            }
        }

        private void InitRangeShape()
		{
			if (mView is SectorView)
			{
                // Only fleets with the "jumpBoost" ability get a range arc. Its radius comes from
                // "jumpBoost_minJumpRange", which defaults to 0.
                Context abilityData = FleetController.HasAbility("jumpBoost");
                if (abilityData != null)
                {	// using jumpBoost to indicate jumpgate
                    float minJumpRange = abilityData.GetValueOrElse("jumpBoost_minJumpRange", 0.0f);
                    GameFactory.Inst.CreateShape(
						"FlagshipRange",
						"backgroundPlanet-1",
						Call<GfxShape>.Make(this.OnRangeShapeLoad, minJumpRange));
                }
            }
        }

        protected void OnRangeShapeLoad(GfxShape shape, float range)
        {
            Disposable.SafeDispose(ref mRangeShape);
            mRangeShape = shape;
            // The inner radii are the range minus the shape's described width, and the outer radii
            // are the range itself, so the arc is a band ending at the range. For example, range
            // 300 with width 20 gives a band from 280 to 300, drawn with 64 quads.
            mRangeShape.SetArcRadiuses((range - shape.Descr.Width), (range - shape.Descr.Width), range, range);
            mRangeShape.NumQuads = 64;
            mRangeShape.Visible = true;
        }

        private void OnActivityStateChanged(string oldState, string newState)
		{
		    MetaFleetController fc = this.FleetController;
			// The following block applies only to the local player's fleets. Leaving warp and
			// UpdateState at the end apply to every fleet.
			if (fc.IsOwnedByLocalPlayer)
			{
                if (fc.IsSelected && ActionNode != null)
                {
                    ActionNode.Draggable = fc.IsAvailableForInteraction();
                }

				// The stop effect plays on entering idle, and it is cleared again when the fleet
				// leaves idle.
				if (newState == "idle" && oldState != "idle")
				{
					this.PlayEffect(FX_STOP, false);
                }

                // Entering warp marks the fleet as warping and stops the escort effect without
                // clearing its name, so it can play again when the warp ends.
                if (newState == "warp" && oldState != "warp")
				{
					mWarpingOut = true;
					if (!string.IsNullOrEmpty(this.mCurrentEscortEffect))
					{
						this.StopEffect(mCurrentEscortEffect);
					}
                }

                // In battle with a target, the hostile marker and the node are hidden. Any other
                // state makes an existing node visible.
                if (newState == STATE_BATTLE && FleetController.Target != null)
                {
                    DisplayHostileSelection(false);

                    if (ActionNode != null)
                    {
                        ActionNode.Visible = false;
                    }
                }
				else if (ActionNode != null)
				{
					ActionNode.Visible = true;
				}

				// Leaving idle cancels any pending delayed stop sound. A move plays the move sound
				// unless it is within 0.01 s of init, using the turning variant when the fleet
				// stopped less than 0.1 s ago. For example, a stop at 10.00 followed by a move at
				// 10.05 plays "shipmoveturn".
				if (newState != "idle" && oldState == "idle")
				{
					mDelayStopSound = false;

					if (newState == "move")
					{
						if (Time.time - mTimeInit > 0.01f)
	                    {
	                    	PlayMoveSound((Vector3)RenderPos, (Time.time - this.mLastMoveStopTime < 0.1f));    
	                    }
						
						mLastMoveTime = Time.time;
					}

					// Stop any idle effects
					this.StopEffect(FX_STOP);
				}
				else if (newState == "idle" && oldState == "move")
				{
					mLastMoveStopTime = Time.time;
					mDelayStopSound = true;
				}

				// Both lines are hidden on every state change; GfxUpdate redraws them while the
				// fleet is moving.
				if (mMovementLine != null)
				{
					mMovementLine.Visible = false;
					mTargetLine.Visible = false;
				}

                mView.HideFleetActionNode(this);
			}

			// For any owner, leaving warp clears the warping flag and resumes the stored escort
			// effect.
			if(oldState == "warp")
			{
				mWarpingOut = false;

				if (!string.IsNullOrEmpty(this.mCurrentEscortEffect))
				{
					this.PlayEffect(mCurrentEscortEffect, false);
				}
			}

			UpdateState();
		}

        private void HandleOnHealthChanged(float value)
	    {
            // Health changes can alter the valid-target marker, which is re-evaluated first.
            HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);

            // Only health of exactly zero triggers the destroyed swap. For flagships, the swap
            // replaces only the selection and escort effects that are currently showing.
            if (value == 0.0f && FleetController != null)
            {
                if (FleetController.HasAllianceFlagship)
                {
                    if (!string.IsNullOrEmpty(mCurrentSelectedEffect))
                    {
                        RemoveSelectionEffect();
                        mCurrentSelectedEffect = FLAGSHIP_DESTROYED_SELECTION_EFFECT;
                        LoadCustomEffect(mCurrentSelectedEffect);
                    }

                    if (!string.IsNullOrEmpty(mCurrentEscortEffect))
                    {    
                        StopEffect(mCurrentEscortEffect);
                        mCurrentEscortEffect = FX_FLAGSHIP_ESCORT_DESTROYED;
                        PlayEffect(mCurrentEscortEffect, false);
                    }
                }             
            }
	    }

        private void HandleOnGuardBase(string targetId)
        {
          
        }

        public void DisplayHostileSelection(bool toggle)
        {
            // Has no effect on the local player's fleets.
            if (FleetController.IsOwnedByLocalPlayer)
            {
                return;
            }

            if (toggle)
            {
                PlayEffect(FX_HOSTILE, false);
            }
            else
            {
                StopEffect(FX_HOSTILE);
            }
        }

        private void OnWarpOut(float progress, float duration, bool warpUninterruptable)
		{

		  // Any warp-out stops the escort effect and the thief alarm. An uninterruptible warp also
		  // turns off input events, hides this fleet's context menu and deselects it.
		  mWarpingOut = true;

			StopEffect(mCurrentEscortEffect);
			ForceStopThiefAlarmSound();
			if (warpUninterruptable)
			{
				SetOption(Lib.Engine.Entity.Entity.Option.NoEvents);
                if (Controller != null && RootView.Inst.ContextMenu != null && RootView.Inst.ContextMenu.IsCurrentContextTarget(Controller))
                {
                    // Clean up "select and move" context menu.
                    RootView.Inst.ContextMenu.Hide();
                }

		        if (this.IsSelected)
		        {
		            this.Deselect();
		        }
            }
		}    

        private void PlayExplosionSound(Vector2 pos)
        {
            // Fetched once, then moved to the given position for each explosion. Playing through
            // PlaySound keeps muted fleets silent.
            if (mSoundInitParams_FleetExplode == null)
            {
                mSoundInitParams_FleetExplode = AudioEngine.Inst.GetSoundFromBankName("shipexplosion", this);
            }
            mSoundInitParams_FleetExplode.SetPos(pos.ToVector3());
            PlaySound(mSoundInitParams_FleetExplode);
        }

        private void OnMove(Vector2 startPoint, Vector2 endPoint)
		{
			// Only the local player's selected fleet reacts, playing the destination sound and
			// showing the action node at the new endpoint.
			if (FleetController.IsOwnedByLocalPlayer && FleetController.IsSelected)
			{
				PlaySound(AudioEngine.Inst.GetSoundFromBankName("uiselectdestination", null));
				mView.ShowFleetActionNode(this);
				UpdateActionNode();
			}
		}

        private void OnTarget()
        {
			// A new target shows the node so that UpdateActionNode can attach it to the target's
			// entity.
			if (FleetController.IsOwnedByLocalPlayer && FleetController.IsSelected)
            {
                mView.ShowFleetActionNode(this);
                UpdateActionNode();
            }
        }

        private void UpdateActionNode()
        {
			// With no target, the node sits at EndPos and is visible only while the activity state
			// is "move". With a target, the node tracks the target's entity and is always visible.
			if (FleetController != null && FleetController.IsOwnedByLocalPlayer && FleetController.IsSelected && ActionNode != null)
            {
                if (FleetController.Target == null)
                {
					ActionNode.SetWorldPosition(FleetController.EndPos, true);
                    if (GetMetaObjectController.ActivityState != "move")
                    {
                        ActionNode.Visible = false;
						
                    }
                    else
                    {
                        ActionNode.Visible = true;
                    }
                }
                else
                {
                    ActionNode.TrackingEntity = mView.GetEntityFromController(FleetController.Target);
                    ActionNode.Visible = true;
                }
            }
        }

        private void HandleOnAggressionStateChange(int oldState, int newState, string targetId)
        {
	        // Any new state other than pursuit ends the pursuit loop and clears the pursuit flag.
	        if (newState != (int) AggressionStates.AGGRESSIVE_PURSUIT)
	        {
		        StopPursuitSound();
	        }

            // Going from patrol to pursuit swaps the valid-target and patrol effects for the
            // warning effect.
            if (oldState == (int)AggressionStates.PATROLLING && newState == (int)AggressionStates.AGGRESSIVE_PURSUIT)
            {
                StopEffect(FX_VALID_TARGET);
                StopEffect(FX_PATROL);
                PlayEffect(FX_WARN, false);
            }
            else if ((oldState == (int)AggressionStates.AGGRESSIVE_PURSUIT || oldState == -1) && newState == (int)AggressionStates.AGGRESSIVE_PURSUIT) // Default value of oldState before event is non-0, so this is okay for now.
            {
                // Staying in pursuit, or starting in it, shows the chase effect. If the target id
                // belongs to a FleetManager fleet, the initial case starts the loop sound
                // directly, while a live change plays the pursuit voice line, which then starts
                // the loop.
                StopEffect(FX_VALID_TARGET);
                StopEffect(FX_WARN);
                PlayEffect(FX_CHASE, false);
                
                if (FleetManager.Inst.GetFleetFromMetaId(targetId) != null)
                {
                    mIsInPursuitOfPlayer = true;

                    if (oldState == -1)
                    {
	                    PlayPursuitLoopSound();
                    }
                    else
                    {
	                    PlayPursuitVO();
                    }
                }
            }
        	else if (oldState == (int)AggressionStates.GUARDING_ENTITY || oldState == (int)AggressionStates.AGGRESSIVE_PURSUIT)
            {
            	// Leaving guard or pursuit for patrol or disabled clears the warning and chase
            	// effects and re-evaluates the valid-target marker for other players' fleets.
            	if (newState == (int)AggressionStates.PATROLLING || newState == (int)AggressionStates.DISABLED)
            	{
					StopEffect(FX_WARN);
                	StopEffect(FX_CHASE);
                	
                    if (!FleetController.IsOwnedByLocalPlayer)
                	{
                    	HandleOnPlayerFleetSelected(FleetManager.Inst.CurrentSelectedFleet);
                    }
            	}

            }
            // The patrol effect follows the new state regardless of the branches above.
            if (newState == (int)AggressionStates.PATROLLING)
            {
                PlayEffect(FX_PATROL, false);
            }
            else if (newState == (int)AggressionStates.DISABLED)
            {
                StopEffect(FX_PATROL);
            }
        }
		
		private void HandleOnFreeBattleSlotsChanged(int numFreeSlots)
		{
			// The exclaim effect shows while a co-op fleet has at least one free battle slot.
			if(FleetController.IsCoopFleet)
			{
				if(numFreeSlots > 0)
				{
					PlayEffect(FX_EXCLAIM, false);
				}
				else
				{
					StopEffect(FX_EXCLAIM);
				}
			}
		}
		
        protected override void HideVisuals()
        {
            // After base hiding, the 3D display is also moved to a far-off position.
            base.HideVisuals();

            if (mCurrentDisplay3D != null)
            {
                mCurrentDisplay3D.SetTransform(new Vector3(999999f, 99999f, 0.0f), Vector3.zero, Quaternion.identity);
            }
        }

		protected override void CreateDisplay3D(string url, VisualParams visualParams, Call<GfxDisplay3D> call, string skin)
		{
			// 3D displays are created only in SectorView. Elsewhere the request is dropped and the
			// callback is not invoked.
			if (mView is SectorView)
			{
				base.CreateDisplay3D(url, visualParams, call, skin);
			}
		}
		
		public override void SetState(string label)
		{
			// For enemy-owned flagships in SectorView, the battle suffix and "other" are stripped
			// from the label. For example, "enemybattle" becomes "enemy" and "destroyedother"
			// becomes "destroyed".
			if (mView is SectorView)
			{
				if (FleetController.HasAllianceFlagship && FleetController.IsOwnedByEnemyPlayer)
				{
					if (label.Contains(STATE_BATTLE))
					{
						label = label.Replace(STATE_BATTLE, string.Empty);
					}
					if (label.Contains(STATE_DESTROYED_OTHER))
					{
						label = label.Replace("other", string.Empty);
					}
				}
			}
			
			base.SetState(label);
		}
		
		public override void Render(float posX, float posY)
        {
            if (mCurrentDisplay3D != null)
            {
                // The 3D transform follows the controller position, with the display rotation
                // offset by 90 degrees. Scale is FleetDynamicScale3D times VisualMeshScale times
                // FleetDynamicScale; for example, 0.5 × 2 × 1.5 gives 1.5 on every axis.
                MetaObjectController controller = Controller as MetaObjectController;
                Pos3 = new Vector3(controller.Pos.x, controller.Pos.y, 0);
            	Rot3 = Quaternion.Euler(0, 0, DisplayRotation + 90);
                float dynamicScale = mView.FleetDynamicScale3D * VisualMeshScale;
				dynamicScale *= mView.FleetDynamicScale;
                Scale3 = new Vector3(dynamicScale,dynamicScale,dynamicScale);
            }
            
            base.Render(posX, posY);

			if(mStaticVisual != null)
			{
				// The static visual is shown when there is either no display but params exist, or
				// a display that is visible. It also requires the entity to be unhidden and
				// visible in the sector, and a live controller that is not docked.
				bool showVisual = (mCurrentDisplay == null && mParams != null) || (mCurrentDisplay != null && mCurrentDisplay.Visible);
				mStaticVisual.Visible = showVisual && !IsHidden && IsSectorObjectVisible && !Lib.Core.Process.Disposable.IsNullOrDisposed(FleetController) && !FleetController.IsDockedToBlackMarket;
			
				var fleetController = this.FleetController;
				// Only when StaticUrlZoomCutOff is below 99990 does the view's FleetTextVisible
				// flag gate the static visual and the relation colors apply.
				if (StaticUrlZoomCutOff < 99990f)
				{
					mStaticVisual.Visible = mStaticVisual.Visible && mView.FleetTextVisible;

					if(FleetController.IsOwnedByLocalPlayer)
					{
						mStaticVisual.Color = mView.FleetTextColorPlayer;
					}
					else if(FleetController.PlayerId == "1") // ALIEN FLEET 
					{
                        // With "cargo_thief" enabled, a destroyed, unshared player-"1" fleet is
                        // colored by who destroyed it. The local user gives the allied color when
                        // in an alliance and neutral otherwise. Destroyer alliance "0" gives war,
                        // the local alliance gives allied, and any other alliance is colored by
                        // stance or by social and foelist status.
                        if(RootView.Inst.IsFeatureEnabled("cargo_thief"))
                        {
                            if (FleetController.Health == 0 && !FleetController.IsShared)
                            {
                                if (FleetController.DestroyerPlayerId == Config.Inst.USER_ID)
                                {
                                    if (RootView.Inst.AllianceControl.IsInAlliance)
                                    {
                                        mStaticVisual.Color = mView.FleetTextColorAllied;
                                    }
                                    else
                                    {
                                        mStaticVisual.Color = mView.FleetTextColor;
                                    }
                                }
                                else if (FleetController.DestroyerAllianceId == "0")
                                {
                                    mStaticVisual.Color = mView.FleetTextColorWar;
                                }
                                else if (FleetController.DestroyerAllianceId == RootView.Inst.AllianceControl.AllianceId)
                                {
                                    mStaticVisual.Color = mView.FleetTextColorAllied;
                                }
                                else
                                {
                                    var destroyerAllianceRelation = RootView.Inst.AllianceControl.FindAllianceRelation(FleetController.DestroyerAllianceId);
                                    if (destroyerAllianceRelation != null)
                                    {
                                        switch (destroyerAllianceRelation.Stance)
                                        {
                                            case AllianceRelationsController.Stances.FRIENDLY:
                                                mStaticVisual.Color = mView.FleetTextColorFriendly;
                                                break;
                                            case AllianceRelationsController.Stances.AT_WAR:
                                                mStaticVisual.Color = mView.FleetTextColorWar;
                                                break;
                                            case AllianceRelationsController.Stances.ON_ALERT:
                                                mStaticVisual.Color = mView.FleetTextColorAlert;
                                                break;
                                            default:
                                                mStaticVisual.Color = mView.FleetTextColor;
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        FriendsController fCtrl = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
                                        if (RootView.Inst.SocialFriendsController.IsFriend(fleetController.PlayerId))
                                        {
                                            mStaticVisual.Color = mView.FleetTextColorFriendly;
                                        }
                                        else if (fCtrl.IsFoelisted(fleetController.PlayerId))
                                        {
                                            mStaticVisual.Color = mView.FleetTextColorWar;
                                        }
                                        else
                                        {
                                            mStaticVisual.Color = mView.FleetTextColor;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                mStaticVisual.Color = mView.FleetTextColor;
                            }
                        }
                        else
                        {
	                        // Leave alien fleets neutral color since they aren't at war with every player.
	                        mStaticVisual.Color = mView.FleetTextColor;
                        }
					}
					else
					{
                        // For other players, the civil-war rule comes first: allied fleets keep
                        // the allied color, and otherwise friendly and alert stances keep their
                        // colors while every other stance shows as war.
                        CivilWarController cwCtrl = RootView.Inst.BaseControl.FindObj<CivilWarController>((CivilWarController c) => c.IsActive && !c.EventCompleted);

                        var sectorId = RootView.Inst.BaseControl.PlayerInfo.SectorId;

                        if (cwCtrl != null && cwCtrl.IsCivilWarEnemy(sectorId, fleetController.HomeSector))
                        {
                            if (GetMetaObjectController.IsAlliedWithLocalPlayer)
                            {
                                mStaticVisual.Color = mView.FleetTextColorAllied;
                            }
                            else
                            {
                                switch (fleetController.Relation)
                                {
                                    case AllianceRelationsController.Stances.FRIENDLY:
                                        mStaticVisual.Color = mView.FleetTextColorFriendly;
                                        break;
                                    case AllianceRelationsController.Stances.ON_ALERT:
                                        mStaticVisual.Color = mView.FleetTextColorAlert;
                                        break;
                                    default:
                                        mStaticVisual.Color = mView.FleetTextColorWar;
                                        break;
                                }
                            }
                        }
                        else if (GetMetaObjectController.IsAlliedWithLocalPlayer)
						{
							mStaticVisual.Color = mView.FleetTextColorAllied;
						}
						else
						{
							switch (fleetController.Relation)
							{
								case AllianceRelationsController.Stances.FRIENDLY:
									mStaticVisual.Color = mView.FleetTextColorFriendly;
									break;
                                case AllianceRelationsController.Stances.AT_WAR:
									mStaticVisual.Color = mView.FleetTextColorWar;
                                    break;
                                case AllianceRelationsController.Stances.ON_ALERT:
                                    mStaticVisual.Color = mView.FleetTextColorAlert;
                                    break;
                                default:
                                    FriendsController fCtrl = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
                                    if (RootView.Inst.SocialFriendsController.IsFriend(fleetController.PlayerId))
                                    {
                                        mStaticVisual.Color = mView.FleetTextColorFriendly;
                                    }
                                    else if (fCtrl.IsFoelisted(fleetController.PlayerId))
									{
										mStaticVisual.Color = mView.FleetTextColorWar;
									}
                                    else
                                    {
                                        mStaticVisual.Color = mView.FleetTextColor;
                                    }
                                    break;
							}
						}
					}
				}
			}
		}

        public override void GfxUpdate(float posX, float posY)
        {
            if (!IsDesktopPlatform)
            {
                // On platforms other than desktop, effect scale follows the view's fleet scale
                // every frame.
                mDynamicFxScale = mView.FleetDynamicScale;
            }

            // The local player's fleets redraw their lines while moving. Otherwise the delayed
            // stop sound is resolved: it is cancelled if the fleet is no longer idle, or played
            // after 0.1 s. The arrival voice line is added when the move began more than 60 s
            // earlier; for example, a start at 100 and a stop sound at 170 add the voice line.
            if (FleetController.IsOwnedByLocalPlayer)
            {
                if (FleetController.ActivityState == "move")
                {
                    UpdateMovementAndTargetLines();
                }
                else if (mDelayStopSound)
                {
                    if (FleetController.ActivityState != "idle")
                    {
                        mDelayStopSound = false;
                    }
                    else
                    {
                        if (Time.time - mLastMoveStopTime > 0.1f)
                        {
                            PlayStopSound(this.RenderPos, (Time.time - mLastMoveTime > 60f));
                            mDelayStopSound = false;
                        }
                    }
                }
            }

            // The range arc shows only while the fleet is selected, placed at the controller
            // position. When the fleet is not eligible to jump, alpha heads to 20 at 125 per
            // second. During warp it falls to 0 at 125 per second. On cooldown it rises to 20 at
            // 25 per second. When ready it rises to 100 at about 267 per second.
            if (mRangeShape != null)
            {
                if (FleetController.IsSelected)
                {
                    MetaObjectController moc = Controller as MetaObjectController;
                    mRangeShape.Visible = true;
                    mRangeShape.SetArcPosition(moc.Pos.x, moc.Pos.y);

                    if (!FleetController.IsActiveForJump())      // Not eligible for jump
                    {
                        if (mRangeArcAlpha > COOLDOWN_RANGE_ALPHA)
							mRangeArcAlpha -= (READY_RANGE_ALPHA * Time.deltaTime) / 0.8f;
                        else if (mRangeArcAlpha < COOLDOWN_RANGE_ALPHA)
							mRangeArcAlpha += (READY_RANGE_ALPHA * Time.deltaTime) / 0.8f;
                    }
                    else if (FleetController.ActivityState == "warp")
                    {
                        if (mRangeArcAlpha > ZERO_RANGE_ALPHA)
							mRangeArcAlpha -= (READY_RANGE_ALPHA * Time.deltaTime) / 0.8f;
                    }
                    else if (FleetController.CurrentContext.GetValueOrElse("jumpcooldown.rem", 0f) > 0) // on cooldown
                    {
                        if (mRangeArcAlpha < COOLDOWN_RANGE_ALPHA)
							mRangeArcAlpha += (COOLDOWN_RANGE_ALPHA * Time.deltaTime) / 0.8f;
                    }
                    else if (mRangeArcAlpha < READY_RANGE_ALPHA)     // Ready
                        mRangeArcAlpha += (80f * Time.deltaTime) / 0.3f;

                    mRangeArcAlpha = Mathf.Clamp(mRangeArcAlpha, ZERO_RANGE_ALPHA, READY_RANGE_ALPHA);
                    mRangeShape.SetAlpha((byte)mRangeArcAlpha);
                }
                else
                {
                    mRangeShape.Visible = false;
                }
            }

            base.GfxUpdate(posX, posY);
        }

        public void OnFleetSelected(bool selected)
        {
			// Only the local player's fleets react, and not while the context value
			// "blackMarketDock" is non-zero.
			if (!FleetController.IsOwnedByLocalPlayer)
			{
				return;
			}

            if (FleetController.CurrentContext.GetValueOrElse("blackMarketDock", 0) != 0)
            {
                return;
            }

            // Selecting notifies the view, then either loads the flagship selection effect or
            // selects the effects UI. Deselecting tells the view there is no selected fleet and
            // reverses the same effects.
            if (selected)
            {
                if (mView != null)
                {
					mView.OnFleetSelected(this);
                }

                // Handle custom effects per selected/deselected state.
                if (FleetController.HasAllianceFlagship)
                {
                    mCurrentSelectedEffect = GetFlagshipSelectEffect();
                    LoadCustomEffect(mCurrentSelectedEffect);
                }
                else if (mEffectsUI != null)
                {
                    mEffectsUI.Select();
                }
            }
            else
            {
                mView.OnFleetSelected(null);

                // Handle custom effects per selected/deselected state.
                if (FleetController.HasAllianceFlagship)
                {
                    RemoveSelectionEffect();
                    mCurrentSelectedEffect = string.Empty;
                }
                else if (mEffectsUI != null)
                {
                    mEffectsUI.Deselect();
                }
            }
        }
        
        public override bool MetaObjectSelect()
		{
			// With an escort pending, selection defers entirely to the base method. Otherwise the
			// local player's fleets become FleetManager's selected fleet before the view takes
			// this fleet as its context target. The context menu then receives the ProxyFleet for
			// own fleets and the meta object controller for others. The method always returns
			// true.
			InputManager.Inst.LastProcessedAction = "FleetObjectSelect";

			if (mView != null)
			{
                if (!FleetManager.Inst.HasPendingEscort)
                {
                    if (FleetController.IsOwnedByLocalPlayer)
                    {
						// If the fleet is a player-owned fleet and we select it, then it needs to initially be set as the selected fleet that's tied to the UI (selected ring, etc)
                        FleetManager.Inst.SelectFleet(this.FleetController.FleetId.ToString());
                    }

					// We need to set the context menu controller early, but this still needs to run for the "1st use" checks
					// and ability highlighting.
					mView.OnNewContextMenuTarget(this);
                    if (FleetController.IsOwnedByLocalPlayer)
                    {
						// If it's a player fleet, there's other stuff we need to do.
                        PlayFleetSelectSound();
                        ProxyFleet fleet = FleetManager.Inst.GetFleetFromBaseId(this.FleetController.FleetId.ToString());
                        RootView.Inst.SetContextMenuController(fleet);
                    }
                    else
                    {
						// Otherwise we can just pass it the controller.
                        RootView.Inst.SetContextMenuController(GetMetaObjectController);
                    }
                }
                else
                {
                    base.MetaObjectSelect();
                }
            }

			return true;
		}
		
		#region Flagship Effects
		/// <summary>
		/// Priority runs: destroyed, own fleet, same alliance, civil-war rule, alliance stance,
		/// social friend, foelisted, and finally enemy. Unlike CurrentState, it uses
		/// FindAllianceRelation on the fleet's AllianceId rather than the controller's Relation.
		/// </summary>
		private string GetFlagshipSelectEffect()
		{
			if (FleetController.Health <= 0.0f)
			{
				return FLAGSHIP_DESTROYED_SELECTION_EFFECT;
			}
			else if (FleetController.IsOwnedByLocalPlayer)
			{
				return FLAGSHIP_PLAYER_SELECTION_EFFECT;
			}
			else if (FleetController.AllianceId == RootView.Inst.AllianceControl.AllianceId)
			{
				return FLAGSHIP_ALLIANCE_SELECTION_EFFECT;
			}
			else
			{
                CivilWarController cwCtrl = RootView.Inst.BaseControl.FindObj<CivilWarController>((CivilWarController c) => c.IsActive && !c.EventCompleted);
                FriendsController fCtrl = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
                AllianceRelationsController allianceRelation = RootView.Inst.AllianceControl.FindAllianceRelation(FleetController.AllianceId);
                var sectorId = RootView.Inst.BaseControl.PlayerInfo.SectorId;

                if (cwCtrl != null && !GetMetaObjectController.IsAlliedWithLocalPlayer && cwCtrl.IsCivilWarEnemy(sectorId, FleetController.HomeSector))
                {
                    if (allianceRelation != null && allianceRelation.Stance == AllianceRelationsController.Stances.FRIENDLY)
                    {
                        return FLAGSHIP_FRIENDLY_SELECTION_EFFECT;
                    }

                    if (!cwCtrl.EventStarted)
                    {
                        return FLAGSHIP_ALERT_SELECTION_EFFECT;
                    }
                    return FLAGSHIP_WAR_SELECTION_EFFECT;
                }

                if (allianceRelation != null)
				{
					switch (allianceRelation.Stance)
					{
						case AllianceRelationsController.Stances.FRIENDLY:
							return FLAGSHIP_FRIENDLY_SELECTION_EFFECT;
						case AllianceRelationsController.Stances.AT_WAR:
							return FLAGSHIP_WAR_SELECTION_EFFECT;
						case AllianceRelationsController.Stances.ON_ALERT:
							return FLAGSHIP_ALERT_SELECTION_EFFECT;
						default:
							return FLAGSHIP_ENEMY_SELECTION_EFFECT;
					}
				}
				else if (RootView.Inst.SocialFriendsController.IsFriend(FleetController.PlayerId))
				{
					return FLAGSHIP_FRIENDLY_SELECTION_EFFECT;
				}
                else if (fCtrl.IsFoelisted(FleetController.PlayerId))
				{
					return FLAGSHIP_WAR_SELECTION_EFFECT;
				}
                else
                {
                    return FLAGSHIP_ENEMY_SELECTION_EFFECT;
                }
			}
		}

		private void OnEscortEffectChanged()
        {
            // The old escort effect is stopped before the name is replaced, so the two effects
            // never play together.
            StopEffect(mCurrentEscortEffect);
            mCurrentEscortEffect = GetFlagshipEscortEffect();
            PlayEffect(mCurrentEscortEffect, false);
        }

        /// <summary>
        /// Uses the same priority order as GetFlagshipSelectEffect but returns escort effect names;
        /// the two methods must be kept in step.
        /// </summary>
        private string GetFlagshipEscortEffect()
        {
            if (FleetController.Health <= 0.0f)
            {
                return FX_FLAGSHIP_ESCORT_DESTROYED;
            }
            else if (FleetController.IsOwnedByLocalPlayer)
            {
                return FX_FLAGSHIP_ESCORT_PLAYER;
            }
            if (FleetController.AllianceId == RootView.Inst.AllianceControl.AllianceId)
            {
                return FX_FLAGSHIP_ESCORT_ALLIANCE;
            }
            else
            {
                CivilWarController cwCtrl = RootView.Inst.BaseControl.FindObj<CivilWarController>((CivilWarController c) => c.IsActive && !c.EventCompleted);
                FriendsController fCtrl = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
                AllianceRelationsController allianceRelation = RootView.Inst.AllianceControl.FindAllianceRelation(FleetController.AllianceId);
                var sectorId = RootView.Inst.BaseControl.PlayerInfo.SectorId;
                if (cwCtrl != null && !GetMetaObjectController.IsAlliedWithLocalPlayer && cwCtrl.IsCivilWarEnemy(sectorId, FleetController.HomeSector))
                {
                    if (allianceRelation != null && allianceRelation.Stance == AllianceRelationsController.Stances.FRIENDLY)
                    {
                        return FX_FLAGSHIP_ESCORT_FRIENDLY;
                    }

                    if (!cwCtrl.EventStarted)
                    {
                        return FX_FLAGSHIP_ESCORT_ALERT;
                    }
                    return FX_FLAGSHIP_ESCORT_WAR;
                }

                if (allianceRelation != null)
                {
                    switch (allianceRelation.Stance)
                    {
                        case AllianceRelationsController.Stances.FRIENDLY:
                            return FX_FLAGSHIP_ESCORT_FRIENDLY;
                        case AllianceRelationsController.Stances.AT_WAR:
                            return FX_FLAGSHIP_ESCORT_WAR;
                        case AllianceRelationsController.Stances.ON_ALERT:
                            return FX_FLAGSHIP_ESCORT_ALERT;
                        default:
                            return FX_FLAGSHIP_ESCORT_ENEMY;
                    }
                }
				else if (RootView.Inst.SocialFriendsController.IsFriend(FleetController.PlayerId))
				{
					return FX_FLAGSHIP_ESCORT_FRIENDLY;
				}
                else if (fCtrl.IsFoelisted(FleetController.PlayerId))
                {
                    return FX_FLAGSHIP_ESCORT_WAR;
                }
                else
                {
                	return FX_FLAGSHIP_ESCORT_ENEMY;
                }
            }
		}
		#endregion
		
		#region Audio

		public void PlayFleetSelectSound()
		{
			// This plays straight through AudioEngine and VoiceActor, so the mute flag does not
			// apply to the select sound.
			if (mSoundInitParams_FleetSelect == null)
			{
				mSoundInitParams_FleetSelect = AudioEngine.Inst.GetSoundFromBankName("uiselectfleet", this);
			}

			mSoundInitParams_FleetSelect.SetPos(RenderPos.ToVector3());
			AudioEngine.Inst.Play(mSoundInitParams_FleetSelect);

			VoiceActor.Inst.Play(VoiceActorInt, "vofleetselect", this, RenderPos.ToVector3());
		}

        public void PlayShareCargoSound()
        {
            if (mSoundInitParams_ShareCargoSip == null)
            {
                mSoundInitParams_ShareCargoSip = AudioEngine.Inst.GetSoundFromBankName("uicargoshare", this);
            }

            // Plays only when the bank returned a valid sound, and goes through PlaySound, so
            // muted fleets stay silent.
            if (mSoundInitParams_ShareCargoSip.IsValid)
            {
                mSoundInitParams_ShareCargoSip.SetPos(RenderPos.ToVector3());
				PlaySound(mSoundInitParams_ShareCargoSip);
            }
        }    

		public void PlayFleetDefeatedSound()
		{
			// Plays the defeat line, then calls LockVO for the same voice actor. The escort-full
			// line below does the same.
			VoiceActor.Inst.Play(VoiceActorInt, "vofleetdefeated", this, RenderPos.ToVector3());
			VoiceActor.Inst.LockVO(VoiceActorInt);
		}      
        
		private void PlayFlagshipEscortFull()
	    {
			VoiceActor.Inst.Play(VoiceActorInt, "vofleetescortfull", this, RenderPos.ToVector3());
			VoiceActor.Inst.LockVO(VoiceActorInt);
        }
		#endregion

		#region Input Events
		public override bool OnInputChanged(int action)
        {
			// Only an action code accepted by IsActivateNode, on the local player's fleet while it
			// is available for interaction, starts a node drag; any other input goes to the base
			// method.
			if (FleetController != null && FleetController.IsOwnedByLocalPlayer && IsActivateNode(action) && FleetController.IsAvailableForInteraction())
			{
				return ActivateNode();
			}
			
			return base.OnInputChanged(action);
        }

		public override bool MetaObjectAltSelect()
		{
			// This method acts only when this fleet is not selected and the selected fleet is
			// available for interaction. The local player's fleets become a pending escort target.
			// Other fleets become the action node target if the view accepts them as the context
			// menu target. It always returns true.
			InputManager.Inst.LastProcessedAction = "DefaultMetaObjectSelect";

			if (mView != null && !FleetController.IsSelected)
			{
				if (FleetManager.Inst.CurrentSelectedFleet != null)
				{
					if (FleetManager.Inst.CurrentSelectedFleet.IsAvailableForInteraction())
					{
						if (FleetController.IsOwnedByLocalPlayer)
						{
							FleetManager.Inst.ProcessPendingEscort(FleetController);
						}
						else if (mView.OnNewContextMenuTarget(this))
						{
							mView.OnActionNodeTarget(this);
						}
					}
				}
			}

			return true;
		}
		
		private bool IsActivateNode(int action)
		{
			// Only action code 28 counts as activating the node.
			return action == 28;
		}

        public bool ActivateNode()
		{
			// A drag selects this fleet if it is not already selected, locks input to the node and
			// starts dragging it at the current absolute pointer position. Without a drag, only
			// the last processed action is recorded. Both paths return true.
			if (InputManager.Inst.HasBeenDragged())
			{
				// If it hasn't already been selected (for some reason)...
				if (!this.FleetController.IsSelected)
				{
					// ... select it!
                    FleetManager.Inst.SelectFleet(this.FleetController.FleetId.ToString());
					this.mView.OnFleetSelected(this);
				}
				
				if (ActionNode != null)
				{
					InputManager.Inst.LastProcessedAction = "Activate Node: triggered";
					InputManager.Inst.SetLocked(ActionNode);
					ActionNode.Visible = true;
					ActionNode.NodeDrag(InputManager.Inst.AbsoluteCurrentPosition);
				}
			}
			else
			{
				InputManager.Inst.LastProcessedAction = "Activate Node: Not moved enough to trigger";
			}
			
			return true;
		}
		#endregion

		#region VO
		public void PlaySound(SoundInitParams audioParams)
		{
			// Single mute gate for sounds routed through this entity.
			if (!mMuted)
			{
				AudioEngine.Inst.Play(audioParams);
			}
		}

        public void PlayVoiceActor(string voFile)
		{
			if (!mMuted)
			{
				VoiceActor.Inst.Play(VoiceActorInt, voFile, this, RenderPos.ToVector3());
			}
		}
		
		public void PlayVoiceActor(string voFile, Vector3 pos, SoundInitParams.SoundObjectCallback ExtraOnPlay = null, SoundInitParams.SoundObjectCallback ExtraOnDispose = null)
		{
			if (!mMuted)
			{
				// Forwards an explicit position and optional play and dispose callbacks to
				// VoiceActor, still subject to mute.
				VoiceActor.Inst.Play(VoiceActorInt, voFile, this, pos, ExtraOnPlay, ExtraOnDispose);
			}
		}

       	public void OnMessageFromController(ObjectController.MessageForView message, ObjectController obj)
		{
			// CargoFull plays the cargo-full line. CollectCargo plays the depleted line only
			// within 0.1 s of the stamp set in OnRemove. Other messages are ignored.
			switch (message)
			{
				case ObjectController.MessageForView.CargoFull:
					PlayVoiceActor("vofleetcargofull");
                    break;
                case ObjectController.MessageForView.CollectCargo:
                    if (Time.time - RootView.Inst.TimeFleetDepleted < 0.1f)
                    {
                        PlayVoiceActor("vofleetcargodepleted");
                    }
                    break;
			}
		}
	
		public int VoiceActorInt
		{
			get { return FleetController.VoiceActorInt; }
		}

		public string VoiceActorString
		{
			get { return FleetController.VoiceActorString; }
		}
			
		public override bool HasAudioProperty(string key, string value)
		{
			// Audio rules can match on "voiceactor" and "sizeCategory" against controller values;
			// any other key goes to the base method.
			switch (key)
			{
				case "voiceactor":                    
					return value == VoiceActorString;
				case "sizeCategory":
					return value == FleetController.GetSizeCategory();
				default:
					return base.HasAudioProperty(key, value);
			}
		}

        /// <summary>
        /// Only position gets updated-- velocity, and quaternion not.
        /// </summary>
        public override void AudioPositionUpdate(float x, float y)
        {
            // Live loop sounds are moved with the fleet, and then the base method updates its own
            // audio.
            if (mPursuitLoopSound != null)
            {
                mPursuitLoopSound.OnPosChanged(new Vector2(x, y));
            }
            if (mThiefAlarmSound != null)
            {
                mThiefAlarmSound.OnPosChanged(new Vector2(x, y));
            }
            base.AudioPositionUpdate(x, y);
        }

		#region Sounds
		public void PlayMoveSound(Vector3 pos, bool turning = false)
		{
			// The move voice line always plays first, then the turn or start sound, which is
			// fetched again on each call.
			PlayVoiceActor("vofleetmove");
            
			if (turning)
			{
				mSoundInitParams_UIFleetMove = AudioEngine.Inst.GetSoundFromBankName("shipmoveturn", this);			
			}
			else
			{
				mSoundInitParams_UIFleetMove = AudioEngine.Inst.GetSoundFromBankName("shipmovestart", this);
			}
			
			mSoundInitParams_UIFleetMove.SetPos(pos);
			PlaySound(mSoundInitParams_UIFleetMove);

        }

        public void PlayStopSound(Vector2 pos, bool voConfirmation = false /* Do we play VO when we stop? The VO we play when arriving is likely inappropriate at a destination that was not the last waypoint.*/)
        {
            if (voConfirmation)
            {
                // The arrival voice line is placed at the zero vector, not at the stop position.
                PlayVoiceActor("voshipdestinationreached", Vector3.zero);
            }

            if (mSoundInitParams_MoveStop == null)
            {
                mSoundInitParams_MoveStop = AudioEngine.Inst.GetSoundFromBankName("shipmovestop", this);
            }

            mSoundInitParams_MoveStop.SetPos(pos);
            PlaySound(mSoundInitParams_MoveStop);
        }

        private void PlayPursuitVO()
        {
            // The voice line differs for "AlienFleet" fleets. The loop starts from the dispose
            // callback, once the voice line has finished.
            PlayVoiceActor((FleetController.FleetType == "AlienFleet" ? "alienpursue"
                                                                      : "vovsecpursue"), 
                           (Vector3)Pos, null, OnPursuitVOFinished);
        }

        private void OnPursuitVOFinished(SoundObject so)
        {
            PlayPursuitLoopSound();
        }

        private void PlayPursuitLoopSound()
        {
            // The callbacks are registered only once, when the params are first created, so later
            // plays reuse them. The initial position is replaced by AudioPositionUpdate once the
            // sound instance is captured.
            if (mSoundInitParams_PursuitLoopSip == null)
            {
                mSoundInitParams_PursuitLoopSip = AudioEngine.Inst.GetSoundFromBankName("uivsecalarm", this);
                mSoundInitParams_PursuitLoopSip.OnPlay.Add(OnPursuitLoopSoundPlayed);
                mSoundInitParams_PursuitLoopSip.OnDispose.Add(OnPursuitLoopSoundDisposed);
                mSoundInitParams_PursuitLoopSip.SetPos(new Vector3(999.0f, 999.0f, 999.0f));
            }

            if (mSoundInitParams_PursuitLoopSip.IsValid)
            {
                PlaySound(mSoundInitParams_PursuitLoopSip);
            }
        }

        private void OnPursuitLoopSoundDisposed(SoundObject so)
        {
            // Clears the field only if the disposed sound is the one being tracked.
            if(mPursuitLoopSound == so)
            {
                mPursuitLoopSound = null;
            }
        }

        public void OnPursuitLoopSoundPlayed(SoundObject so)
        {

            // A loop that begins after the pursuit has ended is faded out at once.
            mPursuitLoopSound = so;


            if(!mIsInPursuitOfPlayer)
            {
                StopPursuitSound();
            }
        }

        public void StopPursuitSound()
        {
			// The flag is cleared first, so a loop that is still loading is stopped when it starts
			// playing.
			mIsInPursuitOfPlayer = false;
			
            if (mPursuitLoopSound != null)
            {
                mPursuitLoopSound.FadeOut();
                mPursuitLoopSound = null;
            }
        }

        public void PlayThiefAlarmSound()
        {
            // CanRepeat is set once with the play callback. Playback goes straight through
            // AudioEngine, so mute does not apply.
            mThiefSoundActive = true;

            if (mSoundInitParams_ThiefAlarmSip == null)
            {
                mSoundInitParams_ThiefAlarmSip = AudioEngine.Inst.GetSoundFromBankName("uicargothiefalarm", this);
                mSoundInitParams_ThiefAlarmSip.CanRepeat = true;
                mSoundInitParams_ThiefAlarmSip.OnPlay.Add(OnThiefAlarmSoundPlayed);
            }

            if (mSoundInitParams_ThiefAlarmSip.IsValid)
            {
                AudioEngine.Inst.Play(mSoundInitParams_ThiefAlarmSip);
            }
        }

        private void OnThiefAlarmSoundPlayed(SoundObject so)
        {
			// If the entity was already disposed, the new sound is stopped instead of being
			// tracked.
			if (this.IsDisposed)
			{
				so.Stop();
			}
			else
           	{
            	mThiefAlarmSound = so;
			}

            if(!mThiefSoundActive)
            {
                StopThiefAlarmSound();
            }

        }

        public void StopThiefAlarmSound(float lastPlayedTime = 0.01f)
        {
            // Nothing happens when lastPlayedTime is below 0.01. For example, 0.005 leaves both
            // the flag and the sound untouched, while the default of 0.01 fades the alarm out.
            if (lastPlayedTime >= 0.01f)
            {
                mThiefSoundActive = false;

                if (mThiefAlarmSound != null)
                {
                    mThiefAlarmSound.FadeOut();
                    mThiefAlarmSound = null;
                }
            }
        }

        private void ForceStopThiefAlarmSound()
        {
            // Unlike StopThiefAlarmSound, this always applies and stops the alarm at once instead
            // of fading it.
            mThiefSoundActive = false;

            if (mThiefAlarmSound != null)
            {
                mThiefAlarmSound.Stop();
                mThiefAlarmSound = null;
            }
        }
		#endregion
		#endregion
    }
}
