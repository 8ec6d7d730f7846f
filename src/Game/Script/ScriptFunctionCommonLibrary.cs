/*
 * Exposes a library of script functions, registered under the name "common", that a ScriptInstance
 * calls to drive tutorial flow. Init binds each script-visible name to a private handler, and the
 * handlers act on singletons such as RootView, UIManager, FleetManager and ScriptIDRegistry.
 * Waiting functions set mSuspendReason and call mInstance.SuspendExecution. UpdateSuspended then
 * polls each frame and returns Running, Resume or ResumeWithData, while event callbacks move the
 * reason to ResumeNextFrame. Each wait stores its unsubscribe action in mForcedResumeCall, which
 * OnForceResume and Dispose run so that no listener outlives the wait. Trigger cancellation, the
 * shared tutorial arrow, footprints and swipe detection through the IKeyboardEvent callbacks keep
 * their own state in fields.
 */
#region

using System;
using System.Collections.Generic;
using System.Text;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Descriptor;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Meta;
using Game.Entity.Meta.MetaUI;
using Game.UIControllers;
using Game.UIControllers.BattleReportDialog;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.Crafting.Web;
using Game.UIControllers.FleetTabs;
using Game.UIControllers.FleetTabs.Components;
using Game.UIControllers.NUX;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.Script;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using Lib.Engine.UIManagement;
using UIControllers.PersistentBaseHUD.Components.Mobile;
using UnityEngine;
using EaseFuncType = Lib.Core.Math.Easing.EaseFuncType;

#endregion

namespace Game.Script
{
	using Entity = Lib.Engine.Entity.Entity;

	/// <summary>ScriptLibrary for misc functions.</summary>
	public sealed class ScriptFunctionCommonLibrary : ScriptFunctionLibrary, IKeyboardEvent, IEvent
	{
		#region Types

		/// <summary>
		/// Describes the suspend reason.
		/// </summary>
		public enum SuspendReason
		{
			/// <summary>Script should resume execution as soon as possible.</summary>
			None,

			/// <summary>Script should send message to client and resume on first execution; 
			/// bypasses server connection.</summary>
			ResumeNextFrame,

			/// <summary>Script should resume execution by sending a client message to server.</summary>
			ResumeNextFrame_WithData,

			/// <summary>Script should suspend until animation event is called.</summary>
			AnimationEvent,

			/// <summary>
			/// UpdateSuspended has no case for Sleep, so a library in this state is polled by the
			/// base implementation.
			/// </summary>
			Sleep,

			/// <summary>Script should wait an amount of time or until an input event.</summary>
			SleepOrInputEvent,

			/// <summary>Script should wait for swipe in any direction.</summary>
			WaitForSwipeInDirection,

			/// <summary>Waiting on a call back form a UICenterOnChild.</summary>
			WaitForCenterOnChild,

			/// <summary>Waiting for input on a game object.</summary>
			WaitForInputOn,

			/// <summary>Waiting on input to be selected.</summary>
			WaitForInputOnSelect,

			/// <summary>Waiting for a fleet tab selection.</summary>
			WaitForFleetTabSelect,

			/// <summary>Waiting for a NGUI to complete.</summary>
			WaitForTweenComplete,

			/// <summary>Waiting for a slot to have an item.</summary>
			WaitForSlotFilled,

			/// <summary>Waiting for a NGUI button to received a button click.</summary>
			WaitForClickOnButton,

			/// <summary>Waiting for notification (HUDNotification) to close.</summary>
			WaitForNotificationClose,

			/// <summary>Waiting for a new battle report to be loaded.</summary>
			LoadingBattleReport,

			/// <summary>Waiting for dialog to finish closing.</summary>
			WaitForDialogClose,

			/// <summary>Waiting on client to select a selection in a dialog/button get from 0 - N</summary>
			WaitForClientInt_InputSelector,

			/// <summary>
			/// Set by WaitForEntityEvent; the entity's event callback moves it to ResumeNextFrame
			/// when one of the listed event names arrives.
			/// </summary>
			WaitForEntityEvent,
			/// <summary>
			/// Polled in UpdateSuspended until the loading screen's game object is no longer active
			/// in the hierarchy.
			/// </summary>
			WaitForLoadingScreenClosed,
			/// <summary>
			/// Polled in UpdateSuspended until RootView has a current view whose IsLoaded is true.
			/// </summary>
			WaitForViewReady,
			/// <summary>
			/// Polled until the current view type equals mTargetView and the loading screen is
			/// hidden, then answered with "True" through RespondWith.
			/// </summary>
			WaitForSpecificViewReady,
			/// <summary>
			/// Polled until the table component stored in mWaitForTaldevexTableActive reports
			/// isActiveAndEnabled.
			/// </summary>
			WaitForTaldevexTableActive
		}

		/// <summary>Describes swipe direction.</summary>
		public enum SwipeDirection
		{
			/// <summary>Swipe direction is left.</summary>
			Left = 1,

			/// <summary>Swipe direction is right.</summary>
			Right,

			/// <summary>Swipe direction is up.</summary>
			Up,

			/// <summary>Swipe direction is down.</summary>
			Down
		}

		/// <summary>
		/// Chosen by the script for setBaseInstanceProperty and mapped to a one-letter tag in
		/// SetBaseInstanceProperty.
		/// </summary>
		private enum PropertyType
		{
			StringProperty,
			IntProperty,
			BoolProperty,
			FloatProperty
		}

		/// <summary>
		/// Per-name footprint state kept in mFootprints; because this is a struct, every change
		/// must be written back into the dictionary by key or it is lost.
		/// </summary>
		private struct FootPrintData
		{
			/// <summary>
			/// False after HideFootprint; OnFootprintLoaded disposes a freshly created entity when
			/// it finds this false.
			/// </summary>
			internal bool Visible;
			/// <summary>
			/// Null until a Footprint is created, and reset to null when the footprint is hidden.
			/// </summary>
			internal Footprint FootprintEntity;
			/// <summary>
			/// Grid coordinates; SetFootprintData converts them to an isometric cell centre using
			/// Size.
			/// </summary>
			internal Vector2 Pos;
			internal Vector2 Size;
			internal UnityEngine.Color32 Color;
		}

		#endregion

		#region Fields

		/// <summary>Name of this library.</summary>
		public const string NAME = "common";

		/// <summary>
		/// Assigned when the skip button dialog finishes loading, so it stays null until then.
		/// </summary>
		private TutorialSkipButtonController mSkipTutorialButton;
		/// <summary>
		/// Remembers the requested visibility, so a skip button that finishes loading after
		/// setSkipButtonActive(false) still starts hidden.
		/// </summary>
		private bool mSkipTutorialVisible = true;

		/// <summary>
		/// Single tutorial arrow shared by every pointing function; loaded on first use, reused
		/// afterwards, and closed in Dispose.
		/// </summary>
		private ArrowDialogController mArrow;
		/// <summary>
		/// When true, OnResumeServer hides the arrow once and clears the flag.
		/// </summary>
		private bool mHideArrowOnResume;

		/// <summary>
		/// Answer left by ScrollTaldevexTableToItem ("1" or "0") and read by the reqClientInt
		/// "scrollTaldevexTableToItem" request.
		/// </summary>
		private string mResponse = string.Empty;

		/// <summary>
		/// Current wait state; UpdateSuspended switches on it each frame and event callbacks move
		/// it to ResumeNextFrame to end a wait.
		/// </summary>
		private SuspendReason mSuspendReason = SuspendReason.None;
		/// <summary>
		/// Value that RespondWith stores; UpdateSuspended hands it back through
		/// serverReturnVariable and clears it.
		/// </summary>
		private string mReturnToServerVariable;
		/// <summary>
		/// Unsubscribe action for the active wait; OnForceResume and Dispose run it, while a normal
		/// resume in UpdateSuspended only drops it because the event callback already unlinked.
		/// </summary>
		private Action mForcedResumeCall;

		/// <summary>
		/// Time.time deadline for SleepOrInputEvent, or -1 when only input ends the wait.
		/// </summary>
		private float mSleepFinishTime;

		private bool mIsDragging;
		/// <summary>
		/// Pointer position captured in OnDown, used by OnUp as the swipe start.
		/// </summary>
		private Vector2 mStartDragPos;
		private Vector2 mEndDragPos;

		/// <summary>
		/// Set by OnUp when a release matches mSwipeDir; UpdateSuspended resumes once it is true.
		/// </summary>
		private bool mDidSwipe;
		public SwipeDirection mSwipeDir = SwipeDirection.Left;

		/// <summary>
		/// True while the script holds the loading screen under its control; Dispose releases that
		/// lock.
		/// </summary>
		private bool mIsControllingTransitionScreen;
		/// <summary>
		/// Animated dialogs loaded through loadAnimatedPrefab, keyed by the script's name;
		/// Dictionary.Add throws if the same name is loaded twice.
		/// </summary>
		private Dictionary<string, AnimatedDialogController> mScriptDialogs = new Dictionary<string, AnimatedDialogController>();
		/// <summary>
		/// Set to null by Dispose, which OnFootprintLoaded checks before touching it.
		/// </summary>
		private Dictionary<string, FootPrintData> mFootprints = new Dictionary<string, FootPrintData>();

		/// <summary>
		/// Scheduled tutorial battle connection timeout; cleared when the battle starts, the
		/// timeout fires or the library is disposed.
		/// </summary>
		private Process mTutorialTimeoutProcess;

		/// <summary>
		/// Trigger to cancel; ScriptCancelId uses it only when no mission cancel ID is set.
		/// </summary>
		private string mScriptTriggerCancelID;
		private string mMissionTriggerCancelID;

		/// <summary>
		/// When true, OnViewChangeInitiated may cancel the trigger on a view change.
		/// </summary>
		private bool mScriptTriggerCancelOnViewChange;
		/// <summary>
		/// Comma-separated view names that do not cancel the trigger; parsed on every view change.
		/// </summary>
		private string mScriptTriggerCancelOnViewChangeNot = string.Empty;

		/// <summary>
		/// Dialog whose OnDialogClosed event is hooked to CancelScriptTrigger; at most one is
		/// hooked at a time.
		/// </summary>
		private DialogController mCancelScriptTriggerDialog;
		/// <summary>
		/// Unsubscribe action for the listeners set up by clearCancelTriggerDialogOnInput.
		/// </summary>
		private Action mUnlinkClearCancelTriggerDialogOnInput;

		/// <summary>
		/// Fleet and handler for the combat-cancel hook, kept together so
		/// ClearCancelTriggerOnFleetInCombat can detach the exact delegate.
		/// </summary>
		private ProxyFleet mCancelOnFleetInBattleFleet;
		private Action<bool> mCancelOnFleetInBattleCallback;

		/// <summary>
		/// Compared with RootView.CurrentViewType in the WaitForSpecificViewReady case of
		/// UpdateSuspended.
		/// </summary>
		private RootView.ViewType mTargetView;

		private static Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionCommonLibrary));

		/// <summary>
		/// Script IDs that SetObjectActive leaves untouched, whatever active value is passed.
		/// </summary>
		private static readonly string[] mIgnoreScriptIDs = new string[]
		{
			"navigation.Fullscreen"
		};

		#endregion
		#region Public properties
		/// <summary>Gets the name of this scripting library.</summary>
		public override string Name
		{
			get { return NAME; }
		}
		#endregion


		#region Private nethods

		/// <summary>
		/// The mission ID wins when it is non-empty; for mission "m1" and trigger "t1" this gives
		/// "m1", and for an empty mission ID it gives "t1".
		/// </summary>
		private string ScriptCancelId { get { return (!String.IsNullOrEmpty(mMissionTriggerCancelID)) ? mMissionTriggerCancelID : mScriptTriggerCancelID; } }
		#endregion

		#region Public methods

		/// <summary>
		/// Initializes the library.
		/// </summary>
		/// <param name="instance">Script instance.</param>
		public override void Init(ScriptInstance instance)
		{
			base.Init(instance);
			// Each Register call binds a script-visible name to a handler, with the generic
			// arguments giving the parameter types the script passes; several names are lambdas
			// that fill in fixed defaults for a shared handler.
			this.Register("flashSkip", FlashSkip);

			this.Register<bool>("setContextMenuDisabled", SetContextMenuDisabled);

			this.Register<string>("setTriggerCancelId", SetTriggerCancelId);
			this.Register<string>("cancelTriggerIfDialogClosed", CancelTriggerIfDialogClosed);
			this.Register("clearCancelTriggerDialog", ClearCancelScriptDialogCallback);

			this.Register<string>("clearCancelTriggerDialogOnInput", ClearCancelTriggerDialogOnInput);

			// Passes an empty list; splitting "" yields one empty entry, which
			// OnViewChangeInitiated maps to None, so any view change cancels.
			this.Register("cancelTriggerOnViewChange", () => CancelTriggerOnViewChangeNot(string.Empty));
			this.Register<string>("cancelTriggerOnViewChangeNot", CancelTriggerOnViewChangeNot);

			this.Register<string>("setGameMode", SetGameMode);

			this.Register<int>("setMetaView", SetMetaView);

			this.Register<string, bool>("setObjectActive", SetObjectActive);

			// Uses the built-in prefab path; loadCustomSkipButton registers the same loader with a
			// script-supplied path.
			this.Register("loadSkipButton", () => LoadSkipButton("UIAssets/Prefabs/NUX/Common/SkipTutorialButton.prefab"));
			this.Register<bool>("setSkipButtonActive", SetSkipButtonActive);
			this.Register<float, float, float, EaseFuncType>("focusCameraPosition", FocusCameraPosition);
			this.Register<bool>("setCameraInputEnabled", SetCameraInputEnabled);

			this.Register("enableShortcutKeys", EnableShortcutKeys);
			this.Register("disableShortcutKeys", DisableShortcutKeys);

			this.Register<string, float, float, float, float, Color32>("showFootprintAt", ShowFootprintAt);
			this.Register<string>("hideFootprint", HideFootprint);

			this.Register<float>("setCameraZoom", SetCameraZoom);
			this.Register<float, float, EaseFuncType>("zoomCameraTo", ZoomCameraTo);

			this.Register<FleetTabGroupController.OpenState>("setFleetTabState", SetFleetTabState);

			this.Register("enableJoinBattleButton", EnableJoinBattleButton);
			this.Register("disableJoinBattleButton", DisableJoinBattleButton);

			this.Register<ContextMenuController.ContextButton, bool>("setContextMenuIgnoreButton", SetContextMenuIgnoreButton);

			this.Register<string, string, string>("showBattleResultDialog", ShowBattleResultDialog);

			this.Register("disableEmptySpaceClick", DisableEmptySpaceClick);
			this.Register("enableEmptySpaceClick", EnableEmptySpaceClick);

			this.Register("disableFleetTabSelect", DisableFleetTabSelect);
			this.Register("enableFleetTabSelect", EnableFleetTabSelect);
			this.Register<bool>("callPostTutorialPixels", CallPostTutorialPixels);

			this.Register<int>("selectFleetTab", SelectFleetTab);
			this.Register("clearContextMenu", ClearContextMenu);
			this.Register<string>("openMissionDialog", OpenMissionDialog);

			this.Register<string>("waitForNotificationClose", WaitForNotificationClose);
			this.Register<string, string>("disconnect", DisconnectFromGame);
			this.Register<PropertyType, string, string, string>("setBaseInstanceProperty", 
				SetBaseInstanceProperty);
			this.Register("clearAllBattleNotifications", ClearAllBattleNotifications);
			this.Register("clearAllSectorActivityNotifications", ClearAllSectorActivityNotifications);
			this.Register<string>("disableNotificationType", DisableNotificationType);
			this.Register<string>("reEnableNotificationType", ReEnableNotificationType);

			this.Register<string>("forceClickUI", ForceClickUI);
			// The InputManager singleton is resolved here in Init, and the bound method belongs to
			// that instance.
			this.Register("clearInputBuffer",
				Singleton<Lib.Engine.Event.InputManager>.Inst.ClearInputBuffer);

			this.Register<string, ArrowDialogController.ArrowDir, bool>("pointArrowAt",
				(a,b,c) => { PointArrowAt(a,b,c,null); } );
			this.Register<Vector2, ArrowDialogController.ArrowDir, bool>("pointArrowAtGridPos",
				(a, b, c) => { PointArrowAtGridPos(a, b, c, null); } );
			this.Register<string, ArrowDialogController.ArrowDir, bool, string>("pointArrowModeAt", PointArrowAt);
			this.Register<Vector2, ArrowDialogController.ArrowDir, bool, string>("pointArrowModeAtGridPos",
				PointArrowAtGridPos);

			// The trigger argument is ignored, so waitForAction behaves exactly like
			// waitForInputOn on the target list.
			this.Register<string, string>("waitForAction",(targetObj, trigger) => { WaitForInputOn(targetObj); });

			this.Register<bool>("setTransitionScreenControlled", SetTransitionScreenToScriptControlled);
			// The bare form shows the "base" transition screen; showTransitionScreenType passes
			// the script's type string.
			this.Register("showTransitionScreen", () => { SetTransitionScreenVisible(true, "base"); });
			this.Register<string>("showTransitionScreenType", (type) => { SetTransitionScreenVisible(true, type); });
			this.Register("closeTransitionScreen", () => { SetTransitionScreenVisible(false, null); });

			this.Register<string>("startTutorialBattle", StartTutorialBattle);
			this.Register<float>("startTutorialBattleConnectTimeout", StartTutorialBattleConnectTimeout);

			this.Register<float>("waitForTimeOrAnyInput", WaitForTimeOrAnyInput);
			this.Register<int>("waitForSwipeInputInDirection", WaitForSwipeInputInDirection);

			// waitForEntity waits for the entities to be visible, while waitForScriptObject waits
			// only for the objects, not for them to be active.
			this.Register<string>("waitForEntity", (list) => WaitForEntity(list, true));
			this.Register<string>("waitForScriptObject", (list) => WaitForScriptObject(list, false));
			this.Register<string, bool>("waitForScriptObjectActive", WaitForScriptObject);

			this.Register<string, string>("loadDialogNoContext", LoadDialogNoContext);
			this.Register<string, string, string>("loadDialog", LoadDialog);
			this.Register<string>("closeDialog", CloseDialog);

			this.Register<string, string>("setNGUILabelText", SetNGUILabelText);

			this.Register<string, string, float, float>("setPosToNGUIObjLocation", SetPosToNGUIObjLocation);

			this.Register<string, string>("centerOnScrollerChild", CenterOnScrollerChild);
			this.Register<string, int>("centerOnScrollerIndex", CenterOnScrollerIndex);

			this.Register<string>("waitForInputOn", WaitForInputOn);
			this.Register<string>("waitForFleetTabSelect", WaitForFleetTabSelect);
			this.Register<string>("waitForSlotFilled", WaitForSlotFilled);
			this.Register<string>("waitForClickOnButton", WaitForClickOnButton);
			this.Register<string>("removeScriptObject", RemoveScriptObject);

			this.Register<string, string, string, string>("loadPositionTweenDialogFromTargets",
				LoadPositionTweenDialogFromTargets);

			this.Register<string, string, int, int>("loadFollowDialogAtGridPosition", LoadFollowDialogAtGridPosition);
			this.Register<string, string, string>("loadFollowDialogAtEntity", LoadFollowDialogAtEntity);
			this.Register<string, string, string, string>("loadFollowDialogAtEntityOnUILayer", LoadFollowDialogAtEntityOnUILayer);

			this.Register("disableUI", DisableUI);
			this.Register("enableUI", EnableUI);

			this.Register<string, Vector2>("setAnchorPixelOffset", SetAnchorPixelOffset);
			this.Register<string, Vector2>("setScriptObjectScale", SetScriptObjectScale);

			this.Register<string, string>("loadAnimatedPrefab", LoadAnimatedPrefab);
			this.Register("waitOnAnimationEvent", WaitOnAnimationEvent);

			this.Register<string, string>("setCurrentAnimationState", SetCurrentAnimationStateOnDialog);

			this.Register<string, string>("setPauseOnAnimatedDialog", SetPauseOnAnimatedDialog);

			this.Register<string, string, string, float>("tweenFromToObject", TweenFromToObject);
			this.Register<string>("stopTween", StopTween);

			this.Register<string>("waitForDialogClose", WaitForDialogClose);

			this.Register<string>("loadCustomSkipButton", LoadSkipButton);
			this.Register<string>("setMissionCancelId", SetMissionCancelId);
			this.Register<string, int, string>("reqClientInt", ReqClientInt);
			// Passes null parameters, which is enough for requests such as getLaunchedFleet that
			// read none.
			this.Register<string, int>("reqClientIntNoParms", (s,i) => ReqClientInt(s, i, null));

			this.Register<string, string>("waitForEntityEvent", WaitForEntityEvent);

			// Only clears the flag; the stored list of exempt views is kept for the next
			// cancelTriggerOnViewChangeNot.
			this.Register("clearCancelTriggerOnViewChange", () => { mScriptTriggerCancelOnViewChange = false; });

			this.Register<string, float, float>("alphaFadeUIWidget", AlphaFadeUIWidget);

			this.Register<string, bool>("setItemSlotCanClick", SetItemSlotCanClick);

			this.Register("waitForLoadingScreenClosed", WaitForLoadingScreenClosed);

			this.Register<bool>("showAllModuleCombatArcs", ShowAllModuleCombatArcs);
			this.Register<string, bool>("showModuleCombatArcById", ShowModuleCombatArc);
			this.Register<string>("cancelTriggerOnFleetInCombat", CancelTriggerOnFleetInCombat);
			this.Register("clearCancelTriggerOnFleetInCombat", ClearCancelTriggerOnFleetInCombat);
			this.Register<string>("setRecentHullsList", SetRecentHullsList);
			this.Register<string, bool>("setActionNodeVisible", SetActionNodeVisible);
			this.Register<string, bool>("setNavigationUIOpen", SetNavigationUIOpen);

			this.Register<string, string, string>("loadDialogNoContextAtLayer", LoadDialogNoContextAtLayer);
			this.Register("waitForViewReady", WaitForViewReady);
			this.Register<string, string>("playFxGroupOnEntity", PlayFxGroupOnEntity);
			this.Register<string, string>("removeFxGroupOnEntity", RemoveFxGroupOnEntity);

			this.Register("closeAllOpenDialogs", CloseAllOpenDialogs);

			this.Register<string>("waitForTaldevexTableActive", WaitForTaldevexTableActive);
			this.Register<string, string>("scrollTaldevexTableToItem", ScrollTaldevexTableToItem);
			this.Register<string, int>("setTargetDialogTab", SetTargetDialogTab);
			this.Register<global::Game.Entity.RootView.ViewType>("waitForViewSpecific", WaitForViewSpecific);
		}

		/// <summary>
		/// Disposes the library.
		/// </summary>
		public override void Dispose()
		{
			// After the base dispose, every hook this library added is detached so that no
			// callback reaches it later.
			base.Dispose();

			ClearCancelScriptDialogCallback();
			ClearCancelTriggerOnFleetInCombat();
			// Runs the pending wait's unsubscribe action so its event source stops referencing
			// this library.
			if (mForcedResumeCall != null)
			{
				mForcedResumeCall();
				mForcedResumeCall = null;
			}
		
			if (mUnlinkClearCancelTriggerDialogOnInput != null)
			{
				mUnlinkClearCancelTriggerDialogOnInput();
				mUnlinkClearCancelTriggerDialogOnInput = null;
			}

			// Unregistering stops the timeout from skipping the tutorial after the script has
			// ended.
			if (mTutorialTimeoutProcess != null)
			{
				Singleton<Scheduler>.Inst.Unregister(mTutorialTimeoutProcess);
				mTutorialTimeoutProcess = null;
			}

			// Hands the loading screen back only if this library took control of it.
			if (mIsControllingTransitionScreen)
			{
				SetTransitionScreenToScriptControlled(false);
			}

			// Each footprint entity is disposed and the dictionary dropped; OnFootprintLoaded
			// checks for null and disposes late footprints itself.
			if (mFootprints != null)
			{
				foreach (KeyValuePair<string, FootPrintData> kvp in mFootprints)
				{
					Footprint footprint = kvp.Value.FootprintEntity;
					Disposable.SafeDispose(ref footprint);
				}
				mFootprints = null;
			}

			if (mArrow != null)
			{
				mArrow.Close();
				mArrow = null;
			}
		}

		/// <OnPauseStateChanged cref="ScriptLibrary.OnPauseStateChanged"/>
		public override void OnPauseStateChanged(bool isPaused)
		{
			base.OnPauseStateChanged(isPaused);
			// The arrow and skip button dialogs follow the script's pause state.
			mInstance.UpdatePausedDialogState(mArrow);
			mInstance.UpdatePausedDialogState(mSkipTutorialButton);
		}

		/// <OnForceResume cref="ScriptLibrary.OnForceResume"/>
		public override void OnForceResume()
		{
			base.OnForceResume();
			// The unlink runs only if a wait was active, but the field is cleared either way so a
			// stale unlink cannot run on a later resume.
			if (mSuspendReason != SuspendReason.None)
			{
				mSuspendReason = SuspendReason.None;
				if (mForcedResumeCall != null)
				{
					mForcedResumeCall();
				}
			}
			mForcedResumeCall = null;
		}

		/// <OnResumeServer cref="ScriptLibrary.OnResumeServer"/>
		public override void OnResumeServer()
		{
			base.OnResumeServer();
			// Tells the skip button the client is no longer suspended; OnSuspendClient sets the
			// opposite.
			if (mSkipTutorialButton != null)
			{
				mSkipTutorialButton.SetClientSuspended(false);
			}
			// Hides an arrow that was shown with autoHide, once per resume.
			if (mArrow != null && mHideArrowOnResume)
			{
				mHideArrowOnResume = false;
				mArrow.gameObject.SetActive(false);
			}
		}

		/// <OnSuspendClient cref="ScriptLibrary.OnSuspendClient"/>
		public override void OnSuspendClient()
		{
			base.OnSuspendClient();
			if (mSkipTutorialButton != null)
			{
				mSkipTutorialButton.SetClientSuspended(true);
			}
		}


		#region Robust code for showing all Modules arcs on the current view
		private void ShowAllModuleCombatArcs(bool visible)
		{
			GameView curGameView = GetView<GameView>(true);
			if (curGameView == null)
				return;

			curGameView.SetModuleCombatUIVisible(visible);
		}

		private void ShowModuleCombatArc(string id, bool visible)
		{
			// The ID is resolved through the script instance's entity lookup; a non-Module result
			// is logged like a missing one.
			Module curInstance = mInstance.GetEntity(id) as Module;
			if (curInstance != null)
			{
				curInstance.SetCombatUIVisibility(visible);
			}
			else
				log.Error(LogPrefix(), "Unable to find module: ", id);
		}
		#endregion

		/// <summary>
		/// Returns immediately and resumes execution on next update.
		/// </summary>
		private void FlashSkip()
		{
			// UpdateSuspended clears ResumeNextFrame on its next poll and returns Resume, so the
			// script yields for one update.
			mSuspendReason = SuspendReason.ResumeNextFrame;
			mInstance.SuspendExecution();
		}

		private void SetContextMenuDisabled(bool disabled)
		{
			Singleton<RootView>.Inst.SetContextMenuDisabled(disabled);
		}

		private void SetTriggerCancelId(string id)
		{
			mScriptTriggerCancelID = id;
		}

		private void SetMissionCancelId(string id)
		{
			mMissionTriggerCancelID = id;
		}
		public override void OnViewChangeInitiated(RootView.ViewType view)
		{
			// Parses the exempt list on each change; with "Base,Planet" a change to Sector cancels
			// and a change to Base does not.
			base.OnViewChangeInitiated(view);

			if (mScriptTriggerCancelOnViewChange)
			{
				string[] splitted = mScriptTriggerCancelOnViewChangeNot.Split(',');
				List<RootView.ViewType> list = new List<RootView.ViewType>();
				for (int i = 0; i < splitted.Length; i++)
				{
					// Matching is exact and case-sensitive with no trimming, so "Base, Planet"
					// yields " Planet", which maps to None and cancels on every change.
					switch (splitted[i])
					{
						case "Base": list.Add(RootView.ViewType.Base); break;
						case "Planet": list.Add(RootView.ViewType.Planet); break;
						case "Sector": list.Add(RootView.ViewType.Sector); break;
						case "Combat": list.Add(RootView.ViewType.Combat); break;
						case "CombatTutorial": list.Add(RootView.ViewType.CombatTutorial); break;
						case "BaseCombat": list.Add(RootView.ViewType.BaseCombat); break;
						case "CombatReplay": list.Add(RootView.ViewType.CombatReplay); break;
						case "CombatReplayPending": list.Add(RootView.ViewType.CombatReplayPending); break;
						case "Loading": list.Add(RootView.ViewType.Loading); break;
						default: list.Add(RootView.ViewType.None); break;
					}
				}
				// Any unrecognised or empty entry forces cancellation regardless of the target
				// view.
				if (list.Contains(RootView.ViewType.None) || !list.Contains(view))
					CancelScriptTrigger();
			}
		}

		private void CancelTriggerIfDialogClosed(string dialogName)
		{
			// Removes any earlier dialog hook so only the latest dialog can cancel the trigger.
			ClearCancelScriptDialogCallback();

			// Without a cancel ID, CancelScriptTrigger would skip the whole tutorial, so the
			// request is rejected here instead.
			if (String.IsNullOrEmpty(ScriptCancelId))
			{
				log.Error(LogPrefix(), "Cancel ID is invalid");
				return;
			}

			DialogController dialog = mInstance.GetDialog(dialogName);
			if (dialog == null)
			{
				// A dialog that is already gone counts as closed, so the trigger is cancelled at
				// once.
				CancelScriptTrigger();
				return;
			}

			mCancelScriptTriggerDialog = dialog;
			mCancelScriptTriggerDialog.OnDialogClosed += CancelScriptTrigger;
		}

		private void CancelTriggerOnFleetInCombat(string fleetId)
		{
			// Replaces any earlier fleet hook; an unknown fleet ID leaves no hook and logs
			// nothing.
			ClearCancelTriggerOnFleetInCombat();
			ProxyFleet fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(fleetId);

			if (fleet != null)
			{
				mCancelOnFleetInBattleFleet = fleet;
				// Only a change into combat cancels; a change out of combat is ignored.
				mCancelOnFleetInBattleCallback = (bool inBattle) => { if (inBattle) { CancelScriptTrigger(); } };
				mCancelOnFleetInBattleFleet.OnFleetInCombatChanged += mCancelOnFleetInBattleCallback;
			}
		}

		private void ClearCancelTriggerOnFleetInCombat()
		{
			if (mCancelOnFleetInBattleFleet != null && mCancelOnFleetInBattleCallback != null)
			{
				mCancelOnFleetInBattleFleet.OnFleetInCombatChanged -= mCancelOnFleetInBattleCallback;
			}
			mCancelOnFleetInBattleCallback = null;
			mCancelOnFleetInBattleFleet = null;
		}

		/// <summary>
		/// Script function to trigger an fx group on an entity.
		/// Plays the fx named fxName on the entity described by the path entityPath.
		/// </summary>
		/// <param name="entityPath">The path used to identify the entity</param>
		/// <param name="fxName">The name of the fx to play</param>
		private void PlayFxGroupOnEntity(string entityPath, string fxName)
		{
			// The same lookup and Visual check is repeated in RemoveFxGroupOnEntity; each failure
			// is logged and nothing is played.
			Entity entity = mInstance.GetEntity(entityPath);
			if (entity == null)
			{
				log.Error(LogPrefix(), "Unable to find entity for fx: ", entityPath);
				return;
			}

			Lib.Engine.Entity.Visual visual = entity as Lib.Engine.Entity.Visual;
			if (visual == null)
			{
				log.Error(LogPrefix(), "Entity is not a visual: ", entityPath, ", Type: ", entity.GetType().Name);
				return;
			}

			visual.CreateFxGroup(fxName);
		}

		private void RemoveFxGroupOnEntity(string entityPath, string fxName)
		{
			Entity entity = mInstance.GetEntity(entityPath);
			if (entity == null)
			{
				log.Error(LogPrefix(), "Unable to find entity for fx: ", entityPath);
				return;
			}

			Lib.Engine.Entity.Visual visual = entity as Lib.Engine.Entity.Visual;
			if (visual == null)
			{
				log.Error(LogPrefix(), "Entity is not a visual: ", entityPath, ", Type: ", entity.GetType().Name);
				return;
			}

			visual.RemoveFxGroup(fxName);
		}

		private void SetRecentHullsList(string list)
		{
			// The comma-separated hull IDs keep their order when added to the client settings.
			String[] hullIds = list.Split(',');
			// The recent list is cleared before the controller check, so a missing BaseControl
			// leaves the list empty.
			Singleton<ClientSettingsManager>.Inst.ClearRecentHulls();

			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				log.Error(LogPrefix(), "Unable to set recent hulls list as controller is empty");
				return;
			}

			foreach (string id in hullIds)
			{
				// Only IDs that resolve to a BaseShipController are added; the others are logged
				// and skipped.
				if (Singleton<RootView>.Inst.BaseControl.FindObj<BaseShipController>(id) != null)
				{
					Singleton<ClientSettingsManager>.Inst.AddHull(id);
				}
				else
					log.Error(LogPrefix(), "Invalid hull id: ", id);
			}
		}

		/// <summary>
		/// Sets a navigation node to visible or not visible. By default, the nodes are not visible.
		/// </summary>
		/// <param name="scriptID">Script ID of the node.</param>
		private void SetActionNodeVisible(string scriptID, bool visible)
		{
			// Resolves the node by script ID and requires a MetaActionNode component on it.
			GameObject node = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptID);
			if (node == null)
			{
				log.Error(LogPrefix(), "Unable to find action node game object: ", scriptID);
				return;
			}

			MetaActionNode actionNode = node.GetComponent<MetaActionNode>();
			if (actionNode == null)
			{
				log.Error(LogPrefix(), "Action node component not attached to game object: ", scriptID);
				return;
			}

			actionNode.Visible = visible;
		}

		private void SetNavigationUIOpen(string scriptID, bool open)
		{
			// Needs both the registered object and its MobileBottomRightController; either missing
			// is logged and nothing changes.
			GameObject navHUD = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptID);
			if (navHUD == null)
			{
				log.Error(LogPrefix(), "Unable to find naviation ui game object: ", scriptID);
				return;
			}

			MobileBottomRightController controller = navHUD.GetComponent<MobileBottomRightController>();
			if (controller == null)
			{
				log.Error(LogPrefix(), "Unable to find naviation ui component on game object: ", scriptID);
				return;
			}

			controller.OpenMenu(open, true);
		}

		private void ClearCancelScriptDialogCallback()
		{
			// Detaches the same method group that CancelTriggerIfDialogClosed attached, then
			// forgets the dialog.
			if (mCancelScriptTriggerDialog != null)
			{
				mCancelScriptTriggerDialog.OnDialogClosed -= CancelScriptTrigger;
				mCancelScriptTriggerDialog = null;
			}
		}

		private void ClearCancelTriggerOnViewChange()
		{
			mScriptTriggerCancelOnViewChange = false;
		}

		private void CancelTriggerOnViewChangeNot(string expectedViews)
		{
			// Arms cancellation on the next view change; OnViewChangeInitiated reads both fields.
			mScriptTriggerCancelOnViewChange = true;
			mScriptTriggerCancelOnViewChangeNot = expectedViews;
		}

		private void ClearCancelTriggerDialogOnInput(string targetObjArray)
		{
			// The old action is copied and the field cleared before calling it, so the previous
			// listener set is removed before new ones are added.
			if (mUnlinkClearCancelTriggerDialogOnInput != null)
			{
				Action call = mUnlinkClearCancelTriggerDialogOnInput;
				mUnlinkClearCancelTriggerDialogOnInput = null;
				call();
			}

			// Input on any listed target removes the dialog-close hook, so closing that dialog
			// afterwards no longer cancels the trigger.
			mUnlinkClearCancelTriggerDialogOnInput = AddInputCallbacks(targetObjArray, (GameObject go, int idx) =>
			{
				// Ignore rest if return to server has been requested
				if (!IsDisposed)
				{
					ClearCancelScriptDialogCallback();
				}
				mUnlinkClearCancelTriggerDialogOnInput = null;
			});
		}

		private void CancelScriptTrigger()
		{
			// The dialog hook is removed first so a close event cannot cancel the trigger a second
			// time.
			ClearCancelScriptDialogCallback();

			// Ignore rest if return to server has been requested
			if (IsDisposed)
			{
				return;
			}

			// With no cancel ID at all, the whole tutorial is skipped through BaseComms instead of
			// cancelling one trigger.
			if (String.IsNullOrEmpty(ScriptCancelId))
			{
				if (Singleton<RootView>.Inst.BaseComms != null)
					Singleton<RootView>.Inst.BaseComms.SkipTutorial();
				else
					log.Warn(LogPrefix(), "Cannot skip tutorial, base comms is null");
				return;
			}

			// A non-empty mission ID goes to the MissionsController; otherwise the trigger ID goes
			// to the ScriptTriggerSystem. Missing controllers mean nothing is cancelled.
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				// An empty mission id is treated as absent, matching ScriptCancelId.
				if (!String.IsNullOrEmpty(mMissionTriggerCancelID))
				{
					MissionsController missionsController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();
					if (missionsController != null)
					{
						missionsController.CancelMissionScript(mMissionTriggerCancelID);
					}
				}
				else if (Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem != null)
				{
					Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem.Cancel(mScriptTriggerCancelID);
				}
			}
		}
		
		private void CallPostTutorialPixels(bool isCalledFromTutorialScript)
		{
			// The flag is inverted before being passed on: true from a tutorial script becomes
			// false.
			Singleton<RootView>.Inst.PlatformComms.CallPostTutorialPixels(!isCalledFromTutorialScript);
		}

		private void DisableJoinBattleButton()
		{
			Singleton<FleetManager>.Inst.DisableJoinButtonAction = true;
		}
		private void EnableJoinBattleButton()
		{
			Singleton<FleetManager>.Inst.DisableJoinButtonAction = false;
		}
		private void DisableEmptySpaceClick()
		{
			CommonView commonView = GetView<CommonView>(true);
			if (commonView != null)
			{
				// With IgnoreEmptySpaceClick set, the common view disregards clicks on empty space
				// until enableEmptySpaceClick clears it.
				commonView.IgnoreEmptySpaceClick = true;
			}
		}

		private void EnableEmptySpaceClick()
		{
			CommonView commonView = GetView<CommonView>(false);
			if (commonView != null)
			{
				commonView.IgnoreEmptySpaceClick = false;
			}
		}

		private void DisableFleetTabSelect()
		{
			// The fleet tab group may be absent; the enable and disable calls then log and change
			// nothing.
			FleetTabGroupController fleetController = Singleton<RootView>.Inst.FleetTabs;
			if (fleetController == null)
			{
				log.Error(LogPrefix(), "Unable to find fleet controller");
				return;
			}
			fleetController.FleetSelectionDisabled = true;
		}

		private void EnableFleetTabSelect()
		{
			FleetTabGroupController fleetController = Singleton<RootView>.Inst.FleetTabs;
			if (fleetController == null)
			{
				log.Error(LogPrefix(), "Unable to find fleet controller");
				return;
			}
			fleetController.FleetSelectionDisabled = false;
		}

		private void SetFleetTabState(FleetTabGroupController.OpenState state)
		{
			FleetTabGroupController fleetController = Singleton<RootView>.Inst.FleetTabs;
			if (fleetController == null)
			{
				log.Error(LogPrefix(), "Fleet tabs are currently null");
				return;
			}

			fleetController.SetOpenState(state);
		}

		private void ClearAllBattleNotifications()
		{
			Singleton<GameEventManager>.Inst.ClearAllBattleNotifications();
		}

		private void ClearAllSectorActivityNotifications()
		{
			Singleton<GameEventManager>.Inst.ClearAllSectorActivityNotifications();
		}
		
		private void DisableNotificationType(string noteType)
		{
			// No-op when RootView has no notification manager.
			if (Singleton<RootView>.Inst.NotificationManager == null)
				return;
			Singleton<RootView>.Inst.NotificationManager.DisableNoticationType(noteType);
		}
		private void ReEnableNotificationType(string noteType)
		{
			if (Singleton<RootView>.Inst.NotificationManager == null)
				return;
			Singleton<RootView>.Inst.NotificationManager.ReEnableNotificationType(noteType);
		}

		private void ForceClickUI(string scriptId)
		{
			GameObject gameObj = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptId);
			if (gameObj != null)
			{
				// DontRequireReceiver means an object without an OnClick handler raises no error;
				// an unknown script ID is ignored without logging.
				gameObj.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
			}
		}

		private void DisconnectFromGame(string msgType, string reason)
		{
			// The script's arguments are passed to OnCommsDisconnection in swapped order: reason
			// first, then message type.
			Game.Inst.OnCommsDisconnection(reason, msgType);
		}

		private void OpenMissionDialog(string missionId)
		{
			Singleton<GameEventManager>.Inst.SpawnMissionsDialog(missionId);
		}

		private void SetContextMenuIgnoreButton(ContextMenuController.ContextButton button, bool ignored)
		{
			ContextMenuController contextMenu = Singleton<RootView>.Inst.ContextMenu;
			// No-op when no context menu exists.
			if (contextMenu == null)
				return;

			contextMenu.SetButtonActionIgnored(button, ignored);
		}

		private void ShowBattleResultDialog(string dialogName, string path, string localPlayerName)
		{
			// The script is suspended before the load starts; the loaded data is then opened as a
			// dialog by OnBattleResultData.
			mSuspendReason = SuspendReason.LoadingBattleReport;
			mInstance.SuspendExecution();

			// Call.Make binds the dialog name and player name so the load callback receives them
			// after the data.
			Singleton<DataManager>.Inst.Load(path, Lib.Core.Process.Call<object>.Make(OnBattleResultData, dialogName, localPlayerName));
		}

		private void OnBattleResultData(object data, string dialogName, string localPlayerName)
		{
			// Something has changed while loading result data
			if (mSuspendReason != SuspendReason.LoadingBattleReport)
			{
				return;
			}
			// UpdateSuspended has no case for LoadingBattleReport or None, so after this the base
			// implementation decides when the script resumes.
			mSuspendReason = SuspendReason.None;

			BattleResultDescr descr = BattleResultDescr.LoadFromBytes((byte[])data, String.Empty);
			// Override local player name
			for(int i = 0; i < descr.players.Length; ++i)
			{
				// A player ID of -1 stands for the local player and is replaced with the
				// configured user ID; Int32.Parse throws if that setting is not numeric.
				if(descr.players[i].id == -1)
				{
					descr.players[i].id = Int32.Parse(Singleton<Config>.Inst.USER_ID);
					descr.players[i].playerName = localPlayerName;
				}
			}
			//This is a little goofy, but loading the battle report this way should guarantee that
			// the controllers will be registered
			mInstance.LoadDialog(dialogName, RootView.LAYER_PRIMARY_DIALOGS, "UIAssets/Prefabs/UI/Dialogs/BattleReportDialog.prefab", null,
				Lib.Core.Process.Call<GameObject>.Make(OnBattleResultDialogLoaded, descr));
		}

		/// <summary>
		/// Initialises the battle report controller with the already-patched descriptor.
		/// </summary>
		private void OnBattleResultDialogLoaded(GameObject go, BattleResultDescr descr)
		{
			BattleResultDialogController dlg = go.GetComponent<BattleResultDialogController>();
			dlg.Init(descr);
		}

		#region Camera Functions

		private void SetCameraZoom(float zoomAmount)
		{
			// Zooms at once; ZoomCameraTo does the same over time with an easing curve.
			CommonView view = GetView<CommonView>(true);
			if (view == null)
				return;

			ScrollCamera camera = view.ScrollCamera;			
			if (camera == null)
			{
				log.Error(LogPrefix(), "View does not have a scroll camera");
				return;
			}
			
			camera.SetZoom(zoomAmount);
		}

		private void ZoomCameraTo(float zoomAmount, float time, EaseFuncType curve)
		{
			CommonView view = GetView<CommonView>(true);
			if (view == null)
				return;

			ScrollCamera camera = view.ScrollCamera;
			if (camera == null)
			{
				log.Error(LogPrefix(), "View does not have a scroll camera");
				return;
			}

			camera.SetZoom(zoomAmount, time, Easing.GetEaseFunc(curve));
		}

		public void GetArrow(Lib.Core.Process.Call<ArrowDialogController> callback, bool hideOnResume)
		{
			// When the arrow is missing, the dialog is queued and this same method is re-invoked
			// from OnArrowLoaded, so the callback always receives a loaded arrow.
			if (mArrow == null)
			{
				Lib.Core.Process.Call call = Lib.Core.Process.Call.Make<Lib.Core.Process.Call<ArrowDialogController>, bool>(
					GetArrow, callback, hideOnResume);

				Singleton<UIManager>.Inst.QueueDialog(
					"tutArrow", 
					"UIAssets/Prefabs/NUX/Common/PC-TutorialArrow.prefab", 
					Lib.Core.Process.Call<GameObject>.Make(OnArrowLoaded, call),
					RootView.LAYER_TUTORIAL);
			}
			else
			{
				callback.Process(mArrow);
				// The auto-hide flag is set after the callback has run.
				mHideArrowOnResume = hideOnResume;
			}
		}

		public void PointArrowAt(string path, ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode)
		{
			// load the arrow if its not in memory already
			if (mArrow == null)
			{
				Lib.Core.Process.Call call = Lib.Core.Process.Call.Make<string, ArrowDialogController.ArrowDir, bool, string>(
					this.PointArrowAt, path, dir, autoHide, arrowMode);

				Singleton<UIManager>.Inst.QueueDialog(
					"tutArrow", 
					"UIAssets/Prefabs/NUX/Common/PC-TutorialArrow.prefab", 
					Lib.Core.Process.Call<GameObject>.Make(OnArrowLoaded, call),
					RootView.LAYER_TUTORIAL);
				return;
			}

			mHideArrowOnResume = autoHide;

			// Check if path leads to a GameObject
			GameObject go = Singleton<ScriptIDRegistry>.Inst.GetObject(path);
			if (go != null)
			{
				mArrow.SetGameObjectTarget(go);
			}
			else
			{
				// path leads to an Entity
				Entity target = mInstance.GetEntity(path);
				if (target == null)
				{
					log.Error(LogPrefix(), "Unable to find entity: ", path);
					// An unresolvable target hides the arrow instead of leaving it pointing at an
					// old target.
					mArrow.gameObject.SetActive(false);
					return;
				}
				mArrow.SetEntityTarget(target);
			}

			// The arrow receives the game view's isometric helper when a GameView exists, and null
			// otherwise.
			GameView gameView = GetView<GameView>(false);
			if (gameView != null)
			{
				mArrow.Init(gameView.Iso);
			}
			else
			{
				mArrow.Init(null);
			}

			mArrow.SetArrowDir(dir);

			mArrow.SetArrowMode(arrowMode);

			mArrow.gameObject.SetActive(true);
		}

		public void PointArrowAtEntity(Entity ent, ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode)
		{
			if (mArrow == null)
			{
				Lib.Core.Process.Call call = Lib.Core.Process.Call.Make<Entity, ArrowDialogController.ArrowDir, bool, string>(
					this.PointArrowAtEntity, ent, dir, autoHide, arrowMode);

				Singleton<UIManager>.Inst.QueueDialog(
					"tutArrow", 
					"UIAssets/Prefabs/NUX/Common/PC-TutorialArrow.prefab", 
					Lib.Core.Process.Call<GameObject>.Make(OnArrowLoaded, call),
					RootView.LAYER_TUTORIAL);
				return;
			}

			mHideArrowOnResume = autoHide;

			mArrow.SetEntityTarget(ent);

			GameView gameView = GetView<GameView>(false);
			if (gameView != null)
			{
				mArrow.Init(gameView.Iso);
			}
			else
			{
				mArrow.Init(null);
			}

			mArrow.SetArrowDir(dir);
			mArrow.SetArrowMode(arrowMode);

			mArrow.gameObject.SetActive(true);
		}

		public void PointArrowAtGridPos(Vector2 pos, ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode)
		{
			// load the arrow if its not in memory already
			if (mArrow == null)
			{
				Lib.Core.Process.Call call = Lib.Core.Process.Call.Make<Vector2, ArrowDialogController.ArrowDir, bool, string>(
					this.PointArrowAtGridPos, pos, dir, autoHide, arrowMode);

				Singleton<UIManager>.Inst.QueueDialog(
					"tutArrow", 
					"UIAssets/Prefabs/NUX/Common/PC-TutorialArrow.prefab", 
					Lib.Core.Process.Call<GameObject>.Make(OnArrowLoaded, call),
					RootView.LAYER_TUTORIAL);
				return;
			}

			mHideArrowOnResume = autoHide;

			// Unlike the entity forms, this dereferences the GameView's Iso directly, so a grid
			// target needs a GameView.
			mArrow.Init(GetView<GameView>(true).Iso);
			mArrow.SetGridPosTarget(pos);

			mArrow.SetArrowDir(dir);
			mArrow.SetArrowMode(arrowMode);

			mArrow.gameObject.SetActive(true);

		}

		private void OnArrowLoaded(GameObject arrow, Lib.Core.Process.Call callback)
		{
			// Stored before the disposed check, so later pointing calls find the arrow instead of
			// queuing another load.
			mArrow = arrow.GetComponent<ArrowDialogController>();
			DebugUtils.Assert(mArrow != null, "Unable to find arrow dialog controller");

			// The new dialog's pause state is synchronised before anything is shown.
			mInstance.UpdatePausedDialogState(mArrow);

			// Check if the script instance is disposed while loading
			if (IsDisposed)
			{
				// If the script ended during the load, the arrow is closed and the queued pointing
				// call is dropped.
				mArrow.Close();
				return;
			}

			callback.Process();
		}

		#region Footprint
		/// <summary>
		/// A new name adds data and creates an entity; a known name with a live entity is updated
		/// in place; a known but hidden name gets a new entity.
		/// </summary>
		public void ShowFootprintAt(string name, float posX, float posY, float sizeX, float sizeY, Color32 color)
		{
			Vector2 pos = new Vector2(posX, posY);
			Vector2 size = new Vector2(sizeX, sizeY);

			FootPrintData footData;
			// Showing "a" at (2,3) and then at (5,5) updates the same entry instead of adding a
			// second one.
			if (!mFootprints.TryGetValue(name, out footData))
			{
				footData = new FootPrintData
				{
					Visible = true,
					FootprintEntity = null,
					Pos = pos,
					Size = size,
					Color = color,
				};
				mFootprints.Add(name, footData);

				LoadNewFootprint(name);
			}
			else
			{
				footData.Visible = true;
				footData.Pos = pos;
				footData.Size = size;
				footData.Color = color;
				// The modified struct copy must be written back or the dictionary would keep the
				// old values.
				mFootprints[name] = footData;

				if (footData.FootprintEntity != null)
				{
					SetFootprintData(footData.FootprintEntity, name, pos, size, color);
				}
				else
				{
					LoadNewFootprint(name);
				}
			}
		}

		private void LoadNewFootprint(string name)
		{
			DebugUtils.Assert(mFootprints.ContainsKey(name), "Footprint must be initalised before it is loaded");
			// The footprint is created directly, so the loaded handler runs at once within this
			// call.
			OnFootprintLoaded(new Footprint(), name);
		}

		private void OnFootprintLoaded(Footprint foot, string name)
		{
			// After dispose there is nowhere to keep the footprint, so it is disposed at once.
			if (IsDisposed || mFootprints == null)
			{
				foot.Dispose();
				return;
			}

			FootPrintData footData;
			if (!mFootprints.TryGetValue(name, out footData))
			{
				log.Remote("ERROR.ScriptCommonLib.OnFootprintLoaded", "Finished loading footprint '", name,
					"' but unable to find footprint data");
				// The recovery entry leaves Pos, Size and Color at their struct defaults, so such
				// a footprint is placed with zero position and size.
				footData = new FootPrintData
				{
					Visible = true,
					FootprintEntity = foot
				};
				mFootprints.Add(name, footData);
			}
			else
			{
				// An existing entity is disposed before being replaced so that only one entity
				// exists per name.
				if (footData.FootprintEntity != null)
				{
					log.Warn("New footprint has been loaded but one already exists. Name: ", name);
					footData.FootprintEntity.Dispose();
				}
				footData.FootprintEntity = foot;
				mFootprints[name] = footData;
			}

			// Visible footprints are attached to the game view's module entity layer before their
			// data is applied.
			if (footData.Visible)
			{
				GameView view = GetView<GameView>(true);
				if (view != null && view.ModuleEntityLayer != null)
				{
					footData.FootprintEntity.AddToParent(view.ModuleEntityLayer);
					SetFootprintData(footData.FootprintEntity, name, footData.Pos, footData.Size, footData.Color);
				}
				else
				{
					log.Error(LogPrefix(), "Unable to initialise footprint entity as view (or ModuleEntityLayer) is currently null");
				}
			}
			else
			{
				// A footprint hidden before creation finished is disposed, but the entry with its
				// settings is kept.
				if (footData.FootprintEntity != null)
				{
					footData.FootprintEntity.Dispose();
					footData.FootprintEntity = null;
				}
				mFootprints[name] = footData;
			}
		}

		private void SetFootprintData(Footprint footprint, string name, Vector2 pos, Vector2 size, Color32 color)
		{
			GameView view = GetView<GameView>(true);
			if (view != null)
			{
				footprint.Iso = view.Iso;
				footprint.IsManuallyControlled = true;
				footprint.GameView = view;
				footprint.BuildingSize = size;
				// The grid position becomes the isometric centre of a cell block of the given
				// size, so a 2x2 footprint at (4,4) is centred across its four cells.
				footprint.Pos = view.Iso.cartGridToIsoCellCenter(pos, size.x, size.y);
				footprint.SetColor(color);
			}
		}

		/// <summary>
		/// The entry is kept so that a later showFootprintAt with the same name reuses it; unknown
		/// names are ignored.
		/// </summary>
		private void HideFootprint(string name)
		{
			FootPrintData footData;
			if (mFootprints.TryGetValue(name, out footData))
			{
				footData.Visible = false;
				if (footData.FootprintEntity != null)
				{
					footData.FootprintEntity.Dispose();
					footData.FootprintEntity = null;
				}
				mFootprints[name] = footData;
			}
		}
		#endregion

		private void EnableShortcutKeys()
		{
			Singleton<RootView>.Inst.ShortcutKeysEnabled = true;
		}
		private void DisableShortcutKeys()
		{
			Singleton<RootView>.Inst.ShortcutKeysEnabled = false;
		}

		private void FocusCameraPosition(float x, float y, float duration, EaseFuncType curve)
		{
			if (Singleton<RootView>.Inst.CurrentView == null)
			{
				log.Error(LogPrefix(), "Current view is null");
				return;
			}

			if (Singleton<RootView>.Inst.CurrentView.ScrollCamera == null)
			{
				log.Error(LogPrefix(), "Scroll camera is null");
				return;
			}

			EaseFunc curveFunc = Easing.GetEaseFunc(curve);

			// x and y are overwritten in place with display coordinates before the camera moves.
			Singleton<RootView>.Inst.CurrentView.ToDisplayPos(x, y, out x, out y);
			Singleton<RootView>.Inst.CurrentView.ScrollCamera.LerpTo(new Vector2(x, y), duration, curveFunc);
		}
		#endregion

		private void SetTransitionScreenToScriptControlled(bool controlled)
		{
			mIsControllingTransitionScreen = controlled;
			// With the lock held, the loading screen stays under script control until it is
			// released here or in Dispose.
			Singleton<RootView>.Inst.LoadingScreen.LockToScriptControl(controlled);
		}

		private void SetTransitionScreenVisible(bool visible, string viewType)
		{
			if (visible)
			{
				// The type is lower-cased, so "Combat" and "combat" match; an unknown type logs a
				// warning and shows the base screen. Hiding ignores the type.
				switch (viewType.ToLower())
				{
				case "base":
					Singleton<RootView>.Inst.LoadingScreen.Enable(RootView.ViewType.Base, true);
					break;
				case "combat":
					Singleton<RootView>.Inst.LoadingScreen.Enable(RootView.ViewType.Combat, true);
					break;
				case "sector":
					Singleton<RootView>.Inst.LoadingScreen.Enable(RootView.ViewType.Sector, true);
					break;
				case "planet":
					Singleton<RootView>.Inst.LoadingScreen.Enable(RootView.ViewType.Planet, true);
					break;
				default:
					log.Warn(LogPrefix(), "Unknown view type: ", viewType);
					Singleton<RootView>.Inst.LoadingScreen.Enable(RootView.ViewType.Base, true);
					break;
				}
			}
			else
			{
				Singleton<RootView>.Inst.LoadingScreen.Disable(true);
			}
		}

		private void WaitForLoadingScreenClosed()
		{
			// UpdateSuspended resumes once the loading screen object is inactive.
			mSuspendReason = SuspendReason.WaitForLoadingScreenClosed;
			mInstance.SuspendExecution();
		}

		private void StartTutorialBattle(string battleId)
		{
			// A pending connection timeout is cancelled first so the new battle request cannot be
			// cut short by it.
			if (mTutorialTimeoutProcess != null)
			{
				Singleton<Scheduler>.Inst.Unregister(mTutorialTimeoutProcess);
				mTutorialTimeoutProcess = null;
			}

			Singleton<RootView>.Inst.RequestCombatView(
				battleId,
				String.Empty,
				false,
				false,
				false,
				false,
				true);
			// BaseComms is refreshed right after the combat view request.
			Singleton<RootView>.Inst.BaseComms.Refresh();
		}

		private void StartTutorialBattleConnectTimeout(float timeout)
		{
			if (mTutorialTimeoutProcess != null)
			{
				log.Warn(LogPrefix(), "Attempting to start a battle connection timeout when a timeout is already running");
				Singleton<Scheduler>.Inst.Unregister(mTutorialTimeoutProcess);
				mTutorialTimeoutProcess = null;
			}

			// The combat transition screen covers the wait; if the timeout fires first,
			// OnTutorialBattleConnectTimeout skips the tutorial.
			SetTransitionScreenVisible(true, "combat");

			log.Info(LogPrefix(), "Starting tutorial timeout: ", timeout);
			mTutorialTimeoutProcess = new Process();
			mTutorialTimeoutProcess.Init(Lib.Core.Process.Call.Make(OnTutorialBattleConnectTimeout), timeout);
			Singleton<Scheduler>.Inst.Register(mTutorialTimeoutProcess);
		}

		private void OnTutorialBattleConnectTimeout()
		{
			// Incase printed log but process has been canceled on the same frame
			if (mTutorialTimeoutProcess == null)
			{
				log.Warn(LogPrefix(), "Timeout completed however timeout has already been disposed");
				return;
			}
			// The field is cleared before skipping so that Dispose does not unregister a process
			// that has already finished.
			mTutorialTimeoutProcess = null;
			log.Remote("CRITICAL.ScriptFunctionsCommon.onTutorialBattleConnectTimeout", "Timeout of tutorial battle connect.");
			Singleton<RootView>.Inst.BaseComms.SkipTutorial();
		}

		private void SetCameraInputEnabled(bool enabled)
		{
			ScrollCamera camera = CommonView.GetScrollCameraComponent("GameCamera");
			// DisableInput takes the opposite flag, so enabled=true passes false.
			camera.DisableInput(!enabled);
		}

		private void DisableUI()
		{
			Singleton<UIManager>.Inst.DisableUI();
		}

		private void EnableUI()
		{
			Singleton<UIManager>.Inst.EnableUI();
		}

		private void LoadFollowDialogAtEntity(string name, string path, string entityPath)
		{
			// An already open dialog with this name is retargeted instead of loading a second
			// copy.
			DialogController d = mInstance.GetDialog(name);
			if (d != null)
			{
				OnFollowDialogAtEntityLoaded(d.gameObject, entityPath);
			}
			else
			{
				mInstance.LoadDialog(name, RootView.LAYER_TUTORIAL, path, null,
									 Lib.Core.Process.Call<GameObject>.Make(OnFollowDialogAtEntityLoaded, entityPath));
			}
		}

		// Loads the specified follow dialog to the specified layer
		private void LoadFollowDialogAtEntityOnUILayer(string name, string path, string entityPath, string layerName)
		{
			int uiLayerId;
			// An unknown layer name falls back to the tutorial layer with an error log.
			if (!Singleton<RootView>.Inst.TryParseUILayer(layerName, out uiLayerId))
			{
				log.Error(LogPrefix(), "Unable to find layer: '", layerName, "', Defaulting to tutorial layer");
				uiLayerId = RootView.LAYER_TUTORIAL;
			}

			DialogController d = mInstance.GetDialog(name);
			if (d != null)
			{
				OnFollowDialogAtEntityLoaded(d.gameObject, entityPath);
			}
			else
			{
				mInstance.LoadDialog(name, uiLayerId, path, null,
									 Lib.Core.Process.Call<GameObject>.Make(OnFollowDialogAtEntityLoaded, entityPath));
			}
		}

		private void OnFollowDialogAtEntityLoaded(GameObject obj, string entityPath)
		{
			FollowEntityDialog dlg = obj.GetComponent<FollowEntityDialog>();

			// As with the arrow, a registered GameObject wins over an entity path, and a missing
			// target hides the dialog.
			GameObject go = Singleton<ScriptIDRegistry>.Inst.GetObject(entityPath);
			if (go != null)
			{
				dlg.SetGameObjectTarget(go);
			}
			else
			{
				Entity target = mInstance.GetEntity(entityPath);
				if (target == null)
				{
					log.Error(LogPrefix(), "Unable to find entity: ", entityPath);
					dlg.gameObject.SetActive(false);
					return;
				}
				dlg.SetEntityTarget(target);
			}

			GameView gameView = GetView<GameView>(false);
			if (gameView != null)
			{
				dlg.Init(gameView.Iso);
			}
			else
			{
				dlg.Init(null);
			}
		}

		private void LoadPositionTweenDialogFromTargets(string name, string path, string fromPath, string toPath)
		{
			GameObject fromObj = Singleton<ScriptIDRegistry>.Inst.GetObject(fromPath);
			if (fromObj == null)
			{
				log.Error(LogPrefix(), "Unable to find scriptable object: ", fromPath);
				mSuspendReason = SuspendReason.ResumeNextFrame;
				mInstance.SuspendExecution();
				return;
			}

			GameObject toObj = Singleton<ScriptIDRegistry>.Inst.GetObject(toPath);
			if (toObj == null)
			{
				log.Error(LogPrefix(), "Unable to find scriptable object: ", toPath);
				mSuspendReason = SuspendReason.ResumeNextFrame;
				mInstance.SuspendExecution();
				return;
			}

			// The resolved endpoints are bound into the load callback, so they are not looked up
			// again later.
			mInstance.LoadDialog(name, RootView.LAYER_TUTORIAL, path, null,
				Lib.Core.Process.Call<GameObject>.Make(
					OnLoadPositionTweeenDialog,
					fromObj,
					toObj)
			);
		}

		// Creates a position tween dialog
		private void OnLoadPositionTweeenDialog(GameObject obj, GameObject fromObj, GameObject toObj)
		{
			// The TweenPosition may sit on the dialog root or on a child; the first one found is
			// used.
			TweenPosition tween = obj.GetComponent<TweenPosition>();
			if (tween == null)
			{
				tween = obj.GetComponentInChildren<TweenPosition>();
			}

			if (tween == null)
			{
				log.Error(LogPrefix(), "Tween dialog does not contain a TweenPosition component");
				return;
			}

			// The world positions are converted into the space of the tween's parent, because
			// TweenPosition animates local position.
			tween.from = tween.transform.parent.InverseTransformPoint(fromObj.transform.position);
			// Both ends are in the same parent-local space, so the tween moves exactly between the
			// two objects' world positions.
			tween.to = tween.transform.parent.InverseTransformPoint(toObj.transform.position);
			// Resetting before playing restarts from the start even if the tween had already run.
			tween.ResetToBeginning();
			tween.PlayForward();

			// Look for an edit equipment animation controller on the dialog
			EditEquipmentAnimationController editController = obj.GetComponent<EditEquipmentAnimationController>();

			if(editController != null)
			{
				// Pass in our to and fromObj to the edit equipment animation controller to setup the events that cascade the

				// heat and weapon datas as we move
				editController.Init(fromObj, toObj);
			}
		}

		public void LoadFollowDialogAtGridPosition(string name, string path, int xGrid, int yGrid)
		{
			DialogController d = mInstance.GetDialog(name);
			if (d != null)
			{
				// Reuses an open dialog of the same name, as LoadFollowDialogAtEntity does.
				OnFollowDialogAtGridPositionLoaded(d.gameObject, xGrid, yGrid);
			}
			else
			{
				mInstance.LoadDialog(name, RootView.LAYER_TUTORIAL, path, null,
					Lib.Core.Process.Call<GameObject>.Make(OnFollowDialogAtGridPositionLoaded, xGrid, yGrid));
			}
		}

		private void OnFollowDialogAtGridPositionLoaded(GameObject obj, int xGrid, int yGrid)
		{
			FollowEntityDialog dlg = obj.GetComponent<FollowEntityDialog>();
			// Needs a GameView, whose isometric helper maps the integer grid cell to the screen.
			dlg.Init(GetView<GameView>(true).Iso);
			dlg.SetGridPosTarget(new Vector2(xGrid, yGrid));
		}

		private void WaitForEntity(string list, bool waitForVisible)
		{
			// Waiting is handled by the script instance itself, not by this library's suspend
			// reasons.
			mInstance.WaitForEntity(list, waitForVisible);
		}

		private void WaitForScriptObject(string list, bool waitForActive)
		{
			mInstance.WaitForScriptObject(list, waitForActive);
		}

		private void WaitForDialogClose(string dialogName)
		{
			DialogController dialog = mInstance.GetDialog(dialogName);
			// A missing or disposed dialog counts as closed; ResumeNextFrame lets the script yield
			// for one update.
			if ((dialog == null) || dialog.IsDisposed)
			{
				log.Info(LogPrefix(), "Unable to find dialog: ", dialogName);
				mSuspendReason = SuspendReason.ResumeNextFrame;
			}
			else
			{
				Action cleanupReferences = null;
				// The two closures refer to each other: the close handler resumes and then
				// unlinks, and the unlink nulls the handler so it cannot run twice.
				Action onDialogClosed = () =>
				{
					// Ignore if disposed or already cleaned up
					if (IsDisposed || cleanupReferences == null)
					{
						return;
					}

					DebugUtils.Assert(
						(mSuspendReason == SuspendReason.WaitForDialogClose),
						"Script is not waiting for dialog to close. Suspend Reason: ", mSuspendReason);

					// The reason is changed only while still waiting for the close, so a different
					// later wait is not ended by this dialog.
					if (mSuspendReason == SuspendReason.WaitForDialogClose)
					{
						mSuspendReason = SuspendReason.ResumeNextFrame;
					}

					cleanupReferences();
					cleanupReferences = null;
				};
				cleanupReferences = () =>
				{
					if (onDialogClosed == null)
					{
						return;
					}
					dialog.OnDialogClosed -= onDialogClosed;
					onDialogClosed = null;
				};

				dialog.OnDialogClosed += onDialogClosed;
				// A forced resume or dispose runs the unlink, detaching the handler from a dialog
				// that is still open.
				mForcedResumeCall = cleanupReferences;
				mSuspendReason = SuspendReason.WaitForDialogClose;
			}
			// The single suspend call covers both branches.
			mInstance.SuspendExecution();
		}

		private void RemoveScriptObject(string scriptID)
		{
			// Unknown IDs are ignored; known ones are removed from the map before the game object
			// is destroyed.
			if (!mScriptDialogs.ContainsKey(scriptID))
			{
				return;
			}

			AnimatedDialogController ctrl = mScriptDialogs[scriptID];
			mScriptDialogs.Remove(scriptID);

			UnityEngine.Object.Destroy(ctrl.gameObject);
		}

		private void WaitForClickOnButton(string buttonScriptID)
		{
			GameObject node = Singleton<ScriptIDRegistry>.Inst.GetObject(buttonScriptID);
			if (node == null)
			{
				log.Error(LogPrefix(), "Button with ScriptID of [" + buttonScriptID + "] does not appear to be registered.");
				// A missing button or UIButton logs an error and returns without suspending, so
				// the script keeps running.
				return;
			}

			UIButton button = node.GetComponent<UIButton>();
			if (button == null)
			{
				log.Error(LogPrefix(), "GameObject with ScriptID [" + buttonScriptID + "] does not appear to have a UIButton component.");
				return;
			}

			mInstance.SuspendExecution();
			mSuspendReason = SuspendReason.WaitForClickOnButton;

			// NGUI's onClick list holds the delegate until OnButtonClicked removes it.
			EventDelegate.Add(button.onClick, OnButtonClicked);
		}

		private void OnButtonClicked()
		{
			// UIButton.current is the button whose click is being dispatched, so the handler
			// detaches from the button that fired.
			EventDelegate.Remove(UIButton.current.onClick, OnButtonClicked);

			mSuspendReason = SuspendReason.ResumeNextFrame;
		}

		private void StopTween(string scriptID)
		{
			if (!mScriptDialogs.ContainsKey(scriptID))
			{
				log.Error(LogPrefix(), "Could not find AnimatedDialogController [" + scriptID + "]");
				return;
			}

			AnimatedDialogController ctrl = mScriptDialogs[scriptID];
			UITweener tweener = ctrl.gameObject.GetComponent<UITweener>();
			if (tweener == null)
			{
				log.Error(LogPrefix(), "Object [" + scriptID + "] does not have a UITweener component.");
				return;
			}

			// Disabling the tweener freezes the object where it is; the tween can be restarted
			// later by enabling it.
			tweener.enabled = false;
		}

		private void AlphaFadeUIWidget(string scriptID, float duration, float alpha)
		{
			// The script ID is looked up in the registry first, then as a dialog name.
			GameObject obj = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptID);
			if (obj == null)
			{
				DialogController dialog = mInstance.GetDialog(scriptID);
				if (dialog == null || dialog.gameObject == null)
				{
					log.Warn(LogPrefix(), "Could not find object [" + scriptID + "] to set alpha fade on.");
					return;
				}

				obj = dialog.gameObject;
			}

			// TweenAlpha.Begin starts a fade from the current alpha to the target over duration
			// seconds.
			TweenAlpha.Begin(obj, duration, alpha);
		}

		private void SetItemSlotCanClick(string scriptId, bool canClick)
		{
			GameObject obj = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptId);
			// A missing object or a missing ItemSlot gives the same warning.
			ItemSlot itemSlot = obj == null ? null : obj.GetComponent<ItemSlot>();
			
			if (itemSlot == null)
			{
				log.Warn(LogPrefix(), "Could not find ItemSlot: " + scriptId);
			}
			else
			{
				itemSlot.CanClick = canClick;
			}
		}

		private void SetObjectActive(string scriptID, bool active)
		{
			GameObject obj;
			AnimatedDialogController dialog;
			// Script-loaded animated dialogs are checked first, so their names shadow registry
			// IDs.
			if (mScriptDialogs.TryGetValue(scriptID, out dialog))
			{
				obj = dialog.gameObject;
			}
			else
			{
				obj = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptID);
			}
			
			if (obj == null)
			{
				log.Warn(LogPrefix(), "Could not find object [" + scriptID + "] to set active on.");
				return;
			}

			// Check IDs to ignore
			bool canSetActive = false;

			// A matching ID sets the flag, and the SetActive call below is then skipped for that
			// object.
			for (int i = 0; i < mIgnoreScriptIDs.Length; ++i)
			{
				if (scriptID == mIgnoreScriptIDs[i])
					canSetActive = true;
			}

			if (!canSetActive)
			{
				obj.SetActive(active);
			}
		}

		private void SelectFleetTab(int index)
		{
			Singleton<RootView>.Inst.SelectFleetTab(index);
		}

		private void ClearContextMenu()
		{
			Singleton<RootView>.Inst.ContextMenu.Hide();
		}

		private void WaitForSlotFilled(string slotObjectID)
		{
			GameObject slotObj = Singleton<ScriptIDRegistry>.Inst.GetObject(slotObjectID);
			if (slotObj == null)
			{
				log.Error(LogPrefix(), "Can't find requested slot object [", slotObjectID, "]");
				return;
			}

			ItemSlot itemSlot = slotObj.GetComponent<ItemSlot>();

			// The cleanup and callback closures share itemSlot and callback; cleanup nulls both so
			// removal happens at most once.
			ItemSlot.ItemAddedToSlot callback = null;
			Action cleanupCallback = () =>
			{
				if ((itemSlot == null) || (callback == null))
				{
					return;
				}

				itemSlot.OnItemSlotOccupied -= callback;
				callback = null;
				itemSlot = null;
			};

			callback = (ItemSlot ItemSlot) =>
			{
				// Since this callback could be called afer the disable has happened play it safe
				if ((itemSlot == null) || (callback == null) || (cleanupCallback == null))
				{
					return;
				}

				DebugUtils.Assert(
					(mSuspendReason == SuspendReason.WaitForSlotFilled),
					"WaitForSlotFilled callback called byt not waiting for slot to be filled. State: ", mSuspendReason);

				mSuspendReason = SuspendReason.ResumeNextFrame;
				cleanupCallback();
				cleanupCallback = null;
			};

			// The unlink is stored before subscribing so that a forced resume can always detach.
			mForcedResumeCall = cleanupCallback;
			itemSlot.OnItemSlotOccupied += callback;

			mInstance.SuspendExecution();
			mSuspendReason = SuspendReason.WaitForSlotFilled;
		}

		private void TweenFromToObject(string target, string startObj, string endObj, float time)
		{
			if (!mScriptDialogs.ContainsKey(target))
			{
				log.Error(LogPrefix(), "TweenFromToObject: Error, specified target script object was not found.");
				return;
			}

			AnimatedDialogController ctrl = mScriptDialogs[target];

			GameObject beginObject = Singleton<ScriptIDRegistry>.Inst.GetObject(startObj);
			GameObject endObject = Singleton<ScriptIDRegistry>.Inst.GetObject(endObj);
			if (beginObject == null || endObject == null)
			{
				return;
			}

			TweenPosition twn = ctrl.gameObject.GetComponent<TweenPosition>();
			if (twn == null)
			{
				twn = ctrl.gameObject.AddComponent<TweenPosition>();
			}

			// Widget bound centres are used instead of transform positions, so the tween runs
			// between the visual centres of the two NGUI objects.
			Vector3 beginPos = NGUIMath.CalculateAbsoluteWidgetBounds(beginObject.transform).center;
			Vector3 endPos = NGUIMath.CalculateAbsoluteWidgetBounds(endObject.transform).center;

			// The object is moved to each end so that SetEndToCurrentValue and
			// SetStartToCurrentValue record the values in the tween's own coordinate space.
			ctrl.transform.position = endPos;
			twn.SetEndToCurrentValue();

			ctrl.transform.position = beginPos;
			twn.SetStartToCurrentValue();

			twn.duration = time;
			twn.method = UITweener.Method.EaseInOut;

			// The tween runs without suspending the script; OnTweenFinished only removes this
			// handler.
			EventDelegate.Add(twn.onFinished, OnTweenFinished);

			ctrl.transform.position = beginPos;
			twn.enabled = true;
			twn.PlayForward();
		}

		private void OnTweenFinished()
		{
			// UITweener.current is the tweener whose onFinished is being raised.
			EventDelegate.Remove(UITweener.current.onFinished, OnTweenFinished);
		}

		private void SetPauseOnAnimatedDialog(string targetDialog, string isPaused)
		{
			if (!mScriptDialogs.ContainsKey(targetDialog))
			{
				log.Error(LogPrefix(), "Can't find specified animated dialog with KEY: [" + targetDialog + "]");
				return;
			}
		}

		private void WaitForFleetTabSelect(string path)
		{
			// Requires both a registered object and a FleetTabController; either failure logs and
			// returns without suspending.
			GameObject obj = Singleton<ScriptIDRegistry>.Inst.GetObject(path);
			if (obj == null)
			{
				log.Error(LogPrefix(), "Unable to find game object: ", path);
				return;
			}

			FleetTabController tab = obj.GetComponent<FleetTabController>();
			if (tab == null)
			{
				log.Error(LogPrefix(), "Game object: ", NGUITools.GetHierarchy(obj), " (ScriptID: ", path,
						") does not have a FleetTabController");
				return;
			}

			Action<FleetTabController> callback = null;
			Action unlinkCallbacks = () =>
			{
				if ((tab == null) || (callback == null))
				{
					return;
				}

				tab.FleetTabSelected -= callback;
				callback = null;
				tab = null;
			};

			callback = (FleetTabController clickedTab) =>
			{
				// The selected tab should always be the one subscribed to, since only its event
				// carries this handler.
				DebugUtils.Assert(
					(clickedTab == tab),
					"Received click from a tab we are not listening to");
				if (tab == null || callback == null)
				{
					return;
				}

				// Unlinking first means a second selection event cannot resume the script twice.
				if (unlinkCallbacks != null)
				{
					unlinkCallbacks();
					unlinkCallbacks = null;
				}

				// After dispose the state is left alone, because a new wait may not be set up
				// here.
				if (!IsDisposed)
				{
					DebugUtils.Assert(
						(mSuspendReason == SuspendReason.WaitForFleetTabSelect),
						"WaitForFleetTabSelect: Resuming but state is invalid: ", mSuspendReason);
					mSuspendReason = SuspendReason.ResumeNextFrame;
				}
			};

			tab.FleetTabSelected += callback;
			mForcedResumeCall = unlinkCallbacks;

			mSuspendReason = SuspendReason.WaitForFleetTabSelect;
			mInstance.SuspendExecution();
		}

		/// <summary>
		/// Splits the comma list, subscribes to each resolvable object and returns an unlink
		/// action; the first input on any target unlinks them all and calls the callback once with
		/// that object and its list position.
		/// </summary>
		private Action AddInputCallbacks(string targetObjArray, OnInputCallback callback, bool useGloablAnyInput = false)
		{
			// For "a,b,c" with "b" unregistered, "a" reports index 0 and "c" index 2, so indices
			// follow the script's list, not the count found.
			string[] targetObjList = targetObjArray.Split(',');

			List<BoundInputCallback> continueCallbackSuppliers = new List<BoundInputCallback>(targetObjList.Length);

			UIEventListener.VoidDelegate anyInputCallback = null;
			OnInputCallback internalCallback = null;

			Action unlinkCallbacks = () =>
			{
				// Nulling these fields at the end makes a repeated unlink a no-op.
				if ((continueCallbackSuppliers == null) || (internalCallback == null))
				{
					return;
				}

				foreach (BoundInputCallback bind in continueCallbackSuppliers)
				{
					if (bind.Target is IScriptContinueTrigger)
					{
						((IScriptContinueTrigger)bind.Target).OnScriptContinueEvent -= bind.Callback;
					}
					else if (bind.Target is UIEventListener)
					{
						((UIEventListener)bind.Target).onScriptClick -= bind.Callback;
					}
					else
					{
						log.Error(LogPrefix(), "Unknown continue callback supplier type: ", bind.GetType().FullName);
					}
				}

				if (useGloablAnyInput && anyInputCallback != null)
				{
					UIEventTrigger.OnAnyTriggerClick -= anyInputCallback;
				}
				anyInputCallback = null;

				continueCallbackSuppliers = null;
				internalCallback = null;
			};

			// Lambda to execute callback
			internalCallback = (GameObject go, int index) =>
			{
				// Ignore rest if return to server has been requested
				if (IsPaused)
				{
					return;
				}

				// Do nothing if unset has been called
				if (unlinkCallbacks != null)
				{
					// Unlink before executing callback as it may do something that sets up new listeners
					unlinkCallbacks();
					if (callback != null)
					{
						callback(go, index);
					}
				}
				// Clearing both makes any later firing of a captured handler do nothing.
				unlinkCallbacks = null;
				callback = null;
			};

			// Handle each parameter
			int length = targetObjList.Length;
			for (int i = 0; i < length; ++i)
			{
				string path = targetObjList[i];

				GameObject node = Singleton<ScriptIDRegistry>.Inst.GetObject(path);

				if (node != null)
				{
					// A per-iteration copy is captured so each handler reports its own position.
					int targetIndex = i;

					// Check if the object passes custom marker events for binding these functions
					IScriptContinueTrigger trigger =
						(IScriptContinueTrigger)node.GetComponent(typeof(IScriptContinueTrigger));
					if (trigger != null)
					{
						UIEventListener.VoidDelegate ScriptContinueEventHandler = (GameObject go) =>
						{
							internalCallback(go, targetIndex);
						};

						continueCallbackSuppliers.Add(new BoundInputCallback
						{
							Index = targetIndex,
							Target = trigger,
							Callback = ScriptContinueEventHandler
						});
						trigger.OnScriptContinueEvent += ScriptContinueEventHandler;
					}
					else
					{
						UIEventListener listener = UIEventListener.Get(node);
						UIEventListener.VoidDelegate scriptClickedHandler = (GameObject go) =>
						{
							internalCallback(go, targetIndex);
						};

						continueCallbackSuppliers.Add(new BoundInputCallback
						{
							Index = targetIndex,
							Target = listener,
							Callback = scriptClickedHandler
						});
						listener.onScriptClick += scriptClickedHandler;
					}
				}
				else
				{
					log.Error(LogPrefix(), "Unable to find game object: ", path);
				}
			}

			if (useGloablAnyInput)
			{
				// The global hook reports index -1, since the input did not come from a listed
				// target.
				anyInputCallback = (GameObject go) =>
				{
					internalCallback(go, -1);
				};
				UIEventTrigger.OnAnyTriggerClick += anyInputCallback;
			}
			else if (continueCallbackSuppliers.Count == 0)
			{
				log.Error(LogPrefix(), "Unable to find any valid game object to wait for in list: ", targetObjArray);
			}

			return unlinkCallbacks;
		}

		// Input event
		private void WaitForInputOn(string targetObjArray)
		{
			// The returned unlink becomes the forced-resume action, so a forced resume detaches
			// every target.
			mForcedResumeCall = AddInputCallbacks(targetObjArray, (GameObject go, int idx) =>
			{
				// Check if the suspend reason is reset
				if (!IsDisposed)
				{
					DebugUtils.Assert(
						(mSuspendReason == SuspendReason.WaitForInputOn),
						"WaitForInputOn: Resuming but state is invalid: ", mSuspendReason);
					mSuspendReason = SuspendReason.ResumeNextFrame;
				}
			});

			// The reason is set right after suspending, before any input can fire, so the
			// callback's ResumeNextFrame comes after it.
			mInstance.SuspendExecution();
			mSuspendReason = SuspendReason.WaitForInputOn;
		}

		private void WaitForEntityEvent(string entityPath, string eventMsg)
		{
			Entity entity = mInstance.GetEntity(entityPath);
			if (entity == null)
			{
				// A missing entity still yields for one update and does not wait for any event.
				log.Error(LogPrefix(), "Unable to find entity: ", entityPath);

				mInstance.SuspendExecution();
				mSuspendReason = SuspendReason.ResumeNextFrame;
				return;
			}

			OnEntityEventDelegate callback = null;
			Action cleanupCallback = () =>
			{
				if (entity == null || callback == null)
				{
					return;
				}
				entity.OnEntityEvent -= callback;
				entity = null;
				callback = null;
			};

			// Split the incoming list into a list of events to wait for before resuming
			string[] allEventMessages = eventMsg.Split(',');
			// Wrap into register to hook the stuff above
			callback = (string evt, object data) =>
			{
				if (cleanupCallback == null)
				{
					return;
				}

				DebugUtils.Assert(
					(mSuspendReason == SuspendReason.WaitForEntityEvent),
					"WaitForEntityEvent: Common library is in the wrong state: ", mSuspendReason);

				// Still subscribed in a different wait state, the handler unsubscribes without
				// resuming.
				if (mSuspendReason != SuspendReason.WaitForEntityEvent)
				{
					cleanupCallback();
					cleanupCallback = null;
					return;
				}

				// Events not in the list are ignored and the subscription stays.
				if (System.Array.IndexOf(allEventMessages, evt) >= 0)
				{
					mSuspendReason = SuspendReason.ResumeNextFrame;
					cleanupCallback();
					cleanupCallback = null;
				}
			};

			entity.OnEntityEvent += callback;
			mForcedResumeCall = cleanupCallback;

			mSuspendReason = SuspendReason.WaitForEntityEvent;
			// Now wait for the script to resume
			mInstance.SuspendExecution();
		}

		///<summary>Halts script execution until a notification closes.</summary>
		///<param name="scriptId">Script Id of the notification to wait for.</param>
		private void WaitForNotificationClose(string scriptId)
		{
			GameObject notificationObject = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptId);
			if (notificationObject == null)
			{
				log.Error(LogPrefix(), "Unable to find game object: ", scriptId);
				return;
			}

			// Requires both the registered object and a NotificationItem; on failure it logs and
			// does not suspend.
			NotificationItem notification = notificationObject.GetComponent<NotificationItem>();
			if (notification == null)
			{
				log.Error(LogPrefix(), "Unable to find notification item on script id: ", scriptId);
				return;
			}

			Action<HUDNotificationItem> callback = null;
			Action cleanupCallback = () =>
			{
				if (notification != null && callback != null)
				{
					// The HUD notification may be gone by cleanup time, and it is checked before
					// unsubscribing.
					if (notification.HudNotification != null)
					{
						notification.HudNotification.OnClose -= callback;
					}
					callback = null;
					notification = null;
				}
			};

			callback = (HUDNotificationItem callingNotif) =>
			{
				// Can get called out of scope and when not intended, so take precautions
				if (notification == null || callback == null)
				{
					return;
				}

				cleanupCallback();

				DebugUtils.Assert(
					(mSuspendReason == SuspendReason.WaitForNotificationClose),
					"WaitForNotificationClose: Resuming but state is invalid: ", mSuspendReason);

				mSuspendReason = SuspendReason.ResumeNextFrame;
			};

			mForcedResumeCall = cleanupCallback;
			notification.HudNotification.OnClose += callback;

			mInstance.SuspendExecution();
			mSuspendReason = SuspendReason.WaitForNotificationClose;
		}

		private void SetBaseInstanceProperty(PropertyType type, string id, string name, string value)
		{
			string propType = null;
			// The type becomes a tag sent ahead of the values; e.g. IntProperty with id "7", name
			// "hp", value "10" dispatches ["i","7","hp","10"].
			switch (type)
			{
				case PropertyType.BoolProperty: propType = "b"; break;
				case PropertyType.FloatProperty: propType = "f"; break;
				case PropertyType.IntProperty: propType = "i"; break;
				case PropertyType.StringProperty: propType = "s"; break;
				default:
					log.Error(LogPrefix(), "Unknown property type: ", type);
					return;
			}
			Game.Inst.DispatchBase(new string[] { propType, id, name, value });
		}

		private void CenterOnScrollerIndex(string scrollerScriptID, int index)
		{
			GameObject scroller = Singleton<ScriptIDRegistry>.Inst.GetObject(scrollerScriptID);
			if (scroller == null)
			{
				log.Error(LogPrefix(), "Could not find object in function CenterOnScrollerIndex.");
				return;
			}

			UICenterOnChild centerOnChild = scroller.GetComponent<UICenterOnChild>();
			if (centerOnChild == null)
			{
				log.Error(LogPrefix(), "Could not find CenterOnChild component on scroller object.");
				return;
			}

			UIGrid grid = scroller.GetComponent<UIGrid>();
			// Without a UIGrid the function returns silently and does not suspend.
			if (grid != null)
			{
				// An index equal to or above the child count is rejected; index 2 of three
				// children is the last one.
				if (index >= grid.transform.childCount)
				{
					log.Error(LogPrefix(), "CenterOnScrollerIndex: Index out of bounds.");
					return;
				}

				SpringPanel.OnFinished callback = null;
				callback = () =>
				{
					mSuspendReason = SuspendReason.ResumeNextFrame;
					if (callback != null)
					{
						// The handler removes itself from onFinished once the spring finishes.
						centerOnChild.onFinished -= callback;
					}
				};

				// Setup callback to deregester from the spring panel, in case of a disposal before callback is called
				mForcedResumeCall = () =>
				{
					if (callback != null && centerOnChild != null)
					{
						centerOnChild.onFinished -= callback;
						callback = null;
					}
				};
				centerOnChild.onFinished += callback;

				mInstance.SuspendExecution();
				// The wait state is set before CenterOn starts, so the finish handler's
				// ResumeNextFrame is the last write whenever it fires.
				mSuspendReason = SuspendReason.WaitForCenterOnChild;

				Transform child = grid.transform.GetChild(index);
				centerOnChild.CenterOn(child);
			}
		}

		private void CenterOnScrollerChild(string scrollerScriptID, string childScriptID)
		{
			GameObject scroller = Singleton<ScriptIDRegistry>.Inst.GetObject(scrollerScriptID);
			GameObject child = Singleton<ScriptIDRegistry>.Inst.GetObject(childScriptID);
			if (scroller == null || child == null)
			{
				log.Error(LogPrefix(), "Could not find object in function CenterOnScrollChild.");
				return;
			}

			// Only a direct child of the scroller is accepted; deeper descendants are rejected.
			if (child.transform.parent != scroller.transform)
			{
				log.Error(LogPrefix(), "Specified child does not appear to be a child of the parent scroller.");
				return;
			}

			UICenterOnChild centerOnChild = scroller.GetComponent<UICenterOnChild>();
			if (centerOnChild == null)
			{
				log.Error(LogPrefix(), "Could not find CenterOnChild component on scroller object.");
				return;
			}

			// Unlike the index variant, no forced-resume unlink is stored for this wait.
			SpringPanel.OnFinished callback = null;
			callback = () =>
			{
				mSuspendReason = SuspendReason.ResumeNextFrame;
				centerOnChild.onFinished -= callback;
			};
			centerOnChild.onFinished += callback;

			mInstance.SuspendExecution();
			mSuspendReason = SuspendReason.WaitForCenterOnChild;

			centerOnChild.CenterOn(child.transform);
		}

		private void SetPosToNGUIObjLocation(string objToSet, string targetObj, float xOffset, float yOffset)
		{
			GameObject actualObj = Singleton<ScriptIDRegistry>.Inst.GetObject(objToSet);
			GameObject moveTo = Singleton<ScriptIDRegistry>.Inst.GetObject(targetObj);

			if (moveTo != null)
			{
				// The offset is taken through the camera that renders the target's layer and added
				// to the target's widget bound centre.
				Camera nguiCamera = NGUITools.FindCameraForLayer(moveTo.layer);

				Bounds b = NGUIMath.CalculateAbsoluteWidgetBounds(moveTo.transform);
				Vector3 pos = b.center + nguiCamera.transform.TransformPoint(xOffset, yOffset, 0);
				actualObj.transform.position = pos;
			}
		}

		// Swipe Event
		private void WaitForSwipeInputInDirection(int swipeDir)
		{
			// The int follows the enum values Left=1, Right=2, Up=3, Down=4, so 3 waits for an
			// upward swipe.
			mSwipeDir = (SwipeDirection)swipeDir;
			mDidSwipe = false;

			mInstance.SuspendExecution();
			mSuspendReason = SuspendReason.WaitForSwipeInDirection;

			// Registering makes InputManager call OnDown and OnUp; UpdateSuspended unregisters
			// once a matching swipe is seen.
			Singleton<Lib.Engine.Event.InputManager>.Inst.RegisterNGUIForActions(this);
		}

		// Timed Event
		private void WaitForTimeOrAnyInput(float time)
		{
			// With time 2 at Time.time 10, the deadline is 12; -1 means only a key press or touch
			// resumes.
			mSleepFinishTime = (time == -1) ? -1 : UnityEngine.Time.time + time;
			mInstance.SuspendExecution();
			mSuspendReason = SuspendReason.SleepOrInputEvent;
		}
		private void SetCurrentAnimationStateOnDialog(string dialogID, string stateName)
		{
			if (!mScriptDialogs.ContainsKey(dialogID))
			{
				log.Error(LogPrefix(), "Can't find dialog with ID [" + dialogID + "] to set state with name [" + stateName + "]");
				return;
			}

			AnimatedDialogController ctrl = mScriptDialogs[dialogID];

			// Plays the state on layer 0 from its start (normalised time 0).
			ctrl.RootAnimator.Play(stateName, 0, 0.0f);
		}

		private void SetNGUILabelText(string scriptID, string labelText)
		{
			GameObject node = Singleton<ScriptIDRegistry>.Inst.GetObject(scriptID);
			// Missing objects or labels are ignored without logging.
			if (node != null)
			{
				UILabel lbl = node.GetComponent<UILabel>();
				if (lbl != null)
				{
					lbl.text = labelText;
				}
			}
		}
		private void WaitOnAnimationEvent()
		{
			// UpdateSuspended has no case for AnimationEvent, so the base implementation decides
			// when the script resumes.
			mSuspendReason = SuspendReason.AnimationEvent;
			mInstance.SuspendExecution();
		}

		private void WaitForViewReady()
		{
			mSuspendReason = SuspendReason.WaitForViewReady;
			mInstance.SuspendExecution();
		}

		private void WaitForViewSpecific(RootView.ViewType view)
		{
		}

		private void CloseAllOpenDialogs()
		{
			Singleton<UIManager>.Inst.CloseAll(false);
		}

		public override ScriptUpdateState UpdateSuspended(float dt, ref string serverReturnVariable)
		{
			// Each case returns Running to keep waiting or clears the reason to resume;
			// event-driven waits end here through ResumeNextFrame, after their callbacks have
			// already unlinked.
			switch (mSuspendReason)
			{
				case SuspendReason.WaitForSwipeInDirection:
					if (mDidSwipe)
					{
						Singleton<Lib.Engine.Event.InputManager>.Inst.UnregisterNGUIForActions(this);
						mSuspendReason = SuspendReason.None;
						mForcedResumeCall = null;
						return ScriptUpdateState.Resume;
					}
					else
					{
						return ScriptUpdateState.Running;
					}

				case SuspendReason.SleepOrInputEvent:
					// && binds tighter than ||, so the script resumes on a passed deadline
					// (ignored when -1), on any key press or on any touch.
					if (mSleepFinishTime!= -1 && UnityEngine.Time.time >= mSleepFinishTime 
					    || UnityEngine.Input.anyKeyDown || UnityEngine.Input.touchCount > 0)
					{
						mSuspendReason = SuspendReason.None;
						mForcedResumeCall = null;
						return ScriptUpdateState.Resume;
					}
					else
					{
						return ScriptUpdateState.Running;
					}
				case SuspendReason.ResumeNextFrame:
					mSuspendReason = SuspendReason.None;
					// The unlink is dropped rather than run, since the event that set
					// ResumeNextFrame already removed its listeners.
					mForcedResumeCall = null;
					return ScriptUpdateState.Resume;

				case SuspendReason.ResumeNextFrame_WithData:
					mSuspendReason = SuspendReason.None;
					mForcedResumeCall = null;
					// The stored value is passed out and cleared, so it is delivered once.
					log.Info(LogPrefix(), "Responding with data: " + mReturnToServerVariable);
					serverReturnVariable = mReturnToServerVariable;
					mReturnToServerVariable = null;
					return ScriptUpdateState.ResumeWithData;

				case SuspendReason.WaitForLoadingScreenClosed:
					if (Singleton<RootView>.Inst.LoadingScreen != null
						&& Singleton<RootView>.Inst.LoadingScreen.gameObject != null
						&& !Singleton<RootView>.Inst.LoadingScreen.gameObject.activeInHierarchy)
					{
						mSuspendReason = SuspendReason.None;
						mForcedResumeCall = null;
						return ScriptUpdateState.Resume;
					}

					return ScriptUpdateState.Running;

				case SuspendReason.WaitForViewReady:
					if (Singleton<RootView>.Inst.CurrentView != null && Singleton<RootView>.Inst.CurrentView.IsLoaded)
					{
						mSuspendReason = SuspendReason.None;
						mForcedResumeCall = null;
						return ScriptUpdateState.Resume;
					}
					return ScriptUpdateState.Running;
				case SuspendReason.WaitForSpecificViewReady:
					if (Singleton<RootView>.Inst.CurrentViewType == mTargetView 
						&& Singleton<RootView>.Inst.LoadingScreen != null 
						&& Singleton<RootView>.Inst.LoadingScreen.gameObject != null
						&& !Singleton<RootView>.Inst.LoadingScreen.gameObject.activeInHierarchy)
	
					{
						// RespondWith switches to ResumeNextFrame_WithData, so this poll returns
						// Running and the next one returns "True".
						RespondWith("True");
					}
					return ScriptUpdateState.Running;
				case SuspendReason.WaitForTaldevexTableActive:
					if (mWaitForTaldevexTableActive.isActiveAndEnabled)
					{
						mSuspendReason = SuspendReason.None;
						return ScriptUpdateState.Resume;
					}
					return ScriptUpdateState.Running;
			}

			// Reasons not handled here, including None, go to the base implementation.
			return base.UpdateSuspended(dt, ref serverReturnVariable);
		}
		private void SetGameMode(string mode)
		{
			switch (mode)
			{
				case "base":
					//ensure we're switching.
					if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base)
						Singleton<RootView>.Inst.RequestBaseView();
					break;
				case "combat":
					if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Combat)
						Singleton<RootView>.Inst.RequestCombatView("-1", Singleton<Config>.Inst.COMBAT_SERVER_TEST_COMBAT, false, false, false, false, false);
					break;
				case "planet":
					PlanetView spv = Singleton<RootView>.Inst.CurrentView as PlanetView;
					// The planet request also fires when a planet view is open on a map other than
					// the home planet.
					if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Planet
							|| (spv != null && spv.MapId != Singleton<RootView>.Inst.HomePlanet))
						Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomePlanet);
					break;
				case "sector":
					SectorView ssv = Singleton<RootView>.Inst.CurrentView as SectorView;
					if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Sector
							|| (ssv != null && ssv.MapId != Singleton<RootView>.Inst.HomeSector))
						Singleton<RootView>.Inst.RequestMetaView(Singleton<RootView>.Inst.HomeSector);
					break;
			}
		}

		private void SetMetaView(int mapId)
		{
			Singleton<RootView>.Inst.RequestMetaView(mapId);
		}
	
		// Moves a UIAnchor based dialog/object to a specific (x, y) in pixel offsets
		private void SetAnchorPixelOffset(string path, Vector2 pixelOffset)
		{
			// A dialog's anchor is tried first, then an anchor on the registered object with the
			// same path.
			UIAnchor anchor = null;
			Lib.Engine.UIManagement.DialogController dialog = mInstance.GetDialog(path);
			if (dialog != null)
			{
				anchor = dialog.GetComponent<UIAnchor>();
			}

			if (anchor == null)
			{
				GameObject go = Singleton<ScriptIDRegistry>.Inst.GetObject(path);
				if (go != null)
				{
					anchor = go.GetComponent<UIAnchor>();
				}
			}

			if (anchor == null)
			{
				log.Error(LogPrefix(), "Unable to find anchor: ", path);
				return;
			}
			anchor.pixelOffset = pixelOffset;
		}

		private void SetScriptObjectScale(string path, Vector2 scale)
		{
			Lib.Engine.UIManagement.DialogController dialog = mInstance.GetDialog(path);
			// A dialog name wins over a registry ID; z scale is fixed at 1.
			GameObject obj = dialog == null ? Singleton<ScriptIDRegistry>.Inst.GetObject(path) : dialog.gameObject;

			if (obj == null)
			{
				log.Error(LogPrefix(), "Unable to find object: ", path);
				return;
			}

			obj.transform.localScale = new Vector3(scale.x, scale.y, 1.0f);
		}

		private void CloseDialog(string name)
		{
			mInstance.CloseDialog(name);
		}

		private void LoadSkipButton(string prefabPath)
		{
			// The dialog is always named "skipButton", so a second load uses the same name.
			mInstance.LoadDialog(
				"skipButton",
				RootView.LAYER_TUTORIAL_SKIP,
				prefabPath,
				null,
				Lib.Core.Process.Call<GameObject>.Make((GameObject go) =>
				{
					// Check if the script is disposed while loading
					if (IsDisposed)
					{
						// If the script ended during the load, the button dialog is closed and
						// nothing is wired up.
						Lib.Engine.UIManagement.DialogController dialog = go.GetComponent<Lib.Engine.UIManagement.DialogController>();
						if (dialog != null)
						{
							dialog.Close();
						}
						return;
					}

					mSkipTutorialButton = go.GetComponent<TutorialSkipButtonController>();
					// Applies a hide requested before the load finished.
					if (!mSkipTutorialVisible && mSkipTutorialButton != null)
					{
						mSkipTutorialButton.gameObject.SetActive(false);
					}

					UIEventTrigger trig = go.GetComponent<UIEventTrigger>();
					if (trig == null)
					{
						trig = go.AddComponent<UIEventTrigger>();
					}

					// Clicks are ignored while the loading screen is showing or missing; otherwise
					// they cancel the current trigger, or skip the tutorial when no cancel ID is
					// set.
					trig.onClick.Add(new EventDelegate(() =>
					{
						// Check if the script is disposed or if the loading screen is active
						if (IsDisposed || Singleton<RootView>.Inst.LoadingScreen == null
							|| Singleton<RootView>.Inst.LoadingScreen.gameObject.activeInHierarchy)
						{
							return;
						}

						CancelScriptTrigger();
					}));
				})
			);
		}

		private void SetSkipButtonActive(bool enabled)
		{
			// The value is stored even when no button exists yet, so the load callback can apply
			// it.
			mSkipTutorialVisible = enabled;
			if (mSkipTutorialButton != null)
			{
				mSkipTutorialButton.gameObject.SetActive(enabled);
			}
		}

		private void LoadDialogNoContext(string name, string path)
		{
			// Loaded on the tutorial layer with no context and no load callback.
			mInstance.LoadDialog(name, RootView.LAYER_TUTORIAL, path, null, null);
		}

		private void LoadDialogNoContextAtLayer(string name, string path, string layerName)
		{
			int uiLayerId;
			if (!Singleton<RootView>.Inst.TryParseUILayer(layerName, out uiLayerId))
			{
				log.Error(LogPrefix(), "Unable to find layer: '", layerName, "', Defaulting to tutorial layer");
				uiLayerId = RootView.LAYER_TUTORIAL;
			}

			mInstance.LoadDialog(name, uiLayerId, path, null, null);
		}

		private void LoadDialog(string name, string path, string contextStr)
		{
			mInstance.LoadDialog(name, RootView.LAYER_TUTORIAL, path, contextStr, null);
		}

		#region Dialog hacking....can't think of a better way right now without writing a new state machine
		/// <summary>
		/// Captured by WaitForTaldevexTableActive and polled by UpdateSuspended until the table
		/// becomes active and enabled.
		/// </summary>
		private DynamicTaldevexTableComponent mWaitForTaldevexTableActive = null;
		/// <summary>
		/// This is really dirty and symptomatic of a larger system inconsistency. Specifically designed to wait for
		///		the Crafting.JSON dialog's TablePackage to be available after loading Web/Unclaimed tabs and ultimately
		///		used by the scripting engine to determine if a to-be-scrolled table is active.
		/// </summary>
		private void WaitForTaldevexTableActive(string dialogTag)
		{
			DialogPackage target = Singleton<UIManager>.Inst.GetDialogPackageWithTag(dialogTag);
			// The wait starts only for an open, undisposed crafting dialog that has a current
			// table; otherwise the script keeps running.
			if (target != null && target.IsOpen)
			{
				CraftingDialog craftingDialog = target.Dialog as CraftingDialog;
				if (craftingDialog != null && !craftingDialog.IsDisposed)
				{
					mWaitForTaldevexTableActive = craftingDialog.GetCurrentTaldevexTable();
					if (mWaitForTaldevexTableActive != null)
					{
						mInstance.SuspendExecution();
						mSuspendReason = SuspendReason.WaitForTaldevexTableActive;
					}
				}
			}
		}

		private void ScrollTaldevexTableToItem(string dialogTag, string itemName)
		{
			DialogPackage target = Singleton<UIManager>.Inst.GetDialogPackageWithTag(dialogTag);
			if (target != null && target.IsOpen)
			{
				CraftingDialog craftingDialog = target.Dialog as CraftingDialog;
				if (craftingDialog != null && !craftingDialog.IsDisposed)
				{
					List<string> sortedList = craftingDialog.GetCurrentSortedItemsList();
					DynamicTaldevexTableComponent taldevexTable = craftingDialog.GetCurrentTaldevexTable();
					if (taldevexTable != null && sortedList != null)
					{
						// An unmatched item gives FindIndex -1, which the clamp turns into 0, the
						// first item.
						int itemIdx = Mathf.Clamp(sortedList.FindIndex(item =>
								Context.Root.GetValueOrElse(item + ".type.type", string.Empty) == itemName),
							0, sortedList.Count - 1);
						taldevexTable.JumpToItem(itemIdx, DynamicTaldevexTableComponent.Alignment.CENTRE);
						// Reports which half of the row holds the item: with 4 columns, index 7
						// gives column 3 > 2 and "1", index 5 gives column 1 and "0".
						mResponse = (itemIdx % taldevexTable.ColumnCount) > (taldevexTable.ColumnCount / 2) ? "1" : "0";
					}
				}
			}
		}

		private void SetTargetDialogTab(string dialogTag, int index)
		{
			DialogPackage target = Singleton<UIManager>.Inst.GetDialogPackageWithTag(dialogTag);
			if (target != null && target.IsOpen)
			{
				CraftingDialog craftingDialog = target.Dialog as CraftingDialog;
				if (craftingDialog != null && !craftingDialog.IsDisposed)
				{
					// Only an open, undisposed crafting dialog is switched.
					craftingDialog.TabController.SetTab(index);
				}
			}
		}
		#endregion

		private void PointArrowAt(string scriptObj, string arrowDir, float offsetX, float offsetY)
		{
		}

		#region Animation Dialog
		// Loads an animated prefab to a dialog and registers it with the name name
		private void LoadAnimatedPrefab(string name, string path)
		{
			// The name is bound into the load callback so the controller is stored under the
			// script's name.
			mInstance.LoadAnimatedDialog(name, RootView.LAYER_TUTORIAL, path, null,
								 Lib.Core.Process.Call<GameObject>.Make(OnAnimatedDialogLoaded, name));
		}

		private void OnAnimatedDialogLoaded(GameObject dialog, string name)
		{
			AnimatedDialogController ctrl = dialog.GetComponent<AnimatedDialogController>();
			
			// Dictionary.Add throws if this name is already registered.
			mScriptDialogs.Add(name, ctrl);
		}

		#endregion

		/// <summary>
		/// Callback on resize the screen
		/// </summary>
		/// <returns>Returns true if the event is to be terminated</returns>
		public bool OnResize()
		{
			return false;
		}

		/// <summary>
		/// Callback on delay
		/// </summary>
		/// <returns>Returns true if the event is to be terminated</returns>
		public bool OnDelay()
		{
			return false;
		}

		/// <summary>
		/// Callback on Enter
		/// </summary>
		/// <returns>Returns true if the event is to be terminated</returns>
		public bool OnEnter()
		{
			return false;
		}

		/// <summary>
		/// Callback on Leave
		/// </summary>
		/// <returns>Returns true if the event is to be terminated</returns>
		public bool OnLeave()
		{
			return false;
		}

		/// <summary>
		/// Callback on locked update
		/// </summary>
		public void OnLockedUpdate()
		{
		}

		/// <summary>
		/// Callback on input changed
		/// </summary>
		/// <param name="action">InputAction</param>
		/// <returns>Returns true if the event is to be terminated</returns>
		public bool OnInputChanged(int action)
		{
			return false;
		}

		/// <summary>
		/// Callback on lock removed
		/// </summary>
		/// <returns>Returns true if the event is to be terminated</returns>
		public bool OnLockRemoved()
		{
			return false;
		}

		/// <summary>
		/// Callback on Down
		/// </summary>
		public void OnDown()
		{
			// Records the press position as the start of a possible swipe.
			mStartDragPos = Singleton<Lib.Engine.Event.InputManager>.Inst.AbsoluteDownPosition;
		}

		/// <summary>
		/// Callback on Move
		/// </summary>
		public void OnMove()
		{
		}

		/// <summary>
		/// Callback on Up
		/// </summary>
		public void OnUp()
		{
			// The dominant axis decides the direction: start (100,100), end (40,120) gives dx -60,
			// dy 20, so horizontal with sign -1, which is Left.
			mEndDragPos = Singleton<Lib.Engine.Event.InputManager>.Inst.AbsoluteCurrentPosition;

			Vector2 dragDiff = mEndDragPos - mStartDragPos;
			Vector2 swipeDir = Vector2.zero;
			// When |dx| equals |dy| the vertical branch is taken.
			if (Mathf.Abs(dragDiff.x) > Mathf.Abs(dragDiff.y))
			{
				swipeDir = Vector2.right * Mathf.Sign(dragDiff.x);
				if (((int)swipeDir.x == -1) && (mSwipeDir == SwipeDirection.Left))
				{
					mDidSwipe = true;
				}
				else if (((int)swipeDir.x == 1) && (mSwipeDir == SwipeDirection.Right))
				{
					mDidSwipe = true;
				}
			}
			else
			{
				swipeDir = Vector2.up * Mathf.Sign(dragDiff.y);
				if (((int)swipeDir.y == 1) && (mSwipeDir == SwipeDirection.Up))
				{
					mDidSwipe = true;
				}
				else if (((int)swipeDir.y == -1) && (mSwipeDir == SwipeDirection.Down))
				{
					mDidSwipe = true;
				}
			}
		}

		/// <summary>
		/// Callback on key down
		/// </summary>
		/// <returns>Returns true if the event is to be terminated</returns>
		public bool OnKeyDown(Lib.Engine.Event.KeyboardEvent k)
		{
			return false;
		}

		/// <summary>
		/// Callback on key up
		/// </summary>
		/// <returns>Returns true if the event is to be terminated</returns>
		public bool OnKeyUp(Lib.Engine.Event.KeyboardEvent k)
		{
			return false;
		}

		/// <summary>
		/// Callback on NGUI press.
		/// </summary>
		public void OnNGUIPress(Collider collider)
		{
		}

		/// <summary>
		/// Callback on NGUI end.
		/// </summary>
		public void OnNGUIEnd()
		{
		}

		private void RespondWith(string result)
		{
			// The value is delivered by UpdateSuspended on its next poll through
			// ResumeNextFrame_WithData.
			mReturnToServerVariable = result;
			mSuspendReason = SuspendReason.ResumeNextFrame_WithData;
			mInstance.SuspendExecution();
		}

		private void ReqClientInt(string action, int defaultResult, string parameters)
		{
			// Suspends first; every branch then either sets a wait or calls RespondWith, which
			// answers on the next poll.
			mInstance.SuspendExecution();

			switch (action)
			{
				case "inputOn":
					// The script waits until one of the listed objects is clicked and receives its
					// list index as the answer.
					mForcedResumeCall = AddInputCallbacks(parameters, (GameObject go, int idx) =>
					{
						// Make sure we are disposed or waiting for a client response
						if (IsDisposed)
						{
							return;
						}

						DebugUtils.Assert((mSuspendReason == SuspendReason.WaitForInputOnSelect),
							"Received input select callback but not waiting on input. Current state: ", mSuspendReason);
						// A click that arrives in any other state is dropped without answering.
						if (mSuspendReason != SuspendReason.WaitForInputOnSelect)
						{
							return;
						}

						RespondWith(idx.ToString());
					});

					mSuspendReason = SuspendReason.WaitForInputOnSelect;
					break;
				case "getLaunchedFleet":
					string latestActiveProxy = null;
					long latestStart = long.MinValue;
					foreach (ProxyFleet proxy in Singleton<FleetManager>.Inst.ProxyFleets)
					{
						// Check for a fleet that exists in the sector and also that the sector id valid
						int fleetSectorId = proxy.MapID;
                        // A candidate is a fleet whose map is a positive ID equal to the home
                        // planet, with base and meta fleets, health above zero and activity state
                        // "idle".
                        if (fleetSectorId > 0 && Singleton<RootView>.Inst.HomePlanet == fleetSectorId && proxy.BaseFleet != null && proxy.MetaFleet != null && proxy.MetaFleet.Health > 0 && proxy.MetaFleet.ActivityState == "idle")
						{
							// Only set if not valid or new timestamp is larger (if present)
							if (string.IsNullOrEmpty(latestActiveProxy) ||
								(((latestStart <= 0) && (proxy.LasBattleStartTimestamp <= 0)) ||
								(latestStart < proxy.LasBattleStartTimestamp)))
							{
								latestActiveProxy = proxy.BaseFleet.Id;
								// An untimed fleet is stored as long.MinValue, so any later
								// positive timestamp replaces it.
								latestStart = (proxy.LasBattleStartTimestamp > 0) ? proxy.LasBattleStartTimestamp : long.MinValue;
							}
						}
					}

					if (!String.IsNullOrEmpty(latestActiveProxy))
					{
						RespondWith(latestActiveProxy);
					}
					else
					{
						// With no candidate, every fleet's state is logged before the default is
						// returned.
						StringBuilder bldr = StringUtil.EmptyStringBuilder;
						foreach(ProxyFleet proxy in Singleton<FleetManager>.Inst.ProxyFleets)
						{
							bldr.AppendLine().Append("\tFleet ID: ").Append(proxy.Id)
								.Append(", MapID: ").Append(proxy.MapID)
								.Append(", BaseFleet: ").Append(proxy.BaseFleet != null)
								.Append(", MetaFleet: ").Append(proxy.MetaFleet != null)
								.Append(", MetaFleetHealth: ").Append((proxy.MetaFleet != null) ? proxy.MetaFleet.Health.ToString() : "null")
								.Append(", Fleet in Combat: ").Append(proxy.FleetInCombat);
						}
						log.Error("Unable to find launched fleet, returning default result. Fleets: ", bldr.ToString());
						RespondWith(defaultResult.ToString());
					}
					break;
				case "isDialogOpen":
					// Answers "1" when an object is registered under the given script ID and "0"
					// otherwise.
					if (Singleton<ScriptIDRegistry>.Inst.GetObject(parameters) != null)
					{
						RespondWith("1");
					}
					else
					{
						RespondWith("0");
					}
					break;
				case "scrollTaldevexTableToItem":
					// Parameters are "dialogTag,itemName"; fewer than two comma-separated entries
					// throws.
					string[] paramArr = parameters.Split(',');
					ScrollTaldevexTableToItem(paramArr[0], paramArr[1]);
					// Geez, let's just tie it up with a bow....
					if (mResponse != "1" && mResponse != "0")
					{
						mResponse = "0";
					}
					RespondWith(mResponse);
					break;
				default:
					// Unknown actions answer with the default so the suspended script still
					// resumes.
					log.Error("Unknown request client int command: ", action, ", responding with default result of: ", defaultResult);
					RespondWith(defaultResult.ToString());
					break;
			}
		}

		/// <summary>
		/// Receives the object that got input and its position in the script's target list, or -1
		/// for the global hook.
		/// </summary>
		private delegate void OnInputCallback(GameObject go, int index);

		/// <summary>
		/// Records each subscription so the unlink action can remove the right handler from the
		/// right source.
		/// </summary>
		private struct BoundInputCallback
		{
			internal int Index;
			internal object Target;
			internal UIEventListener.VoidDelegate Callback;
		}

		#endregion
	}
}
