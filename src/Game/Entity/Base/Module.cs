/*
 * Renders one base or combat module and turns its controller's state into visuals, sound and input
 * handling. Construct and Init read the params, wire the controller's events and build the UI,
 * pips, status effects and equipped components, and Dispose unwinds those hooks. Each frame
 * GfxUpdate calls Render, which updates the UI, shield mesh, mining arm, tracked fx, beam weapons
 * and strikers. State labels flow through EffectsCreateForState into ManageCTAEffectsForState,
 * which remembers the call-to-action state in mCTAStateString; a progress bar or a
 * process-complete fx takes priority over that CTA through UpdateCTAVisibility. In the base view,
 * pickup, drag and drop lock the module to the pointer with a Footprint and send a legal new cell
 * to the server, while the ICombatEntity members answer targeting geometry in server units of 100
 * per grid cell.
 */
using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Combat;
using Game.Entity.Combat;
using Game.Entity.Combat.CombatUI;
using Game.Controllers.Interfaces;
using Game.Event;
using Game.Params;
using Game.UIControllers;
using Game.Utils;
using Game.Visual;
using Lib.Core;
using Lib.Core.Math;
using Lib.Core.Utils;
using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.Entity;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.UIManagement;
using Lib.Engine.GameData;

namespace Game.Entity.Base
{
	/// <summary>
	/// Module class that exisit on the visual side.
	/// </summary>
	public class Module : BaseObject, ICombatEntity
	{
		private static Logger log = Log.GetLoggerForClass( typeof( Module ) );
		
		/// <summary>
		/// Server units per grid cell. GetServerPos and the intersection tests scale GridPos and
		/// GridSize by it, and Construct divides VisualScale by it; a 2x2 module at cell (3,4) has
		/// its server centre at (400,500).
		/// </summary>
		public const float SERVER_GRID_SIZE = 100f; //100px.
		/// <summary>
		/// Slack added to the distance rejection in CheckInFireArc, so a centre up to this far
		/// beyond maxRange plus ownerRadius still reaches the exact rounded-box test.
		/// </summary>
		private const float sMaxRadius = 142f;	// not accurate, but adds safety
		
		/// <summary>
		/// Seconds the combat UI lingers after the pointer leaves; UpdateModuleUI fades its alpha
		/// during the last second of this time.
		/// </summary>
		private const float UI_FADEOUT_TIME = 3f;
		
		/// <summary>
		/// Fx descriptors loaded through LoadCustomEffect; PlaySelectionEffect picks one by
		/// ownership, while Select uses the friendly one for every module.
		/// </summary>
		public static string ENEMY_SELECT_DESCRIPTOR = "fxsystem/hud/select_enemy_base_01";
		public static string FRIENDLY_SELECT_DESCRIPTOR = "fxsystem/hud/select_friend_base_01";

		/// <summary>
		/// Client setting key; when it reads false, ManageCTAEffectsForState and AllowMinerFullCTA
		/// keep the ore and rads full CTAs hidden.
		/// </summary>
		private const string SHOW_MINER_FULL_CTAS = "base.enableminerfullcta";

		/// <summary>
		/// CTA state names. SetCTAfx matches them exactly against the status icon states, while
		/// ManageCTAEffectsForState compares lowercased visual state labels with their lowercased
		/// forms.
		/// </summary>
		public static string CTA_NO_ASTEROID = "noAsteroid";
		public static string CTA_UNPOWERED = "unpowered";
		public static string CTA_NORMAL = "normal";
		public static string CTA_ORE_FULL = "minerFull_ore";
		public static string CTA_RADS_FULL = "minerFull_h3";
		public static string CTA_COINS_FULL = "minerFull_coins";
		public static string CTA_FLEETMANAGER = "fleetmanager";

		/// <summary>
		/// Static switches read by every module's Render: the first draws dummy circles for weapon
		/// and hangar slots, the second draws health, shield and DPS text.
		/// </summary>
		public static bool sModuleDebugging = false;
		public static bool sModuleStats = false;

		/// <summary>
		/// Struct holding a visual specific fx - that needs to be removed when leaving the Combat.
		/// </summary>
		public struct FxInstance
		{
			/// <summary>
			/// The flag fields below sort an effect into a category that EffectsDispose can remove
			/// selectively; an entry with every flag false is a plain state effect, which most
			/// state changes remove.
			/// </summary>
			public string name;
			public uint id;
			public float offsetx;
			public float offsety;
			public bool  isRadar;
			public bool  isFullVfx;
			public bool  isMineWarn;
			public bool  isMineDamaging;
			public bool  isSelectionEffect;

			public FxInstance(string n, uint id0, float offx, float offy, bool radar, bool fullVfx, bool mineWarn, bool mineDamaging, bool selectionEffect)
			{
				name  = n;
				id    = id0;
				offsetx = offx;
				offsety = offy;
				isRadar = radar;
				isFullVfx = fullVfx;
				isMineWarn = mineWarn;
				isMineDamaging = mineDamaging;
				isSelectionEffect = selectionEffect;
			}
		}
		
		/// <summary>
		/// Raised at the end of a successful ModulePickup and at the end of ModuleDrop.
		/// </summary>
		public event System.Action OnModulePickup;
		public event System.Action OnModuleDrop;
		
		// Visual specific data.
		protected ModuleParams mModuleParams;
		public ModuleParams ModuleParams
		{
			get
			{
				return this.mModuleParams;
			}
		}
		
		/// <summary>
		/// Entries hold FxManager internal ids and offsets relative to the render position;
		/// RenderFX re-places each live one every frame, and EffectsDispose removes them by
		/// category.
		/// </summary>
		protected List<FxInstance> mEffects = new List<FxInstance>();  // Visual FX currently playing for the module object.
		
		/// <summary>
		/// mPosDirty is set whenever a centre-point cache is refreshed and cleared by
		/// UpdateModuleUI after the health bar has been moved; it starts true, so the first pass
		/// always pushes values to the bar.
		/// </summary>
		protected bool  mPosDirty = true;
		protected float mHealthCache = -1f;
		protected float mShieldCache = -1f;
		private float mHealthBarZoomCache = -1f;
		
		/// <summary>
		/// mCombatUI exists only when Init ran under a GameView; mModuleUI only in a CombatView for
		/// modules that are not minefield nodes; mModuleProgressUI is created when a process is
		/// running or OnProgressState reports true, and removed when it reports false.
		/// </summary>
		protected ModuleCombatUI mCombatUI;
		protected CombatEntityUI mModuleUI;
		protected ModuleProgressUI mModuleProgressUI;
		protected BankedResourceTextComponent mBankedText;
		
		/// <summary>
		/// Cloned lazily by Render from the controller's arm direction, and disposed when that
		/// direction or activity changes so that the next frame clones a fresh one.
		/// </summary>
		protected GfxShape mMiningArm;
		/// <summary>
		/// Keep looping mine fx from stacking. EffectsCreateForState keeps the two flags exclusive,
		/// and EffectsDispose clears each one when its fx is removed.
		/// </summary>
		protected bool  mMineFxOn;
		protected bool  mMineWarningFxOn;

		protected bool   mInViewFrustum = true;

		protected BankingAnimator mBankingAnimator;

		/// <summary>
		/// Cache of current Visual state name.
		/// </summary>
		private string mModuleCurrentState = string.Empty;
		public string ModuleCurrentState
		{
			get
			{
				return mModuleCurrentState;
			}
		}

		/// <summary>
		/// If a process complete state fx is played on the module this stores the name of it.
		/// If this is set to true the module will not show a CTA until the fx is removed, or complete the animation.
		/// </summary>
		private string mProcessCompleteFxName = string.Empty;

		/// <summary>
		/// Created in Init from ownership and the bridge flag; pips render only while the pip
		/// setting is on.
		/// </summary>
		private PipRenderer mPipRenderer;
		private bool mShowCombatPips = true;
		/// <summary>
		/// CTA state most recently set without isQueueCTA; UpdateCTAVisibility and RestoreCTA
		/// re-show it after a progress bar, a completion fx or a move. A hard ClearCTAfx empties
		/// it.
		/// </summary>
		private string mCTAStateString = string.Empty;
		/// <summary>
		/// A CTA requested before the display loaded; OnDisplayLoad applies it and then empties
		/// this field.
		/// </summary>
		private string mCTAOnDisplayLoaded = string.Empty;
		/// <summary>
		/// Countdown for the shield overload transitions, -1 when idle; RenderUpdateShield sets it
		/// and UpdateShieldOverload runs it down.
		/// </summary>
		private float mOverloadTimeout = -1f;
		/// <summary>
		/// True until the first GfxUpdate or EffectsCreateForState call; EffectsCreateForState uses
		/// it to skip the state fx once when the module is first seen damaged.
		/// </summary>
		private bool mIsFirstRender = true;

		/// <summary>
		/// Loaded component entity per slot id. OnEquipComponent disposes and removes the old entry
		/// before a load, and OnEquipLoaded stores the new one, so a slot holds one entity at a
		/// time.
		/// </summary>
		private Dictionary<string, Lib.Engine.Entity.Entity> mSlotComponents = new Dictionary<string, Lib.Engine.Entity.Entity>();
		private CombatView mCombatView;
		
		/// <summary>
		/// Centre caches: the moving one follows Pos while the module is dragged, the other follows
		/// GridPos. The UI, shield, fx and CTA code read them instead of recomputing.
		/// </summary>
		protected Vector2 mMovingModuleCenterPointFromGridPositionCache;
		protected Vector2 mModuleCenterPointFromGridPositionCache;
		
		/// <summary>
		/// Pointer world point from the previous pickup or drag step; ModuleDrag moves Pos by the
		/// difference from it.
		/// </summary>
		private Vector3   oldWorldPoint = Vector3.zero;
		private bool      mIsMoving;
		private Footprint mFootprint;

		/// <summary>
		/// Assigning a footprint also links it to this module, the view, the iso helper and the
		/// grid size.
		/// </summary>
		public Footprint Footprint
		{
			get
			{
				return mFootprint;
			}
			set
			{
				mFootprint = value;
				RefreshFootprint();
			}
		}

		//fire arcs
		private BeamWeaponVisualArray mBeamWeapons = null;

		//stickers
		private List<Striker> mStrikers = null;

		//shields
		public struct ShieldComponentInstance
		{
			/// <summary>
			/// One equipped shield; RenderUpdateShield takes its look from the Params of the first
			/// record only.
			/// </summary>
			public  EquipedComponent           Controller;
			public  GlobalParams.ShieldTypeParams Params;
			public  string                     SlotName;
		}

		/// <summary>
		/// Overload cycle: Idle becomes Overloading when the controller reports overload,
		/// Overloaded when the timer ends, Underloading when the overload clears, and Idle again
		/// when that timer ends. Shields are hidden only while Overloaded.
		/// </summary>
		private enum ShieldState
		{
			Idle = 0,
			Overloading,
			Overloaded,
			Underloading,
		}

		/// <summary>
		/// Extra shift applied in ModulePickup, so the held module sits at -50 in y from the
		/// pointer-centred position.
		/// </summary>
		private Vector2      pickupOffset = new Vector2( 0f, -50f );  // VCT-2026: visual hanger repositioning when player grabs a module
		private ShieldState mShieldState = ShieldState.Idle;
		private List<ShieldComponentInstance> mShieldComponents = null;
		private ShieldMesh.Instance mShieldInstance = null;
		/// <summary>
		/// Set by OnEnter and OnLeave; while it is true, UpdateModuleUI holds the combat UI at full
		/// alpha and resets mHoverTimeout.
		/// </summary>
		private bool   mIsHoverTarget;
		private float  mHoverTimeout;

		/// <summary>
		/// Dummy offset scale, VisualScale divided by SERVER_GRID_SIZE; Construct sets it, and a
		/// VisualScale of 150 gives 1.5.
		/// </summary>
		private float  mVisualScale = 1.0f;
		
		/// <summary>
		/// Sound params fetched from the audio bank on first use and cached per instance;
		/// PlaySoundWithPosition moves them to the module before each play.
		/// </summary>
		private SoundInitParams mSoundInitParams_Select;
		private SoundInitParams mSoundInitParams_Pickup;
		private SoundInitParams mSoundInitParams_PutDown;
		private SoundInitParams mSoundInitParams_InvalidPosition;
		private SoundInitParams mSoundInitParams_Rotate;
		private SoundInitParams mSoundInitParams_GridSnap;
		private SoundInitParams mSoundInitParams_Powered;
		private SoundInitParams mSoundInitParams_Unpowered;

		/// <summary>
		/// Time of Init; OnDeath and OnDamaged stay silent during the first second after it.
		/// </summary>
		private float               mTimeInst;

		private bool               mIsTutorialBreadcrumbIconActive;

		private StatusEffects       mStatusEffects;

		private ModuleStatusFxParams mModuleStatusIconEffects;
		/// <summary>
		/// Fetched lazily from ModuleStateFxParams and cached; it stays null when the params lack
		/// it, and then SetCTAfx logs and returns while OnActivityRemoved does nothing.
		/// </summary>
		public ModuleStatusFxParams ModuleStatusIconEffects
		{
			get
			{
				if( mModuleStatusIconEffects == null && mModuleParams != null && mModuleParams.ModuleStateFxParams != null )
				{
					mModuleStatusIconEffects = mModuleParams.ModuleStateFxParams.GetComponent<ModuleStatusFxParams>();
				}

				return mModuleStatusIconEffects;
			}
		}

		/// <summary>
		/// Read in Init only for modules the player does not own; when true, the two action codes
		/// for attack target and primary target trade places.
		/// </summary>
		private bool mSwapTargetcontrols = false;
		/// <summary>
		/// Reference to the module's CTA FX.
		/// This is explicitly used to move it into position after a moove has completed.
		/// </summary>
		private FxObject mCTAfx;

		/// <summary>
		/// Fx that is shown mid-process, formatted as "x + value", where value is the amount returned
		/// </summary>
		private uint   mProcessCompleteFx;
		/// <summary>
		/// Game-time second at which UpdateModuleUI removes the process-complete fx. It pairs with
		/// mProcessCompleteFx, and a non-empty mProcessCompleteFxName marks that fx as active.
		/// </summary>
		private float  mProcessCompleteFxTimeout = 0;

		/// <summary>
		/// Set by OnDisplayLoad; until then SetCTAfx parks its request in mCTAOnDisplayLoaded.
		/// </summary>
		private bool mIsDisplayLoaded = false;

		/// <summary>
		/// Whether this module has a tutorial breadcrumb controller attached to it
		/// </summary>
		private bool mHasTutorialBreadcrumbController;

		/// <summary>
		/// Backing field for IsBeingTargeted; changes go through the setter so that the selection
		/// fx follows it.
		/// </summary>
		private bool mIsBeingTargeted;

		public Module() : base()
		{
		}

		/// <summary>
		/// Typed views of the one controller; each returns null when the controller is of another
		/// type.
		/// </summary>
		public IModuleController ModuleControl
		{
			get
			{
				return mController as IModuleController;
			}
		}

		public ModuleController BaseModuleControl
		{
			get
			{
				return mController as ModuleController;
			}
		}
		
		public CombatModuleController CombatModuleControl
		{
			get
			{
				return mController as CombatModuleController;
			}
		}
		
		/// <summary>
		/// Reads through ModuleControl, so it needs a controller that implements IModuleController.
		/// </summary>
		public bool IsPowered
		{
			get
			{
				return ModuleControl.IsPowered;
			}
		}

		/// <summary>
		/// Compares the combat's base owner with the configured user id parsed to an int; with no
		/// combat control, every module counts as player owned.
		/// </summary>
		public bool IsPlayerOwned()
		{
			if( Singleton<RootView>.Inst.CombatControl == null )
			{
				//For stationary defense towers etc
				return true;
			}
			return ( Singleton<RootView>.Inst.CombatControl.BaseOwner == System.Convert.ToInt32( Singleton<Config>.Inst.USER_ID ) );
		}
		
		/// <summary>
		/// Whether the module has a tutorial breadcrumb controller attached to it
		/// </summary>
		public bool HasTutorialBreadcrumbController
		{
			get { return mHasTutorialBreadcrumbController; }
			set { mHasTutorialBreadcrumbController = value; }
		}

		/// <summary>
		/// Only minefield nodes are unattackable; reading this needs a CombatModuleController.
		/// </summary>
		public bool IsAttackable
		{
			get
			{
				bool attackable = true;
				if( CombatModuleControl.IsMineFieldNode == true )
				{
					attackable = false;
				}
				return attackable;
			}
		}

		/// <summary>
		/// Combat modules use the controller's server index; otherwise the entity Id is parsed as
		/// an integer, and -1 is returned when it is not numeric.
		/// </summary>
		public int ServerIdInt
		{
			get
			{
				if( CombatModuleControl != null )
				{
					return ( int )CombatModuleControl.ServerIndex;
				}

				// Hack for strikers on the buildings bot.
				int numericId;
				if( int.TryParse( this.Id, out numericId ) )
				{
					return numericId;
				}

				return -1;
			}
		}
		
		public bool IsBeingTargeted
		{
			get
			{
				return mIsBeingTargeted;
			}
			set
			{
				// Setting the same value again does nothing, so selection fx are created once per
				// targeting and do not stack.
				if ( value == mIsBeingTargeted )
				{
					return;
				}
				if ( value == true )
				{
					// True adds the owner-appropriate selection fx; false removes only selection
					// effects and leaves state, radar and mine fx in place.
					PlaySelectionEffect();
				}
				else
				{
					EffectsDispose( false, false, false, false, false, true );
				}
				mIsBeingTargeted = value;
			}
		}

		public bool IsMoving
		{
			get
			{
				return mIsMoving;
			}
			set
			{
				mIsMoving = value;
			}
		}
		
		/// <summary>
		/// Whether the breadcrumb icon dispaly is active for this module
		/// </summary>
		public bool IsTutorialBreadcrumbIconActive
		{
			get { return mIsTutorialBreadcrumbIconActive; }
			set { mIsTutorialBreadcrumbIconActive = value; }
		}

		/// <summary>
		/// Module.OnEnter
		/// 
		/// </summary>
		public override bool OnEnter()
		{
			// UpdateModuleUI reads this flag to keep the combat UI at full alpha.
			mIsHoverTarget = true;
			SendEntityEvent( "OnEnter", null );
			return false;
		}
		
		public override bool OnLeave()
		{
			// Clearing the flag lets UpdateModuleUI start counting mHoverTimeout down.
			mIsHoverTarget = false;
			SendEntityEvent( "OnLeave", null );
			return false;
		}

		public override void Select()
		{
			base.Select();
			// Unlike the targeting path, selection loads the friendly descriptor whatever the
			// owner.
			LoadCustomEffect( Module.FRIENDLY_SELECT_DESCRIPTOR );
			if( mCombatUI != null ) {
				mCombatUI.Visible = true;
			}
		}

		public override void Deselect()
		{
			base.Deselect();
			// Removes only selection effects, then refreshes the context menu state and re-applies
			// the remembered CTA through RestoreCTA.
			EffectsDispose( false, false, false, false, false, true );
			if( mCombatUI != null ) {
				mCombatUI.Visible = false;
			}
			if( this.Controller != null )
			{
				this.Controller.TriggerContextMenuStateChange();
			}
			RestoreCTA();
		}

		public float GetServerRadius()
		{
			// Footprints of exactly 2x2 get 100 and every other size gets 50;
			// EffectsCreateForState adds this to aoe radii.
			if( mGridSize.x == 2f && mGridSize.y == 2f )
			{
				return Module.SERVER_GRID_SIZE;
			}
			else
			{
				return 50f; // old hardcoded value
			}
		}

		public override void Construct( Lib.Engine.Params.EntityParams p )
		{
			// Build visual specific params.
			base.Construct( p );
			mModuleParams = p as ModuleParams;
			// Example: a VisualScale of 150 gives 1.5, which scales dummy offsets in
			// GetWeaponSlotPosition, RenderWeaponSlots and beam rendering.
			mVisualScale = mModuleParams.VisualScale / Module.SERVER_GRID_SIZE;

			// Only params with a bankpath placement get a BankingAnimator; without one,
			// OnResourcesBanked and GfxUpdate skip all banking trails.
			var fxPlacement = mModuleParams.GetFxPlacementWithName( "bankpath" ); //only exists on buildings with minerals
			if( fxPlacement != null )
			{
				float speed = 850.0f; // px/s
				mBankingAnimator = new BankingAnimator( fxPlacement, 0.15f, speed );
			}

		} // Construct.
		
		public override void Init()
		{
			// Start time for the first-second sound suppression in OnDeath and OnDamaged.
			mTimeInst = UnityEngine.Time.time;
			base.Init();
			// Creating the list here lets OnStrikerAttach work, since it ignores attaches while
			// the list is null.
			mStrikers = new List<Striker>();
			
			// UI 
			GameView game = Singleton<RootView>.Inst.CurrentView as GameView;
			// The combat UI exists only under a GameView, and a second Init does not create
			// another one.
			if( mCombatUI == null && game != null ) {
				mCombatUI = new ModuleCombatUI(); 
				mCombatUI.Init(this, game, "buildingsbot");
			}
			
			mCombatView = Singleton<RootView>.Inst.CurrentView as CombatView;
			// Health and shield bar only in a combat view and never for minefield nodes. This test
			// reads CombatModuleControl, so a CombatView expects a combat controller.
			if( mCombatView != null && ( CombatModuleControl.IsMineFieldNode == false ) )
			{
				mModuleUI = new CombatEntityUI();
				mModuleUI.Init( true );
				if( CombatModuleControl.IsFriendlySide() == true )
				{
					mModuleUI.EntityType = CombatEntityUI.CombatEntityType.Player;
				}
				else
				{
					mModuleUI.EntityType = CombatEntityUI.CombatEntityType.Enemy;
				}
				// A module already dead at load takes the death path with isInit set, which plays
				// no sound, and never subscribes to beam weapon or striker attaches.
				if( CombatModuleControl.IsDead )
				{
					OnDeath( true );
				}
				else
				{
					CombatModuleControl.OnBeamWeaponAttach += OnBeamWeaponAttach;
					CombatModuleControl.OnStrikerAttach += OnStrikerAttach;
				}
			}

			// Radar icons are desktop-only and appear only in combat.
			if( Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform() && mCombatView != null )
			{
				SetRadarIcon();
			}

			if( CombatModuleControl != null )
			{
				// Mirrored in Dispose; view messages drive weapon sounds, death and damage
				// handling.
				CombatModuleControl.OnMessageForView += OnMessageFromController;
				CombatModuleControl.OnStatusModifiersUpdate += OnStatusModifiersUpdate;
			}

			mStatusEffects = new StatusEffects( mModuleParams.StatusFxPlacements );

			// The out argument replaces the field's true default with whatever the lookup writes.
			Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>( "meta.showcombatpips", out mShowCombatPips ); // show combat pips according to setting

			// Runs after mCombatUI and mStrikers exist, because replaying equipment adds
			// per-component UI and replaying strikers fills the list.
			LoadComponents();

			// If the context menu already targets this controller, the base view's selection is
			// pointed at this visual.
			if( this.mView is BaseView && Singleton<RootView>.Inst.ContextMenu != null && Singleton<RootView>.Inst.ContextMenu.CurrentContextTarget() == mController )
			{
				( this.mView as BaseView ).SelectedEntity = this;
			}

			// Pip type comes from two tests, owned or not and bridge or not; bridges get the
			// flagship types and the true flag.
			if( CombatModuleControl != null )
			{
				var combatControl = mController as CombatModuleController;

				if( IsPlayerOwned() == true )
				{
					if( combatControl.IsBridge == true )
					{
						mPipRenderer = new PipRenderer( PipRenderer.PipType.PLAYER_FLAGSHIP, true, string.Empty );
					}
					else
					{
						mPipRenderer = new PipRenderer( PipRenderer.PipType.PLAYER, false, string.Empty );
					}
				}
				else
				{
					if( combatControl.IsBridge == true )
					{
						mPipRenderer = new PipRenderer( PipRenderer.PipType.ENEMY_FLAGSHIP, true, string.Empty );
					}
					else
					{
						mPipRenderer = new PipRenderer( PipRenderer.PipType.ENEMY, false, string.Empty );
					}

					// Only enemy modules read the swap setting, which defaults to true when unset.
					mSwapTargetcontrols = Singleton<ClientSettingsManager>.Inst.GetSettingOrElse<bool>( "interface.swaptargetcontrols", true );
				}
			}
		}
		
		public override void Dispose()
		{
			// Hard clear: both the CTA fx and the remembered CTA state go.
			ClearCTAfx( false );
			base.Dispose();
			// Pairs with the subscription made for the prodfull state in ManageCTAEffectsForState;
			// in C# removing a handler that was never added has no effect.
			Singleton<ClientSettingsManager>.Inst.OnValueChanged -= OnSettingsChanged;
			this.mModuleCurrentState = string.Empty;

			// disposeAll removes every tracked fx whatever its category.
			EffectsDispose( true, true );

			if( string.IsNullOrEmpty( mProcessCompleteFxName ) == false && Singleton<Gfx>.Inst.FxManager != null )
			{
				mProcessCompleteFxName = string.Empty;
				Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId( mProcessCompleteFx );
			}
			
			if( mPipRenderer != null )
			{
				mPipRenderer.DeletePipEffect();
			}

			Disposable.SafeDispose( ref mBankingAnimator );
			Disposable.SafeDispose( ref mBeamWeapons );
			Disposable.SafeDispose( ref mStrikers );
			Disposable.SafeDispose( ref mShieldInstance );
			if( mFootprint != null )
			{
				mFootprint.Dispose(); 
				mFootprint = null;
			}
			if ( mModuleUI != null ) {
				mModuleUI.Dispose();
				mModuleUI = null;
			}
			if ( mModuleProgressUI != null ) {
				mModuleProgressUI.Dispose();
				mModuleProgressUI = null;
			}
			Disposable.SafeDispose( ref mCombatUI );
			Disposable.SafeDispose( ref mMiningArm );
			Disposable.SafeDispose( ref mStatusEffects );
			mModuleStatusIconEffects = null;

			if( mBankedText != null )
			{
				mBankedText.Close();
				mBankedText = null;
			}

			// Unhooks the handlers added in Init; the attach handlers are removed even when Init
			// skipped them, which has no effect.
			if( CombatModuleControl != null )
			{
				CombatModuleControl.OnMessageForView -= OnMessageFromController;
				CombatModuleControl.OnBeamWeaponAttach -= OnBeamWeaponAttach;
				CombatModuleControl.OnStrikerAttach -= OnStrikerAttach;
				CombatModuleControl.OnStatusModifiersUpdate -= OnStatusModifiersUpdate;
			}

			Disposable.SafeDispose( ref mPipRenderer );
		}

		private void OnStatusModifiersUpdate( string modifier, float percent )
		{
			if( mStatusEffects != null )
			{
				mStatusEffects.EffectsUpdate( modifier, percent );
			}
		}

		/// <summary>
		/// Three jobs: combat UI visibility during combat or replay, expiry of the process-complete
		/// fx, and either the health bar or the progress bar. Render calls it with dt 0 each frame,
		/// so there the hover fade timer does not advance; a caller passing a real dt drives the
		/// fade.
		/// </summary>
		public void UpdateModuleUI( float dt )
		{
			CombatModuleController combatControl = mController as CombatModuleController;
			if ( ( Singleton<RootView>.Inst.IsCombat() || Singleton<RootView>.Inst.CurrentViewType == RootView.ViewType.CombatReplay ) == true )
			{
				if( combatControl != null )
				{
					// Dead, unpowered, or arcs hidden by the view: the combat UI is hidden
					// whatever the hover state.
					if ( combatControl.Health <= 0 ||
						 !combatControl.IsPowered ||
						 ( Disposable.IsAlive( mCombatView ) &&
						   mCombatView.HideShipArcs == true ) ) {
						mCombatUI.Visible = false;
					}
					else if( mIsHoverTarget )
					{
						mCombatUI.Visible = true;
						mHoverTimeout = UI_FADEOUT_TIME;
						mCombatUI.Alpha = 1;
					}
					else if( mHoverTimeout > 0 )
					{
						// After hover ends the timer counts down from 3; alpha stays at 1 until
						// under one second, then follows the remaining time. With dt 0.25, a timer
						// of 0.9 drops to 0.65 and alpha becomes 0.65; once the timer reaches zero
						// the last branch hides the UI.
						mHoverTimeout -= dt;
						if ( mHoverTimeout < 1 ) {
							var newAlpha = mHoverTimeout;
							mCombatUI.Alpha = Mathf.Max( 0, newAlpha );
						}
						else if ( mHoverTimeout < 0.5f ) {
							mHoverTimeout = 0;
						}
					}
					else
					{
						mCombatUI.Visible = false;
					}
				}
			}

			if( string.IsNullOrEmpty( mProcessCompleteFxName ) == false && Singleton<Gfx>.Inst.FxManager != null)
			{
				// Find the created effect.
				FxObject fx = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId( mProcessCompleteFx );
				// Removed when the FxManager no longer knows the id or game time has passed the
				// timeout; UpdateCTAVisibility then re-shows the progress bar or the remembered
				// CTA.
				if( ( fx == null ) ||
					( Lib.Core.Utils.TimeManager.GetGameTimeSeconds() >= mProcessCompleteFxTimeout ) ) // Missing, or just done.
				{
					log.Info( "Process fx completed: ", mProcessCompleteFxName );
					Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId( mProcessCompleteFx );
					mProcessCompleteFxName = string.Empty;
					// Return to CTA FX after effect is done.
					UpdateCTAVisibility();
				}
			}
			if( mModuleUI != null && combatControl != null )
			{
				// The bar shows while the module is targeted, while its health is below 1, or
				// while it has a shield below 1; otherwise it is hidden.
				if( IsBeingTargeted ||
					combatControl.Health < 1.0f ||
					( combatControl.HasShield && combatControl.ShieldHealth < 1.0f ) )
				{
					float hullhealth = combatControl.Health;
					float shieldhealth = combatControl.ShieldHealth;
					if( hullhealth <= 0 )
					{
						mModuleUI.Visible = false;
					}
					else
					{
						mModuleUI.Visible = true;
						float zoom = mView.ScrollCamera.CurrentZoomSizeMultiplier;
						// Repositions and refreshes only when the position, health, shield or zoom
						// changed since the last push, using the cached readings.
						if( mPosDirty || hullhealth != mHealthCache || shieldhealth != mShieldCache || zoom != mHealthBarZoomCache )
						{
							mHealthCache = hullhealth;
							mShieldCache = shieldhealth;
							mHealthBarZoomCache = zoom;
							mPosDirty = false;
							mModuleUI.SetPos( ModuleCenterPointFromGridPosition() );
							mModuleUI.ShowSelectionRectangle( IsBeingTargeted );
							if( mCurrentDisplay != null )
							{
								mModuleUI.SetHeight( mCurrentDisplay.Area.height );
							}
							mModuleUI.UpdateHealth( hullhealth, shieldhealth );
						}
					}
				}
				else
				{
					mModuleUI.Visible = false;
				}
			}
			else if( mModuleProgressUI != null && mCurrentDisplay != null && ( mController is ModuleController ) )
			{
				var baseControl = ModuleControl as ModuleController;
				float progress = baseControl.Health;
				Lib.Engine.Event.Process activity = null;
				// A damaged module shows its health; at full health, or while repairing, the
				// current process progress is shown instead. Example: health 0.4 during a build
				// shows 0.4, and health 1 with a process at 0.25 shows 0.25.
				if( progress >= 1.0f || baseControl.ActivityType == "repair" ) //Repair is the only one that actively updates health that is the "ModuleHealth" value
				{
					// This module is at full health (or repairing), use the activity progress instead of it's health.
					activity = baseControl.CurrentProcess;
					if( activity != null )
					{
						progress = activity.Progress;
					}
				}
				// Remaining time text appears only when the process progress is used, so a damaged
				// module shows no time.
				string time = string.Empty;
				if( activity != null )
				{
					time = activity.Remaining.FormatTimeTwoHighestUnitsStr();
				}

				mModuleProgressUI.SetSize( new Vector2( mCurrentDisplay.Area.width, mCurrentDisplay.Area.height ) );

				// The Cost of a ProgressWithCostProcess goes out as minersEnabled; other processes
				// pass 0.
				int minersEnabled = 0;
				if( activity != null && activity is ProgressWithCostProcess )
				{
					minersEnabled = ( ( ProgressWithCostProcess )activity ).Cost;
				}

				mModuleProgressUI.UpdateProgress( progress, time, minersEnabled );
			}
		}

		/// <summary>
		/// Runs down the transitions started in RenderUpdateShield. Example: an overload with
		/// ModuleGradientDuration 0.5 and dt 0.2 goes 0.3, 0.1, -0.1, and on the next call the
		/// timer resets to -1 and Overloading becomes Overloaded.
		/// </summary>
		public void UpdateShieldOverload( float dt )
		{
			if( mOverloadTimeout > 0 )
			{
				mOverloadTimeout -= dt;
			}
			else if( mOverloadTimeout <= 0 )
			{
				mOverloadTimeout = -1;
				if( mShieldState == ShieldState.Overloading )
				{
					mShieldState = ShieldState.Overloaded;
				}
				else if( mShieldState == ShieldState.Underloading )
				{
					mShieldState = ShieldState.Idle;
				}
			}
		}

		public void SetModuleUIVisibility( bool vis )
		{
			if ( mModuleUI != null )
			{
				mModuleUI.Visible = vis;
			}
		}

		public void SetCombatUIVisibility( bool vis )
		{
			if ( mCombatUI != null ) {
				mCombatUI.Visible = vis;
			}
		}

		/// <summary>
		/// Each subscription here has its inverse in ClearControllerEvents. A process already
		/// running when the visual is created gets its progress bar at once rather than waiting for
		/// OnProgressState.
		/// </summary>
		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();
			// register for controller shit
			ModuleController baseController = ModuleControl as ModuleController;
			if( baseController != null )
			{
				baseController.OnEquip += OnEquipComponent;
				baseController.OnEquipmentChange += OnEquipmentChange;
				baseController.OnUpgraded += OnModuleUpgraded;
				baseController.OnIsPoweredChanged += OnIsPoweredChanged;
				baseController.OnProgressState += OnProgressState;
				baseController.OnActivityRemoved += OnActivityRemoved;

				if( baseController.CurrentProcess != null )
				{
					CreateProgressBar();
				}
			}
			

			ProductionModuleController prodController = ModuleControl as ProductionModuleController;
			if( prodController != null )
			{
				prodController.OnMiningArmDirectionChanged += OnMiningArmStateChanged;
				prodController.OnResourcesBanked += OnResourcesBanked;
			}
			
			GoldMineController goldMineController = ModuleControl as GoldMineController;
			if( goldMineController != null )
			{
				goldMineController.OnGoldBanked += OnResourcesBanked;
			}

			// Any dialog loading while this module is held forces a drop through
			// HandleOnDialogTagLoaded.
			Singleton<UIManager>.Inst.OnDialogTagLoaded += HandleOnDialogTagLoaded;
		}
		
		protected override void ClearControllerEvents()
		{
			// un-register for controller shit
			base.ClearControllerEvents();
			ModuleController baseController = ModuleControl as ModuleController;
			if( baseController != null )
			{
				baseController.OnEquip -= OnEquipComponent;
				baseController.OnEquipmentChange -= OnEquipmentChange;
				baseController.OnUpgraded -= OnModuleUpgraded;
				baseController.OnIsPoweredChanged -= OnIsPoweredChanged;
				baseController.OnProgressState -= OnProgressState;
				baseController.OnActivityRemoved -= OnActivityRemoved;
			}
			
			ProductionModuleController prodController = ModuleControl as ProductionModuleController;
			if( prodController != null )
			{
				prodController.OnMiningArmDirectionChanged -= OnMiningArmStateChanged;
				prodController.OnResourcesBanked -= OnResourcesBanked;
			}
			
			GoldMineController goldMineController = ModuleControl as GoldMineController;
			if( goldMineController != null )
			{
				goldMineController.OnGoldBanked -= OnResourcesBanked;
			}

			Singleton<UIManager>.Inst.OnDialogTagLoaded -= HandleOnDialogTagLoaded;
		}

		/// <summary>
		/// Replays the controller's current equipment, beam weapons and strikers, so a freshly
		/// created visual matches state that existed before it subscribed to attach events.
		/// </summary>
		private void LoadComponents()
		{
			// If controller is null this module is not longer in the base.
			if( ModuleControl == null )
			{
				return;
			}
			
			// Attach existing equipment.
			List<EquipedComponent> equipment = ModuleControl.EquipedComponents;
			int count = equipment.Count;
			for( int i=0; i<count; ++i )
			{
				OnEquipComponent( equipment[i] );
			}
			
			// Create new turret array.
			CombatModuleController combatcontr = mController as CombatModuleController;
			if( combatcontr != null )
			{
				mBeamWeapons = new BeamWeaponVisualArray();
				// Built even when the controller has no beam weapons; Clear and then Add fill it
				// from the controller's list, and later OnBeamWeaponAttach calls extend it.
				mBeamWeapons.Init( this, CombatModuleControl.IsFriendlySide() );
				mBeamWeapons.Clear();
				List<CombatBeamWeaponController> beamweapons = combatcontr.BeamWeapons;
				count = beamweapons.Count;
				for( int i = 0; i < count; ++i )
				{
					mBeamWeapons.Add( beamweapons[i] );
				}

				//attach existing strikers
				List<CombatStrickerController> strikers = combatcontr.Strikers;
				count = strikers.Count;
				for( int i = 0; i < count; ++i )
				{
					OnStrikerAttach( strikers[i] );
				}
			}
		}

		public void OnBeamWeaponAttach( CombatBeamWeaponController weapon )
		{
			if( mBeamWeapons != null )
			{
				mBeamWeapons.Add( weapon );
			}
		}

		/// <summary>
		/// Linear search by controller reference; null when absent or before Init created the list.
		/// </summary>
		public Striker FindStrikerFromController( CombatStrickerController controller )
		{
			Striker res = null;
			if( mStrikers != null )
			{
				for( int i = 0; i < mStrikers.Count; ++i )
				{
					if( mStrikers[i].Controller == controller )
					{
						return mStrikers[i];
					}
				}
			}

			return res;
		}

		public void OnStrikerAttach( CombatStrickerController striker )
		{
			// Duplicates are ignored, since LoadComponents and the attach event can both report
			// the same striker.
			if( mStrikers != null && FindStrikerFromController( striker ) == null )
			{
				Striker s = new Striker();
				s.Init( striker, this, true );
				mStrikers.Add( s );
			}
		}
		
		/// <summary>
		/// Module.GetSlotPosition
		/// 
		/// Returns the configured dummy position of the given slot, or zero if the
		/// slot is not configured.
		/// </summary>
		public Vector3 GetSlotPosition( string slot )
		{
			// Logs only when a dummy table exists but lacks the slot, and returns zero silently
			// with no table. A dictionary miss sets the out value to its default, so a missing
			// slot also gives zero.
			Vector3 _dummyposition = Vector3.zero;
			if( ( mDummies != null ) && ( !mDummies.TryGetValue( slot, out _dummyposition ) ) )
			{
				log.Error( "module ", mModuleParams.ResourceName, " doesn't have slot [", slot, "] configured" );
			}
			return _dummyposition;
		}
		
		/// <summary>
		/// Refreshes power lines, shows the unpowered CTA when power is lost, and plays the powered
		/// or unpowered sound; both sound params are cached on the first call.
		/// </summary>
		private void OnIsPoweredChanged( bool isPowered )
		{
			if( mView != null)
				mView.RefreshPowerLines();
			
			if( isPowered == false )
			{
				SetCTAfx( Module.CTA_UNPOWERED );
			}

			if( mSoundInitParams_Powered == null )
			{
				mSoundInitParams_Powered = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uimodulemovecompletepowered" );
			}
			
			if( mSoundInitParams_Unpowered == null )
			{
				mSoundInitParams_Unpowered = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uimodulemovecompleteunpowered" );
			}

			if( isPowered == true )
			{
				PlaySoundWithPosition( mSoundInitParams_Powered );
			}
			else
			{
				PlaySoundWithPosition( mSoundInitParams_Unpowered );
			}
		}
		
		private void OnModuleUpgraded()
		{
			// Forwarded only in the base view and only for base module controllers.
			if( ( mView != null ) && ( mView is BaseView ) && ( ModuleControl is ModuleController ) )
			{
				( mView as BaseView ).OnModuleUpgrade( this, ModuleControl as ModuleController );
			}
		}
		
		private void OnEquipmentChange( EquipedComponent oldComponent, EquipedComponent newComponent )
		{
		}
		
		/// <summary>
		/// Serves both replayed and newly equipped components. A slot with no dummy only refreshes
		/// the combat UI. Otherwise the slot's old entity, UI and shield record are removed, UI is
		/// added for non-empty types, and then either a shield record is added or the component
		/// prefab is requested asynchronously.
		/// </summary>
		private void OnEquipComponent( EquipedComponent equipData )
		{
			bool hasSlot = (mDummies != null && mDummies.ContainsKey(equipData.SlotId));
			if( !hasSlot )
			{
				if( mCombatUI != null ) {
					mCombatUI.OnUpdate( 0 );
				}
				return;
			}

			// check for existing equipment.
			Lib.Engine.Entity.Entity oldEntity;
			// The replaced component's visual is disposed before the new prefab arrives.
			if( mSlotComponents.TryGetValue( equipData.SlotId, out oldEntity ) )
			{
				// remove old equipment.
				oldEntity.Dispose();
				mSlotComponents.Remove( equipData.SlotId );
			}

			if( mCombatUI != null ) {
				mCombatUI.RemoveUIForComponent( equipData.SlotId );
			}

			if( mShieldComponents != null )
			{
				// At most one shield record is removed per slot, since the loop stops at the first
				// match.
				for( int i = 0; i < mShieldComponents.Count; ++i )
				{
					ShieldComponentInstance shd = mShieldComponents[ i ];
					if( shd.SlotName == equipData.SlotId )
					{
						mShieldComponents.RemoveAt( i );
						break;
					}
				}
			}

			if( mCombatUI != null ) {
				string type;
				// Components whose type is missing from the context, or is EmptyModuleComponent,
				// get no UI of their own.
				if(equipData.Component.CurrentContext.TryGetValue("type.type", out type) && type != "EmptyModuleComponent")  {
					mCombatUI.AddUIForComponent( equipData );
				}
				mCombatUI.OnUpdate( 0 );
			}
			else
			{
				log.Error( "Module ", mCurrentUrl, " CombatUI is null" );
			}
			
			// load visual if it's not a shield.
			Context context = equipData.Component.CurrentContext;

			// Shields draw through the shared shield mesh in RenderUpdateShield rather than as a
			// loaded entity; the visual name selects the ShieldTypeParams with that Name.
			if( equipData.Component.IsShield )
			{
				string _Name;
				if( context.TryGetValue( "type.visual", out _Name ) )
				{
					GlobalParams.ShieldsParams _ShieldsParams = Singleton<RootView>.Inst.GlobalParams.Shields;
					GlobalParams.ShieldTypeParams _ShieldTypeParams = null;
					_ShieldTypeParams = _ShieldsParams.ShieldTypes.Find( x => x.Name == _Name );
					DebugUtils.Assert( _ShieldTypeParams != null, "Cannot find shield params for shield [" + _Name + "]" );
					if( mShieldComponents == null )
					{
						mShieldComponents = new List<ShieldComponentInstance>();
					}
					ShieldComponentInstance _Instance = new ShieldComponentInstance();
					_Instance.Controller = equipData;
					_Instance.Params = _ShieldTypeParams;
					_Instance.SlotName = equipData.SlotId;
					mShieldComponents.Add( _Instance );
				}
				else
				{
					log.Error( "Module", mParams.ResourceName + " is trying to load shield with 'visual' field not set up" );
				}
			}
			else
			{
				// Visibility defaults to true, and hangars are never loaded as visuals; the
				// comparison ignores case, so True also loads.
				string _Visible = context.GetValueOrElse( "type.visible", "true" );
				if( equipData.Component.IsHangar )
				{
					_Visible = "false";
				}
				if( _Visible.Equals( "true", System.StringComparison.OrdinalIgnoreCase ) )
				{
					string _DescriptorPath = context[ "type.descriptor" ] as string;
					// Example: the descriptor component/laser/descriptor.txt becomes laser, giving
					// the url GameAssets/ModuleComponents/laser.prefab.
					string _Name = _DescriptorPath.Replace( "component/", string.Empty );
					_Name = _Name.Replace( "/descriptor.txt", string.Empty );
					string _Url = "GameAssets/ModuleComponents/" + _Name + ".prefab";
					// The callback carries the equip record and slot id, so OnEquipLoaded can
					// discard a result that arrives after the slot changed.
					Singleton<EntityManager>.Inst.LoadParams( _Url, Call<Lib.Engine.Entity.Entity>.Make<EquipedComponent, string>( OnEquipLoaded, equipData, equipData.SlotId ) );
				}
			}
		}
		
		/// <summary>
		/// Creates a visual effect according to the module state given.
		/// </summary>
		private void OnActivityRemoved( string state, bool completed )
		{
			// Only completed activities on modules with status fx params produce a completion fx;
			// other removals do nothing here.
			if( completed && ModuleStatusIconEffects != null )
			{
				var completeParams = ModuleStatusIconEffects.GetProcessCompleteFx( state, CurrentContext );
				if( string.IsNullOrEmpty( completeParams.FxName ) == false )
				{
					log.Info( "Triggering activity(", state, ") complete effect: ", completeParams.ToString() );
					var fxMan = Singleton<Gfx>.Inst.FxManager;

					// Dispose of the current FX (if it's there)
					if( string.IsNullOrEmpty( mProcessCompleteFxName ) == false )
					{
						fxMan.DisposeFxObjectInternalId( mProcessCompleteFx );
					}

					// Find the effect's position, in the worldspace.
					Vector2 pos = GetCTAFxTargetPos( );

					// Create the new FX.
					mProcessCompleteFxName = completeParams.FxName;
					// The timeout is in game seconds: created at 120 with an FxTime of 2.5, it
					// expires at 122.5, which UpdateModuleUI checks.
					mProcessCompleteFxTimeout = Lib.Core.Utils.TimeManager.GetGameTimeSeconds() + completeParams.FxTime;
					mProcessCompleteFx = fxMan.CreateFxObjectInternal( completeParams.FxName, pos.x, pos.y );
					// Hides the CTA and any progress bar while the completion fx plays.
					UpdateCTAVisibility();
				}
			}
		}

		public void OnUpgradeReloadCompleted()
		{
			// Replays the upgrade completion fx only while the controller is alive and no longer
			// in an upgrade activity.
			if( Disposable.IsNullOrDisposed( this.BaseModuleControl ) == false && this.BaseModuleControl.ActivityType != "upgrade" )
			{
				OnActivityRemoved( "upgrade", true );
			}
		}

		/// <summary>
		/// Async results are dropped when this visual is disposed or the slot now holds a different
		/// component, so a late load cannot overwrite newer equipment. The loaded entity is
		/// expected to be a ModuleComponent, and any entry already stored for the slot is replaced.
		/// </summary>
		private void OnEquipLoaded( Lib.Engine.Entity.Entity newEquipment, EquipedComponent equipData, string slotName )
		{
			// If this visual has been disposed, then we leave now.
			if( this.IsDisposed || ModuleControl.GetComponentInSlot( equipData.SlotId ) != equipData.Component )
			{
				return;
			}

			if( ( newEquipment is ModuleComponent ) == false )
			{
				DebugUtils.Break( "Unable to attach non module component equipment: ", newEquipment == null ? "null" : newEquipment.GetType().FullName );
			}

			newEquipment.SetOption( Lib.Engine.Entity.Entity.Option.NoEvents );

			// insert new equipment.
			mSlotComponents[slotName] = newEquipment;
			ModuleComponent moduleComponent = newEquipment as ModuleComponent;
			// The comparer ranks the new child equal to every other child.
			InsertChild( moduleComponent, ( Lib.Engine.Entity.Entity a, Lib.Engine.Entity.Entity b ) => { return 0; } );
			moduleComponent.Init();
			
			// Setup module and component position.
			Vector3 weaponPosition = GetSlotPosition( slotName );
			// The component is placed at the slot's dummy position, or at zero if the slot is not
			// configured.
			moduleComponent.InitComponent( this, equipData.Component, weaponPosition );
		}
		
		protected override void OnDisplayLoad( GfxDisplay disp, string dispUrl )
		{
			base.OnDisplayLoad( disp, dispUrl );
			
			if ( mCurrentDisplay != null )
			{
				// Display depth runs opposite to entity depth: Depth 0 gives 0.9 and the pickup
				// depth of -0.11 gives 1.01, the same mapping as the Depth setter.
				mCurrentDisplay.Depth = 0.9f - Depth;
			}


			CombatModuleController combatCont = mController as CombatModuleController;
			// Weapon-bearing combat modules take their frame animation speed from the context.
			if ( combatCont != null && combatCont.CurrentChargingState != CombatModuleController.ChargingState.NoWeapon )
			{
				SetFrameAnimatorSpeed();
			}

			mIsDisplayLoaded = true;
			// A CTA requested before the display existed is applied now.
			if ( mCTAOnDisplayLoaded != string.Empty )
			{
				SetCTAfx( mCTAOnDisplayLoaded );
				mCTAOnDisplayLoaded = string.Empty;
			}
		}

		protected void SetFrameAnimatorSpeed()
		{
			GfxContainer container = mCurrentDisplay as GfxContainer;
			if(container != null)
			{
				for(int i = 0; i < container.Elements.Count; ++i)
				{
					GfxDisplay g = container.Elements[i];
					float speed;
					// Only elements whose animator overrides FPS take the speed, and only when the
					// context has a framespeed above 0.01.
					if( g != null && g.Animator != null && g.Animator.OverrideFPS == true && CurrentContext.TryGetValue("framespeed", out speed) && speed > 0.01f )
					{
						g.Animator.FrameSpeed = speed;
					}
				}
			}
		}
		
		/// <summary>
		/// Gold mines get a coin sound only; other producers get a sound plus the banked amount
		/// text, whose dialog is queued on the first bank and reused by later ones. When the
		/// context has a type, three fx variants play at the bank placement and the banking
		/// animator gets extra trails.
		/// </summary>
		private void OnResourcesBanked( int amount )
		{
			if( Controller is GoldMineController )
			{
				Singleton<AudioEngine>.Inst.Play( Singleton<AudioEngine>.Inst.GetSoundFromEventName( "ui_bank_coins" ) );
			}
			else
			{
				Singleton<AudioEngine>.Inst.Play( Singleton<AudioEngine>.Inst.GetSoundFromEventName( "ui_bank_all" ) );
				if( mBankedText != null )
				{
					mBankedText.Init( this, amount );
				}
				else
				{
					Singleton<UIManager>.Inst.QueueDialog( "ModuleResources_" + Controller.Id, "UIAssets/Prefabs/UI/BankedResourceText.prefab", Call<GameObject>.Make<int>( OnBankedResourceTextLoad, amount ), RootView.LAYER_SCENE );
				}
			}

			string _Type;
			if( CurrentContext.TryGetValue( "type.type", out _Type ) )
			{
				System.Text.StringBuilder fxPath = StringUtil.EmptyStringBuilder;
				// Gold mines pick the gold fx; otherwise type substrings choose the family, and a
				// type with neither ORE nor ZYN takes the last one.
				if( Controller is GoldMineController )
				{
					fxPath.Append( "fxsystem/module_aoe/banking_gold_01" );
				}
				else if( _Type.IndexOf( "ORE" ) >= 0 )
				{
					fxPath.Append( "fxsystem/bank_anims/ore_bank_01" );  //.2 and .3 also exist.
				}
				else if( _Type.IndexOf( "ZYN" ) >= 0 )
				{
					fxPath.Append( "fxsystem/bank_anims/zynth_bank_01" );  //.2 and .3 also exist.
				}
				else
				{
					fxPath.Append( "fxsystem/bank_anims/stella_bank_01" );  //.2 and .3 also exist.
				}

				// Fx start at Pos, shifted by the bank placement offset when there is one.
				Vector2 worldPosition = Pos;
				if( mModuleParams != null )
				{
					FxPlacementParams fxPlacement = mModuleParams.GetFxPlacementWithName( "bank" );
					if( fxPlacement != null )
					{
						worldPosition += fxPlacement.Offset;
					}
				}

				string fxPath_1 = fxPath.ToString();
				// Each base path ends in 01, so replacing its last character with 2 and then 3
				// yields the 02 and 03 variants, for example ore_bank_02 and ore_bank_03.
				fxPath[ fxPath.Length - 1 ] = '2';
				string fxPath_2 = fxPath.ToString();
				fxPath[ fxPath.Length - 1 ] = '3';
				string fxPath_3 = fxPath.ToString();

				FxManager fxMan = Singleton<Gfx>.Inst.FxManager;
				fxMan.CreateFxObjectInternal( fxPath_1, worldPosition.x, worldPosition.y );
				fxMan.CreateFxObjectInternal( fxPath_2, worldPosition.x, worldPosition.y );
				fxMan.CreateFxObjectInternal( fxPath_3, worldPosition.x, worldPosition.y );
				// No real reason for these numbers, completely arbitrary.
				if( mBankingAnimator != null )
				{
					// Integer division: a non-gold bank of 25000 gives 25000/10000+3 = 5 trails,
					// and a gold bank of 7 gives 7/1+10 = 17.
					int divisor = ( Controller is GoldMineController ) ? 1 : 10000;
					int creates = ( amount / divisor ) + ( ( Controller is GoldMineController ) ? 10 : 3 );
					mBankingAnimator.StartNewInstances( creates );
				}
			}
		}
		
		private void OnBankedResourceTextLoad( GameObject obj, int amount )
		{
			// Kept for reuse, so later banks call Init on the same component instead of queuing
			// another dialog.
			mBankedText = obj.GetComponent<BankedResourceTextComponent>();
			mBankedText.Init( this, amount );
		}
		
		private void OnMiningArmStateChanged( MiningArmDirection dir, bool active )
		{
			// Disposing makes Render clone a new arm for the new direction and active state on the
			// next frame.
			Disposable.SafeDispose( ref mMiningArm );
		}
		
		private void HandleOnDialogTagLoaded( string tag )
		{
			// make sure you can't drop the module into a new position.
			if ( mIsMoving ) {
				ModuleDrop();
			}
		}
		
		private void RenderUpdateShield()
		{
			// With no shields or no display yet, any shield instance is released and nothing
			// draws.
			if( ( mShieldComponents == null ) || ( mShieldComponents.Count == 0 ) || ( mCurrentDisplay == null ) )
			{
				Disposable.SafeDispose( ref mShieldInstance );
				return;
			}
			// Only the first shield record sets the look.
			GlobalParams.ShieldTypeParams _ShieldTypeParams = mShieldComponents[ 0 ].Params;
			bool _ShieldsUp = true;
			bool _ModuleAlive = true;
			bool _InRaid = false;
			if( mView is CombatView )
			{
				_InRaid = true;
			}
			if( mController is CombatModuleController )
			{
				_ShieldsUp = ( ( CombatModuleController )mController ).ShieldHealth > 0;
				_ModuleAlive = ( ( CombatModuleController )mController ).Health > 0;
			}
			else
			{
				float _Health = 1;
				mController.CurrentContext.TryGetValue( "health", out _Health );
				_ModuleAlive = _Health > 0;
			}
			// Shown while the module is alive and, inside a CombatView, only while shield health
			// is above 0. Example: a raid with ShieldHealth 0 hides the mesh, while outside a
			// CombatView shield health is ignored.
			bool _RenderShields = _ModuleAlive && ( !_InRaid || _ShieldsUp );
			// Starts the overload transitions; UpdateShieldOverload then runs the timer down.
			if( mController is CombatModuleController )
			{
				if( ( ( CombatModuleController )mController ).ShieldsOverloaded && mShieldState == ShieldState.Idle )
				{
					mOverloadTimeout = _ShieldTypeParams.ModuleGradientDuration;
					mShieldState = ShieldState.Overloading;
				}
				else if( !( ( CombatModuleController )mController ).ShieldsOverloaded && mShieldState == ShieldState.Overloaded )
				{
					mOverloadTimeout = _ShieldTypeParams.ModuleGradientDuration;
					mShieldState = ShieldState.Underloading;
				}
			}
			if( mShieldState == ShieldState.Overloaded )
			{
				_RenderShields = false;
			}
			// A change of shield type releases the old instance, so the mesh for the new type is
			// created below.
			if( mShieldInstance != null && mShieldInstance.Params != _ShieldTypeParams )
			{
				Disposable.SafeDispose( ref mShieldInstance );
			}
			if( mShieldInstance == null && _ShieldTypeParams != null )
			{
				mShieldInstance = mView.mShieldMesh.CreateInstance( _ShieldTypeParams.Name );
				if( mShieldInstance != null )
				{
					mShieldInstance.Params = _ShieldTypeParams;
				}
			}
			if( mShieldInstance != null )
			{
				// Outside combat and replay, shields draw only while the module is selected.
				if( !Singleton<RootView>.Inst.IsCombat() &&
					Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.CombatReplay &&
					!IsSelected )
				{
					_RenderShields = false;
				}
				if( _RenderShields )
				{
					// Scale is 350 per cell times ShieldScale, with depth taken from the longer
					// side: ShieldScale 1 on a 2x3 module gives (700, 1050, 1050).
					float _Scale = 350f * mModuleParams.ShieldScale;
					Vector3 _SizeScale = new Vector3( _Scale * GridSize.x, _Scale * GridSize.y, _Scale * Mathf.Max( GridSize.x, GridSize.y ) );
					Vector2 pos = ModuleCenterPointFromGridPosition();
					// Centred on the grid centre, shifted by both the type's and the module's y
					// offsets, at the display's depth.
					Vector3 _Position = new Vector3( pos.x, pos.y - mShieldInstance.ShieldTypeParams.OffsetY - mModuleParams.ShieldOffsetY, mCurrentDisplay.Depth );
					float _Angle = mView.Iso.ViewAngleSin * Mathf.Rad2Deg;
					mShieldInstance.Matrix = Matrix4x4.TRS( _Position, Quaternion.Euler( 180 - _Angle, 0, 45 ), _SizeScale );
				}
				mShieldInstance.Visible = _RenderShields;
			}
		}
		
		public override float Depth
		{
			set
			{
				float depth = value;
				base.Depth = depth;
				
				// Kept in step with OnDisplayLoad: display depth is 0.9 minus entity depth.
				if( mCurrentDisplay != null )
				{
					mCurrentDisplay.Depth = 0.9f - depth;
				}
			}
		}

		protected virtual bool IsInViewFrustum( float x, float y )
		{
			// Tests an area twice the module's width and height at the given point.
			return mView.mGameRenderAction.ViewFrustum.IsAreaVisible( x, y, Area.width * 2f, Area.height * 2f );
		}

		/// <summary>
		/// Output the target world position, as in, where the current object show bank to.
		/// </summary>
		/// <returns>The banking target coords world space.</returns>
		private Vector2 GetBankingTargetCoords()
		{
			// Fixed targets in fx-camera space: ORE types trail to (0,600), every other type to
			// (-1100,700), and a context without a type to the origin.
			string _Type;
			if( CurrentContext.TryGetValue( "type.type", out _Type ) )
			{
				if( _Type.IndexOf( "ORE" ) >= 0 ) //ore colony
				{
					return new Vector2( 0, 0 + 600f );	//Top Center Bank
				}
				else //hydrogen and zynth
				{
					return new Vector2( 0f - 1100, 0 + 700f );	//Left Side Center Bank
				}
			}
			return new Vector2( 0, 0 );
		}

		private void BankingCreateNewInstance( float posX, float posY )
		{
			// Converts the world point to screen space and then into the UI fx camera's world
			// space, flipping y as 1 - y, so trails start where the module appears on screen.
			Vector3 pos = mView.mGameCamera.WorldToScreenPoint( new Vector3( posX, posY, 0f ) );
			Vector3 pos3 = mView.mUiFxCamera.ScreenToWorldPoint( pos ); //for the fx camera
			Vector2 pos2 = new Vector2( pos3.x, 1f - pos3.y );

			Vector2 target = GetBankingTargetCoords();
			// The midpoint is pushed 30% of the horizontal distance toward the target to bend the
			// path. Example: start (100,200) and target (0,600) give a midpoint of (50,400), which
			// moves to (20,400).
			Vector2 middle = ( pos2 +target ) * 0.5f;
			middle.x += ( target.x - pos2.x ) * 0.3f;  //some offset to make the animation - like a spine.

			Hermite2d h = new Hermite2d();
			// Both end tangents point along +y with length SERVER_GRID_SIZE.
			h.SetStartTangent( 0f, Module.SERVER_GRID_SIZE );
			h.SetEndTangent( 0f, Module.SERVER_GRID_SIZE );
			h.AddPoint( pos2 );
			h.AddPoint( middle );
			h.AddPoint( target );

			mBankingAnimator.AddInstace( h );
		}

		public override void GfxUpdate( float posX, float posY )
		{
			// Absolute position is the parent's position plus Pos, and children render relative to
			// it.
			float absX = posX + Pos.x;
			float absY = posY + Pos.y;
			Render( absX, absY );
		
			int childCount = (mChildren == null) ? 0 : mChildren.Count;
			for(int i = 0; i < childCount; ++i)
			{
				mChildren[i].GfxUpdate( absX, absY );
			}

			if( mBankingAnimator != null )
			{
				mBankingAnimator.Update();
				// New trails start from this frame's absolute position, one per request.
				if( mBankingAnimator.NeedsNewInstance )
				{
					BankingCreateNewInstance( absX, absY );
				}
				mBankingAnimator.Render();
			}

			// Cleared after the first full frame, so the damaged-module fx skip in
			// EffectsCreateForState applies only to states set before it.
			mIsFirstRender = false;
		}

		/// <summary>
		/// Renders the module based on the given location by the parend component.
		/// Module.Render
		/// 
		/// posX: parent x position.
		/// posY: parent y position.
		/// </summary>
		public override void Render(float posX,float posY)
		{
			// Per-frame order: base drawing, the UI update with dt 0, the shield mesh, mining arm,
			// tracked fx, pips, beam weapons, strikers, status fx and the debug overlays.
			base.Render( posX, posY );

			UpdateModuleUI(0);
			RenderUpdateShield();

			// The arm is created only for a production controller that has a direction and a view.
			var prodCont = ModuleControl as IProductionModuleController;
			if( prodCont != null )
			{
				// Create the mining arm graphic, if it does not exist.
				if( mMiningArm == null && prodCont.MiningArmDirection != MiningArmDirection.None && mView != null )
				{
					mMiningArm = mView.CloneMiningArmShape( prodCont.MiningArmDirection, prodCont.MiningArmActive );
				}

				if( mMiningArm != null )
				{
					RenderArm( mMiningArm, posX, posY, prodCont.MiningArmDirection );
				}
			}

			RenderFX( posX, posY );

			// Pips need the setting on, no active tutorial, and a living, pip-worthy combat
			// module.
			if ( mShowCombatPips == true  && mPipRenderer != null &&
				 Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active &&
				 CombatModuleControl != null && CombatModuleControl.IsPipWorthy && !CombatModuleControl.IsDead ) // RootView is checked so that we don't start rendering this during combat...
			{
				mPipRenderer.RenderPips( posX, posY );
			}

			if( mBeamWeapons != null )
			{
				mBeamWeapons.Render( posX, posY, mVisualScale );
			}

			if ( mStrikers != null ) {
				float alpha = 1f;
				int count = mStrikers.Count;
				for( int i = 0; i < count; ++i )
				{
					// Strikers advance with scaled game dt at full alpha.
					mStrikers[i].Update(Lib.Core.Utils.TimeManager.GetDtScaled(), alpha);
				}
			}

			// Status fx sit at the grid centre x and the health bar's shield row y, so they need
			// the combat health bar.
			if( mStatusEffects != null && mModuleUI != null )
			{
				mStatusEffects.RenderFX( ModuleCenterPointFromGridPosition().x, mModuleUI.ShieldY );
			}

			if( sModuleDebugging == true )
			{
				RenderWeaponSlots( posX, posY );
			}

			if( sModuleStats == true )
			{
				RenderDebugStats();
			}
		}
		
		public void RenderWeaponSlots( float posX, float posY )
		{
			// Dummies whose names contain either prefix are drawn as yellow circles at their
			// scaled offsets; a name containing both is drawn twice.
			string[] prefix = { "DC_", "HA_" };
			
			if( mDummies != null )
			{
				Lib.Engine.Entity.Layer layer = GetLayer();
				
				if( layer != null )
				{
					foreach( KeyValuePair<string, Vector3> weapon in mDummies )
					{
						for( int i = 0; i < prefix.Length; ++i )
						{
							if( weapon.Key.Contains( prefix[i] ) == true )
							{
								layer.RenderAction.Debug.AddCircle( posX + ( weapon.Value.x * mVisualScale ), posY + ( weapon.Value.y * mVisualScale ), 10f, 6, Color.yellow );
							}
						}
					}
				}
			}
		}

		private void RenderDebugStats()
		{
			// Only for living combat modules that are not minefield nodes.
			if( CombatModuleControl != null &&
				CombatModuleControl.IsDead == false &&
				CombatModuleControl.IsMineFieldNode == false )
			{
				float spaceFromHover = 10.0f;
				float width = 90.0f;
				float height = Area.height * 0.5f;
				float fontSize = 40.0f;

				// The text box is centred on Pos and lifted by half the area height plus the font
				// size and a 10 unit gap.
				Vector2 realpos = new Vector2( this.Pos.x - ( width * 0.5f ), this.Pos.y - height - fontSize - spaceFromHover );

				string text = ( ( int )CombatModuleControl.DebugHealth ).ToString() + "  " +
							  ( ( int )CombatModuleControl.DebugShieldHealth ).ToString() + "  " +
							  ( ( int )CombatModuleControl.DebugDPS ).ToString();

				Vector3 screenpos = Singleton<Gfx>.Inst.GetRenderAction( "Game" ).Camera.WorldToScreenPoint( realpos );
				Singleton<Gfx>.Inst.GetRenderAction( "Debug" ).Debug.AddText( text, screenpos.x, screenpos.y, width, spaceFromHover, true );
			}
		}

		/// <summary>
		/// Hides all effect of the current module on screen.
		/// </summary>
		protected void HideEffects()
		{
			// Leaves the fx alive but invisible; the next RenderFX call restores visibility and
			// intensity.
			FxManager fxMan = Singleton<Gfx>.Inst.FxManager;
			int fxCount = mEffects.Count;
			for( int i = 0; i < fxCount; ++i )
			{
				FxObject fx = fxMan.GetFxObjectInternalId( mEffects[ i ].id );
				if( fx != null )
				{
					fx.InViewFrustum = false;
					fx.Intensity = 0;
				}
			}
		}

		/// <summary>
		/// Renders the visual effect for the current module.
		/// Update is called once per frame.
		/// </summary>
		private void RenderFX( float posX, float posY )
		{
			//If Mining module show progress bar
			if( mModuleProgressUI != null )
			{
				mModuleProgressUI.RenderFx( posX, posY );
			}

			// Each frame every live tracked fx is made visible at full intensity and moved to the
			// render position plus its offset; ids the manager no longer has are skipped but stay
			// in the list.
			int fxCount = mEffects.Count;
			if( fxCount == 0 )
			{
				return;
			}

			FxManager fxMan = Singleton<Gfx>.Inst.FxManager;
			// Update the existing effects position.
			for( int i = 0; i < fxCount; ++i )
			{
				FxInstance effect = mEffects[ i ];
				FxObject fx = fxMan.GetFxObjectInternalId( effect.id );

				// If we cannot grab it, it's because the Fx is played only once.
				if( fx != null )
				{
					fx.InViewFrustum = true;
					fx.Intensity = 1f;
					fx.PosX = posX + effect.offsetx;
					fx.PosY = posY + effect.offsety;
				}
			}

			// Update the process complete effect, if there is one.
			if( string.IsNullOrEmpty( mProcessCompleteFxName ) == false )
			{
				// The completion fx follows the CTA anchor, so it tracks the module while it is
				// dragged.
				FxObject fx = fxMan.GetFxObjectInternalId( mProcessCompleteFx );
				if( fx != null )
				{
					Vector2 pos = GetCTAFxTargetPos();

					fx.InViewFrustum = true;
					fx.PosX = pos.x;
					fx.PosY = pos.y;
				}
			}
		}
		

		private void RenderArm( GfxShape shape, float posX, float posY, MiningArmDirection dir, int curPosX = 0, int curPosY = 0 )
		{
			if( shape == null || shape.Descr == null )
			{
				log.Error( "RenderArm got null shape" );
				return;
			}

			// Each direction uses its own fixed pixel offsets and draws a horizontal line of the
			// shape's width. Example: RightBottom at (1000,500) with width 120 spans (809,408) to
			// (929,408). Render passes no curPosX or curPosY, so both stay 0, and any other
			// direction leaves the line unchanged.
			float width = shape.Descr.Width;
			switch( dir )
			{
				case MiningArmDirection.RightBottom:
					shape.SetLine( posX - 191 + ( 188 * curPosX ), posY - 92 - ( 133 * curPosX ), posX - 191 + width + ( 188 * curPosX ), posY - 92 - ( 133 * curPosX ) );
					break;

				case MiningArmDirection.LeftTop:
					shape.SetLine( posX + 83 + ( 188 * curPosX ) + ( 188 * curPosY ), posY + 109 - ( 133 * curPosX ) + ( 133 * curPosY ), posX + 83 + width + ( 188 * curPosX ) + ( 188 * curPosY ), posY + 109 - ( 133 * curPosX ) + ( 133 * curPosY ) );
					break;

				case MiningArmDirection.RightTop:
					shape.SetLine( posX - 178 + ( 188 * curPosX ) + ( 188 * curPosY ), posY + 110 - ( 133 * curPosX ) + ( 133 * curPosY ), posX - 178 + width + ( 188 * curPosX ) + ( 188 * curPosY ), posY + 110 - ( 133 * curPosX ) + ( 133 * curPosY ) );
					break;

				case MiningArmDirection.LeftBottom:
					shape.SetLine( posX + 78 + ( 188 * curPosX ) + ( 188 * curPosY ), posY - 87 - ( 133 * curPosX ) + ( 133 * curPosY ), posX + 78 + width + ( 188 * curPosX ) + ( 188 * curPosY ), posY - 87 - ( 133 * curPosX ) + ( 133 * curPosY ) );
					break;

				default:
					break;
			}

			// The shape animates at a tenth of the frame time.
			shape.Update( Lib.Core.Utils.TimeManager.GetDt() * 0.1f);
		}

		private float Health
		{
			get
			{
				// Combat modules report controller health; others read health from the context,
				// taking whatever the lookup writes when the key is missing.
				CombatModuleController combat = mController as CombatModuleController;
				float health = 1f;
				if( combat != null )
				{
					health = combat.Health;
				}
				else
				{
					mController.CurrentContext.TryGetValue( "health", out health );
				}
				return health;
			}
		}

		public void VisualChanged()
		{
			mInViewFrustum = true;
		}
		
		protected override void OnStateChanged( string label )
		{
			// State fx come first, then the context menu refresh; at a health of 0 or below, every
			// slot component rebinds its display.
			base.OnStateChanged( label );

			EffectsCreateForState( label );
			Controller.TriggerContextMenuStateChange();

			if( Health <= 0 )
			{
				foreach(var pair in mSlotComponents)
				{
					pair.Value.UpdateBindsAndDisplay();
				}
			}

			VisualChanged();
		}

		protected void SetRadarIcon()
		{
			// Passing isRadar replaces any earlier radar fx and keeps the state fx, because
			// EffectsDispose leaves plain effects alone while disposeRadar is set.
			if( CombatModuleControl.IsDead )
			{
				EffectsCreateForState( "radar_destroyed", true );
			}
			else
			{
				EffectsCreateForState( "radar", true );
			}
		}

		private void PlaySelectionEffect()
		{
			if( IsPlayerOwned() )
			{
				LoadCustomEffect( FRIENDLY_SELECT_DESCRIPTOR );
			}
			else
			{
				LoadCustomEffect( ENEMY_SELECT_DESCRIPTOR );
			}
		}

		public void LoadCustomEffect( string effectsURL )
		{
			if( IsDisposed )
			{
				return;
			}
			// Stored relative to Pos, so RenderFX, which adds the render position, puts the fx on
			// the grid centre.
			Vector2 center = ModuleCenterPointFromGridPosition() - Pos;
			uint id = Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal( effectsURL, center.x, center.y );
			// An id of 0 means creation failed, and nothing is tracked.
			if( id != 0 )
			{
				mEffects.Add( new FxInstance( effectsURL, id, center.x, center.y, false, false, false, false, true ) );
			}
		}

		/// <summary>
		/// Disposes of the effects for the module.
		/// </summary>
		public void EffectsDispose( bool disposeAll = false, 
									bool disposeRadar = false,
									bool disposeFullVfx = false,
									bool disposeMineWarm = false,
									bool disposeMineDamaging = false,
									bool disposeSelectionEffect = false )
		{
			// Walks backwards so that RemoveAt does not shift entries not yet visited. An entry
			// goes when disposeAll is set, when it is plain and none of the radar, full-vfx or
			// selection switches is on, or when one of its flags matches a set switch. Example:
			// Deselect sets only the selection switch, so plain state fx survive and selection fx
			// go.
			FxManager fx = Singleton<Gfx>.Inst.FxManager;
			int effectCount = mEffects.Count;
			for( int i = effectCount - 1; i >= 0; i-- )
			{
				FxInstance e = mEffects[i];

				//remove everything except FxInstance in the list
				bool disposeNormalEffects = !e.isMineWarn  && !e.isFullVfx  && !e.isRadar && !e.isMineDamaging && !e.isSelectionEffect //Then isn't anything else
												&& (!disposeRadar && !disposeFullVfx && !disposeSelectionEffect);

				if( disposeAll || disposeNormalEffects ||
					( ( e.isMineWarn || e.isFullVfx || e.isRadar || e.isMineDamaging || e.isSelectionEffect ) && //Something else
					 ( ( e.isMineWarn      && disposeMineWarm      ) ||
					   ( e.isMineDamaging  && disposeMineDamaging  ) ||
					   ( e.isFullVfx       && disposeFullVfx       ) ||
					   ( e.isRadar         && disposeRadar         ) ||
					   ( e.isSelectionEffect && disposeSelectionEffect ) //Is something else which needs be removed
					 )
				   ) )
				{
					// Removing a mine fx clears its on-flag so that EffectsCreateForState can
					// create it again.
					if( e.isFullVfx )
					{
						mMineFxOn = false;
					}
					if( e.isMineWarn )
					{
						mMineWarningFxOn = false;
					}
					fx.DisposeFxObjectInternalId( e.id );
					mEffects.RemoveAt( i );
				}
			}
		}

		private void ManageCTAEffectsForState( string stateName )
		{
			// EffectsCreateForState already lowercases the label; this covers other callers.
			string cleanState = stateName.ToLower();

			// Normal, prod and any state containing fill hard-clear the CTA, which also forgets
			// the remembered CTA state.
			if( cleanState == Module.CTA_NORMAL ||
				cleanState == "prod" ||
				cleanState.Contains( "fill" ) ) // just so the manufacturer can see what a pretty fx we have
			{
				ClearCTAfx( false );

				if ( string.IsNullOrEmpty( mCTAStateString ) == false )
				{
					SetCTAfx( mCTAStateString );
				}
				mCTAStateString = string.Empty;
			}
			
			if( cleanState == Module.CTA_NO_ASTEROID.ToLower() )
			{
				SetCTAfx( Module.CTA_NO_ASTEROID );
			}
			
			// Any state containing unpowered shows the unpowered CTA, except on minefield modules.
			if( cleanState.Contains( Module.CTA_UNPOWERED.ToLower() ) &&
				IsTerminusMine() == false )
			{
				SetCTAfx( Module.CTA_UNPOWERED );
			}

			// Rads and Ore producers respect the setting, while any other produces value gets the
			// rads full CTA even with the setting off. The settings handler is removed and then
			// added, so at most one subscription exists.
			if( cleanState == "prodfull" )
			{
				bool showFullCTAs = true;
				// The initial true is replaced by whatever the lookup writes.
				Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>( Module.SHOW_MINER_FULL_CTAS, out showFullCTAs );

				Context thisType = this.Controller.CurrentContext.Get( "type" );
				string production = thisType.GetValueOrElse( "produces", string.Empty );

				switch( production )
				{
				case "Rads":
					if ( showFullCTAs == true )
					{
						SetCTAfx( Module.CTA_RADS_FULL );
					}
					break;
				case "Ore":
					if ( showFullCTAs == true )
					{
						SetCTAfx( Module.CTA_ORE_FULL );
					}
					break;
				default:
					this.SetCTAfx( Module.CTA_RADS_FULL );
					break;
				}

				Singleton<ClientSettingsManager>.Inst.OnValueChanged -= OnSettingsChanged;
				Singleton<ClientSettingsManager>.Inst.OnValueChanged += OnSettingsChanged;
			}

			// If the module is in build mode.
			if( CurrentVisualState == "building" )
			{
				// Runs after every branch above, so a building state wipes any CTA those branches
				// just set.
				ClearCTAfx( false ); // hard clear, because we're going to build, and then
				                     // we need to not be able to restore the "normal" state
				                     // since it could be outdated on rebuild.
			}

			// Stored lowercased; RestoreCTA feeds it back through EffectsCreateForState.
			mModuleCurrentState = cleanState;
		}

		public void EffectsCreateForState( string stateName, bool isRadar = false )
		{
			// CTA handling sees the lowercased label, but fx placements below are matched against
			// the label as given.
			ManageCTAEffectsForState( stateName.ToLower() );

			// Substring tests, so any label containing fullvfx, mine_warn or mine_explode sets the
			// matching flag.
			bool  isDoFxVfx = (stateName.IndexOf("fullvfx") >= 0);
			bool isMineWarning = stateName.IndexOf( "mine_warn" ) >= 0;
			bool isMineDamaging = stateName.IndexOf( "mine_explode" ) >= 0;

			// Permanently dispose of mine effects for terminus mines that will not respawn until they go into idle.
			if( stateName.IndexOf( "mine_dead" ) >= 0 )
			{
				EffectsDispose( false, true, true, true, true, false );
			}
			else
			{
				// Example: for mine_warn, plain and mine-damaging fx go while warning, radar,
				// full-vfx and selection fx stay; for a plain label such as idle, plain, warning
				// and damaging fx go. A radar call also removes earlier radar fx.
				EffectsDispose( false, isRadar, isDoFxVfx, !isMineWarning && !isMineDamaging && !isRadar, !isMineDamaging, false );
			}

			// Don't show effect if module is damaged
			if( mIsFirstRender && Health < 1.0f )
			{
				// The first state set on a damaged module creates no fx; later states do, because
				// the flag is cleared either way.
				mIsFirstRender = false;
				return;
			}

			mIsFirstRender = false;
			ModuleParams param = this.mModuleParams;
			if( ( param.FxPlacements != null ) &&
				( param.FxPlacements.Length > 0 ) )
			{
				FxManager fxMan = Singleton<Gfx>.Inst.FxManager;
				int fxCount = param.FxPlacements.Length;
				for( int i = 0; i < fxCount; ++i )
				{
					FxPlacementParams fxParam = param.FxPlacements[ i ];
					// Every placement whose ActionState equals the label exactly gets its own fx.
					if( fxParam.ActionState == stateName )
					{
						//Avoid doubling of looping fx in replays
						if( ( isDoFxVfx && mMineFxOn ) ||
							( isMineWarning && mMineWarningFxOn ) )
						{
							continue;
						}

						Vector2 locaPos = fxParam.Offset;
						uint fxInstanceId = fxMan.CreateFxObjectInternal( fxParam.Fx, locaPos.x, locaPos.y );
						if( fxInstanceId != 0 )
						{
							float aoeSize;
							// AoE placements scale intensity with reach: the radius plus
							// GetServerRadius, converted to iso length and divided by 50. A 2x2
							// module with an aoeRadius of 200 uses 300 server units.
							if( fxParam.UseAoESize && CurrentContext.TryGetValue( "type.aoeRadius", out aoeSize ) )
							{
								if( aoeSize > 0 )
								{
									aoeSize += GetServerRadius();
									float fxIntensity = mView.Iso.serverToIsoLength( 1, 0, aoeSize );
									float fxNormIntensity = 50f;
									FxObject newFx = fxMan.GetFxObjectInternalId( fxInstanceId );
									newFx.Intensity = fxIntensity / fxNormIntensity;
								}
							}

							bool isFullVfx = false;
							// Turning the full mine fx on turns the warning flag off and stops the
							// mine sound; the warning path does the reverse and plays the warning
							// sound.
							if( isDoFxVfx )
							{
								if( mMineFxOn == false )
								{
									mMineWarningFxOn = false;
									mMineFxOn = true;
								}
								else
								{
									return;
								}
								HandleOnMineStateChanged( 0 );
								isFullVfx = true;
							}
							bool isMineWarn = false;
							if( isMineWarning )
							{
								if( mMineWarningFxOn == false )
								{
									mMineWarningFxOn = true;
									mMineFxOn = false;
								}
								else
								{
									return;
								}
								isMineWarn = true;
								HandleOnMineStateChanged( 1 ); // set the fx to what it should be.
							}

							if( isMineDamaging )
							{
								HandleOnMineStateChanged( 2 );
							}

							// The placement offsets are stored and applied relative to the render
							// position each frame by RenderFX.
							mEffects.Add( new FxInstance( fxParam.Fx, fxInstanceId, locaPos.x, locaPos.y, isRadar, isFullVfx, isMineWarn, isMineDamaging, false ) );
						}
					} // if.
				} // for loop.
			}
		}

		// ICombatEntity implementation.
		public Vector2 GetServerPos()
		{
			// Server centre is the cell times 100 plus half the size, with the half-size axes
			// swapped when rotated. Example: a 2x3 module at (4,1) gives (500,250) unrotated and
			// (550,200) rotated.
			Vector2 center = GridSize * Module.SERVER_GRID_SIZE * 0.5f;
			if( mGridRot == 0 )
			{
				return ( this.GridPos * Module.SERVER_GRID_SIZE ) + center;
			}
			else
			{
				return ( this.GridPos * Module.SERVER_GRID_SIZE ) + new Vector2( center.y, center.x );
			}
		}

		public float GetServerRotation()
		{
			// Modules report zero rotation; rotation shows only through the swapped extents.
			return 0.0f;
		}

		public bool HasEscaped
		{
			get
			{
				// There is no escape for modules.
				return false;
			}
		}

		public bool IsDead
		{
			// Needs a combat controller.
			get { return CombatModuleControl.IsDead; }
		}

		public Vector3 GetWeaponSlotPosition( string slot, bool localSpace = true )
		{
			Vector3 pos = Vector3.zero;
			// World position is the absolute position plus the hotspot plus the dummy offset times
			// mVisualScale, with z from the display depth once loaded. Example: AbsPos (500,300),
			// hotspot (0,0), dummy (40,-20) and scale 1.5 give (560,270); an unknown slot gives
			// zero.
			if( mDummies != null && mDummies.TryGetValue( slot, out pos ) )
			{
				Vector2 absPos = this.AbsPos;
				pos.x = ( absPos.x + mHotSpot.x ) + ( pos.x * mVisualScale );
				pos.y = ( absPos.y + mHotSpot.y ) + ( pos.y * mVisualScale );
				if( mCurrentDisplay != null )
				{
					pos.z = mCurrentDisplay.Depth;
				}
			}
			return pos;
		}

		public bool IntersectEdge( float edge0x, float edge0y, float edge1x, float edge1y, out Vector2 intersect )
		{
			// Tests the edge against the module's box in server space, with corners rounded by a
			// radius of 50 and extents swapped when rotated.
			Vector2 center = GetServerPos();
			Vector2 fSize = GridSize;
			Vector2 sizeHalf;
			if( mGridRot == 0 )
			{
				sizeHalf = fSize * Module.SERVER_GRID_SIZE * 0.5f;
			}
			else
			{
				sizeHalf = new Vector2( fSize.y * Module.SERVER_GRID_SIZE * 0.5f, fSize.x * Module.SERVER_GRID_SIZE * 0.5f );
			}
			return IntersectUtils.LineRoudedAABBIntersect( edge0x, edge0y, edge1x - edge0x, edge1y - edge0y, center.x, center.y, sizeHalf.x, sizeHalf.y, 50.0f, out intersect );
		}

		public float ClosestToEdge( float edge0x, float edge0y, float edge1x, float edge1y )
		{
			// Returns where along the edge, as a fraction of its length, the module lies closest:
			// of the four inner corner centres of the rounded box, the one with the smallest
			// perpendicular distance to the edge line supplies the projection.
			float dirx = edge1x - edge0x;
			float diry = edge1y - edge0y;
			float len = (float)System.Math.Sqrt( dirx * dirx + diry * diry );
			// Edges shorter than 1 unit return 1.
			if ( len < 1 ) { // edge too short
				return 1;
			}
			dirx /= len;
			diry /= len;

			const float RADIUS = 50.0f;
			Vector2 center = GetServerPos();
			Vector2 fSize = GridSize;
			Vector2 sizeHalf;
			if( mGridRot == 0 )
			{
				sizeHalf = fSize * Module.SERVER_GRID_SIZE * 0.5f;
			}
			else
			{
				sizeHalf = new Vector2( fSize.y * Module.SERVER_GRID_SIZE * 0.5f, fSize.x * Module.SERVER_GRID_SIZE * 0.5f );
			}

			// The four inner corner centres of the rounded box are tested. The projection of
			// whichever corner lies closest to the edge line wins, each one being compared
			// against the running best.
			float px = center.x - ( sizeHalf.x - RADIUS );
			float py = center.y - ( sizeHalf.y - RADIUS );
			float area = Mathf.Abs( -diry * ( px - edge0x ) + dirx * ( py - edge0y ) );
			float p = dirx * ( px - edge0x ) + diry * ( py - edge0y );

			px = center.x + ( sizeHalf.x - RADIUS );
			py = center.y - ( sizeHalf.y - RADIUS );
			float narea = Mathf.Abs( -diry * ( px - edge0x ) + dirx * ( py - edge0y ) );
			if ( narea < area ) {
				area = narea;
				p = dirx * ( px - edge0x ) + diry * ( py - edge0y );
			}

			px = center.x + ( sizeHalf.x - RADIUS );
			py = center.y + ( sizeHalf.y - RADIUS );
			narea = Mathf.Abs( -diry * ( px - edge0x ) + dirx * ( py - edge0y ) );
			if( narea < area )
			{
				area = narea;
				p = dirx * ( px - edge0x ) + diry * ( py - edge0y );
			}

			px = center.x - ( sizeHalf.x - RADIUS );
			py = center.y + ( sizeHalf.y - RADIUS );
			narea = Mathf.Abs( -diry * ( px - edge0x ) + dirx * ( py - edge0y ) );
			if( narea < area )
			{
				area = narea;
				p = dirx * ( px - edge0x ) + diry * ( py - edge0y );
			}

			// Negative projections clamp to 0, but values above 1 are not clamped. Example: an
			// edge from (0,0) to (1000,0) and a 2x2 module centred at (500,300) have corners at y
			// 250 and 350; corner (450,250) wins and the result is 450/1000 = 0.45.
			if( p <= 0.0f )
			{
				return 0.0f;
			}
			return p / len;
		}

		public bool CheckInFireArc( FireArc arc, out Vector2 fireDirOut )
		{
			Vector2 center = GetServerPos();

			// calculate target's direction and corrrect it, if needed
			fireDirOut.x = center.x - arc.x;
			fireDirOut.y = center.y - arc.y;
			// Direction from the arc origin to the module centre, normalised; when the two points
			// are under 1 unit apart, the arc's own direction is used.
			float dist = Mathf.Sqrt( fireDirOut.x * fireDirOut.x + fireDirOut.y * fireDirOut.y );
			if( dist < 1.0f )
			{
				fireDirOut.x = arc.dirx;
				fireDirOut.y = arc.diry;
			}
			else
			{
				fireDirOut.x /= dist;
				fireDirOut.y /= dist;
			}

			// Quick rejection when farther than range plus owner radius plus sMaxRadius.
			if( dist > arc.maxRange + arc.ownerRadius + sMaxRadius )
			{
				return false;
			}

			// Outside the cone, the direction snaps to whichever arc edge has the larger cosine
			// with it, the nearer edge.
			float cosadir = fireDirOut.x * arc.dirx + fireDirOut.y * arc.diry;
			if( cosadir < arc.cosa )
			{
				float cosaleft = fireDirOut.x * arc.leftEdgeX + fireDirOut.y * arc.leftEdgeY;
				float cosaright = fireDirOut.x * arc.rightEdgeX + fireDirOut.y * arc.rightEdgeY;
				fireDirOut.x = cosaleft > cosaright ? arc.leftEdgeX : arc.rightEdgeX;
				fireDirOut.y = cosaleft > cosaright ? arc.leftEdgeY : arc.rightEdgeY;
				cosadir = fireDirOut.x * arc.dirx + fireDirOut.y * arc.diry;
			}

			// The probe is a segment along that direction from minRange to maxRange plus
			// ownerRadius, tested against the rounded box.
			float edge0x = arc.x + fireDirOut.x * arc.minRange;
			float edge0y = arc.y + fireDirOut.y * arc.minRange;
			float edge1x = arc.x + fireDirOut.x * ( arc.maxRange + arc.ownerRadius );
			float edge1y = arc.y + fireDirOut.y * ( arc.maxRange + arc.ownerRadius );
			Vector2 fSize = GridSize;
			Vector2 sizeHalf;
			if( mGridRot == 0 )
			{
				sizeHalf = fSize * Module.SERVER_GRID_SIZE * 0.5f;
			}
			else
			{
				sizeHalf = new Vector2( fSize.y * Module.SERVER_GRID_SIZE * 0.5f, fSize.x * Module.SERVER_GRID_SIZE * 0.5f );
			}

			return IntersectUtils.LineRoudedAABBIntersect( edge0x, edge0y, edge1x - edge0x, edge1y - edge0y, center.x, center.y, sizeHalf.x, sizeHalf.y, 50.0f );
		}

		public void GetBeamTargetLine( float x, float y, float len, Vector2 fireDir, FireArc arc, out Vector4 targetLine )
		{
			targetLine = Vector4.zero;
			Vector2 center = GetServerPos();
			Vector2 fSize = GridSize;
			Vector2 sizeHalf;
			if( mGridRot == 0 )
			{
				sizeHalf = fSize * Module.SERVER_GRID_SIZE * 0.5f;
			}
			else
			{
				sizeHalf = new Vector2( fSize.y * Module.SERVER_GRID_SIZE * 0.5f, fSize.x * Module.SERVER_GRID_SIZE * 0.5f );
			}

			// The beam line runs perpendicular to fireDir, has length len and is centred at (x,y).
			float dirx = -fireDir.y;
			float diry = fireDir.x;
			float edge0x = x - dirx * len * 0.5f;
			float edge0y = y - diry * len * 0.5f;

			Vector2 targetLineBound;
			// The bounds come back as parameters along the segment, and only a non-empty range
			// counts.
			bool intersect = IntersectUtils.LineRoudedAABBIntersect( edge0x, edge0y, dirx * len, diry * len, center.x, center.y, sizeHalf.x, sizeHalf.y, 50.0f, out targetLineBound );
			if( intersect && targetLineBound.x < targetLineBound.y )
			{
				// Clamps the range to [0,1] so the endpoints stay on the segment.
				if( targetLineBound.x < 0 )
				{
					targetLineBound.x = 0;
				}
				if( targetLineBound.y > 1 )
				{
					targetLineBound.y = 1;
				}
				targetLine.x = edge0x + dirx * len * targetLineBound.x;
				targetLine.y = edge0y + diry * len * targetLineBound.x;
				targetLine.z = edge0x + dirx * len * targetLineBound.y;
				targetLine.w = edge0y + diry * len * targetLineBound.y;

				// The box-clipped line is clipped again by the fire arc, with parameters now
				// relative to the shorter line.
				intersect = IntersectUtils.LineIntersectArc( targetLine.x, targetLine.y, targetLine.z - targetLine.x, targetLine.w - targetLine.y, arc, out targetLineBound );

				if( targetLineBound.x < 0 )
				{
					targetLineBound.x = 0;
				}
				if( targetLineBound.y > 1 )
				{
					targetLineBound.y = 1;
				}
				if( intersect && targetLineBound.x < targetLineBound.y )
				{
					dirx = targetLine.z - targetLine.x;
					diry = targetLine.w - targetLine.y;
					targetLine.z = targetLine.x + dirx * targetLineBound.y;
					targetLine.w = targetLine.y + diry * targetLineBound.y;
					targetLine.x = targetLine.x + dirx * targetLineBound.x;
					targetLine.y = targetLine.y + diry * targetLineBound.x;
					return;
				}
			}

			// No overlap with the box or the arc gives a zero-length line at (x,y).
			targetLine.x = x;
			targetLine.y = y;
			targetLine.z = x;
			targetLine.w = y;
		}
		
		/// <summary>
		/// Normal until a pickup; Dragging while the module is held and locked to the input
		/// manager.
		/// </summary>
		public enum STATE
		{
			Normal   = 0,
			Dragging = 1,
		};
		
		private STATE mInputState = STATE.Normal;
		public STATE InputState
		{
			get
			{
				return mInputState;
			}
			set
			{
				mInputState = value;
			}
		}
		
		public override void OnLockedUpdate()
		{
			// While the module is held and locked, each locked update drags once the pointer has
			// moved far enough to count as a drag.
			if( mInputState == STATE.Dragging && Singleton<InputManager>.Inst.IsValidDragDistance() )
			{
				ModuleDrag();
			}
		}

		public override bool OnInputChanged( int action )
		{
			// Only while a controller is current; combat controllers are checked before base
			// controllers.
			bool inputHandled = false;
			if( Singleton<RootView>.Inst.CurrentController != null )
			{
				if ( mController is CombatModuleController ) {
					inputHandled = CombatInput( action );
				}
				else if ( mController is ModuleController ) {
					inputHandled = BaseInput( action );
				}
			}
			return inputHandled;
		}
		
		public bool BaseInput( int action )
		{
			// Held: rotate, drag or drop. Not held: a drag on the selected module on tablets, an
			// explicit pickup, or a select.
			if (mInputState == STATE.Dragging) {
				if ( IsModuleRotate( action ) ) {
					return ModuleRotate();
				}
				else if ( IsModuleDrag( action ) ) {
					return ModuleDrag();
				}
				else if ( IsModuleDrop( action ) ) {
					return ModuleDrop();
				}
			} else {
				if ( IsSelectedModuleMove( action ) ) {
					return ModulePickup();
				}
				else if ( IsModulePickup( action ) ) {
					return ModulePickup();
				}
				else if ( IsModuleSelect( action ) ) {
					return ModuleSelect();
				}
			}
			return false;
		}

		public bool CombatInput( int action )
		{
			// Only enemy modules that are not minefield nodes react. The attack target is tested
			// first, and clear is tested before set primary, so a clear match wins.
			if ( IsPlayerOwned() == false && CombatModuleControl.IsMineFieldNode != true && CombatModuleControl.IsFriendlySide() == false ) {
				if ( IsSetAttackTarget( action ) ) {
					return SetAttackTarget();
				}
				
				if ( IsClearPrimaryTarget( action ) ) {
					return ClearPrimaryTarget();
				}
				else if ( IsSetPrimaryTarget( action ) ) {
					return SetPrimaryTarget();
				}
			}
			return false;
		}

		private bool IsSelectedModuleMove( int action )
		{
			// Tablet, input scheme 2, a drag action, and this module as the context menu's target:
			// a drag on the selected module picks it up.
			return ( Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform() &&
					 InputMap.CurrentSchemeIndex == 2 &&
					 IsModuleDrag( action ) &&
					 Singleton<RootView>.Inst.ContextMenu.IsCurrentContextTarget( Controller ) );
		}

		private bool IsModulePickup( int action )
		{
			return ( action == (int)InputManager.GameInputAction.PickUpModule || action == (int)InputManager.GameInputAction.PickUpModuleTouch );
		}
		
		public bool ModulePickup( bool rotated = false )
		{
			// Refused with no controller, view or main camera, while any repairing state is shown,
			// or when the view forbids moves.
			if( Controller == null ||
				mCurrentState == "repairing" ||
				mCurrentState == "repairing_minor" ||
				mCurrentState == "unpoweredrepairing" ||
				mCurrentState == "unpoweredrepairing_minor" ||
				mView == null ||
				mView.AllowModuleMove == false ||
				this.mSlotComponents == null ||
				Camera.main == null
			  )
			{
				return false;
			}
			if( ( Singleton<RootView>.Inst.ContextMenu != null ) )
			{
				Singleton<RootView>.Inst.ContextMenu.Hide();
			}
			
			Singleton<InputManager>.Inst.LastProcessedAction = "ModulePickup";
			
			// A second pickup while held reports the input as handled without repeating the setup.
			if( mFootprint != null || mInputState == STATE.Dragging )
			{
				Debug.Log( "already picked up" );
				return true;
			}

			oldWorldPoint = Camera.main.ScreenToWorldPoint( Singleton<InputManager>.Inst.AbsoluteCurrentPosition );
			Vector2 currentWorldPosV2 = new Vector2( oldWorldPoint.x, oldWorldPoint.y );
			
			// The footprint marks the candidate cells during the drag and decides legality on
			// drop.
			mFootprint = new Footprint();

			// Component visuals are hidden while held, and ModuleDrop reveals them.
			if( mSlotComponents.Count > 0 )
			{
				foreach( var pair in mSlotComponents )
				{
					ModuleComponent comp = pair.Value as ModuleComponent;
					if( comp != null && comp.CurrentDisplay != null )
					{
						comp.CurrentDisplay.Visible = false;
					}
				}
			}

			RefreshFootprint();
			if( mFootprint != null )
			{
				mFootprint.SetToGridPositionFromWorld( oldWorldPoint );
				mFootprint.AddToParent( this.Parent );
			}
			// Depth -0.11 maps to display depth 1.01 through the Depth setter.
			Depth = -0.11f;
			
			// Locking routes OnLockedUpdate to this module until ModuleDrop unlocks it.
			Singleton<InputManager>.Inst.SetLocked( this );
			
			// Moves the module so its grid centre lands at the pointer plus pickupOffset. Example:
			// centre (300,200) and pointer (320,260) move Pos by (20,10).
			Pos = Pos + ( currentWorldPosV2 - ModuleCenterPointFromGridPosition() + pickupOffset );
			mInputState = STATE.Dragging;
			IsMoving = true;
			
			UpdateMovingModuleCenterPointFromGridPositionCache();
			
			if ( mMiningArm != null ) {
				mMiningArm.Visible = false;
			}
			// With a progress bar the bar hides; otherwise the CTA fx is soft-cleared, keeping its
			// state for RestoreCTA on drop.
			if ( mModuleProgressUI != null ) {
				mModuleProgressUI.Visible = false;
			}
			else {
				ClearCTAfx( true );
			}

			if( mView != null && mView.IsDisposed == false )
			{
				mView.SelectedEntity = null;
				mView.RefreshPowerLines();
				mView.SetGridBoundsVisible( true );
				mView.SetModuleCombatUIVisible( true );
			}
			
			// A plain pickup plays the pickup sound and marks the orientation as original. A
			// rotated pickup flips that mark, and when a revert is under way it drops at once.
			if( rotated == false )
			{
				if( mSoundInitParams_Pickup == null )
				{
					mSoundInitParams_Pickup = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uimodulemove" );
				}
				PlaySoundWithPosition( mSoundInitParams_Pickup );

				if( ( Controller is BaseGridPositionableController ) )
				{
					BaseGridPositionableController baseController = Controller as BaseGridPositionableController;
					if( baseController != null )
					{
						baseController.IsInOriginalOrientation = true;
					}
				}
			}
			else if( Controller is BaseGridPositionableController )
			{
				BaseGridPositionableController baseController = Controller as BaseGridPositionableController;
				if( baseController != null )
				{
					baseController.IsInOriginalOrientation = !baseController.IsInOriginalOrientation;
					if( baseController.IsRevertingLocation )
					{
						ModuleDrop();
						mView.RefreshPowerLines();
					}
				}
			}

			if( OnModulePickup != null )
			{
				OnModulePickup();
			}
			return true;
		}

		private bool IsModuleDrag( int action )
		{
			return action == (int)InputManager.GameInputAction.DragModule;
		}

		private bool ModuleDrag()
		{
			Singleton<InputManager>.Inst.LastProcessedAction = "ModuleDrag";
			if( CurrentDisplay != null )
			{
				CurrentDisplay.ForceRefresh = true;
			}
			
			KeepHeldModuleOnScreen();
			var worldPoint = Camera.main.ScreenToWorldPoint( Singleton<InputManager>.Inst.AbsoluteCurrentPosition );
			
			// The two negations make the step the current minus the previous world point. Example:
			// previous (100,50) and current (130,40) move Pos by (30,-10).
			Vector2 newPos = new Vector2( oldWorldPoint.x - worldPoint.x, oldWorldPoint.y - worldPoint.y );
			newPos.x = -newPos.x;
			newPos.y = -newPos.y;
			
			Pos = ( Pos + newPos );
			UpdateMovingModuleCenterPointFromGridPositionCache();

			if ( mCombatUI != null ) {
				mCombatUI.OnUpdate( 0 );
			}

			if( mFootprint != null )
			{
				// Attempt to set the footprint location based on the current position
				if( mFootprint.SetToGridPositionFromWorld( new Vector2( worldPoint.x, worldPoint.y ) ) )
				{
					// Play a click
					if( mSoundInitParams_GridSnap == null )
					{
						mSoundInitParams_GridSnap = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uimodulemovesnap" );
					}
					PlaySoundWithPosition( mSoundInitParams_GridSnap );
				}
			}

			// Kept for the next step's difference.
			oldWorldPoint = worldPoint;
			
			return true;
		}

		private bool IsModuleDrop( int action )
		{
			return action == (int)InputManager.GameInputAction.DropModule;
		}
		
		private bool ModuleDrop()
		{
			Singleton<InputManager>.Inst.LastProcessedAction = "ModuleDrop";
			// Back to the resting depth, display depth 0.9.
			Depth = 0;

			// reveal module's components
			if( mSlotComponents.Count > 0 )
			{
				foreach( var pair in mSlotComponents )
				{
					ModuleComponent comp = pair.Value as ModuleComponent;
					if( comp != null && comp.CurrentDisplay != null )
					{
						comp.CurrentDisplay.Visible = true;
					}
				}
			}

			if( CurrentDisplay != null )
			{
				CurrentDisplay.ForceRefresh = false;
			}
			
			// If the footprint is still around!
			if( mFootprint != null )
			{
				mFootprint.Visible = false;
				// On a legal cell the controller takes the footprint cell and the module is
				// reinserted into the layer for draw order.
				if( mFootprint.Legal && mView != null )
				{
					Vector2 oldPos = GridPosController.GridPos;
					GridPosController.GridPos = mFootprint.GridPos;
					mView.ModuleEntityLayer.ReInsertChild( this, mView.CompareBuildingDrawOrder );

					BaseGridPositionableController moduleBaseController = Controller as BaseGridPositionableController;
					bool isReverting = moduleBaseController != null && moduleBaseController.IsRevertingLocation == true;

					// A move goes to the server when the controller's previous cell differs from
					// GridPos or the orientation is not the original, and no revert is under way;
					// otherwise the previous cell is written back and the revert flag cleared.
					// Dropping on the same cell in the original orientation sends nothing.
					if( ( ( oldPos - this.GridPos ).sqrMagnitude > Mathf.Epsilon || moduleBaseController.IsInOriginalOrientation == false ) && isReverting == false )
					{
						// The server move takes integer cell coordinates and the grid rotation.
						Singleton<RootView>.Inst.BaseComms.Move( mController.Id, ( int )GridPos.x, ( int )GridPos.y, mGridRot );
						mView.OnModulePositioned( this );
					}
					else
					{
						if( mMiningArm != null )
						{
							mMiningArm.Visible = true;
						}

						if( moduleBaseController != null )
						{
							moduleBaseController.IsRevertingLocation = false;
						}
						GridPosController.GridPos = oldPos;
					}
					mView.RefreshPowerLines();
					
					if( mSoundInitParams_PutDown == null )
					{
						mSoundInitParams_PutDown = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uimodulemovecomplete" );
					}
					PlaySoundWithPosition( mSoundInitParams_PutDown );
				}
				else
				{
					// Return to original location
					ReturnToOriginalPosition();
					
					// An illegal cell sends the module back and plays a warning sound.
					if( mSoundInitParams_InvalidPosition == null )
					{
						mSoundInitParams_InvalidPosition = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uiwarning" );
					}
					PlaySoundWithPosition( mSoundInitParams_InvalidPosition );
				}
				
				if( mFootprint != null )
				{
					mFootprint.Dispose();
				}
				mFootprint = null;
			}
			else
			{
				// Return to original location
				ReturnToOriginalPosition();
			}
			
			if( mView != null )
			{
				mView.SetGridBoundsVisible( false );
				mView.SetModuleCombatUIVisible( false );
			}
			
			// Refreshes the moving centre and marks the health bar position dirty.
			UpdateMovingModuleCenterPointFromGridPositionCache();
			
			// Releases the lock taken in ModulePickup, which ends the OnLockedUpdate drags.
			Singleton<InputManager>.Inst.UnlockMe( this );
			
			mInputState = STATE.Normal;
			IsMoving = false;

			if( OnModuleDrop != null )
			{
				OnModuleDrop();
			}

			// The progress bar reappears; without one, the CTA is restored.
			if ( mModuleProgressUI != null ) {
				mModuleProgressUI.Visible = true;
			}
			else {
				RestoreCTA();
			}
			if( Controller != null)
				Controller.TriggerContextMenuStateChange();

			return true;
		}

		/// <summary>
		/// Returns a module to the last grid position it lived on.
		/// </summary>
		private void ReturnToOriginalPosition()
		{
			// Writes the visual's GridPos back to the controller. A module not in its original
			// orientation is flagged as reverting and rotated back.
			GridPosController.GridPos = this.GridPos;
			if( mMiningArm != null )
			{
				mMiningArm.Visible = true;
			}

			if( ( Controller is BaseGridPositionableController ) )
			{
				var baseController = Controller as BaseGridPositionableController;
				if( baseController.IsInOriginalOrientation == false )
				{
					baseController.IsRevertingLocation = true;
					ModuleRotate();
				}
				else
				{
					baseController.IsRevertingLocation = false;
				}
			}

			if( mView != null )
			{
				mView.RefreshPowerLines();
			}
		}

		private bool IsModuleSelect( int action )
		{
			// A select counts only if the input was not dragged.
			return action == (int)InputManager.GameInputAction.Select && Singleton<InputManager>.Inst.HasBeenDragged() == false;
		}

		public bool ModuleSelect()
		{
			Singleton<InputManager>.Inst.LastProcessedAction = "ModuleSelect";
			// Returns true whether or not the view allowed selection.
			if( mView != null && mView.AllowModuleSelect )
			{
				if( mView is BaseView )
				{
					( mView as BaseView ).SetContextMenuTarget( this );
				}
				
				if( mSoundInitParams_Select == null )
				{
					mSoundInitParams_Select = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uiselectmodule", this );
				}
				PlaySoundWithPosition( mSoundInitParams_Select );
			}
			return true;
		}
		
		private bool IsModuleRotate( int action )
		{
			return action == (int)InputManager.GameInputAction.RotateModuleLeft || action == (int)InputManager.GameInputAction.RotateModuleRight;
		}

		private bool ModuleRotate()
		{
			Singleton<InputManager>.Inst.LastProcessedAction = "ModuleRotate";

			// Both branches ask the base view to rotate; only a rotation that is not part of a
			// revert plays the sound.
			if( mView != null && ( mView is BaseView ) )
			{
				BaseGridPositionableController moduleBaseController = null;
				if( Controller is BaseGridPositionableController )
				{
					moduleBaseController = Controller as BaseGridPositionableController;
				}

				if( moduleBaseController == null || moduleBaseController.IsRevertingLocation == false )
				{
					( mView as BaseView ).OnRotateModule( this.GridPosController, this );

					if( mSoundInitParams_Rotate == null )
					{
						mSoundInitParams_Rotate = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uimodulemoverotate" );
					}
					PlaySoundWithPosition( mSoundInitParams_Rotate );
				}
				else
				{
					( mView as BaseView ).OnRotateModule( this.GridPosController, this );
				}
			}

			return true;
		}
		
		/// <summary>
		/// Action 24 or 25 sets the attack target and IsSetPrimaryTarget uses the other one, with
		/// mSwapTargetcontrols deciding which; a dragged input never matches.
		/// </summary>
		private bool IsSetAttackTarget( int action )
		{
			// Make sure hasn't been dragged.
			if( Singleton<InputManager>.Inst.HasBeenDragged() )
			{
				return false;
			}
			
			// determine to set enemy as attack target.
			if( !mSwapTargetcontrols )
			{
				return (action == 24);
			}
			return (action == 25);
		}

		public bool SetAttackTarget()
		{
			Singleton<InputManager>.Inst.LastProcessedAction = "SetAttackTarget:Module";
			CombatView view = mView as CombatView;
			if( view != null )
			{
				// Sends the selected ships at this module by its server id.
				view.SelectedShipsAttackTarget( ServerIdInt, this );
			}
			
			return true;
		}
		
		private bool IsSetPrimaryTarget( int action )
		{
			// Make sure hasn't been dragged.
			if( Singleton<InputManager>.Inst.HasBeenDragged() )
			{
				return false;
			}
			
			// determine to set enemy as attack target.
			if( !mSwapTargetcontrols )
			{
				return ( action == 25 );
			}
			return ( action == 24 );
		}

		public bool SetPrimaryTarget()
		{
			Singleton<InputManager>.Inst.LastProcessedAction = "SetPrimaryTarget:Module";
			CombatView view = mView as CombatView;
			if( view != null )
			{
				view.SelectedShipsSetPrimaryTarget( ServerIdInt );
			}
			
			return true;
		}

		private bool IsClearPrimaryTarget( int action )
		{
			CombatView view = Singleton<RootView>.Inst.CurrentView as CombatView;
			if( view == null )
			{
				return false;
			}
			// Clearing needs the view to allow it, this module to be targeted, action 26, and
			// every selected ship already targeting this module.
			if ( view.ClearPrimaryTagetDisabled == false && IsBeingTargeted && action == 26 ) // clear as primary target
			{
				return GetCombatView().AllSelectedShipsTargetingEnemy( ServerIdInt );
			}
			return false;
		}
		
		public bool ClearPrimaryTarget()
		{
			Singleton<InputManager>.Inst.LastProcessedAction = "ClearPrimaryTarget:Ship";
			CombatView view = ( CombatView )Singleton<RootView>.Inst.CurrentView;
			if( view != null )
			{
				// -1 clears the selected ships' primary target.
				view.SelectedShipsSetPrimaryTarget( -1 );
			}
			
			return true;
		}
		
		private void RefreshFootprint()
		{
			// Links the footprint to this module, the view, the iso helper and the grid size; it
			// does nothing without a view.
			if( mView != null )
			{
				mFootprint.Module = this;
				mFootprint.GameView = mView;
				mFootprint.Iso = mView.Iso;
				mFootprint.BuildingSize = GridSize;
			}
		}
		
		public void KeepHeldModuleOnScreen()
		{
			// Pushes the camera when the pointer enters the screen-edge margin, by three times the
			// overshoot. Example: a margin of 50 and pointer x 20 give moveVec.x 90, negated to
			// -90 before the lerp.
			if( mView != null && mView.AllowModuleDragMoveCamera )
			{
				Vector2 moveVec = new Vector2( 0, 0 );
				Vector2 currentMousePos = Singleton<InputManager>.Inst.AbsoluteCurrentPosition;
				
				if( currentMousePos.x < mView.ScreenBounds.x )
				{
					moveVec.x += ( mView.ScreenBounds.x - currentMousePos.x ) * 3;
				}

				if( currentMousePos.x > Screen.width - mView.ScreenBounds.x )
				{
					moveVec.x += ( ( Screen.width - mView.ScreenBounds.x ) - currentMousePos.x ) * 3;
				}

				if( currentMousePos.y < mView.ScreenBounds.y )
				{
					moveVec.y -= ( mView.ScreenBounds.y - currentMousePos.y ) * 3;
				}

				if( currentMousePos.y > Screen.height - mView.ScreenBounds.y )
				{
					moveVec.y -= ( ( Screen.height - mView.ScreenBounds.y ) - currentMousePos.y ) * 3;
				}

				if( moveVec.x != 0 || moveVec.y != 0 )
				{
					moveVec.x = -moveVec.x;
					mView.ScrollCamera.LerpToOffset( moveVec, 0.5f );
				}
			}
		}
		
		public Vector2 MovingModuleCenterPointFromGridPosition()
		{
			return mMovingModuleCenterPointFromGridPositionCache;
		}
		
		public Vector2 ModuleCenterPointFromGridPosition()
		{
			return mModuleCenterPointFromGridPositionCache;
		}
		
		public void UpdateMovingModuleCenterPointFromGridPositionCache()
		{
			mPosDirty = true;
			if( mView != null )
			{
				// The moving centre is Pos plus the iso offset for the grid size, so it follows
				// the dragged visual.
				mMovingModuleCenterPointFromGridPositionCache = Pos + mView.Iso.getIsoOffsetFromSize( GridSize );
			}
		}
		
		public void UpdateModuleCenterPointFromGridPositionCache()
		{
			mPosDirty = true;
			// Grid centre of a multi-cell module is GridPos plus half of each extra cell; a 2x2
			// module at (3,4) uses cell (3.5,4.5).
			Vector2 cartGridPos = GridPos;
			cartGridPos.x += ( GridSize.x - 1f ) * 0.5f;
			cartGridPos.y += ( GridSize.y - 1f ) * 0.5f;
			mModuleCenterPointFromGridPositionCache = mView.Iso.cartGridToIsoCellCenter( cartGridPos, 1f, 1f );
		}
		
		public override void UpdatePos()
		{
			// Both centre caches are refreshed after every position update, so their readers do
			// not recompute them.
			base.UpdatePos();
			UpdateMovingModuleCenterPointFromGridPositionCache();
			UpdateModuleCenterPointFromGridPositionCache();
		}

		private void OnDeath( bool isInit = false )
		{
			// Sets NoEvents on the dead module, then swaps in the destroyed radar icon during
			// desktop combat.
			SetOption( Lib.Engine.Entity.Entity.Option.NoEvents );

			if( Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform() )
			{
				CombatView view = Singleton<RootView>.Inst.CurrentView as CombatView;
				if( view != null )
				{
					SetRadarIcon();
				}
			}

			// No explosion sound during Init or within a second of it.
			if( Time.time - mTimeInst > 1.0f && isInit == false )
			{
				PlaySoundWithPosition( Singleton<AudioEngine>.Inst.GetSoundFromBankName( "moduleexplosion", this ) );
			}

			// Slot components rebind their displays.
			foreach( Lib.Engine.Entity.Entity entity in mSlotComponents.Values )
			{
				entity.UpdateBindsAndDisplay();
			}

			// Pips and status fx are removed for the dead module.
			if( mPipRenderer != null )
			{
				mPipRenderer.DeletePipEffect();
			}

			if( mStatusEffects != null )
			{
				mStatusEffects.EffectsDispose();
			}
		}

		private void OnDamaged()
		{
			// The damage sound is suppressed during the first second after Init.
			if( Time.time - mTimeInst > 1.0f )
			{
				PlaySoundWithPosition( Singleton<AudioEngine>.Inst.GetSoundFromBankName( "moduledamaged", this ) );
			}
		}

		public void OnMessageFromController( ObjectController.MessageForView message, ObjectController obj )
		{
			// Dispatches controller messages; a warmup also triggers the beam warmup fx at the
			// module position.
			if( message == ObjectController.MessageForView.WeaponFire )
			{
				PlayWeaponFire( obj as CombatComponentController );
			}
			else if( message == ObjectController.MessageForView.WeaponWarmup )
			{
				if( mBeamWeapons != null )
				{
					mBeamWeapons.TriggerWarmpUpFx( this.Pos.x, this.Pos.y );
				}
				PlayWeaponWarmup( obj as CombatComponentController );
			}
			else if( message == ObjectController.MessageForView.WeaponAfter )
			{
				PlayAfterWeaponWarmup( obj as CombatComponentController );
			}
			else if( message == ObjectController.MessageForView.OnDeath )
			{
				OnDeath();
			}
			else if ( message == ObjectController.MessageForView.OnDamaged )
			{
				OnDamaged();
			}
		}

		private void PlaySoundWithPosition( SoundInitParams sip )
		{
			// The shared params are moved to the module's current position before each play.
			sip.SetPos( MathUtils.ToVector3( this.Pos ) );
			Singleton<AudioEngine>.Inst.Play( sip );
		}

		/// <summary>
		/// Scratch entry reused by the warmup methods. BaseComponentAudio is a struct, so storing
		/// it in a dictionary stores a copy that later changes to this field do not touch.
		/// </summary>
		private BaseComponentAudio sca;

		private struct BaseComponentAudio
		{
			public  SoundInitParams Sip;
			public float LastTimePlayed;
		}

		/// <summary>
		/// Caches by sound category: before holds warmup sounds, after holds sounds for components
		/// with no delay before fire.
		/// </summary>
		private Dictionary<string, BaseComponentAudio> mBaseComponentAudio_WeaponWarmupBefore = new Dictionary<string, BaseComponentAudio>();
		private Dictionary<string, BaseComponentAudio> mBaseComponentAudio_WeaponWarmupAfter = new Dictionary<string, BaseComponentAudio>();

		private SoundInitParams mSoundInitParams_Fire;
		/// <summary>
		/// Firing fades the current warmup sound. The fire sound params are fetched once, with the
		/// first component that fires, and reused for later shots.
		/// </summary>
		public  void PlayWeaponFire( CombatComponentController component )
		{
			// Stop the weapoons' sound, if it had one.
			StopWarmupSound();

			// Play it's fire sound, if it has one.
			if( component != null )
			{
				if( mSoundInitParams_Fire == null )
				{
					mSoundInitParams_Fire = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "weaponfire", component );
				}
				PlaySoundWithPosition( mSoundInitParams_Fire );
			}
		}

		private SoundInitParams mSoundInitParams_Warmup;
		public  void PlayWeaponWarmup( CombatComponentController component )
		{
			if( component != null )
			{
				string pid = component.SoundLookupCategory();
				// A category seen before replays its cached entry and returns.
				if ( mBaseComponentAudio_WeaponWarmupBefore.ContainsKey(pid) ) {
					PlayComponentSoundInternal( mBaseComponentAudio_WeaponWarmupBefore[ pid ] );
					return;
				}

				// The first warmup for a category builds beam or weapon warmup params, hooks them
				// to track the playing sound, then stores and plays them; invalid params end the
				// call.
				if( sca.Sip == null || !sca.Sip.IsValid )
				{
					component.FirstPlay = true;
					bool isBeamWeapon = component.SoundLookupCategory().Contains( "beam" );

					if( isBeamWeapon == true )
					{
						sca.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "beamwarmup", component );
					}
					else
					{
						sca.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "weaponwarmup", component );
					}

					if( sca.Sip.IsValid == false )
					{
						return;
					}

					sca.Sip.OnPlay.Add( OnWarmupSoundPlayed );
					sca.Sip.OnDispose.Add( OnWarmupSoundPlayed );
					mBaseComponentAudio_WeaponWarmupBefore[ pid ] = sca;
				}

				if ( sca.Sip.IsValid )
				{
					sca.LastTimePlayed = Time.time;

					if( mBaseComponentAudio_WeaponWarmupBefore.ContainsKey( pid ) )
					{
						PlayComponentSoundInternal( mBaseComponentAudio_WeaponWarmupBefore[ pid ] );
					}

					// On the component's first play the entry is rebuilt with fresh params that
					// carry its delay and stored again, so later calls take the cached path.
					if( component.FirstPlay )
					{
						component.FirstPlay = false;
						bool isBeamWeapon = component.SoundLookupCategory().Contains( "beam" );

						if( isBeamWeapon == true )
						{
							sca.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "beamwarmup", component );

							string delay;
							string componentType = string.Empty;
							if( component.CurrentContext.TryGetValue( "type", out componentType ) &&
								CurrentContext.TryGetValue( "/objects." + componentType + ".delayBeforeFire", out delay ) )
							{
								// The context delay is in seconds and becomes milliseconds, so 0.5
								// gives 500.
								sca.Sip.DelayIncrease = ( int )( float.Parse( delay, System.Globalization.CultureInfo.InvariantCulture ) * 1000 );
							}
						}
						else
						{
							sca.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "weaponwarmup", component );
							sca.Sip.DelayIncrease = SetupWarmupDelay( sca.Sip, component );
						}

						sca.Sip.OnPlay.Add( OnWarmupSoundPlayed );
						sca.Sip.OnDispose.Add( OnWarmupSoundPlayed );
					}

					mBaseComponentAudio_WeaponWarmupBefore[ pid ] = sca;
				}
			}
		}

		public void PlayAfterWeaponWarmup( CombatComponentController component )
		{
			if ( component != null ) {
				string pid = component.SoundLookupCategory();
				// A cached category replays and returns; otherwise only components with no delay
				// before fire get an entry.
				if ( mBaseComponentAudio_WeaponWarmupAfter.ContainsKey( pid ) ) {
					PlayComponentSoundInternal( mBaseComponentAudio_WeaponWarmupAfter[pid] );
					return;
				}
				else if ( isNoDelayBeforeFire( component ) ) {				
					sca.Sip = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "weaponwarmup", component );
					if ( sca.Sip.IsValid == false ) {
						return;
					}
					
					sca.Sip.OnPlay.Add( OnWarmupSoundPlayed );
					sca.Sip.OnDispose.Add( OnWarmupSoundDisposed );
					sca.Sip.DelayIncrease = SetupWarmupDelay( sca.Sip, component );

					mBaseComponentAudio_WeaponWarmupAfter[pid] = sca;
					if ( mBaseComponentAudio_WeaponWarmupAfter.ContainsKey( pid ) ) {
						PlayComponentSoundInternal( mBaseComponentAudio_WeaponWarmupAfter[ pid ] );
					}
				}
			}
		}

		private void PlayComponentSoundInternal( BaseComponentAudio sca )
		{
			// Skips invalid params and replays within a millisecond of the entry's LastTimePlayed.
			// The parameter shadows the field, and as a struct copy its timestamp update stays
			// local.
			if( Time.time - sca.LastTimePlayed < 0.001f ||
				!sca.Sip.IsValid )
			{
				return;
			}

			sca.Sip.SetPos( MathUtils.ToVector3( this.Pos ) );
			Singleton<AudioEngine>.Inst.Play( sca.Sip );
			sca.LastTimePlayed = Time.time;
		}

		/// <summary>
		/// The warmup sound currently playing; a newly played one fades it out.
		/// </summary>
		private SoundObject mWarmupSound;

		private void OnWarmupSoundDisposed( SoundObject so )
		{
			if( mWarmupSound == so )
			{
				mWarmupSound = null;
			}
		}

		private void OnWarmupSoundPlayed( SoundObject so )
		{
			// Fades the previous sound and tracks the new one; passing null fades and forgets the
			// current one.
			if( mWarmupSound != null )
			{
				mWarmupSound.FadeOut();
			}
			mWarmupSound = so;
		}

		public void StopWarmupSound()
		{
			OnWarmupSoundPlayed( null );
		}

		/// <summary>
		/// Delay in milliseconds from the root context: delayBeforeFire, or delayAfterFire when
		/// that is missing or "0". The seconds are truncated to a whole number before scaling, so
		/// 1.5 gives 1000 and 0.5 gives 0; a component without a type gives 0.
		/// </summary>
		private int SetupWarmupDelay( SoundInitParams sip, CombatComponentController component )
		{
			string componentType;
			if( component.CurrentContext.TryGetValue( "type", out componentType ) )
			{
				string delay;
				if( !Context.Root.TryGetValue( "objects." + componentType + ".delayBeforeFire", out delay ) ||
					( delay == "0" ) )
				{
					Context.Root.TryGetValue( "objects." + componentType + ".delayAfterFire", out delay );
				}

				float fdelay = float.Parse( delay, System.Globalization.CultureInfo.InvariantCulture );
				int delayint = ( ( int )( fdelay ) ) * 1000;

				return delayint;
			}
			return 0;
		}

		/// <summary>
		/// True when the component's delayBeforeFire is missing or exactly "0"; false when the
		/// component has no type.
		/// </summary>
		private bool isNoDelayBeforeFire( CombatComponentController component )
		{
			string componentType;
			if( component.CurrentContext.TryGetValue( "type", out componentType ) )
			{
				string delay;
				if( !Context.Root.TryGetValue( "objects." + componentType + ".delayBeforeFire", out delay ) ||
					( delay == "0" ) )
				{
					return true;
				}
			}
			return false;
		}


		private SoundInitParams mMineWarning;
		private SoundInitParams mMineExplode;
		/// <summary>
		/// State 0 stops the mine sound, 1 plays the warning and 2 the damage sound; each sound is
		/// created once, positioned when created and reused.
		/// </summary>
		public void HandleOnMineStateChanged( int state )
		{
			if ( state == 0 )
			{
				StopMineSound();
			}
			else if( state == 1 )
			{
				if( mMineWarning == null )
				{
					mMineWarning = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "minewarning", this );
					mMineWarning.SetPos( MathUtils.ToVector3( this.Pos ) );
					mMineWarning.OnPlay.Add( OnMineSoundPlayed );
					mMineWarning.OnDispose.Add( OnMineSoundPlayed );
				}
				Singleton<AudioEngine>.Inst.Play( mMineWarning );
			}
			else if( state == 2 )
			{
				if ( mMineExplode == null )
				{
					mMineExplode = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "minedamage", this );
					mMineExplode.SetPos( MathUtils.ToVector3( this.Pos ) );
					mMineExplode.OnPlay.Add( OnMineSoundPlayed );
					mMineExplode.OnDispose.Add( OnMineSoundPlayed );
				}
				Singleton<AudioEngine>.Inst.Play( mMineExplode );
			}
		}

		private void OnMineSoundDisposed( SoundObject so )
		{
			mMineSound = null;
		}

		/// <summary>
		/// Fades the previous mine sound and tracks the newly playing one; both mine sounds also
		/// report disposal here.
		/// </summary>
		private void OnMineSoundPlayed( SoundObject so )
		{
			if( mMineSound != null )
			{
				mMineSound.FadeOut();
			}

			mMineSound = so;
		}

		private void StopMineSound()
		{
			if( mMineSound != null )
			{
				mMineSound.FadeOut();
			}
			mMineSound = null;
		}

		private SoundObject mMineSound;

		public CombatView GetCombatView()
		{
			return Singleton<RootView>.Inst.CurrentView as CombatView;
		}

		private string GetAudioPropertyName()
		{
			// Friendly name from the context, or empty when it is missing.
			if( CurrentContext != null )
			{
				string name = null;
				if( CurrentContext.TryGetValue( "type.friendlyName", out name ) )
				{
					return name;
				}
			}

			return string.Empty;
		}

		public override bool HasAudioProperty( string key, string value )
		{
			// Only the name key is answered here, by comparing the friendly name; other keys go to
			// the base class.
			switch( key )
			{
			case "name":
				string desc;
				return CurrentContext != null && CurrentContext.TryGetValue( "type.friendlyName", out desc ) && desc == value;
			}
			return base.HasAudioProperty( key, value );
		}

		private void OnProgressState( bool value )
		{
			// The controller's progress flag creates or removes the bar.
			if( value == true )
			{
				CreateProgressBar();
			}
			else
			{
				RemoveProcessBar();
			}
		}

		private void CreateProgressBar()
		{
			// Created once; its label is hidden for repairs, and UpdateCTAVisibility clears the
			// CTA while the bar shows.
			if( mModuleProgressUI == null )
			{
				mModuleProgressUI = new ModuleProgressUI();
				mModuleProgressUI.Init( this );
				var myController = ModuleControl as ModuleController;
				mModuleProgressUI.ShowLabel = ( myController.ActivityType != "repair" );
				mModuleProgressUI.Visible = true;

				UpdateCTAVisibility();
			}
		}

		private void RemoveProcessBar()
		{
			// Removing the bar lets UpdateCTAVisibility bring back the remembered CTA.
			if( mModuleProgressUI != null )
			{
				mModuleProgressUI.Dispose();
				mModuleProgressUI = null;

				UpdateCTAVisibility();
			}
		}

		public void OnTutorialBreadcrumbIconDisplayActive( bool active )
		{
			// The module controller re-runs its queued change after the breadcrumb state flips.
			IsTutorialBreadcrumbIconActive = active;

			if( ModuleControl != null )
			{
				( ModuleControl as ModuleController ).TriggerQueuedModuleChange();
			}
		}

		public void OnTutorialDispose()
		{
			// hard clear on the CTA
			ClearCTAfx( false );
			IsTutorialBreadcrumbIconActive = false;

			if( ModuleControl != null )
			{
				( ModuleControl as ModuleController ).TriggerQueuedModuleChange();
			}
		}

		/// <summary>
		/// Gets the CTA world FX target pos (center top).
		/// </summary>
		/// <returns>The CTAF x target pos.</returns>
		public Vector2 GetCTAFxTargetPos()
		{
			// Find the effect's position, in the worldspace.
			Vector2 pos;
			// The CTA anchor is 115 above the grid centre, using the moving centre while dragged.
			// A 2x2 module instead sits 135 plus 20 per level above the resting centre, so level 3
			// gives 195.
			if( IsMoving == true )
			{
				pos = MovingModuleCenterPointFromGridPosition();
			}
			else
			{
				pos = ModuleCenterPointFromGridPosition();
			}

			float posX = pos.x;
			float posY = pos.y - 115;
			if( this.GridSize.x == 2 )
			{
				if( this.GridSize.y == 2 )
				{
					float cornerY = 135 + this.Controller.CurrentContext.GetValueOrElse( "type.level", 1 ) * 20;
					posY = ModuleCenterPointFromGridPosition().y - cornerY; //Corner = -135 + 20 * level
				}
			}

			Vector2 newpos = new Vector2( posX, posY );

			return newpos;
		}

		/// <summary>
		/// Creates the visual FX for the given CTA.
		/// </summary>
		public void SetCTAfx( string effect, bool isQueueCTA = false )
		{
			// No CTA while disposed, held or without an FxManager, during a base combat, for
			// modules not owned by the player, or below full health.
			if( IsDisposed == true ||
				mIsMoving == true ||
				Singleton<Gfx>.Inst.FxManager == null) // avoid activity start
			{
				return;
			}

			// Avoid CTAs if the OM is active.
			if (Singleton<RootView>.Inst.BaseInCombat == true || IsPlayerOwned() == false || Health < 1 )
			{
				return;
			}

			if( string.IsNullOrEmpty( effect ) == true )
			{
				log.Warn( "Attempted to set effect to an empty string. Ignoring visual change." );
				return;
			}

			// Before the display exists, the request is parked for OnDisplayLoad.
			if( mIsDisplayLoaded == false )
			{
				//Note: Goes here if the display has not loaded yet, so we access the loaded display frames to find the duration of the animation
				mCTAOnDisplayLoaded = effect;
				return;
			}

			// Hard clear first; a matching icon below records the state again unless the CTA is
			// queued.
			ClearCTAfx( false );
			
			DebugUtils.Assert( ( this.Controller != null && this.Controller.IsDisposed == false && this.Controller.CurrentContext != null ), "Attempting to set a CTA on a module which either has a null controller, null context or the controller is disposed" );

			if ( Controller == null || Controller.IsDisposed || Controller.CurrentContext == null ) {
				return;
			}

			ModuleStatusFxParams fxParam = ModuleStatusIconEffects;
			if( fxParam == null )
			{
				log.Error( "Module params do not contain ModuleStatusFxParams for module with ID = ", Id );
				return;
			}

			string fxName = string.Empty;
			// The last icon whose state matches exactly wins; with no match a warning is logged
			// and nothing shows.
			for( int i = 0; i < fxParam.Icons.Count; i++ )
			{
				if( fxParam.Icons[ i ].State == effect )
				{
					if ( !isQueueCTA )
					{
						this.mCTAStateString = effect;
					}
					fxName = fxParam.Icons[ i ].SpriteName;
				}
			}

			if( string.IsNullOrEmpty( fxName ) == true )
			{
				log.Warn( "Failed to create CTA FX, no target found for effect: ", effect );
				return;
			}

			// With a progress bar or a completion fx active, no fx is created, but the state stays
			// remembered for UpdateCTAVisibility.
			if( Disposable.IsNullOrDisposed( this.mModuleProgressUI ) == true &&
				string.IsNullOrEmpty( mProcessCompleteFxName ) == true )
			{
				// Find the effect's position, in the worldspace.
				float posX = ModuleCenterPointFromGridPosition().x;
				float posY = ModuleCenterPointFromGridPosition().y - 115;
				if( this.GridSize.x == 2 )
				{
					if( this.GridSize.y == 2 )
					{
						// Same anchor as GetCTAFxTargetPos for a resting module; level 2 gives 175
						// above the centre.
						float cornerY = 135 + int.Parse( this.Controller.CurrentContext.GetValueOrElse( "type.level", "1" ).ToString() ) * 20;
						posY = ModuleCenterPointFromGridPosition().y - cornerY; //Corner = -135 + 20 * level
					}
				}

				Vector2 pos = new Vector2( posX, posY );

				// Create the new CTA
				uint intid = Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal( fxName, pos.x, pos.y );
				var ctaFx = Singleton<Gfx>.Inst.FxManager.GetFxObjectInternalId( intid );
				if( ctaFx != null )
				{
					mCTAfx = ctaFx;
				}
			}
		}

		/// <summary>
		/// Clears the CTA FX for the module.
		/// </summary>
		public void ClearCTAfx( bool softClear = true )
		{
			// A soft clear removes only the fx and keeps mCTAStateString for RestoreCTA; a hard
			// clear forgets it too.
			if( mCTAfx != null )
			{
				mCTAfx.Dispose( Singleton<Gfx>.Inst.FxManager );
				mCTAfx = null;
			}

			if ( softClear == false )
			{
				this.mCTAStateString = string.Empty;
			}
		}

		public void UpdateCTAVisibility()
		{
			// Priority: a completion fx hides both CTA and bar, then a progress bar replaces the
			// CTA, and only with neither is the remembered CTA shown.
			if( string.IsNullOrEmpty( mProcessCompleteFxName ) == false )
			{
				ClearCTAfx(); // make sure we silence any in-world CTAs
				// We show something else!
				if ( mModuleProgressUI != null ) {
					mModuleProgressUI.Visible = false;
				}
			}
			else if ( this.mModuleProgressUI != null)
			{
				ClearCTAfx(); // make sure we silence any in-world CTAs
				this.mModuleProgressUI.Visible = true;
			}
			else if ( !string.IsNullOrEmpty( this.mCTAStateString ) )
			{
				SetCTAfx( mCTAStateString );
			}
		}

		public void RestoreCTA()
		{
			// With no remembered CTA, the last visual state is replayed to rebuild one; then any
			// remembered CTA is shown.
			if ( string.IsNullOrEmpty(mModuleCurrentState) == false && string.IsNullOrEmpty( this.mCTAStateString ) )
			{
				EffectsCreateForState( mModuleCurrentState );
			}

			if ( string.IsNullOrEmpty( this.mCTAStateString ) == false )
			{
				SetCTAfx( mCTAStateString );
			}
		}
		
		/// <summary>
		/// Gets the world position of the CTA, regardless of mouse / touch state.
		/// </summary>
		/// <returns>The CTA position.</returns>
		public Vector2 GetCTAPos()
		{
			// Uses the live fx position when one exists; otherwise the resting anchor, computed as
			// in SetCTAfx.
			if(mCTAfx == null)
			{
				float posX = ModuleCenterPointFromGridPosition().x;
				float posY = ModuleCenterPointFromGridPosition().y - 115;
				if( this.GridSize.x == 2 )
				{
					if( this.GridSize.y == 2 )
					{
						float cornerY = 135 + int.Parse( this.Controller.CurrentContext.GetValueOrElse( "type.level", "1" ).ToString() ) * 20;
						posY = ModuleCenterPointFromGridPosition().y - cornerY; //Corner = -135 + 20 * level
					}
				}

				Vector2 pos = new Vector2( posX, posY );
				return pos;
			}
			return new Vector2( mCTAfx.PosX, mCTAfx.PosY );
		}


		private void OnSettingsChanged( string key )
		{
			// Only the miner-full setting triggers a refresh.
			if( key == Module.SHOW_MINER_FULL_CTAS )
			{
				bool showFullCTAs;
				Singleton<ClientSettingsManager>.Inst.TryGetSetting<bool>( Module.SHOW_MINER_FULL_CTAS, out showFullCTAs );
				this.AllowMinerFullCTA( showFullCTAs );
			}
		}

		public void AllowMinerFullCTA( bool show )
		{
			// Acts only in the prodfull state. Turning the setting off hides an ore or rads full
			// CTA, and turning it on shows one for Rads or Ore producers when no CTA is
			// remembered; other producers are left as they are.
			if( mModuleCurrentState == "prodfull" )
			{
				if ( show == false && ( this.mCTAStateString == Module.CTA_ORE_FULL || this.mCTAStateString == Module.CTA_RADS_FULL) )
				{
					this.ClearCTAfx( false );
				}
				else if ( show == true && string.IsNullOrEmpty(this.mCTAStateString) )
				{
					Context thisType = this.Controller.CurrentContext.Get( "type" );
					string production = thisType.GetValueOrElse( "produces", string.Empty );
					switch (production)
					{
					case "Rads":
						SetCTAfx( Module.CTA_RADS_FULL );
						break;
					case "Ore":
						SetCTAfx( Module.CTA_ORE_FULL );
						break;
					default:
						break;
					}
				}
			}
		}

		private bool IsTerminusMine()
		{
			// A module counts as a minefield when its type context's tag is Minefield.
			Context ctx = CurrentContext.Exists( "type" ) as Context;
			if( ctx != null )
			{
				string _TAG = ctx.GetValueOrElse( "tag", string.Empty );
				if( _TAG == "Minefield" )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Explicit ICombatEntity member returning the entity's controller.
		/// </summary>
		ObjectController ICombatEntity.Controller
		{
			get
			{
				return this.Controller;
			}
		}
	};
} //namespace Game.Entity.Base
