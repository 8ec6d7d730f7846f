/*
 * Presents one combat ship on screen and turns player input on it into combat commands. A
 * CombatShipController supplies the ship's state. Construct and Init read the ship params and
 * build the UI, sounds, pips, damage volumes and fx groups. RegisterForControllerEvents subscribes
 * to the controller. OnControllerUpdate then runs the per-tick UI, shield-state timing and escape
 * handling, while Render places the 3D root and updates materials, shield, warp, spawn fx, beams
 * and strikers. Timers are shared between these paths: the glow countdown feeds the cast bar, the
 * shield overload timeout is counted in controller ticks and read while rendering, and the fade
 * and hover counters set UI alpha. OnInputChanged picks selection, targeting, node dragging or
 * drag-rotation from the action code and InputState, and forwards the result to the current
 * CombatView.
 */
using UnityEngine;
using Lib.Core.Logging;
using Dest.Math;
using System;
using System.Collections.Generic;

using Game.Entity.Combat;
using Game.Controllers;
using Game.Controllers.Combat;
using Game.Entity.Combat.CombatUI;
using Game.Params.Combat;
using Game.Utils;
using Game.Visual;
using game.combat.comms;
using game.combat.comms.client;

using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine.Params;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Entity;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Debug;
using Lib.Engine.Graphics.Components;
using Lib.Engine.Graphics.Fx;

namespace Game.Entity.Combat {
  public class Ship : BattleObject, ICombatEntity {
    /// <summary>
    /// Seconds the hovered arcs UI stays after the pointer leaves. UpdateShipUI keeps alpha at 1
    /// until under one second remains, then uses the remaining time as alpha.
    /// </summary>
    const float UI_FADEOUT_TIME = 3f;
    /// <summary>
    /// Mesh state name that CurrentState returns on low-end tablets when the ship params define a
    /// mesh for it.
    /// </summary>
    const string ShipLODStateName = "lod";

    static Logger log = Log.GetLoggerForClass(typeof(Ship));

    /// <summary>
    /// Colour of the movement line while the action node is in Move state; STRAFE_LINE_COLOR below
    /// is used for Strafe. OnControllerUpdate picks between them.
    /// </summary>
    static Color32 MOVE_LINE_COLOR = new Color32(255, 180, 0, 155);
    static Color32 STRAFE_LINE_COLOR = new Color32(0, 200, 255, 155);

    /// <summary>
    /// Static flags shared by every Ship. sShipDebugging turns on slot, bounds and damage-volume
    /// drawing in Render, the collision circle in OnControllerUpdate, and the animation-range
    /// ellipse for displayed selections; sShipStats turns on the health/shield/DPS text.
    /// </summary>
    public static bool sShipDebugging = false;
    public static bool sShipStats = false;

    public static string PLAYER_SHIP_PIP = "fxsystem/pips/player_pip";
    public static string ENEMY_SHIP_PIP = "fxsystem/pips/enemy_pip";

    /// <summary>
    /// SoundObject of the fire sound now playing; OnWeaponFirePlayed fades out the previous one
    /// before storing the new one, so one fire sound is tracked at a time.
    /// </summary>
    private SoundObject mWeaponFireSoundObject;
    private float mTimeLastBeam;
    private float mTimeLastBeamHit;
    public float TimeLastBeam { get { return mTimeLastBeam; } set { mTimeLastBeam = value; } }
    public float TimeLastBeamHit { get { return mTimeLastBeamHit; } set { mTimeLastBeamHit = value; } }
    /// <summary>
    /// Fire sound params cached per component sound category. The last-played time for each
    /// category lives in the second dictionary, keyed the same way, and PlayWeaponFire updates it
    /// after each call.
    /// </summary>
    private Dictionary<string, ShipComponentAudio> mShipComponentAudio_WeaponFire = new Dictionary<string, ShipComponentAudio>();
    private Dictionary<string, float> mTimeLast_WeaponFire = new Dictionary<string, float>();

    private SoundObject mWeaponWarmupSoundObject;
    private SoundObject mWeaponWarmupLoopSoundObject;
    /// <summary>
    /// Cached sound params for one sound category, with the time they last played, used by
    /// PlayComponentSoundInternal to drop a repeat within 0.001 s.
    /// </summary>
    struct ShipComponentAudio {
      public SoundInitParams Sip;
      public float LastTimePlayed;
    }
    /// <summary>
    /// Loop sound for a health-triggered weapon warmup, with Duration taken from the weapon's
    /// delayBeforeFire. OnWeaponWarmupLoopPlayed uses Duration to stretch the loop's volume and
    /// pitch fades.
    /// </summary>
    struct WeaponWarmupLoopInfo {
      public SoundInitParams Sip;
      public float Duration;
    }

    public event Action OnDragRotateStart;
    public event Action OnDragRotateEnd;

    /// <summary>
    /// Warmup sounds keyed by component sound category, or by the weapon's soundLookup for health
    /// weapons; the loop dictionary is keyed by soundLookup only.
    /// </summary>
    private Dictionary<string, ShipComponentAudio> mShipComponentAudio_WeaponWarmup = new Dictionary<string, ShipComponentAudio>();
    private Dictionary<string, WeaponWarmupLoopInfo> mShipComponentAudio_WeaponWarmupLoop = new Dictionary<string, WeaponWarmupLoopInfo>();
    private SoundInitParams mSoundInitParams_MoveStart;
    private SoundInitParams mSoundInitParams_MoveTurn;
    private SoundInitParams mSoundInitParams_MoveStop;
    private SoundInitParams mSoundInitParams_ShieldDestroyed;
    private SoundInitParams mSoundInitParams_ShieldRecharged;
    private SoundInitParams mSoundInitParams_StasisDebuff;

    /// <summary>
    /// When set, the next MoveStart or MoveTurn message plays its sound whatever the AI and
    /// turn-count state is; playing either sound clears it again.
    /// </summary>
    public bool EnableTurnSound {
      set { mEnableTurnSound = value; }
    }

    /// <summary>
    /// Length in seconds of the current ship weapon warmup, set from the controller's millisecond
    /// value. mWarmTimeLeft mirrors the glow time left in UpdateMeshGlow, and UpdateShipUI divides
    /// the two to get the cast-bar fraction.
    /// </summary>
    private float mWarmTimeDuration = 0f;
    private float mWarmTimeLeft = 0f;
    private PipRenderer mPipRenderer = null;

    /// <summary>
    /// Smoothed exhaust strength between 0 and 1. RenderFxInstances computes it, exhaust fx use it
    /// as intensity, and UpdateAnimations compares it with TriggerBySpeedFactor.
    /// </summary>
    private float mExhaustIntensity = 0f;

    //for audio
    private bool mEnableTurnSound = true;
    /// <summary>
    /// Starts true on tablets, so the first time primary selection is cleared the selection fx
    /// group is removed even if select_primary was never created here.
    /// </summary>
    private bool mSelectPrimaryVisible = Gfx.Inst.QualitySettings.IsAnyTabletPlatform();
    /// <summary>
    /// Turn-sound throttling state. mCanStartTurnSound lets the first turn after a start or stop
    /// play, mStartTurnPos is where the last turn sound played, mIsAI is 1 while the ship counts as
    /// AI-driven, and mAITurnCount counts MoveTurn messages between plays.
    /// </summary>
    private bool mCanStartTurnSound = true;
    private Vector2 mStartTurnPos = Vector2.zero;
    private int mIsAI = 1;
    private int mAITurnCount = 0;
    /// <summary>
    /// Only the player's ship takes the new value; for other ships the setter does nothing and
    /// mIsAI keeps its value.
    /// </summary>
    public int IsAI {
      set {
        if (ShipController.IsPlayerShip()) {
          mIsAI = value;
        }
      }
    }

    private CombatView mCombatView;

    //animations
    enum AnimationState {
      Deactive = 0,
      Active = 1
    }

    /// <summary>
    /// Animation state last triggered on the display; UpdateAnimations fires an activate or
    /// deactivate trigger only when the newly chosen state differs from it.
    /// </summary>
    private AnimationState mCurrentAnimationState = AnimationState.Deactive;

    /// <summary>
    /// Ellipse radii in iso units for distance-triggered animation, x horizontal and y vertical,
    /// computed in Init from the longest weapon range.
    /// </summary>
    private Vector2 mShipDistanceAnimationRange = new Vector2(0, 0);

    /// <summary>
    /// Animation speed last pushed to the display; Render resends it only when
    /// TimeManager.TimeScale changes.
    /// </summary>
    private float mCurrentAnimationSpeed = 1f;


    public bool UsesDamageVolume() {
      return (mDamageVolume != null);
    }

    /// <summary>
    /// A negative value means the carrier boost range has not been computed yet. UpdateController
    /// keeps trying while it stays negative; a result of zero or more is kept and not recomputed.
    /// </summary>
    private float mCarrierBoostRange = -1f;
    /// <summary>
    /// Alpha of the carrier boost ring before fading. The value 255 is treated as not yet captured,
    /// and UpdateShipUI reads the shape's alpha in that case.
    /// </summary>
    private byte mCarrierBoostOriginalAlpha = 255;

    /// <summary>
    /// Countdown in controller dt units for shield overload transitions. The shield state advances
    /// from Overloading or Underloading once it reaches zero, after which it is parked at -1.
    /// </summary>
    private int mOverloadTimeout = 1;

    protected global::Game.Params.Combat.ShipParams mShipParams;

    protected global::Game.Visual.DamageVolume mDamageVolume = null;

    private ShipCombatUI mShipCombatUI;
    private CombatEntityUI mShipUI;
    private bool mIsCasting = false;

    public bool HasEscaped {
      get {
        return mHasEscaped;
      }
    }

    public bool IsDead {
      get {
        return ShipController.IsDead;
      }
    }

    private float mCollisionRadius;
    private GfxShape mMovementLine;
    private GfxShape mMovementLineRadar;
    private float mAnimationDuration = -1f;

    private GfxShape mCarrierBoostRangeShape;

    private bool mHasEscaped;
    private bool mSelectionDisplayed;

    enum ShieldState {
      Idle = 0,
      Overloading = 1,
      Overloaded = 2,
      Underloading = 3
    }

    /// <summary>
    /// The shield visual cycles Idle, Overloading, Overloaded, Underloading and back to Idle.
    /// UpdateShield starts each transition and OnControllerUpdate finishes it when mOverloadTimeout
    /// runs out; while Overloaded the shield shader is switched off.
    /// </summary>
    private ShieldState mShieldState;

    public struct ShipShieldComponentInstance {
      public CombatShipComponentController Controller;
      public GlobalParams.ShieldTypeParams Params;
    }
    /// <summary>
    /// Shield components found by OnEquipComponent, each paired with the global shield type named
    /// by its visual. Created on the first shield; UpdateShield reads only the first entry.
    /// </summary>
    private List<ShipShieldComponentInstance> mShieldComponents;

    /// <summary>
    /// Seconds left of the hover fade for the arcs UI, reset to UI_FADEOUT_TIME while hovered.
    /// </summary>
    private float mHoverTimeout;

    /// <summary>
    /// Server index as an int. With no controller, uint.MaxValue is cast in an unchecked context
    /// and gives -1.
    /// </summary>
    public int ServerIdInt {
      get { return (int) (ShipController != null ? ShipController.ServerIndex : uint.MaxValue); }
    }

    public CombatShipController ShipController {
      get { return mController as CombatShipController; }
    }

    /// <summary>
    /// Set by OnEnter and cleared by OnLeave; it keeps the arcs UI of non-owned ships visible while
    /// hovered.
    /// </summary>
    private bool mIsHoverTarget;
    private CombatActionNode mActionNode = null;

    public CombatActionNode ActionNode {
      get { return mActionNode; }
    }

    private DebugCircle mCollisionRadiusDebug;

    private DebugCircle mCarrierBoostRadiusDebug;

    /// <summary>
    /// Swaps which action sets the attack target and which sets the primary target. Init reads it
    /// from settings only for enemy ships under touch input.
    /// </summary>
    private bool mSwapTargetcontrols;
    private bool mIsAlien = false;
    /// <summary>
    /// Spawn fx id and its planned removal time in real seconds since startup. float.MaxValue means
    /// the effect waits for OnShipSpawnComplete instead of a timer.
    /// </summary>
    private uint mSpawnEffectId = 0;
    private bool mSpawnEffectPlaying = false;
    /// <summary>
    /// Set by parent-ship events and read by UpdateAnimations when TriggerBySpawnServerEvent is on;
    /// the two flags are set as opposites.
    /// </summary>
    private bool mBeginActivateAnimation = false;
    private bool mBeginDeactivateAnimation = false;
    private float mTimeWhenSpawnEffectRemoved = 0;

    /// <summary>
    /// An upgrade counts only when hasUpgrade is 1. If upgrade research is also required, the
    /// upgrade's tech version must not exceed the current tech feature value: with tech version 3
    /// and current tech 2 it returns false, with 2 and 2 it returns true.
    /// </summary>
    public bool HasShipUpgrade {
      get {
        if (CurrentContext != null) {
          var upgradeInfo = CurrentContext.Get("type.upgradeInfo.0");
          var hasUpgrade = upgradeInfo.GetValueOrElse("hasUpgrade", 0);
          var hasResearch = upgradeInfo.GetValueOrElse("hasUpgradeResearch", 0);
          
          if (hasUpgrade == 1 && hasResearch == 1) {
            var upgradeTechVersion = upgradeInfo.GetValueOrElse("upgradeResearchType.techVersion", 0);
            var currTechVersion = upgradeInfo.GetValueOrElse("/instances.base.GameFeatures.tech", 0);
            return upgradeTechVersion <= currTechVersion;
          }
          return hasUpgrade == 1;
        }
        return false;
      }
    }

    /// <summary>
    /// Init runs after Construct has set mShipParams and VisualShipScale, and needs the ship
    /// controller and a CombatView as the current view.
    /// </summary>
    public override void Init() {
      base.Init();
      // Each turret name gets a trailing underscore so RenderWeaponSlots can match child and dummy
      // names by prefix, e.g. "turret" becomes "turret_".
      string[] turrets = Singleton<RootView>.Inst.TurretList();
      mWeaponSlotTags = new string[turrets.Length];

      for (int i = 0; i < turrets.Length; ++i) {
        mWeaponSlotTags[i] = turrets[i] + "_";
      }

      // Caches the combat view and turns its iso view angle into degrees for the model rotation in
      // Render.
      mCombatView = (CombatView)Singleton<RootView>.Inst.CurrentView;
      mViewAngle = mCombatView.Iso.ViewAngleRad * Mathf.Rad2Deg;

      // Status effect fx are only set up outside an active tutorial and only when the placement
      // object carries an IconStatusParam; otherwise mStatusEffects stays null and the status code
      // paths skip it.
      if (mShipParams.StatusIconPlacements != null && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active) {
        IconStatusParam param = mShipParams.StatusIconPlacements.gameObject.GetComponent<IconStatusParam>();
        if (param != null) {
          mStatusEffects = new StatusEffects(param.StatusFxPlacements);
        }
      }

      mShipCombatUI = new ShipCombatUI();
      mShipCombatUI.Init(this, Singleton<RootView>.Inst.CurrentView as GameView, "shipsbot");

      // One arcs UI entry per equipped component. The arcs start hidden, and UpdateShipUI or
      // SetSelected show them later.
      List<CombatShipComponentController> weap = ShipController.Components;
      for (int i = 0, c = weap.Count; i < c; ++i) {
        mShipCombatUI.AddUIForComponent(weap[i]);
      }
      mShipCombatUI.Visible = false;

      // Only the player's ship in a combat view loads the action node and movement line, both
      // asynchronously through OnActionNodeLoad and OnShipMoveLineLoad, and starts out selected.
      if (ShipController.IsPlayerShip() && Singleton<RootView>.Inst.IsCombat()) {
        Singleton<DataManager>.Inst.Load("UIAssets/Prefabs/ShipUI/CombatActionNode.prefab", OnActionNodeLoad);
        Singleton<GameFactory>.Inst.CreateShape("lineshipmovement", "shipsbot", Call<GfxShape>.Make(OnShipMoveLineLoad));
        mCombatView.SelectShip(this, true, false, false); //select player ship by default
      }

      mShipUI = new CombatEntityUI();
      mShipUI.Init();
      // The entity UI type is chosen by side: Player or Friend for the friendly side, Spawned or
      // Enemy for the other side depending on whether the server spawned the ship.
      if (ShipController.IsFriendlySide()) {
        if (ShipController.IsPlayerShip()) {
          mShipUI.EntityType = CombatEntityUI.CombatEntityType.Player;
        } else {
          mShipUI.EntityType = CombatEntityUI.CombatEntityType.Friend;
        }
      } else {
        if (ShipController.ShipWasSpawned) {
          mShipUI.EntityType = CombatEntityUI.CombatEntityType.Spawned;
        } else {
          mShipUI.EntityType = CombatEntityUI.CombatEntityType.Enemy;
        }
      }

      // Determine the Visual Mark Level for the Ship
      var faction = CurrentContext.GetValueOrElse("type.faction", string.Empty);
      // A missing flagship or mark level reads as 0 or -1. Alien player flagships skip the mark
      // level entirely, and any alien ship takes the alien shield path in UpdateShield.
      var flagship = CurrentContext.GetValueOrElse("type.flagship", 0);
      var markLevel = CurrentContext.GetValueOrElse("type.markLevel", -1);
      //special case for the player aliens
      if (faction == "Alien" && flagship == 1) {
        // c'est ne rien faire du tout, mon dieu!
      } else {
        mShipUI.SetMarkLevel(markLevel, HasShipUpgrade);
      }

      if (faction == "Alien") {
        mIsAlien = true;
      }

      mShipUI.Visible = true;

      // Movement, shield and stasis sounds are looked up once here and played later through
      // PlayStandardSound, which skips any that are not valid.
      mSoundInitParams_MoveStart = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shipmovestart", this);
      mSoundInitParams_MoveTurn = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shipmoveturn", this);
      mSoundInitParams_MoveStop = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shipmovestop", this);
      mSoundInitParams_ShieldDestroyed = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shielddestroyed", this);
      mSoundInitParams_ShieldRecharged = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shieldonline", this);
      mSoundInitParams_StasisDebuff = Singleton<AudioEngine>.Inst.GetSoundFromBankName("stasis", this);

      Singleton<ClientSettingsManager>.Inst.TryGetSetting("meta.showcombatpips", out mShowCombatPips);

      // Pip type follows ownership and flagship status. Friendly ships that are not the player's
      // get no pip renderer, so Render draws no pips for them.
      if (ShipController.IsPlayerShip()) {
        if (flagship > 0) {
          mPipRenderer = new PipRenderer(PipRenderer.PipType.PLAYER_FLAGSHIP, isFlagship: true, faction);
        } else {
          mPipRenderer = new PipRenderer(PipRenderer.PipType.PLAYER, isFlagship: false, faction);
        }
      } else if (!ShipController.IsFriendlySide()) {
        if (flagship > 0) {
          mPipRenderer = new PipRenderer(PipRenderer.PipType.ENEMY_FLAGSHIP, isFlagship:true, faction);
        } else {
          mPipRenderer = new PipRenderer(PipRenderer.PipType.ENEMY, isFlagship: false, faction);
        }

        if (Singleton<InputManager>.Inst.IsTouchInput) {
          mSwapTargetcontrols = Singleton<ClientSettingsManager>.Inst.GetSettingOrElse("interface.swaptargetcontrols", true);
        }
      }

      //Starts with radar icon fx group
      if (Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform()) {
        // Radar icon fx are only created on desktop platforms.
        SetRadarIcon();
      }

      // The trigger range is the longest max weapon range plus the collision radius, times the
      // multiplier, turned into iso radii. For example, a max range 500, radius 50 and multiplier
      // 1 give 550, so x is 550 times twice the iso y of a unit vector and y is 550 times its iso
      // x.
      if (mShipParams.Animation.TriggerByDistance) {
        global::Game.Controllers.Combat.CombatShipController.WeaponRangeMinMax[] temp = ShipController.MinMaxWeaponRange;
        float maxRange = float.MinValue;
          
        foreach (CombatShipController.WeaponRangeMinMax singleRange in temp) {
          if (singleRange.Max > maxRange) {
            maxRange = singleRange.Max;
          }
        }
        float calculatedRange = (maxRange + mCollisionRadius) * mShipParams.Animation.TriggerDistanceMultiplier;
        Vector2 iso = FxManager.mIso.serverToIsoCoords(1f, 0f);
        mShipDistanceAnimationRange.x = calculatedRange * iso.y * 2;
        mShipDistanceAnimationRange.y = calculatedRange * iso.x;
      }

      // A ship with a glow frequency starts with glow active, so UpdateMaterialParams keeps
      // animating the _Glow oscillation from the first frame.
      if (mShipParams.GlowAnimation.GlowAnimationFrequency > 0) {
        mMaterialGlowActive = true;
      }

      //FX Group
      CreateFxGroup(CurrentState);
      // Exhaust and slot fx groups are created alongside the current mesh-state group; exhaust
      // intensity is set per frame in RenderFxInstance.
      CreateFxGroup("exhaust");
      CreateFxGroup("slotfx");

      InitDamageVolumes();

      // Catches a ship that was created after its spawn event had already been sent but before
      // spawning completed, so the spawn effect still plays.
      if (ShipController.ShipWasSpawned && !ShipController.ShipSpawningComplete && !mSpawnEffectPlaying) {
        OnShipSpawned(ShipController.ShipSpawnEffect);
      }
    }

    /// <summary>
    /// Construct reads the params and sets the scale-based sizes before Init runs; LoadComponents
    /// may do nothing yet if no controller is attached.
    /// </summary>
    public override void Construct(EntityParams p) {
      base.Construct(p);

      mShipParams = p as global::Game.Params.Combat.ShipParams;
      mStrikers = new List<Striker>();

      if (Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform()) {
        // Tablets use a separate visual scale, and the selection effect size and clickable area
        // both derive from it.
        VisualShipScale = mShipParams.MobileVisualScale;
      }

      SelectionEffectSize = mShipParams.SelectionEffectSize * VisualShipScale;

      // The clickable area is a square centred on the ship. For example, ClickableSize 100 at
      // scale 1 gives Rect(-50, -50, 100, 100) with HotSpot (50, 50).
      float size = VisualShipScale * mShipParams.ClickableSize;
      Area = new Rect(-size * 0.5f, -size * 0.5f, size, size);
      HotSpot = new Vector2(size * 0.5f, size * 0.5f);
      LoadComponents();
    }

    /// <summary>
    /// Low-end tablets use the lod mesh state only if the ship params define one; otherwise, and on
    /// every other platform, the normal state is used.
    /// </summary>
    public override string CurrentState {
      get {
        if (Singleton<Gfx>.Inst.QualitySettings.CurrentPlatform == GfxQualitySettings.Platform.TabletLow && mShipParams.GetMeshStateParams(ShipLODStateName) != null) {
          log.Error("ship state: ", ShipLODStateName);
          return ShipLODStateName;
        }
        return STATE_NORMAL;
      }
    }

    /// <summary>
    /// Looks up the named dummy in the ship params and stores its position and radius as a sphere
    /// in damage volume slot index with the given colour; when no dummy matches the name, it logs
    /// instead.
    /// </summary>
    void AddDamageVolume(int index, string name, Color32 color) {
      Dummy dummy = mShipParams.Dummies.Find(x => x.Name == name);
      if (dummy.Name == name) {
        mDamageVolume.SetVolume(index, new Sphere3(dummy.Position, dummy.Radius), color);
      } else {
        log.Error("Ship ", mShipParams.ResourceName, " doesn't have damage dummy: ", name);
      }
    }

    /// <summary>
    /// Hits are recorded only for ships with damage volumes enabled; other ships ignore them.
    /// </summary>
    public void AddDamageHit(Vector2 pos) {
      if (mDamageVolume != null) {
        mDamageVolume.AddHit(pos);
      }
    }

    /// <summary>
    /// Three volumes, red, green and blue, are filled in slot order; UpdateMaterialParams later
    /// sends their combined health as _Health in place of the plain health value.
    /// </summary>
    void InitDamageVolumes() {
      if (mShipParams.Damage.EnableDamageVolumes) {
        mDamageVolume = new DamageVolume(3);
        AddDamageVolume(0, "DamageRed", Color32Utils.Red);
        AddDamageVolume(1, "DamageGreen", Color32Utils.Green);
        AddDamageVolume(2, "DamageBlue", Color32Utils.Blue);
      }
    }

    /// <summary>
    /// Missing damage_ slots are skipped silently; any other missing slot goes to the base handler.
    /// </summary>
    protected override void OnCannotFindSlot(string resName, string slot, string groupName, string fxName) {
      if (slot.Contains("damage_")) {
        // just an expected message, as ships don't all always have one of these
        return;
      }
      base.OnCannotFindSlot(resName, slot, groupName, fxName);
    }


    /// <summary>
    ///   Loads Visuals for Ship Components, if they don't already exist
    /// </summary>
    private void LoadComponents() {
      // Runs only while no beam visual array exists and a controller is attached. InitController
      // disposes the array first, so a new controller rebuilds the shields, beams and strikers
      // from scratch.
      if (mBeamWeapons == null && ShipController != null) {
        List<CombatShipComponentController> comps = ShipController.Components;
        for (int i = 0, c = comps.Count; i < c; ++i) {
          OnEquipComponent(comps[i]);
        }

        mBeamWeapons = new BeamWeaponVisualArray();
        mBeamWeapons.Init(this, ShipController.IsFriendlySide());

        var shipController = (mController as CombatShipController);
        if (shipController != null) {
          // Clears the array before adding beams from the controller, so re-running this block
          // does not duplicate entries.
          mBeamWeapons.Clear();

          var beams = shipController.BeamWeapons;
          for (int i = 0, c = beams.Count; i < c; ++i) {
            mBeamWeapons.Add(beams[i]);
          }

          var strikersControllers = shipController.Strikers;
          for (int i = 0, c = strikersControllers.Count; i < c; ++i) {
            OnStrikerAttach(strikersControllers[i]);
          }
        }
      }
    }

    /// <summary>
    /// Linear search by controller reference; returns null when there is no list or no match.
    /// </summary>
    public Striker FindStrikerFromController(CombatStrickerController controller) {
      Striker striker = null;
      if (mStrikers != null) {
        for (int i = 0; i < mStrikers.Count; ++i) {
          if (mStrikers[i].Controller == controller) {
            return mStrikers[i];
          }
        }
      }
      return striker;
    }

    /// <summary>
    /// A new controller refreshes the damage fx for its health and then rebuilds the component
    /// visuals; the dispose must come before LoadComponents, whose null check decides whether
    /// rebuilding happens.
    /// </summary>
    public override void InitController(ObjectController controller) {
      base.InitController(controller);
      log.Info("InitController: serverInd ", ServerIdInt, " frame ", Gfx.Inst.FrameIndex, " position ", Pos.x, " ", Pos.y);
      RefreshDamageVisuals();
      Disposable.SafeDispose(ref mBeamWeapons);
      LoadComponents();
    }

    /// <summary>
    /// Called when the movement line shape finishes loading. Any earlier line and its radar copy
    /// are disposed and replaced, and both start collapsed to a point until OnControllerUpdate sets
    /// real ends. The radar copy is drawn 600 wide on the radarships layer.
    /// </summary>
    protected void OnShipMoveLineLoad(GfxShape shape){
      Disposable.SafeDispose(ref mMovementLine);
      shape.SetLine(0, 0, 0, 0);
      mMovementLine = shape;

      Disposable.SafeDispose(ref mMovementLineRadar);
      mMovementLineRadar = mMovementLine.Clone("radarships");
      mMovementLineRadar.SetWidth(600);
      mMovementLineRadar.SetLine(0, 0, 0, 0);
    }
  
    /// <summary>
    /// Called when the action node prefab loads; the node starts at the ship's position and picks
    /// up the primary-selected state that may have been set before it existed.
    /// </summary>
    protected void OnActionNodeLoad(object obj){
      mActionNode = NGUIHelper.AddDialog(obj).GetComponent<CombatActionNode>();
      mActionNode.SetInitialWorldPos(Pos);
      mActionNode.ShipOwner = this;
      mActionNode.PrimarySelected = PrimarySelected;
    }

    /// <summary>
    /// Releases the input lock before UI and fx are torn down, then the owned visuals, then the
    /// base entity.
    /// </summary>
    public override void Dispose() {
      Singleton<InputManager>.Inst.UnlockMe(this);
      DisposeUI();
      EffectsDisposeAll();
      DisposeWarpEffect();
      Disposable.SafeDispose(ref mBeamWeapons);
      Disposable.SafeDispose(ref mCollisionRadiusDebug);
      Disposable.SafeDispose(ref mCarrierBoostRadiusDebug);
      Disposable.SafeDispose(ref mStrikers);
      Disposable.SafeDispose(ref mPipRenderer);
      Disposable.SafeDispose(ref mStatusEffects);
      base.Dispose();
    }

    /// <summary>
    /// Tears down all per-ship UI. OnControllerUpdate (on escape) and OnControllerShipDeath call it
    /// too, so every step is null-guarded or resets its field and can run more than once.
    /// </summary>
    public void DisposeUI() {
      Disposable.SafeDispose(ref mShipCombatUI);

      if (mActionNode != null) {
        mActionNode.Dispose();
        mActionNode = null;
      }

      if (mShipUI != null) {
        mShipUI.Dispose();
        mShipUI = null;
      }

      Disposable.SafeDispose(ref mStatusEffects);
      Disposable.SafeDispose(ref mMovementLine);
      Disposable.SafeDispose(ref mMovementLineRadar);
      Disposable.SafeDispose(ref mCarrierBoostRangeShape);
      if (mDirectionalArrow != null) {
        mDirectionalArrow.Dispose();
        mDirectionalArrow = null;
      }
    }

    /// <summary>
    /// Subscribes to the controller's events; ClearControllerEvents must remove exactly the same
    /// handlers. The forward vector is set from the controller's current rotation at once, so it is
    /// valid before the first rotation event arrives.
    /// </summary>
    protected override void RegisterForControllerEvents() {
      base.RegisterForControllerEvents();
      CombatShipController controller = mController as CombatShipController;
      if (controller != null) {
        controller.OnShipDeath += OnControllerShipDeath;
        controller.OnUpdate += OnControllerUpdate;
        controller.OnBeamWeaponAttach += OnBeamWeaponAttach;
        controller.OnStrikerAttach += OnStrikerAttach;
        controller.OnEquip += OnEquipComponent;
        controller.OnHealthUpdated += OnHealthUpdated;
        controller.OnStatusModifiersUpdate += OnStatusModifiersUpdate;
        controller.OnMessageForView += OnMessageFromController;
        controller.OnRotationUpdated += OnRotationChanged;
        controller.OnShipWarpEnd += OnShipWarpEnd;
        controller.OnShipWarpStart += EnableWarpEffect;
        controller.OnShipSpawned += OnShipSpawned;
        controller.OnShipSpawnComplete += OnShipSpawnComplete;
        controller.OnParentShipAnimation += OnParentShipAnimation;
        controller.OnParentShipPlaySpawnEffect += OnParentShipPlaySpawnEffect;

        if (mCombatView == null) {
          mCombatView = (CombatView)Singleton<RootView>.Inst.CurrentView;
        }
        OnRotationChanged(ShipController.Rotation);
      }
    }

    protected override void ClearControllerEvents() {
      base.ClearControllerEvents();
      CombatShipController controller = mController as CombatShipController;
      if (controller != null) {
        controller.OnShipDeath -= OnControllerShipDeath;
        controller.OnUpdate -= OnControllerUpdate;
        controller.OnBeamWeaponAttach -= OnBeamWeaponAttach;
        controller.OnStrikerAttach -= OnStrikerAttach;
        controller.OnEquip -= OnEquipComponent;
        controller.OnHealthUpdated -= OnHealthUpdated;
        controller.OnStatusModifiersUpdate -= OnStatusModifiersUpdate;
        controller.OnMessageForView -= OnMessageFromController;
        controller.OnRotationUpdated -= OnRotationChanged;
        controller.OnShipWarpEnd -= OnShipWarpEnd;
        controller.OnShipWarpStart -= EnableWarpEffect;
        controller.OnShipSpawned -= OnShipSpawned;
        controller.OnShipSpawnComplete -= OnShipSpawnComplete;
        controller.OnParentShipAnimation -= OnParentShipAnimation;
        controller.OnParentShipPlaySpawnEffect-=OnParentShipPlaySpawnEffect;
      }
    }

    /// <summary>
    /// Reads the collision radius from the controller context on each controller update. The
    /// carrier boost range is looked up until it is no longer negative, and only outside an active
    /// tutorial; a positive range loads the friend or enemy ring shape.
    /// </summary>
    protected override void UpdateController() {
      base.UpdateController();
      CombatShipController controller = mController as CombatShipController;
      if (controller != null) {
        controller.CurrentContext.TryGetValue("type.collisionRadius", out mCollisionRadius);

        //carrier boost (disabled in tutorial because it always shows and that's ugly)
        if (mCarrierBoostRange < 0f && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active) {
          mCarrierBoostRange = controller.CalculateCarrierRange();
          if (mCarrierBoostRange > 0f) {
            string name = ShipController.IsFriendlySide() ? "CarrierBoostRangeFriend" : "CarrierBoostRangeEnemy";
            Singleton<GameFactory>.Inst.CreateShape(name, "shipsbot", Call<GfxShape>.Make(OnCarrierBoostRangeShapeLoad));
          }
        }
      }
    }

    /// <summary>
    /// Builds the boost ring in iso space. The outer radius is the boost range and the inner radius
    /// is smaller by the shape's width. For example, range 300 and width 20 give radii matching 280
    /// and 300 server units along each axis.
    /// </summary>
    protected void OnCarrierBoostRangeShapeLoad(GfxShape shape) {
      Disposable.SafeDispose(ref mCarrierBoostRangeShape);
      mCarrierBoostRangeShape = shape;

      float inner_x = FxManager.mIso.serverToIsoLength(1, 0, mCarrierBoostRange);
      float inner_y = FxManager.mIso.serverToIsoLength(0, 1, mCarrierBoostRange);
      float outer_x = FxManager.mIso.serverToIsoLength(1, 0, mCarrierBoostRangeShape.Descr.Width);
      float outer_y = FxManager.mIso.serverToIsoLength(0, 1, mCarrierBoostRangeShape.Descr.Width);
      mCarrierBoostRangeShape.SetArcRadiuses(inner_x - outer_x, inner_y - outer_y, inner_x, inner_y);
      mCarrierBoostRangeShape.NumQuads = 128;
    }

    /// <summary>
    /// Rotates the slot's local dummy offset into world orientation. With localSpace false the
    /// root's world position is added as well. Without dummies or a display root it returns zero;
    /// an unknown slot logs the existing slot names and returns zero.
    /// </summary>
    public Vector3 GetWeaponSlotPosition(string slot, bool localSpace = true) {
      Vector3 result = Vector3.zero;
      if (mDummies != null && mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null) {
        if (mDummies.TryGetValue(slot, out result)) {
          result = mCurrentDisplay3D.Root.transform.TransformDirection(result);
          if (!localSpace && mCurrentDisplay3D.Root != null) {
            result += mCurrentDisplay3D.Root.transform.position;
          }
        } else {
          log.Error("ship ", mShipParams.ResourceName, " doesn't have weapon slot [", slot, "] configured. Existing slots: ", string.Join(", ", new List<string>(mDummies.Keys).ToArray()));
        }
      }
      return result;
    }

    /// <summary>
    /// Turns the iso render position back into server coordinates; it requires the current view to
    /// be a GameView.
    /// </summary>
    public Vector2 GetServerPos() {
      GameView gameView = Singleton<RootView>.Inst.CurrentView as GameView;
      DebugUtils.Assert(gameView != null, "GetServerPos: View is null");
      Vector2 sPos = Pos;
      return gameView.Iso.isoToServerCoords(sPos.x, sPos.y);
    }

    public float GetServerRotation() {
      return (mController as CombatShipController).CurrRot;
    }

    public float GetServerRadius() {
      return mCollisionRadius;
    }

    /// <summary>
    /// The segment is passed as a start point and a delta, and any nonzero result from
    /// LineCircleIntersect counts as a hit on the collision circle.
    /// </summary>
    public bool IntersectEdge(float edge0x, float edge0y, float edge1x, float edge1y, out Vector2 intersect) {
      var sPos = GetServerPos();
      return IntersectUtils.LineCircleIntersect(edge0x, edge0y, edge1x - edge0x, edge1y - edge0y, sPos.x, sPos.y, GetServerRadius(), out intersect) != 0;
    }

    /// <summary>
    /// Returns how far along the edge, as a fraction of its length, the ship's circle starts. Edges
    /// shorter than 1 unit return 1, and a circle behind the start returns 0. For example, an edge
    /// from (0,0) to (100,0) and a ship at (50,0) with radius 10 give 40/100 = 0.4.
    /// </summary>
    public float ClosestToEdge(float edge0x, float edge0y, float edge1x, float edge1y) {
      float edge_x = edge1x - edge0x;
      float edge_y = edge1y - edge0y;
      float edge_len = Mathf.Sqrt(edge_x * edge_x + edge_y * edge_y);
      if (edge_len < 1f)
        return 1f;
      edge_x /= edge_len;
      edge_y /= edge_len;

      var sPos = GetServerPos();
      float radius = GetServerRadius();
      float len = edge_x * (sPos.x - edge_x * radius - edge0x) + edge_y * (sPos.y - edge_y * radius - edge0y);
      if (len < 0f)
        return 0f;
      return len / edge_len;
    }

    /// <summary>
    /// Any result from GetFireDir other than 2 counts as inside the arc; fireDirOut carries the
    /// direction it found.
    /// </summary>
    public bool CheckInFireArc(FireArc arc, out Vector2 fireDirOut) {
      var sPos = GetServerPos();
      fireDirOut = Vector2.zero;
      return IntersectUtils.GetFireDir(sPos.x, sPos.y, GetServerRadius(), arc, out fireDirOut) != 2f;
    }

    /// <summary>
    /// Builds a line of length len centred on (x, y) and perpendicular to fireDir, clips it to the
    /// ship's circle and then to the arc, and writes the clipped ends as (x, y, z, w). For fireDir
    /// (1,0) the line runs along (0,1). If either clip leaves nothing, the result collapses to the
    /// point (x, y).
    /// </summary>
    public void GetBeamTargetLine(float x, float y, float len, Vector2 fireDir, FireArc arc, out Vector4 targetLine) {
      targetLine = Vector4.zero;

      Vector2 sPos = GetServerPos();
      float dirx = -fireDir.y;
      float diry = fireDir.x;
      float line_x = x - dirx * len * 0.5f;
      float line_y = y - diry * len * 0.5f;
      bool intersect;
      Vector2 targetLineBound;
      intersect = IntersectUtils.LineCircleIntersect(line_x, line_y, dirx * len, diry * len, sPos.x, sPos.y, GetServerRadius(), out targetLineBound) != 0;
      
      // Intersection parameters are fractions along the line, so clamping them to [0,1] keeps the
      // clipped ends on the original segment.
      if (intersect && targetLineBound.x < targetLineBound.y) {
        if (targetLineBound.x < 0f)
          targetLineBound.x = 0f;
        if (targetLineBound.y > 1f)
          targetLineBound.y = 1f;

        targetLine.x = line_x + dirx * len * targetLineBound.x;
        targetLine.y = line_y + diry * len * targetLineBound.x;
        targetLine.z = line_x + dirx * len * targetLineBound.y;
        targetLine.w = line_y + diry * len * targetLineBound.y;

        intersect = IntersectUtils.LineIntersectArc(targetLine.x, targetLine.y, targetLine.z - targetLine.x, targetLine.w - targetLine.y, arc, out targetLineBound);
        if (targetLineBound.x < 0f) targetLineBound.x = 0f;
        if (targetLineBound.y > 1f) targetLineBound.y = 1f;

        if (intersect && targetLineBound.x < targetLineBound.y) {
          // The second clip works on the already clipped segment, so its fractions are scaled by
          // that shorter segment's delta.
          dirx = targetLine.z - targetLine.x;
          diry = targetLine.w - targetLine.y;

          targetLine.z = targetLine.x + dirx * targetLineBound.y;
          targetLine.w = targetLine.y + diry * targetLineBound.y;
          targetLine.x = targetLine.x + dirx * targetLineBound.x;
          targetLine.y = targetLine.y + diry * targetLineBound.x;
          return;
        }
      }

      targetLine.x = x;
      targetLine.y = y;
      targetLine.z = x;
      targetLine.w = y;
    }

    private void OnBeamWeaponAttach(CombatBeamWeaponController weapon) {
      mBeamWeapons.Add(weapon);
    }

    /// <summary>
    /// Adds one visual per striker controller, ignoring repeats. The warp-in is shown only when
    /// GetNoWarp() returns 0.
    /// </summary>
    public void OnStrikerAttach(CombatStrickerController striker) {
      if (mStrikers != null && FindStrikerFromController(striker) == null) {
        bool showWarp = GetNoWarp() == 0;
        Striker newStriker = new Striker();
        newStriker.Init(striker, this, showWarp);
        mStrikers.Add(newStriker);
        log.Info("Striker Visual created ", striker.Id, " ship ", Id);
      }
    }

    /// <summary>
    /// Only shield components with a type.visual value are kept, matched by name against the global
    /// shield types; the assert reports a visual that has no shield type.
    /// </summary>
    void OnEquipComponent(CombatShipComponentController equipment) {
      if (equipment.IsShield) {
        string visual;
        if (equipment.CurrentContext.TryGetValue("type.visual", out visual)) {
          GlobalParams.ShieldsParams shieldsParams = Singleton<RootView>.Inst.GlobalParams.Shields;
          GlobalParams.ShieldTypeParams shield = shieldsParams.ShieldTypes.Find(x => x.Name == visual);
          DebugUtils.Assert(shield != null, "Cannot find shield params for shield [" + visual + "]");
          if (mShieldComponents == null) {
            mShieldComponents = new List<ShipShieldComponentInstance>();
          }
          mShieldComponents.Add(new ShipShieldComponentInstance { Controller = equipment, Params = shield });
        } else {
          log.Error("Ship ", mParams.ResourceName + " is trying to load shield with 'visual' field not set up");
        }
      }
    }

    /// <summary>
    /// The player ship gets the radar or radar_selected group depending on selection. Other ships
    /// need combat control: spectators see friendly ships as plain radar, while players see them as
    /// radar_friendly; enemies always use radar_enemy.
    /// </summary>
    protected void SetRadarIcon() {
      if (ShipController.IsPlayerShip()) {
        if (IsSelected) {
          CreateFxGroup("radar_selected");
        } else {
          CreateFxGroup("radar");
        }
      } else {
        if (Singleton<RootView>.Inst.CombatControl != null) {
          if (Singleton<RootView>.Inst.CombatControl.IsPlayerSpectator()) {
            if (ShipController.IsFriendlySide()) {
              CreateFxGroup("radar");
            } else {
              CreateFxGroup("radar_enemy");
            }
          } else {
            if (ShipController.IsFriendlySide()) {
              CreateFxGroup("radar_friendly");
            } else {
              CreateFxGroup("radar_enemy");
            }
          }
        }
      }
    }

    /// <summary>
    /// Walks the mesh hierarchy recursively. Enabled renderers get the shield params, tint and the
    /// view's shield render texture; disabled ones only get a black tint.
    /// </summary>
    private void SetShieldShaderParams(GameObject mesh, bool enabled, Vector4 shieldShaderParams, Vector4 shieldTint) {
      Renderer renderer = mesh.GetComponent<Renderer>();
      if (renderer != null) {
        if (enabled) {
          renderer.material.SetVector("_ShieldParam", shieldShaderParams);
          renderer.material.SetVector("_ShieldTint", shieldTint);
          renderer.material.SetTexture("_DynShieldTex", mCombatView.RTShieldShip);
        } else {
          renderer.material.SetVector("_ShieldTint", Color.black);
        }
      }
      for (int i = 0; i < mesh.transform.childCount; ++i) {
        SetShieldShaderParams(mesh.transform.GetChild(i).gameObject, enabled, shieldShaderParams, shieldTint);
      }
    }

    /// <summary>
    /// Ships without shield components skip the shield shader entirely, except aliens, whose shield
    /// is always drawn. For other ships the first shield's colour and UV settings are used, and the
    /// overload state machine may hide the shield.
    /// </summary>
    void UpdateShield(GameObject mesh) {
      bool ignoreShield = false;
      if (mShieldComponents == null || mShieldComponents.Count == 0) {
        ignoreShield = true;
      }

      // it = jank!
      if (mIsAlien) {
        ignoreShield = false;
      }

      if (!ignoreShield) {
        bool enabled = ShipController.ShieldHealth > 0;
        bool alive = ShipController.Health > 0;
        bool sheildState = alive && enabled;

        Vector4 shieldTint = Color32Utils.ToColor(Color32Utils.White);
        float shieldUV = 1f;
        float shieldUVOffset = 0f;
        if (mIsAlien){
          sheildState = true;
        }else {
          var shield = mShieldComponents[0].Params;

          //Set var above
          shieldTint = Color32Utils.ToColor(shield.Color);
          shieldUV = shield.UVScaleU;
          shieldUVOffset = shield.UVOffsetU;

          // Entering or leaving overload only starts a timed transition; OnControllerUpdate moves
          // the state on to Overloaded or Idle once mOverloadTimeout runs out.
          if (ShipController.ShieldsOverloaded && mShieldState == ShieldState.Idle) {
            mOverloadTimeout = shield.ShipGradientDuration;
            mShieldState = ShieldState.Overloading;
          } else if (!ShipController.ShieldsOverloaded && mShieldState == ShieldState.Overloaded) {
            mOverloadTimeout = shield.ShipGradientDuration;
            mShieldState = ShieldState.Underloading;
          }

          if (mShieldState == ShieldState.Overloaded) {
            sheildState = false;
          }
        }

        float shieldFlowSpeed = Singleton<RootView>.Inst.GlobalParams.Shields.ScrollSpeed;
        // The shader params are the fractional scroll phase (game time × scroll speed, kept in
        // [0,1)), the U scale and the U offset; w is unused and set to 0.
        Vector4 shieldShaderParams = new Vector4(
          MathUtils.Frac(TimeManager.GetGameTimeSeconds() * shieldFlowSpeed),
          shieldUV, 
          shieldUVOffset,
          0f
        );

        SetShieldShaderParams(mesh, sheildState, shieldShaderParams, shieldTint);
      }
    }

    protected override void RenderFxInstances(float posX, float posY, float posZ) {
      // Exhaust strength is how closely the iso movement direction matches the facing, clamped to
      // [0,1] and forced to 0 below a movement magnitude of 0.35. It eases toward that value at
      // rate 2·dt: from 0 toward 1 with dt 0.1 it reaches 0.2 in one step.
      Vector2 currentMov = mCombatView.Iso.serverToIsoCoords(ShipController.MovementVector).normalized;
      float scaleExhaust = Vector2.Dot(currentMov, mForwardVector);
      if (ShipController.MovementVector.magnitude < 0.35f) {
        scaleExhaust = 0f;
      }
      scaleExhaust = MathUtils.Saturate(scaleExhaust);

      mExhaustIntensity = Mathf.Lerp(mExhaustIntensity, scaleExhaust, 2f * TimeManager.GetDtScaled());

      base.RenderFxInstances(posX, posY, posZ);
    }

    /// <summary>
    /// Each fx object is pointed along the ship's facing, scaled down by 0.001. Exhaust fx take the
    /// smoothed exhaust intensity and selection fx take the selection size as their intensity.
    /// </summary>
    protected override void RenderFxInstance(FxObject fxobj, FxGroupInstance inst, float posX, float posY, float posZ) {
      base.RenderFxInstance(fxobj, inst, posX, posY, posZ);
      fxobj.DirX = mForwardVector.x * 0.001f;
      fxobj.DirY = mForwardVector.y * 0.001f;
      if (inst.GroupParams.GroupIndex == FxGroupParams.GroupIndexType.Exhaust) {
        fxobj.Intensity = mExhaustIntensity;
      }
      if (inst.GroupParams.GroupIndex == FxGroupParams.GroupIndexType.Selection) {
        fxobj.Intensity = SelectionEffectSize;
      }
    }

    /// <summary>
    /// Debug draw of the damage volumes relative to the mesh transform, when the ship has volumes
    /// and a layer.
    /// </summary>
    void RenderDamageVolumes(GameObject go) {
      if (mDamageVolume != null && go != null) {
        Lib.Engine.Entity.Layer layer = GetLayer();
        if (layer != null) {
          mDamageVolume.DebugRender(layer.RenderAction.Debug, go.transform);
        }
      }
    }

    /// <summary>
    /// Debug draw of weapon slots: blue boxes on mesh children whose names contain a turret tag,
    /// plus spheres at dummy positions, red when the name contains "_L" and green otherwise.
    /// </summary>
    public void RenderWeaponSlots(GameObject go) {
      Lib.Engine.Entity.Layer layer = GetLayer();
      if (layer != null) {
        for (int i = 0; i < go.transform.childCount; ++i) {
          Transform child = go.transform.GetChild(i);
          for (int j = 0; j < mWeaponSlotTags.Length; ++j) {
            if (child.name.Contains(mWeaponSlotTags[j])) {
              layer.RenderAction.Debug.AddBox3D(child.position, 5, 5, Color.blue);
            }
          }
        }

        if (mDummies != null) {
          foreach (KeyValuePair<string, Vector3> kvp in mDummies) {
            for (int j = 0; j < mWeaponSlotTags.Length; ++j) {
              if (kvp.Key.Contains(mWeaponSlotTags[j])) {
                bool left = kvp.Key.Contains("_L");
                Vector3 world_pos = go.transform.TransformDirection(kvp.Value);
                layer.RenderAction.Debug.AddSphere(go.transform.position + world_pos, 20, 6, left ? Color.red : Color.green);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Draws each server-space bound and the collision polygon, converted to iso and offset by the
    /// render position. Each loop starts from the last vertex so the outline closes. The collision
    /// polygon is first rotated by the ship's direction.
    /// </summary>
    void RenderBoundingVolume() {
      GfxRenderActionDebug debug = Singleton<Gfx>.Inst.GetRenderAction("Game").Debug;
      List<List<Vector2>> debugBounds = ShipController.mDebugBounds;
      if (debugBounds != null) {
        foreach (List<Vector2> bound in debugBounds) {
          Vector2 prevBound = mCombatView.Iso.serverToIsoCoords(bound[bound.Count - 1]);
          foreach (Vector2 p in bound) {
            Vector2 b = mCombatView.Iso.serverToIsoCoords(p);
            debug.AddLine2D(Pos.x + prevBound.x, Pos.y + prevBound.y, Pos.x + b.x, Pos.y + b.y, Color.yellow);
            prevBound = b;
          }
        }
      }
      List<Vector2> collisionPolygon = ShipController.mDebugCollisionPolygon;
      if (collisionPolygon != null) {
        float direction = Mathf.Deg2Rad * ShipController.Direction;
        Color32 color = new Color32(0, 255, 0, 128);
        Vector2 prev = MathUtils.Rotate(collisionPolygon[collisionPolygon.Count - 1], direction);
        prev = mCombatView.Iso.serverToIsoCoords(prev);
        foreach (Vector2 p0 in collisionPolygon) {
          Vector2 p1 = MathUtils.Rotate(p0, direction);
          p1 = mCombatView.Iso.serverToIsoCoords(p1);
          debug.AddLine2D(Pos.x + prev.x, Pos.y + prev.y, Pos.x + p1.x, Pos.y + p1.y, color);
          prev = p1;
        }
      }
    }

    /// <summary>
    /// Shows health, shield health and DPS as whole numbers in a 90×10 box placed above the
    /// clickable area, converted to debug screen space.
    /// </summary>
    void RenderDebugStats() {
      float height = 10;
      float width = 90;
      float y = Area.height * 0.5f;
      float offy = 40;

      Vector2 pos = new Vector2(Pos.x - width * 0.5f, Pos.y - y - offy - height);

      string debugText = ((int) ShipController.DebugHealth) + "  " +
                         ((int) ShipController.DebugShieldHealth) + "  " +
                         ((int) ShipController.DebugDPS);

      Vector3 screenspace = Singleton<Gfx>.Inst.GetRenderAction("Game").Camera.WorldToScreenPoint(pos);
      Singleton<Gfx>.Inst.GetRenderAction("Debug").Debug.AddText(debugText, screenspace.x, screenspace.y, width, height, true);
    }

    /// <summary>
    /// Rolls the ship toward the turn: a decreasing direction gives +RollRange and an increasing
    /// one gives -RollRange. The roll is scaled by how well movement matches the facing, clamped to
    /// [0.2,1], and held for 0.2 s before Render eases it back to zero. For example, RollRange 30
    /// with a dot of 0.5 gives a roll of ±15.
    /// </summary>
    protected override void OnControllerDirectionUpdated(float dir) {

      if (mShipParams != null) {
        if (dir < mPrevDir) {
          mRollTarget = mShipParams.RollRange;
        } else {
          mRollTarget = -mShipParams.RollRange;
        }

        Vector2 currentMov = mCombatView.Iso.serverToIsoCoords(ShipController.MovementVector).normalized;
        float scaleRoll = Vector2.Dot(currentMov, mForwardVector);
        if (scaleRoll < 0.2f) {
          scaleRoll = 0.2f;
        }
        scaleRoll = MathUtils.Saturate(scaleRoll);

        mRollTarget *= scaleRoll;
        mRollDuration = 0.2f;
        mPrevDir = dir;
      }
    }

    /// <summary>
    /// Only flags the request; RenderWarpEffect creates the fx on the next render so it has the
    /// current position and depth.
    /// </summary>
    public void EnableWarpEffect() {
      DisposeWarpEffect();
      mWarpEffectCreateRequest = true;
    }

    public void DisposeWarpEffect() {
      if (mWarpEffectId != 0) {
        Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mWarpEffectId);
        mWarpEffectId = 0;
      }
    }

    /// <summary>
    /// Creates the requested warp fx once, if the params name one, and sets it to follow and orbit
    /// its parent. While the fx exists, it is moved to the ship each render and pointed along the
    /// facing.
    /// </summary>
    private void RenderWarpEffect(float posX, float posY, float posZ) {
      if (mWarpEffectCreateRequest && string.IsNullOrEmpty(mShipParams.FxWarp.FxName) == false) {
        mWarpEffectCreateRequest = false;
        mWarpEffectId = Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal(mShipParams.FxWarp.FxName, posX, posY, FxObject.Flag.None);
        FxObject obj = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId(mWarpEffectId);
        if (obj != null && obj.Gang != null) {
          obj.PosZ = posZ;
          FxSwarm swarm = obj.Gang as FxSwarm;
          swarm.CurrentSimulationType = FxGang.SimulationType.Follow;
          swarm.CurrentTargetType = FxGang.TargetType.OrbitParent2D;
        }
      }

      if (mWarpEffectId != 0) {
        FxObject obj = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId(mWarpEffectId);
        if (obj != null) {
          obj.PosX = posX;
          obj.PosY = posY;
          obj.PosZ = posZ;
          obj.DirX = mForwardVector.x * 0.0001f;
          obj.DirY = mForwardVector.y * 0.0001f;
        }
      }
    }

    /// <summary>
    /// Skipped when GetNoWarp() is nonzero. The arcs UI and boost ring are hidden during the warp,
    /// and OnShipWarpEnd fades them back in over one second; the ring's alpha is saved so the fade
    /// can restore it.
    /// </summary>
    public virtual void InitWorldWarp() {
      if (GetNoWarp() == 0) {
        ShipController.InitWorldWarp();
        EnableWarpEffect();
        mShipCombatUI.Visible = false;
        if (mCarrierBoostRangeShape != null) {
          mCarrierBoostRangeShape.Visible = false;
          mCarrierBoostOriginalAlpha = mCarrierBoostRangeShape.Color.a;
        }
      }
    }

    public virtual void EndWorldWarp() {
      ShipController.EndWorldWarp();
    }

    /// <summary>
    /// Drops any pending warp request, removes the warp fx and starts a one-second fade-in of the
    /// combat UI.
    /// </summary>
    public void OnShipWarpEnd() {
      mWarpEffectCreateRequest = false;
      DisposeWarpEffect();
      FadeInCombatUI(1f);
    }

    /// <summary>
    /// Highlights the ship and, when the controller names a spawn effect, plays the given effect at
    /// the ship with no timed end; OnShipSpawnComplete removes it.
    /// </summary>
    void OnShipSpawned(string spawnEffect){
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;

      if (combatView != null) {
        combatView.SetSpecificShipHighlightState(ShipController.ServerIndex, true);
        if (!string.IsNullOrEmpty(ShipController.ShipSpawnEffect)) {
          mSpawnEffectId = Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal(spawnEffect, Pos.x, Pos.y, FxObject.Flag.None);
          mSpawnEffectPlaying = true;
          mTimeWhenSpawnEffectRemoved = float.MaxValue;
        }
      }
    }

    void OnShipSpawnComplete() {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;

      if (combatView != null) {
        combatView.SetSpecificShipHighlightState(ShipController.ServerIndex, false);
        if (mSpawnEffectPlaying) {
          Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mSpawnEffectId);
          mSpawnEffectPlaying = false;
        }
      }
    }

    /// <summary>
    /// Asks UpdateAnimations to activate, and records the duration that scales the animation speed.
    /// </summary>
    void OnParentShipAnimation(float animationDuration) {
      mBeginActivateAnimation = true;
      mBeginDeactivateAnimation = false;
      mAnimationDuration = animationDuration;
    }

    /// <summary>
    /// Plays the parent's spawn effect for the given seconds of real time (UpdateAnimations
    /// disposes it when the time is up) and asks for deactivation.
    /// </summary>
    void OnParentShipPlaySpawnEffect(string spawnEffectName, float spawnEffectDuration) {
      if(!string.IsNullOrEmpty(spawnEffectName)) {
        mSpawnEffectId = Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal(spawnEffectName, Pos.x, Pos.y, FxObject.Flag.None);
        mSpawnEffectPlaying = true;
        mTimeWhenSpawnEffectRemoved = TimeManager.GetRealTimeSinceStartup() + spawnEffectDuration;
      }

      mBeginDeactivateAnimation = true;
      mBeginActivateAnimation = false;
    }

    /// <summary>
    /// The offset is zero, so transforming it still gives zero and the spawn fx follows the ship's
    /// render position and depth.
    /// </summary>
    private void RenderShipSpawnEffect(float posX, float posY, float posZ) {
      if (mSpawnEffectPlaying) {
        FxObject obj = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId(mSpawnEffectId);
        if (obj != null) {
          Vector3 offset = Vector3.zero;

          offset = mCurrentDisplay3D.Root.transform.TransformDirection(offset);
          
          obj.PosX = posX + offset.x;
          obj.PosY = posY + offset.y;
          obj.PosZ = posZ + offset.z;
        }
      }
    }

    /// <summary>
    /// For ExtraLifeTime seconds after death the wreck drifts along the last velocity and darkens
    /// linearly; after that the display is hidden. For example, ExtraLifeTime 2, Darkening 0.8 and
    /// 1 s elapsed give _Darkenning 0.4.
    /// </summary>
    void  RenderDyingShip(GameObject mesh, ref float posX, ref float posY){
      // Move the ship in the direction it's been blown out of the game area, if any wreckage will have volume that isn't fx
      float dt = TimeManager.GetDtScaled();
      mDeadShipTime += dt;
      if (mDeadShipTime < mShipParams.Death.ExtraLifeTime) {
        mDeadShipOffset += mDeadShipMovementDir * dt;
        posX += mDeadShipOffset.x;
        posY += mDeadShipOffset.y;
        mDeadShipDarkening = Mathf.Lerp(0f, mShipParams.Death.Darkening, MathUtils.Saturate(mDeadShipTime / mShipParams.Death.ExtraLifeTime));
        Renderer renderer = mesh.GetComponent<Renderer>();
        if (renderer != null) {
          renderer.material.SetFloat("_Darkenning", mDeadShipDarkening);
        }

        // True only on the first dying frame, when the accumulated time is still about one dt.
        // That frame picks a random roll within ±RollRange that lasts the whole extra lifetime.
        if (mDeadShipTime < dt + 0.001f) {
          mRollTarget = mShipParams.Death.RollRange * (UnityEngine.Random.value * 2f - 1f);
          mRollDuration = mShipParams.Death.ExtraLifeTime;
        }
      } else {
        if (mCurrentDisplay3D != null) {
          mCurrentDisplay3D.Visible = false;
        }
      }
    }

    /// <summary>
    /// Dropping from full highlight to zero does not set zero directly; it starts a transition that
    /// UpdateMaterialParams fades at 5 per second, about 0.2 s. Any other value is applied at once
    /// and stops a running transition.
    /// </summary>
    public float HighlightIntensity {
      set {
        if (value < 0.0001f && mHighlightIntensity > 0.9999f) {
          mHighlightShaderTransitioning = true;
        } else {
          mHighlightShaderTransitioning = false;
          mHighlightIntensity = value;
        }
      }
    }

    /// <summary>
    /// Walks the mesh hierarchy, skipping objects with a ParticleSystem. A new shader is applied
    /// only to materials already using one of the two ship shaders. _Health gets the damage
    /// volumes' health or the plain health. The glow equals intensity plus
    /// (max−min)·(sin(f·t)+max+min)/2; with max 1 and min 0 the added part swings between 0 and 1.
    /// </summary>
    void UpdateMaterialParams(GameObject mesh, Vector4 mainTint, Shader shader, Texture2D highlightTex, float shaderHighlightFade, bool meshGlowUpdated) {
      Renderer renderer = mesh.GetComponent<Renderer>(); //we have particle systems in some prefabs now with materials like particle_add, i don't think using setfloat every frame is a good idea
      if (renderer != null && mesh.GetComponent<ParticleSystem>() == null) {//so we need to filter particle materials out somehow, haven't thought of a better way yet
        if (shader != null) { //also, now _Health doesn't have any effect in some weapons, and a couple of sprite materials don't support glow at all. idk
          if (renderer.material.shader.name == "Custom/ShaderShipBRDF" || renderer.material.shader.name == "Custom/ShaderShipHighlight") {
            renderer.material.shader = shader;
            if (highlightTex != null) {
              renderer.material.SetTexture("_HighlightTex", highlightTex);
            }
            if (shaderHighlightFade >= 0) {
              renderer.material.SetFloat("_HighlightFade", shaderHighlightFade);
            }
          }
        }

        Vector4 health4 = (mDamageVolume == null) ? new Vector4(ShipController.Health, 1, 1, 1) : mDamageVolume.GetHealth4();
        renderer.material.SetVector("_Health", health4);

        renderer.material.SetVector("_MainTint", mainTint);

        float oscilationBasedOnTime = (mShipParams.GlowAnimation.GlowAnimationMaxValue - mShipParams.GlowAnimation.GlowAnimationMinValue) *
                                      (Mathf.Sin(mShipParams.GlowAnimation.GlowAnimationFrequency * Time.time) +
                                      mShipParams.GlowAnimation.GlowAnimationMaxValue +
                                      mShipParams.GlowAnimation.GlowAnimationMinValue) / 2.0f;

        if (meshGlowUpdated) {
          renderer.material.SetFloat("_Glow", mMaterialGlowIntensity + oscilationBasedOnTime);
        }
      }

      for (int i = 0; i < mesh.transform.childCount; ++i) {
        UpdateMaterialParams(mesh.transform.GetChild(i).gameObject, mainTint, shader, highlightTex, shaderHighlightFade, meshGlowUpdated);
      }
    }

    /// <summary>
    /// Material params are pushed only every fifth of a second, while a highlight fade runs, or
    /// while glow is active. This keeps per-frame material writes down.
    /// </summary>
    void UpdateMaterialParams(GameObject mesh) {
      float shaderHighlightFade = -1f;
      if (mHighlightShaderTransitioning) {
        mHighlightIntensity -= TimeManager.GetDtScaled() * 5f;
        if (mHighlightIntensity <= 0.0001f) {
          mHighlightIntensity = 0f;
          mHighlightShaderTransitioning = false;
        }
        shaderHighlightFade = mHighlightIntensity;
      }

      bool meshGlowUpdated = UpdateMeshGlow(TimeManager.GetDtScaled());

      if (TimeManager.TimeFifthSecondPassed || shaderHighlightFade >= 0 || meshGlowUpdated) {
        Vector4 mainTint = new Vector4(1, 1, 1, 0.5f);
        if (mCombatView.BackgroundParams != null) {
          mainTint = Color32Utils.ToColor(mCombatView.BackgroundParams.Lighting.ShipTint);
          // The tint's alpha scales its colour by twice its value, so an alpha of 0.5 leaves the
          // colour unchanged and 1.0 doubles it.
          mainTint.x *= mainTint.w * 2;
          mainTint.y *= mainTint.w * 2;
          mainTint.z *= mainTint.w * 2;
        }

        Shader shader = null;
        Texture2D highlightTex = null;
        float EPSILON = 0.0001f;
        // The highlight shader goes on as soon as intensity rises above zero, but the BRDF shader
        // returns only at or below 0.3. The gap stops the shader flipping back and forth near a
        // single threshold.
        if (mHighlightIntensity > EPSILON) {
          if (!mUsingHighlightShader) {
            shader = Shader.Find("Custom/ShaderShipHighlight");
            mUsingHighlightShader = true;
            shaderHighlightFade = 1f;
            object obj;
            // Ships spawned by the server get the alien shield texture as their highlight; all
            // others get the standard highlight texture.
            if (ShipController.ShipWasSpawned) {
              obj = Singleton<DataManager>.Inst.LoadFromResourcesImmediately("GameAssets/MaterialTemplates/shieldtextures/alienshield.tga");
            } else {
              obj = Singleton<DataManager>.Inst.LoadFromResourcesImmediately("GameAssets/MaterialTemplates/shieldtextures/shields_highlight.tga");
            }
            highlightTex = obj as Texture2D;
          }
        }
        float BRDFTreshold = 0.3f;
        if (mHighlightIntensity <= BRDFTreshold) {
          if (mUsingHighlightShader) {
            shader = Shader.Find("Custom/ShaderShipBRDF");
            mUsingHighlightShader = false;
          }
        }
        UpdateMaterialParams(mesh, mainTint, shader, highlightTex, shaderHighlightFade, meshGlowUpdated);
      }
    }

    /// <summary>
    /// Restarts glow from zero and ramps it linearly to glowIntensity over duration. For example,
    /// intensity 2 over 4 s adds 0.5 per second. A near-zero intensity keeps the glow at zero while
    /// the timer still runs.
    /// </summary>
    public void TriggerMeshGlow(float glowIntensity, float duration) {
      mMaterialGlowActive = true;
      mMaterialGlowFadingOut = false;
      mMaterialGlowTimeLeft = duration;
      if (glowIntensity <= 0.001f) {
        mMaterialGlowIntensity = 0;
        mMaterialGlowIntensityDelta = 0;
      } else {
        mMaterialGlowIntensity = 0;
        mMaterialGlowIntensityDelta = glowIntensity / duration;
      }
    }

    /// <summary>
    /// Returns whether glow was active at the start of this step, so the frame that ends the glow
    /// still pushes material params. Each step also publishes the remaining whole seconds to
    /// instances.combat.weapChargeRem.
    /// </summary>
    bool UpdateMeshGlow(float dt) {
      bool result = mMaterialGlowActive;
      if (mMaterialGlowActive) {
        mMaterialGlowIntensity += mMaterialGlowIntensityDelta * dt;
        mMaterialGlowTimeLeft -= dt;
        mWarmTimeLeft = mMaterialGlowTimeLeft;
        Context.Root["instances.combat.weapChargeRem"] = Mathf.CeilToInt(mMaterialGlowTimeLeft);
        if (mMaterialGlowTimeLeft <= 0) {
          // When time runs out the glow turns into a fade-out: the delta is set to bring the
          // current intensity to zero over MeshFlowFadeOutTime. With no fade time, or a paused dt,
          // or once the fade-out has ended, it stops.
          if (dt > 0 && mShipParams.Warmup.MeshFlowFadeOutTime > 0 && !mMaterialGlowFadingOut) {
            mMaterialGlowFadingOut = true;
            mMaterialGlowIntensityDelta = -mMaterialGlowIntensity / mShipParams.Warmup.MeshFlowFadeOutTime;
            mMaterialGlowTimeLeft = mShipParams.Warmup.MeshFlowFadeOutTime;
            if (mCurrentDisplay3D != null && mCurrentDisplay3D.HasAnimationTriggers) {
              mCurrentDisplay3D.TriggerAnimation("deactivate");
            }
          } else {
            mMaterialGlowActive = false;
            mMaterialGlowFadingOut = false;
            mMaterialGlowIntensity = 0;
          }

          // Whenever the timer runs out, whether a fade-out starts or the glow stops, the cast bar
          // and combat warning are cleared and casting ends.
          if (mShipUI != null) {
            mShipUI.ActivateCastBar(false);
          }
          mCombatView.SetCombatWarningActive(false, string.Empty);
          mIsCasting = false;
        }
      }
      return result;
    }
    
    /// <summary>
    /// Works out whether the animation should be active. Spawn server events set the base state,
    /// being in distance range can force Active, and moving faster than TriggerBySpeedFactor can
    /// force Active too. A trigger and its matching fx group fire only when the state changes.
    /// </summary>
    private void UpdateAnimations() {
      if (mCurrentDisplay3D == null || !mCurrentDisplay3D.HasAnimationTriggers) {
        return;
      }

      GfxRenderActionDebug debug = null;
      if (sShipDebugging && mSelectionDisplayed) {
        debug = Singleton<Gfx>.Inst.GetRenderAction("Game").Debug;
      }
      
      AnimationState state = AnimationState.Deactive;

      // Spawn effects from a parent ship carry their own end time; a server spawn effect has no
      // end time here and is disposed when spawning completes.
      if (mSpawnEffectPlaying && TimeManager.GetRealTimeSinceStartup() >= mTimeWhenSpawnEffectRemoved) {
        Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mSpawnEffectId);
        mSpawnEffectPlaying = false;
      }

      if (mShipParams.Animation.TriggerBySpawnServerEvent) {
        if (mBeginActivateAnimation) {
          state = AnimationState.Active;
        } else if (mBeginDeactivateAnimation) {
          state = AnimationState.Deactive;
        }
      }

      if (mShipParams.Animation.TriggerByDistance) {
        var view = Singleton<RootView>.Inst.CurrentView as GameView;
        bool isTargetInDistance = view.IsTargetWithinDistance(this, mShipDistanceAnimationRange, debug);
        if (isTargetInDistance) {
          state = AnimationState.Active;
        }

        if(debug != null) {
          debug.AddEllipse(Pos.x, Pos.y, mShipDistanceAnimationRange.x, mShipDistanceAnimationRange.y, 30, isTargetInDistance ? Color32Utils.Red : Color32Utils.DarkGrey);
        }
      }

      if (state != AnimationState.Active && mShipParams.Animation.TriggerByMovement && mExhaustIntensity > mShipParams.Animation.TriggerBySpeedFactor) {
        state = AnimationState.Active;
      }

      if (mCurrentAnimationState != state) {
        string triggerName = (state == AnimationState.Active) ? "activate" : "deactivate";
        mCurrentDisplay3D.TriggerAnimation(triggerName);
        // With a known parent animation duration, speed is the configured spawn duration divided
        // by it. For example, SpawnActiveAnimationDuration 2 against a 4 s parent animation plays
        // at 0.5.
        if (mAnimationDuration > 0) {
          float animationSpeed;
          if (state == AnimationState.Active) {
            animationSpeed = mShipParams.Animation.SpawnActiveAnimationDuration / mAnimationDuration;
          } else {
            animationSpeed = mShipParams.Animation.SpawnInactiveAnimationDuration / mAnimationDuration;
          }

          mCurrentDisplay3D.SetAnimationSpeed(animationSpeed);
        }
        mCurrentAnimationState = state;

        CreateFxGroup(triggerName);
      }
    }

    /// <summary>
    /// Runs the base update first, then re-evaluates the animation triggers.
    /// </summary>
    public override void GfxUpdate(float posX, float posY) {
      base.GfxUpdate(posX, posY);
      UpdateAnimations();
    }

    bool dbgFirstFrame = true;
    /// <summary>
    /// When a display root exists, this sets the 3D position at the viewport's near depth, applies
    /// the death drift, eases the roll and rotates the model. It then updates materials, shield,
    /// damage volumes, pips, warp and spawn fx, beams, strikers, the boost ring and status fx,
    /// before the base render.
    /// </summary>
    public override void Render(float posX, float posY) {
      if (mController == null) {
        log.Info("Render, controller null, position ", posX, " ", posY, " display ", (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null) ? " not null " : " null ");
      } else if (dbgFirstFrame) {
        log.Info("Render, first frame, serverInd ", ServerIdInt, " frame ", Gfx.Inst.FrameIndex, " position ", posX, " ", posY, " display ", (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null) ? " not null " : " null ");
      }
      dbgFirstFrame = false;

      if (mCurrentDisplay3D != null && mCurrentDisplay3D.Root != null) {
        GameObject mesh = mCurrentDisplay3D.Root;
        float depth = mCurrentDisplay3D.Viewport.DepthNear;
        Pos3 = new Vector3(posX, posY, depth);

        if (IsDying){
          RenderDyingShip(mesh, ref posX, ref posY);
        }

        // Once the roll hold time runs out the target returns to zero, and the roll eases toward
        // the target by RollSpeed·TimeScale each frame.
        mRollDuration -= TimeManager.GetDtScaled();
        
        if(mRollDuration <= 0f){ 
          mRollTarget = 0f;
        }

        mRoll = Mathf.Lerp(mRoll, mRollTarget, mShipParams.RollSpeed * TimeManager.TimeScale);
        Quaternion rollRot = Quaternion.Euler(0.0f, mRoll, 0.0f);

        // The model is tilted by the view angle and turned by the server direction, then the roll
        // is applied. For example, view angle 30° and direction 45° give Euler(150, 0, 90).
        Rot3 = Quaternion.Euler(180f - mViewAngle, 0f, 135f - ShipController.Direction) * rollRot;

        Scale3 = new Vector3(VisualShipScale, VisualShipScale, VisualShipScale);

        if (mCurrentAnimationSpeed != TimeManager.TimeScale) {
          mCurrentAnimationSpeed = TimeManager.TimeScale;
          mCurrentDisplay3D.SetAnimationSpeed(mCurrentAnimationSpeed);
        }

        UpdateMaterialParams(mesh);

        if (sShipDebugging) {
          RenderWeaponSlots(mesh);
          RenderBoundingVolume();
          RenderDamageVolumes(mesh);
        }

        if (sShipStats) {
          RenderDebugStats();
        }
        
        UpdateShield(mesh);

        if (mDamageVolume != null) {
          mDamageVolume.Update(mesh.transform, ShipController.Health);
        }

        // Pips are drawn only when enabled in client settings, outside the tutorial, and while the
        // ship is neither dying nor escaped.
        if (mShowCombatPips && mPipRenderer != null && !IsDying && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active && !HasEscaped) {
          mPipRenderer.RenderPips(posX, posY);
        }

        RenderWarpEffect(posX, posY, depth);
        RenderShipSpawnEffect(posX, posY, depth);

        //render weapons
        if (mBeamWeapons != null) {
          mBeamWeapons.Render(posX, posY, 1f);
        }

        if (mStrikers != null) {
          for (int i = 0, c = mStrikers.Count; i < c; ++i) {
            mStrikers[i].Update(TimeManager.GetDtScaled(), depth);
          }
        }

        if (mCarrierBoostRangeShape != null) {
          mCarrierBoostRangeShape.SetArcPosition(posX, posY);
        }

        // render status effects
        if (mStatusEffects != null && mShipUI != null) {
          mStatusEffects.RenderFX(posX, mShipUI.ShieldY, depth);
        }

        if (mShipUI != null && mCurrentDisplay3D != null && mCombatView != null) {
          mShipUI.OnRender();
        }
      }
      
      base.Render(posX, posY);
    }

    /// <summary>
    /// Controller tick handler. A dying ship only records its drift direction. An escaped ship
    /// tears down its UI, fx and input once and then ignores further ticks. A live ship updates its
    /// UI, action node and movement line, and then runs the debug circles, the overload countdown
    /// and the drag-rotate check.
    /// </summary>
    void OnControllerUpdate(uint currTime, uint dt) {
      if (IsDying) {
        mDeadShipMovementDir = mCombatView.Iso.serverToIsoCoords(ShipController.Velocity);
        return;
      } else if (ShipController.HasEscaped) {
        // mHasEscaped makes this teardown run a single time; after it the ship is hidden,
        // unselected and reported to the view as escaped.
        if (!mHasEscaped) {
          DisposeUI();
          if (mPipRenderer != null) {
            mPipRenderer.DeletePipEffect();
          }
          if (mStatusEffects != null) {
            mStatusEffects.EffectsDispose();
          }
          if (mCurrentDisplay3D != null) {
            mCurrentDisplay3D.Visible = false;
          }
          Singleton<InputManager>.Inst.UnlockMe(this);
          mCombatView.SelectShip(this, false, false, false);
          mCombatView.ShipEscaped(this);
          mHasEscaped = true;

          if(mSpawnEffectPlaying) {
            Singleton <Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mSpawnEffectId);
          }
          
          DisposeFxInstances();
        }
        return;
      } else {
        if (mShipCombatUI != null) {
          mShipCombatUI.OnUpdate();
        }

        if (mActionNode != null) {
          mActionNode.OnUpdate();

          if (mMovementLine != null) {
            // The movement line runs from the ship to the edge of the action node's circle: the
            // full distance minus the node radius, along the normalised direction.
            Vector2 diff = mActionNode.WorldPosition - Pos;
            float dist = diff.magnitude - mActionNode.Radius;
            diff.Normalize();
            mMovementLine.SetLine(Pos.x, Pos.y, Pos.x + diff.x * dist, Pos.y + diff.y * dist);
            mMovementLine.Color = mActionNode.MoveState == CombatActionNode.MOVE_STATE.Move ? MOVE_LINE_COLOR : STRAFE_LINE_COLOR;
            mMovementLine.Visible = mActionNode.Visible;

            if (mMovementLineRadar != null) {
              mMovementLineRadar.SetLine(Pos.x, Pos.y, Pos.x + diff.x * dist, Pos.y + diff.y * dist);
              mMovementLineRadar.Color = mMovementLine.Color;
              mMovementLineRadar.Visible = mActionNode.Visible;
            }
          }
        }
        UpdateShipUI();
      }


      if (sShipDebugging) {
        if (mCollisionRadiusDebug == null) {
          mCollisionRadiusDebug = new DebugCircle();
          mCollisionRadiusDebug.Init(new Color32(0, 255, 0, 128));
        }
        mCollisionRadiusDebug.SetRadius(mCollisionRadius);
        mCollisionRadiusDebug.SetPosition(Pos);
        mCollisionRadiusDebug.Visible = true;

        if (mCarrierBoostRadiusDebug != null) {
          mCarrierBoostRadiusDebug.SetPosition(Pos);
          mCarrierBoostRadiusDebug.Visible = true;
        }
      } else if(mCollisionRadiusDebug != null) {
        mCollisionRadiusDebug.Visible = false;
      } else if (mCarrierBoostRadiusDebug != null) {
        mCarrierBoostRadiusDebug = null;
      }

      if (mCollisionRadiusDebug != null) {
        mCollisionRadiusDebug.Update(currTime, dt);
      }
      if (mCarrierBoostRadiusDebug != null) {
        mCarrierBoostRadiusDebug.Update(currTime, dt);
      }

      // Counts down in controller dt units. For example, ShipGradientDuration 500 with dt 100
      // reaches 0 after five ticks, and the sixth tick parks it at -1 and moves Overloading to
      // Overloaded, or Underloading to Idle.
      if (mOverloadTimeout > 0) {
        mOverloadTimeout -= (int)dt;
      } else if (mOverloadTimeout <= 0) {
        mOverloadTimeout = -1;
        if (mShieldState == ShieldState.Underloading) {
          mShieldState = ShieldState.Idle;
        } else if (mShieldState == ShieldState.Overloading) {
          mShieldState = ShieldState.Overloaded;
        }
      }

      // A drag-rotation still in progress when the view disables rotation is ended without sending
      // a rotate command.
      if (InputState == INPUT_STATE.DragRotating && mDirectionalArrow != null && mCombatView != null && mCombatView.RotateDisabled) {
        DragRotateEnd(false);
      }
    }

    public void OnHealthUpdated(float health) {
      RefreshDamageVisuals();
    }

    enum Damage { Level0, Level20, Level40, Level60, Level80 };

    /// <summary>
    /// Damage fx only escalate. Each threshold of 0.8, 0.6, 0.4 and 0.2 health creates its group
    /// once and CurrentDamageLevel never drops. For example, health 0.35 from undamaged creates
    /// damage_20, damage_40 and damage_60 in one call.
    /// </summary>
    public void RefreshDamageVisuals() {
      float health = ShipController.Health;
      if (health <= 0.8f) {
        if (CurrentDamageLevel < Damage.Level20) {
          CurrentDamageLevel = Damage.Level20;
          CreateFxGroup("damage_20");
        }
        if (health <= 0.6f) {
          if (CurrentDamageLevel < Damage.Level40) {
            CurrentDamageLevel = Damage.Level40;
            CreateFxGroup("damage_40");
          }
          if (health <= 0.4f) {
            if (CurrentDamageLevel < Damage.Level60) {
              CurrentDamageLevel = Damage.Level60;
              CreateFxGroup("damage_60");
            }
            if (health <= 0.2f && CurrentDamageLevel < Damage.Level80) {
              CurrentDamageLevel = Damage.Level80;
              CreateFxGroup("damage_80");
            }
          }
        }
      }
    }

    private void OnStatusModifiersUpdate(string modifier, float percent) {
      if (mStatusEffects != null) {
        mStatusEffects.EffectsUpdate(modifier, percent);
      }
    }

    /// <summary>
    /// Updates the entity UI's position, health and cast progress, then chooses the arcs UI
    /// visibility. Ships that are not the player's own, and every ship in replays, show the arcs on
    /// hover and fade out. The player's own ship fades in after a warp, or shows the arcs while
    /// selected and not warping.
    /// </summary>
    void UpdateShipUI() {
      if (mShipUI != null && mCurrentDisplay3D != null && mCombatView != null) {

        if(ShipController.IsPlayerShip())
          mShipUI.ShowSelectionRectangle(!mCombatView.HideShipSelectionUI && IsSelected);

        mShipUI.SetHeight(Area.height);
        mShipUI.SetPos(Pos);

        float health = 0f;
        float shieldHealth = 0f;
        CombatShipController shipController = ShipController;
        if (shipController != null) {
          
          health = ShipController.Health;
          shieldHealth = ShipController.ShieldHealth;
        } else {
          // Without a controller, health values come from the context instead, and stay 0 when the
          // keys are missing.
          CurrentContext.TryGetValue("health", out health);
          CurrentContext.TryGetValue("shieldHealth", out shieldHealth);
        }

        mShipUI.UpdateHealth(health, shieldHealth);
        
        float percentCast = mWarmTimeLeft / mWarmTimeDuration;

        if (mIsCasting) {
          mShipUI.UpdateCast(percentCast);
        }
      }
      if (mShipCombatUI != null) {
        if (mCombatView != null && mCombatView.HideShipArcs) {
          mShipCombatUI.Visible = false;
        } else {
          if(!ShipController.IsPlayerOwnShip || Singleton<RootView>.Inst.CurrentController is CombatReplayController) {
            if (mIsHoverTarget) {
              mShipCombatUI.Visible = true;
              mHoverTimeout = UI_FADEOUT_TIME;
              mShipCombatUI.Alpha = 1f;
            } else if (mHoverTimeout > 0f) {
              mHoverTimeout -= Time.deltaTime;
              if (mHoverTimeout < UI_FADEOUT_TIME - 2f) {
              float alpha = mHoverTimeout;
                mShipCombatUI.Alpha = Mathf.Max(0f, alpha);
              } else if (mHoverTimeout < 0.5f) {
                mHoverTimeout = 0f;
              }
            } else {
              mShipCombatUI.Visible = false;
            }
            
            //carrier boost
            if (mCarrierBoostRangeShape != null && mFadingInCount > 0f) {
              if (mCarrierBoostOriginalAlpha == 255) {
                mCarrierBoostOriginalAlpha = mCarrierBoostRangeShape.Color.a;
              }
              UpdateUIFading();
            }
          } else if (ShipController.IsPlayerOwnShip && mFadingInCount > 0f) {
              //our ship UI will be faded in after warp
              UpdateUIFading();
          } else if (IsSelected && !ShipController.IsWarping && mFadingInCount == 0f) {
            mShipCombatUI.Visible = true;
          } else {
            mShipCombatUI.Visible = false;
          }
        }
      }
    }

    /// <summary>
    /// Alpha rises as 1 − remaining/total. For example, a 1 s fade with 0.25 s left gives 0.75. The
    /// arcs alpha changes only on the player's own ship; the boost ring is scaled from its saved
    /// alpha.
    /// </summary>
    void UpdateUIFading() {
      mFadingInCount -= Time.deltaTime;
      float alpha = Mathf.Max(0f, 1f - mFadingInCount / mFadingInTime);

      if (ShipController.IsPlayerOwnShip) {
        mShipCombatUI.Alpha = alpha;
      }

      if (mCarrierBoostRangeShape != null) {
        mCarrierBoostRangeShape.SetAlpha((byte)(alpha * mCarrierBoostOriginalAlpha));
      }

      //disable fading if done or the ship is not selected and there is no carrier boost ui
      if (mFadingInCount <= 0f || (!IsSelected && mCarrierBoostRangeShape == null)) {
        mFadingInCount = 0f;
        mFadingInTime = 0f;
        if (mCarrierBoostRangeShape != null) {
          mCarrierBoostRangeShape.SetAlpha(mCarrierBoostOriginalAlpha);
        }

        if (ShipController.IsPlayerOwnShip) {
          mShipCombatUI.Alpha = 1f;
          if (!IsSelected) {
            mShipCombatUI.Visible = false;
          }
        }
      }
    }

    /// <summary>
    /// Starts a fade of the given seconds that UpdateShipUI advances. The own ship's arcs and the
    /// boost ring are made visible first so the fade has something to show.
    /// </summary>
    private void FadeInCombatUI(float time) {
      if (ShipController.IsPlayerOwnShip && !mShipCombatUI.Visible) {
        mShipCombatUI.Visible = true;
      }
      mFadingInCount = mFadingInTime = time;
      if (mCarrierBoostRangeShape != null) {
        mCarrierBoostRangeShape.Visible = true;
      }
    }

    /// <summary>
    /// Control group number shown on the entity UI; it is kept even when no UI exists.
    /// </summary>
    int mGroupNumber = -1;

    public void OnShipGroupChanged(int newGroup){
      mGroupNumber = newGroup;
      if(mShipUI != null) {
        mShipUI.SetGroupNumber(mGroupNumber);
      }
    }

    /// <summary>
    /// Starts the death sequence. Events are blocked, fx are swapped for the destroyed group, the
    /// voice line plays for the own ship, the explosion plays, and the view is told. IsDying is set
    /// before the UI is torn down and the input lock is released.
    /// </summary>
    void OnControllerShipDeath() {
      log.Info("Ship ", Id, " started dying");
      SetOption(Option.NoEvents);

      EffectsDisposeAll();
      CreateFxGroup("destroyed");
      if (mStatusEffects != null) {
        mStatusEffects.EffectsDispose();
      }
      if (ShipController.IsPlayerOwnShip) {
        Singleton<VoiceActor>.Inst.Play(ShipController.VoiceActorInt, "voshipdestroyed", this, MathUtils.ToVector3(Pos));
      }
      
      SoundInitParams sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName("shipexplosion", this);
      sip.SetPos(MathUtils.ToVector3(Pos));
      Singleton<AudioEngine>.Inst.Play(sip);

      CombatView combatView = (CombatView)Singleton<RootView>.Inst.CurrentView;
      if (combatView != null) {
        combatView.OnShipDeath(this);
        combatView.SetCombatWarningActive(false, string.Empty);
      }
      IsDying = true;

      DisposeUI();

      Disposable.SafeDispose(ref mCollisionRadiusDebug);
      Disposable.SafeDispose(ref mCarrierBoostRadiusDebug);
      Singleton<InputManager>.Inst.UnlockMe(this);
    }

    /// <summary>
    /// Shared fx teardown used by Dispose and death: removes any spawn fx, every fx instance and
    /// the pip effect.
    /// </summary>
    private void EffectsDisposeAll() {
      if(mSpawnEffectPlaying) {
        Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mSpawnEffectId);
      }

      DisposeFxInstances();
      if (mPipRenderer != null) {
        mPipRenderer.DeletePipEffect();
      }
    }

    /// <summary>
    /// Selection fx colour depends only on ownership: player ships use the friendly group and all
    /// others use the enemy group.
    /// </summary>
    public void PlaySelectionEffect() {
      if (ShipController != null && ShipController.IsPlayerShip()) {
        CreateFxGroup("select_friendly");
      } else {
        CreateFxGroup("select_enemy");
      }
    }

    /// <summary>
    /// Keeps the facing as a unit vector in iso space; exhaust, roll, fx direction and warp
    /// direction all read it.
    /// </summary>
    public void OnRotationChanged(Vector2 dir) {
      if (mCombatView != null) {
        mForwardVector = mCombatView.Iso.serverToIsoCoords(dir.x, dir.y).normalized;
      }
    }

    /// <summary>
    /// Reads the weapon's delay and warning text from its context. A configured delay starts the
    /// mesh glow for delayBeforeFire seconds and the activate animation. The warmup fx appears only
    /// when more than half the configured delay is left: config 4 and 3 s left qualify, 1.5 s does
    /// not. The fx scale is aoeSize × 0.05, so 200 gives 10.
    /// </summary>
    public void TriggerShipWarmup(string weaponType, float delayBeforeFire) {
      Context weaponContext = Context.Root.Get("objects." + weaponType);
      string weaponDelay = null;
      weaponContext.TryGetValue("delayBeforeFire", out weaponDelay);
      string warningText = weaponContext.GetValueOrElse("firingWarningString", string.Empty);
      string aoeSizeText = null;
      weaponContext.TryGetValue("aoeSize", out aoeSizeText);
      float aoeSize = float.Parse(aoeSizeText, System.Globalization.CultureInfo.InvariantCulture);

      if (!string.IsNullOrEmpty(weaponDelay)) {
        float delay = float.Parse(weaponDelay, System.Globalization.CultureInfo.InvariantCulture);
        TriggerMeshGlow(mShipParams.Warmup.MeshGlowIntensity, delayBeforeFire);
        if (delayBeforeFire > delay * 0.5f) {
          CreateFxGroup("warmup", aoeSize * 0.05f);
        }
        if (mCurrentDisplay3D != null && mCurrentDisplay3D.HasAnimationTriggers) {
          mCurrentDisplay3D.TriggerAnimation("activate");
        }
      }

      // A warning text turns the warmup into a visible cast, with cast bar, countdown and view
      // warning; UpdateMeshGlow clears them when the glow timer runs out.
      if (!string.IsNullOrEmpty(warningText)) {
        mShipUI.ActivateCastBar(true);
        Context.Root["instances.combat.weapChargeRem"] = Mathf.CeilToInt(delayBeforeFire);
        mCombatView.SetCombatWarningActive(true, warningText);
        mIsCasting = true;
      }
    }

    /// <summary>
    /// Routes controller messages to sound and fx. Both ship-weapon warmups take their duration
    /// from the controller in milliseconds, so 2500 becomes 2.5 s.
    /// </summary>
    public void OnMessageFromController(ObjectController.MessageForView message, ObjectController obj) {
      if (message == ObjectController.MessageForView.WeaponFire) {
        PlayWeaponFire(obj as CombatShipComponentController);
      } else if (message == ObjectController.MessageForView.WeaponWarmup) {
        if (mBeamWeapons != null) {
          mBeamWeapons.TriggerWarmpUpFx(Pos.x, Pos.y);
        }
        PlayWeaponWarmup(obj as CombatShipComponentController);
      } else if (message == ObjectController.MessageForView.OnShieldDeathWeaponWarmup) {
        CombatShipController shipController = obj as CombatShipController;
        string weapon = shipController.OnShieldDeathWeapon;
        mWarmTimeDuration = (float)shipController.GetShipWeaponWarmupTime / 1000f;
        TriggerShipWarmup(weapon, mWarmTimeDuration);
      } else if (message == ObjectController.MessageForView.OnHealthWeaponWarmup) {
        CombatShipController shipController = obj as CombatShipController;
        string weapon = shipController.OnHealthWeapon;
        mWarmTimeDuration = (float)shipController.GetShipWeaponWarmupTime / 1000f;
        TriggerShipWarmup(weapon, mWarmTimeDuration);
        PlayHealthWeaponWarmup(weapon);
      } else if (message == ObjectController.MessageForView.MoveStart) {
        // A move start plays its sound when a turn sound is enabled or the ship counts as
        // AI-driven. It re-arms the next turn sound.
        if (mEnableTurnSound || mIsAI == 1) {
          PlayStandardSound(mSoundInitParams_MoveStart);
          mEnableTurnSound = false;
          mCanStartTurnSound = true;
        }
      } else if (message == ObjectController.MessageForView.MoveTurn) {
        if (mIsAI == 1) {
          mAITurnCount++;
        }
        // After a start or stop, the first turn plays its sound. Later turns need more than ten
        // turn messages counted while AI-driven, and the own ship must also have moved over 400
        // units since the last turn sound. The count resets either way once it passes ten.
        bool aiTurnDue = mAITurnCount > 10 && !ShipController.IsPlayerOwnShip;
        bool ownTurnDue = mAITurnCount > 10 && ShipController.IsPlayerOwnShip && (mStartTurnPos - Pos).magnitude > 400f;
        if (mEnableTurnSound || mCanStartTurnSound || aiTurnDue || ownTurnDue) {
          PlayStandardSound(mSoundInitParams_MoveTurn);
          mStartTurnPos = Pos;
          mEnableTurnSound = false;
          mCanStartTurnSound = false;
          mAITurnCount = 0;
        }
        if (mAITurnCount > 10) {
          mAITurnCount = 0;
        }
      } else if (message == ObjectController.MessageForView.MoveStop) {
        // Stopping re-reads the AI mode from the view and re-arms the turn sound for the next
        // movement.
        PlayStandardSound(mSoundInitParams_MoveStop);
        mIsAI = mCombatView.AIMode;
        mCanStartTurnSound = true;
        mAITurnCount = 0;
      } else if (message == ObjectController.MessageForView.ShieldDestroyed) {
        PlayStandardSound(mSoundInitParams_ShieldDestroyed);
        if (ShipController.IsPlayerOwnShip) {
          Singleton<VoiceActor>.Inst.Play(ShipController.VoiceActorInt, "voshielddestroyed", this, Pos);
        }
      } else if (message == ObjectController.MessageForView.ShieldRecharged) {
        PlayStandardSound(mSoundInitParams_ShieldRecharged);
      } else if (message == ObjectController.MessageForView.StasisDebuff) {
        PlayStandardSound(mSoundInitParams_StasisDebuff);
      }
    }

    /// <summary>
    /// Drops a play within 0.001 s of the given last-played time, or when the params are invalid;
    /// otherwise plays at the ship's position.
    /// </summary>
    private void PlayComponentSoundInternal(ShipComponentAudio sca) {
      if (Time.time - sca.LastTimePlayed < 0.001f || !sca.Sip.IsValid) {
        return;
      }
      sca.Sip.SetPos(MathUtils.ToVector3(Pos));
      Singleton<AudioEngine>.Inst.Play(sca.Sip);
      sca.LastTimePlayed = Time.time;
    }

    private void PlayComponentSoundInternal(ShipComponentAudio sca, float timeLastPlayed) {
      if (Time.time - timeLastPlayed < 0.001f || !sca.Sip.IsValid) {
        return;
      }
      sca.Sip.SetPos(MathUtils.ToVector3(Pos));
      Singleton<AudioEngine>.Inst.Play(sca.Sip);
    }

    /// <summary>
    /// Each sound category builds its fire sound once and caches it. Firing first fades out any
    /// warmup sound, and a second fire of the same category in the same instant is dropped through
    /// the stored time.
    /// </summary>
    public void PlayWeaponFire(CombatShipComponentController component) {
      if (component == null) {
        return;
      }

      string category = component.SoundLookupCategory();
      OnWeaponWarmupPlayed(null);

      if (!mShipComponentAudio_WeaponFire.ContainsKey(category)) {
        ShipComponentAudio audio = new ShipComponentAudio();
        audio.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName("weaponfire", component);
        audio.Sip.OnPlay.Add(OnWeaponFirePlayed);
        audio.Sip.OnDispose.Add(OnWeaponFireDisposed);
        mShipComponentAudio_WeaponFire[category] = audio;
        mTimeLast_WeaponFire[category] = -1f;
      }

      PlayComponentSoundInternal(mShipComponentAudio_WeaponFire[category], mTimeLast_WeaponFire[category]);
      mTimeLast_WeaponFire[category] = Time.time;
    }

    /// <summary>
    /// Components without a category play nothing. Beam categories use the beam warmup sound with
    /// its delay lengthened by the weapon's delayBeforeFire in whole milliseconds, e.g. 1.5 becomes
    /// 1500. Other categories use the plain warmup sound, and invalid sounds are not cached.
    /// </summary>
    private void PlayWeaponWarmup(CombatShipComponentController component) {
      if (component == null) {
        return;
      }

      string category = component.SoundLookupCategory();
      if (string.IsNullOrEmpty(category)) {
        return;
      }

      if (mShipComponentAudio_WeaponWarmup.ContainsKey(category)) {
        PlayComponentSoundInternal(mShipComponentAudio_WeaponWarmup[category]);
        return;
      }

      ShipComponentAudio audio = new ShipComponentAudio();
      if (category.Contains("beam")) {
        audio.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName("beamwarmup", component);
        string componentType = string.Empty;
        string delay;
        if (component.CurrentContext.TryGetValue("type", out componentType) &&
            CurrentContext.TryGetValue(StringUtil.EmptyStringBuilder.Append("/objects.").Append(componentType).Append(".delayBeforeFire").ToString(), out delay)) {
          // delayBeforeFire is read in seconds and turned into whole milliseconds here.
          audio.Sip.DelayIncrease = (int)(float.Parse(delay, System.Globalization.CultureInfo.InvariantCulture) * 1000);
        }
      } else {
        audio.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName("weaponwarmup", component);
      }

      if (!audio.Sip.IsValid) {
        return;
      }

      audio.Sip.OnPlay.Add(OnWeaponWarmupPlayed);
      audio.Sip.OnDispose.Add(OnWeaponWarmupDisposed);
      audio.LastTimePlayed = Time.time;
      mShipComponentAudio_WeaponWarmup[category] = audio;
      PlayComponentSoundInternal(audio);
    }

    /// <summary>
    /// Health-triggered warmups are found by the weapon's soundLookup. The one-shot warmup sound
    /// and a repeating loop, whose Id is the lookup so its duration can be found later, are both
    /// cached per lookup and played at the ship.
    /// </summary>
    private void PlayHealthWeaponWarmup(string componentType) {
      if (string.IsNullOrEmpty(componentType)) {
        return;
      }

      Context weaponContext = Context.Root.Get("objects." + componentType);
      string soundLookup = weaponContext.GetValueOrElse("soundLookup", string.Empty);
      if (string.IsNullOrEmpty(soundLookup)) {
        return;
      }

      if (!mShipComponentAudio_WeaponWarmup.ContainsKey(soundLookup)) {
        ShipComponentAudio audio = new ShipComponentAudio();
        audio.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName("weaponwarmup", "category", soundLookup);
        audio.Sip.OnPlay.Add(OnWeaponWarmupPlayed);
        audio.Sip.OnDispose.Add(OnWeaponWarmupDisposed);
        mShipComponentAudio_WeaponWarmup[soundLookup] = audio;
      }
      PlayComponentSoundInternal(mShipComponentAudio_WeaponWarmup[soundLookup]);

      if (!mShipComponentAudio_WeaponWarmupLoop.ContainsKey(soundLookup)) {
        WeaponWarmupLoopInfo loopInfo = new WeaponWarmupLoopInfo();
        loopInfo.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName("weaponwarmuploop", "category", soundLookup);
        if (loopInfo.Sip == null) {
          return;
        }
        loopInfo.Sip.CanRepeat = true;
        loopInfo.Sip.Id = soundLookup;
        loopInfo.Sip.OnPlay.Add(OnWeaponWarmupLoopPlayed);
        loopInfo.Sip.OnDispose.Add(OnWeaponWarmupLoopDisposed);
        loopInfo.Duration = weaponContext.GetValueOrElse("delayBeforeFire", 0f);
        mShipComponentAudio_WeaponWarmupLoop[soundLookup] = loopInfo;
      }

      SoundInitParams loopSip = mShipComponentAudio_WeaponWarmupLoop[soundLookup].Sip;
      loopSip.SetPos(MathUtils.ToVector3(Pos));
      Singleton<AudioEngine>.Inst.Play(loopSip);
    }

    private void OnWeaponFireDisposed(SoundObject so) {
      mWeaponFireSoundObject = null;
    }

    /// <summary>
    /// Keeps one weapon sound object of each kind: a newly played sound fades out the previous one,
    /// and the disposed handlers clear the field.
    /// </summary>
    private void OnWeaponFirePlayed(SoundObject so) {
      if (mWeaponFireSoundObject != null) {
        mWeaponFireSoundObject.FadeOut();
      }
      mWeaponFireSoundObject = so;
    }

    private void OnWeaponWarmupDisposed(SoundObject so) {
      mWeaponWarmupSoundObject = null;
    }

    private void OnWeaponWarmupPlayed(SoundObject so) {
      if (mWeaponWarmupSoundObject != null) {
        mWeaponWarmupSoundObject.FadeOut();
      }
      mWeaponWarmupSoundObject = so;
    }

    private void OnWeaponWarmupLoopDisposed(SoundObject so) {
      mWeaponWarmupLoopSoundObject = null;
    }

    /// <summary>
    /// Stretches the loop's fades by how much the warmup outlasts the loop. For example, a 6 s
    /// warmup over a 4 s loop gives 2 s extra and ratio 0.5, so both fades are called with 4 − 2 =
    /// 2 and 0.5.
    /// </summary>
    private void OnWeaponWarmupLoopPlayed(SoundObject so) {
      if (mWeaponWarmupLoopSoundObject != null) {
        mWeaponWarmupLoopSoundObject.FadeOut();
      }
      float loopDuration = GetWeaponWarmupLoopDuration(so.Id);
      float extraTime = mWarmTimeDuration - loopDuration;
      float ratio = extraTime / loopDuration;
      so.CustomFadeVolume(loopDuration - ratio * loopDuration, ratio);
      so.CustomFadePitch(loopDuration - ratio * loopDuration, ratio);
      mWeaponWarmupLoopSoundObject = so;
    }

    /// <summary>
    /// Returns the stored loop duration for the category, or -1 when none is cached.
    /// </summary>
    private float GetWeaponWarmupLoopDuration(string category) {
      if (mShipComponentAudio_WeaponWarmupLoop == null || mShipComponentAudio_WeaponWarmupLoop.Count == 0) {
        return -1f;
      }
      foreach (KeyValuePair<string, WeaponWarmupLoopInfo> kvp in mShipComponentAudio_WeaponWarmupLoop) {
        if (kvp.Key == category) {
          return kvp.Value.Duration;
        }
      }
      return -1f;
    }

    /// <summary>
    /// Plays the given params at the ship's position, and does nothing when they are invalid.
    /// </summary>
    private void PlayStandardSound(SoundInitParams sip) {
      if (!sip.IsValid) {
        return;
      }
      sip.SetPos(Pos);
      Singleton<AudioEngine>.Inst.Play(sip);
    }

    private bool mIsStrafing;
    /// <summary>
    /// Mirrors the strafe state onto the action node when it exists, which also picks the movement
    /// line colour.
    /// </summary>
    public bool Strafe {
      get {
        return mIsStrafing;
      }
      set {
        mIsStrafing = value;
        if (mActionNode != null) {
          mActionNode.MoveState = mIsStrafing ? CombatActionNode.MOVE_STATE.Strafe : CombatActionNode.MOVE_STATE.Move;
        }
      }
    }
    private int mPrimaryTargetId = -1;
    public int PrimaryTargetId {
      get {
        return mPrimaryTargetId;
      }
      set {
        mPrimaryTargetId = value;
      }
    }

    private bool mIsPrimarySelected;
    /// <summary>
    /// Passes the state to the action node. On tablets only, it adds select_primary or removes the
    /// selection fx group, with mSelectPrimaryVisible stopping a removal of something not shown.
    /// </summary>
    public bool PrimarySelected {
      get {
        return mIsPrimarySelected;
      }
      set {
        mIsPrimarySelected = value;
        
        if (mActionNode != null) {
          mActionNode.PrimarySelected = mIsPrimarySelected;
        }

        // Primary-selection fx is only shown on tablet platforms.
        if (Gfx.Inst.QualitySettings.IsAnyTabletPlatform()) {
          if (mIsPrimarySelected) {
            CreateFxGroup("select_primary");
            mSelectPrimaryVisible = true;
          } else if (mSelectPrimaryVisible) {
            RemoveFxGroup(FxGroupParams.GroupIndexType.Selection);
            mSelectPrimaryVisible = false;
          }
        }
      }
    }

    public void RequestMakePrimarySelected() {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      
      if (combatView != null) {
        combatView.SetPrimarySelected(this);
      }
    }

    private bool mIsBeingTargeted = false;
    /// <summary>
    /// Setting true plays the selection fx for the ship's side and false removes the selection
    /// group; IsClearPrimaryTarget reads the flag.
    /// </summary>
    public bool IsBeingTargeted {
      get {
        return mIsBeingTargeted;
      }
      set {
        if (value) {
          PlaySelectionEffect();
        } else {
          RemoveFxGroup(FxGroupParams.GroupIndexType.Selection);
        }
        mIsBeingTargeted = value;
      }
    }

    private float mViewAngle;
    private bool mIsDying;
    private BeamWeaponVisualArray mBeamWeapons;
    private List<Striker> mStrikers;
    private StatusEffects mStatusEffects;
    private string[] mWeaponSlotTags;

    private float mRollTarget;
    private float mRoll;
    private float mRollDuration;
    private float mPrevDir;
    private uint mWarpEffectId;
    private bool mWarpEffectCreateRequest;
    private float mDeadShipTime;
    private float mDeadShipDarkening;
    private float mHighlightIntensity;
    private bool mHighlightShaderTransitioning;
    private bool mUsingHighlightShader;
    private bool mMaterialGlowActive;
    private bool mMaterialGlowFadingOut;
    private float mMaterialGlowTimeLeft;
    private float mMaterialGlowIntensity;
    private float mMaterialGlowIntensityDelta;
    private Damage CurrentDamageLevel = Damage.Level0;
    private float mFadingInTime;
    private float mFadingInCount;
    private float SelectionEffectSize = 1f;
    private float VisualShipScale = 1f;
    
    private Vector2 mForwardVector = new Vector2(1f, 0f);
    private Vector2 mDeadShipMovementDir = Vector2.zero;
    private Vector2 mDeadShipOffset = Vector2.zero;

    /// <summary>
    /// Fire arc origin: the controller's server-space arc offset converted to iso, rotated by the
    /// ship's direction and added to the render position.
    /// </summary>
    public Vector2 FireArcPos {
      get {
        float controllerRotationInRadians = ShipController.Direction * Mathf.Deg2Rad;
        return Pos + MathUtils.Rotate(FxManager.mIso.serverToIsoCoords(ShipController.FireArcOffset), controllerRotationInRadians);

      }
    }

    /// <summary>
    /// A negative controller base radius falls back to the collision radius.
    /// </summary>
    public float FireArcBaseRadius {
      get {
        return (ShipController.FireArcBaseRadius >= 0f) ? ShipController.FireArcBaseRadius : mCollisionRadius;
      }
    }

    public bool IsDying {
      get {
        return mIsDying;
      }
      private set {
        mIsDying = value;
      }
    }

    public enum INPUT_STATE {
      Normal,
      DragRotating,
    };
    public INPUT_STATE InputState { get; set; }

    DirectionalArrow mDirectionalArrow;
    /// <summary>
    /// Losing the input lock ends any drag-rotation, sending its rotation if the arrow is long
    /// enough, and resets the input state.
    /// </summary>
    public override bool OnLockRemoved() {
      if (InputState == INPUT_STATE.DragRotating) {
        DragRotateEnd();
      }
      InputState = INPUT_STATE.Normal;

      return base.OnLockRemoved();
    }

    /// <summary>
    /// While locked during drag-rotation, the arrow follows the pointer from the ship.
    /// </summary>
    public override void OnLockedUpdate() {
      if (InputState == INPUT_STATE.DragRotating && mDirectionalArrow != null) {
        mDirectionalArrow.SetStartAndEnd(Pos, ScreenToWorldOptimised(InputManager.Inst.AbsoluteCurrentPosition));
      }
    }
    /// <summary>
    /// Dying or controller-less ships ignore input. In combat, a secondary trigger releases the
    /// lock. The player's ship checks add, individual, toggle, select-all-of-type, node and
    /// drag-rotate in that order, and enemies check attack, clear-primary and set-primary. During
    /// drag-rotation only drag and release are handled.
    /// </summary>
    public override bool OnInputChanged(int action) {
      if (IsDying || mController == null) {
        return false;
      }

      if (Singleton<RootView>.Inst.IsCombat()) {
        if (InputState == INPUT_STATE.Normal) {
          if (action == (int)GameMouse.Event.SECONDARY_TRIGGER) {
            Singleton<InputManager>.Inst.UnlockMe(this);
            return false;
          }

          if (ShipController.IsPlayerShip()) {
            if (IsSelectShipAdd(action)) {
              return SelectShipAdd();
            } else if (IsSelectShipIndividual(action)) {
              return SelectShipIndividual();
            } else if (IsSelectShipToggle(action)) {
              return SelectShipToggle();
            } else if (IsSelectAllOfType(action)) {
              return SelectAllOfType();
            } else if (IsActivateNode(action)) {
              return ActivateNode();
            } else if (IsDragRotate(action)) {
              return DragRotate();
            }
          } else if (!ShipController.IsFriendlySide()) {
            if (IsSetAttackTarget(action)) {
              return SetAttackTarget();
            } else if (IsClearPrimaryTarget(action)) {
              return ClearPrimaryTarget();
            } else if (IsSetPrimaryTarget(action)) {
              return SetPrimaryTarget();
            }
          }
        } else if (InputState == INPUT_STATE.DragRotating) {
          if (IsDragRotate(action)) {
            return DragRotate();
          } else if (IsDragRotateEnd(action)) {
            return DragRotateEnd();
          }
        }
      }

      return false;
    }


    /// <summary>
    /// Every selection action requires that the pointer was not dragged, so a drag never also
    /// counts as a click.
    /// </summary>
    bool IsSelectShipIndividual(int action) {
      return action == (int)GameMouse.Event.PRIMARY_TRIGGER && !InputManager.Inst.HasBeenDragged();
    }
    public bool SelectShipIndividual() {
      InputManager.Inst.LastProcessedAction = "SelectShipIndividual";

      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.UnselectAllShips(false, this);
        combatView.SelectShip(this, true, true, false); //called only in player's own ships
      }

      return true;
    }


    bool IsSelectAllOfType(int action) {
      return action == (int)GameMouse.Event.TERTIARY_TRIGGER && !InputManager.Inst.HasBeenDragged();
    }
    public bool SelectAllOfType() {
      InputManager.Inst.LastProcessedAction = "SelectAllShipsOfType";

      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.UnselectAllShips(false, this);
        combatView.SelectAllShipsOfType(GetUICategoryString());
      }

      return true;
    }

    bool IsSelectShipAdd(int action) {
      return action == (int)GameMouse.Event.SHIFT_PRIMARY_TRIGGER && !InputManager.Inst.HasBeenDragged();
    }
    public bool SelectShipAdd() {
      InputManager.Inst.LastProcessedAction = "SelectShipAdd";

      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.SelectShip(this, true, true, false); //called only in player's own ships
      }

      return true;
    }

    bool IsSelectShipToggle(int action) {
      return action == (int)GameMouse.Event.CTRL_PRIMARY_TRIGGER && !InputManager.Inst.HasBeenDragged();
    }
    public bool SelectShipToggle() {
      InputManager.Inst.LastProcessedAction = "SelectShipToggle";

      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.SelectShip(this, !combatView.IsShipSelected(this), true, false);
      }

      return true;
    }

    /// <summary>
    /// Without the swap, ctrl-secondary sets the attack target and SEC_ALT_SEC sets the primary
    /// target; with the swap the two actions trade roles. IsSetPrimaryTarget mirrors this.
    /// </summary>
    bool IsSetAttackTarget(int action) {
      if (InputManager.Inst.HasBeenDragged()){
        return false;
      }

      //swap target controls if needed
      if (!mSwapTargetcontrols) {
        return action == (int)GameMouse.Event.CTRL_SECONDARY_TRIGGER;
      } else {
        return action == (int)GameMouse.Event.SEC_ALT_SEC;
      }
    }
    public bool SetAttackTarget() {
      InputManager.Inst.LastProcessedAction = "SetAttackTarget:Ship";

      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.SelectedShipsAttackTarget(ServerIdInt, this);
      }

      return true;
    }
    public bool SetAttackTargetTo(int enemyId, Lib.Engine.Entity.Entity e = null) {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.SelectedShipsAttackTarget(enemyId, e);
      }

      return true;
    }

    bool IsSetPrimaryTarget(int action) {
      if (InputManager.Inst.HasBeenDragged()) {
        return false;
      }

      //swap target controls if needed
      if (!mSwapTargetcontrols) {
        return action == (int)GameMouse.Event.SEC_ALT_SEC;  
      } else {
        return action == (int)GameMouse.Event.CTRL_SECONDARY_TRIGGER;
      }
    }
    public bool SetPrimaryTarget() {
      InputManager.Inst.LastProcessedAction = "SetPrimaryTarget:Ship";

      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.SelectedShipsSetPrimaryTarget(ServerIdInt);
      }

      return true;
    }

    /// <summary>
    /// Clearing needs the view to allow it, this ship to be targeted, a cancel action, and every
    /// selected ship to be targeting this enemy.
    /// </summary>
    bool IsClearPrimaryTarget(int action) {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView == null) {
        return false;
      }
      return !combatView.ClearPrimaryTagetDisabled && IsBeingTargeted && action == (int)GameMouse.Event.CANCEL && mCombatView.AllSelectedShipsTargetingEnemy(ServerIdInt);
    }
    public bool ClearPrimaryTarget() {
      InputManager.Inst.LastProcessedAction = "ClearPrimaryTarget:Ship";

      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.SelectedShipsSetPrimaryTarget(-1);
      }

      return true;
    }

    public void MoveSelectedShipsByRelativeVector(Vector2 targetPosition) {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        Vector2 targetPosDiff = targetPosition - Pos;
        combatView.MoveSelectedShipsByRelativeVector(targetPosDiff.x, targetPosDiff.y);
      }
    }

    public void MoveSelectedShipsToTheirNode() {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.MoveSelectedShipsToTheirNode();
      }
    }

    /// <summary>
    /// Moves only this ship, without touching the selection: the offset to the target and the
    /// facing toward it go into a command sent straight away.
    /// </summary>
    public void MoveOnlyThisByRelativeVector(Vector2 targetPosition){
          CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
          if (combatView != null) {
              Vector2 targetPosDiff = targetPosition - Pos;
              Command moveCommand = new Command();
              combatView.MoveShipByRelativeVector(moveCommand, this, targetPosDiff.x, targetPosDiff.y, combatView.GetLookatRotation(Pos, targetPosition));
              combatView.BattleComms.SendCommand(moveCommand);
          }
    }

    /// <summary>
    /// A selected ship cancels actions on the whole selection; an unselected one sends a cancel for
    /// itself alone.
    /// </summary>
    public void CancelAction() {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        if (combatView.IsShipSelected(this)) {
          combatView.CancelActionsOnSelectedShips();
        } else {
          Command command = new Command();
          combatView.CancelActionOnShip(command, this);
          combatView.BattleComms.SendCommand(command);
        }
      }
    }

    bool IsActivateNode(int action) {
      return action == (int)GameMouse.Event.NODE_TRIGGER;
    }
    /// <summary>
    /// Only a dragged node action counts. It makes this ship the only selection and locks input to
    /// the action node if the node accepts the drag. Undragged node actions are still consumed.
    /// </summary>
    public bool ActivateNode() {
      if (InputManager.Inst.HasBeenDragged()) {
        SelectOnlyThisShipIfNotSelected();
        InputManager.Inst.LastProcessedAction = "Activate Node: triggered";

        if (mActionNode != null && mActionNode.NodeDrag(InputManager.Inst.AbsoluteCurrentPosition)) {
          Singleton<InputManager>.Inst.SetLocked(mActionNode);
        }
      } else {
        InputManager.Inst.LastProcessedAction = "Activate Node: Not moved enough to trigger";
      }

      return true;
    }

    /// <summary>
    /// Drag-rotation needs rotation allowed, the ship selected, movement enabled (the tutorial view
    /// excepted) and an action node that is not tracking an entity. Drag-start actions begin it and
    /// drag actions continue it.
    /// </summary>
    bool IsDragRotate(int action) {
      if ((mCombatView != null && mCombatView.RotateDisabled) || !IsSelected) {
        return false;
      }

      //Check for combat tutorial, since ships are initially disabled but we need to rotate them to line up the demo
      if (!(mCombatView is CombatTutorialView) && ShipController.MovementStatus == ShipState.MovementStatus.Disabled) {
        return false;
      }

      if (mActionNode == null || mActionNode.TrackingEntity != null) {
        return false;
      }


      if (InputState == INPUT_STATE.Normal) {
        return action == (int)GameMouse.Event.SECONDARY_DRAG_START || action == (int)GameMouse.Event.SHIFT_SECONDARY_DRAG_START;
      } else if (InputState == INPUT_STATE.DragRotating) {
        return action == (int)GameMouse.Event.SECONDARY_DRAG || action == (int)GameMouse.Event.SHIFT_SECONDARY_DRAG;
      } else {
        return false;
      }
    }
    /// <summary>
    /// The first call shows the view indicator, switches to DragRotating, builds a new arrow, locks
    /// input to the ship and raises OnDragRotateStart. Later calls only move the arrow's end to the
    /// pointer.
    /// </summary>
    public bool DragRotate() {
      InputManager.Inst.LastProcessedAction = "Drag Rotate";

      if (InputState != INPUT_STATE.DragRotating) {
        mCombatView.TriggerIndicator(ScreenToWorldOptimised(InputManager.Inst.AbsoluteCurrentPosition));

        InputState = INPUT_STATE.DragRotating;

        if (mDirectionalArrow != null) {
          mDirectionalArrow.Dispose();
        }
        mDirectionalArrow = new DirectionalArrow();
        mDirectionalArrow.Init(true);
        InputManager.Inst.SetLocked(this);

        if (OnDragRotateStart != null) {
          OnDragRotateStart();
        }
      } else {
        mDirectionalArrow.SetStartAndEnd(Pos, ScreenToWorldOptimised(InputManager.Inst.AbsoluteCurrentPosition));
      }

      return true;
    }


    bool IsDragRotateEnd(int action) {
      return InputManager.Inst.IsReleaseAction();
    }
    /// <summary>
    /// Resets the input state and lock and raises OnDragRotateEnd. With performInput true and a
    /// long enough arrow, the selection becomes only this ship if needed and is rotated to face the
    /// pointer; the arrow is then disposed.
    /// </summary>
    public bool DragRotateEnd(bool performInput = true) {
      InputState = INPUT_STATE.Normal;
      InputManager.Inst.UnlockMe(this);

      InputManager.Inst.LastProcessedAction = "Drag Rotate End";
      if (OnDragRotateEnd != null) {
        OnDragRotateEnd();
      }
      
      if (mDirectionalArrow != null) {
        if (mDirectionalArrow.ValidLength && mCombatView != null && performInput) {
          mCombatView.SelectOnlyThisShipIfNotSelected(this);
          mCombatView.RotateSelectedShipsToAngle(mCombatView.GetLookatRotation(Pos, (Vector2)UnityEngine.Camera.main.ScreenToWorldPoint(InputManager.Inst.AbsoluteCurrentPosition)));
        }
        mDirectionalArrow.Dispose();
      }
      mDirectionalArrow = null;

      return true;
    }

    Vector2 mLastScreenSpacePosition;
    Vector2 mLastWorldSpacePosition;
    /// <summary>
    /// Returns the stored world point when the screen position equals mLastScreenSpacePosition;
    /// otherwise converts through the main camera and stores the result.
    /// </summary>
    Vector2 ScreenToWorldOptimised(Vector2 screenPos) {
      if (mLastScreenSpacePosition.x == screenPos.x && mLastScreenSpacePosition.y == screenPos.y) {
        return mLastWorldSpacePosition;
      }

      mLastWorldSpacePosition = UnityEngine.Camera.main.ScreenToWorldPoint(screenPos);
      
      return mLastWorldSpacePosition;
    }

    public void SelectOnlyThisShipIfNotSelected() {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.SelectOnlyThisShipIfNotSelected(this);
      }
    }

    /// <summary>
    /// Dying or escaped ships ignore selection changes. mSelectionDisplayed keeps the selection fx
    /// group from being created twice or removed when absent, and the arcs UI follows the selected
    /// state.
    /// </summary>
    public void SetSelected(bool selected) {
      if (IsDying || mHasEscaped) {
        return;
      }

      if (selected) {
        SetOption(Option.Selected);
        if (!mSelectionDisplayed) {
          CreateFxGroup("select_friendly");
          mSelectionDisplayed = true;
        }
      } else {
        ClearOption(Option.Selected);
        if (mSelectionDisplayed) {
          RemoveFxGroup(FxGroupParams.GroupIndexType.Selection);
          mSelectionDisplayed = false;
        }
      }
      if(mShipCombatUI != null) {
        mShipCombatUI.Visible = selected;
      }
    }

    public void HandleActionNodeStrafeToggle(bool strafe) {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.HandleActionNodeStrafeToggle(this, strafe);
      }
    }
    /// <summary>
    /// Makes this the only selected ship before moving nodes, so the offset applies to this ship's
    /// node alone.
    /// </summary>
    public void HandleSelectedWhenActionNodeMoved(Vector2 offset) {
      CombatView combatView = Singleton<RootView>.Inst.CurrentView as CombatView;
      if (combatView != null) {
        combatView.SelectOnlyThisShipIfNotSelected(this); // ensures that no other ship is selected except for this one
        combatView.MoveSelectedShipsNodeToOffset(this, offset);
      }
    }

    public override bool OnEnter() {
      mIsHoverTarget = true;
      return base.OnEnter();
    }

    public override bool OnLeave() {
      mIsHoverTarget = false;
      return base.OnLeave();
    }

    /// <summary>
    /// Answers audio property checks from the ship context (size category, type, voice type) or the
    /// controller's voice actor string, and hands other keys to the base class; missing data gives
    /// false.
    /// </summary>
    public override bool HasAudioProperty(string key, string value) {
      switch (key) {
      case "sizeCategory": {
            string currValue;
            return CurrentContext != null && CurrentContext.TryGetValue("type.sizeCategory", out currValue) && currValue == value;
          }
      case "type": {
            string currValue;
            return CurrentContext != null && CurrentContext.TryGetValue("type.type", out currValue) && currValue == value;
          }
      case "voiceactor": {
            return ShipController != null && value == ShipController.VoiceActorString;
          }
      case "voiceType": {
        string currValue;
        return CurrentContext != null && CurrentContext.TryGetValue("type.voiceType", out currValue) && currValue == value;
        }
      default: {
          return base.HasAudioProperty(key, value);
        }
      }
    }

    /// <summary>
    /// Pip display setting; Init overwrites it from the meta.showcombatpips client setting.
    /// </summary>
    private bool mShowCombatPips = true;

    ObjectController ICombatEntity.Controller { get { return Controller; } }
  }
}
