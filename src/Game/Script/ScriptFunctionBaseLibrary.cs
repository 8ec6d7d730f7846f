/*
 * Gives tutorial scripts a set of base-building commands under the library name "base": camera
 * focus, placement locks, input toggles, module selection, call-to-action effects and guided
 * module-move sequences. Waiting commands set mSuspendReason and call SuspendExecution, then
 * UpdateSuspended polls InteralUpdateSuspended on each update and returns Resume once the wait
 * condition holds. For the unpowered-location flow, setNextModuleToUnpoweredLocation installs a
 * grid placement override on RootView. The next placement runs OnOverrideGridPlacement, which
 * records the module id and an unpowered and a powered cell and then removes itself. Later
 * commands read those recorded values to place arrows, footprints, follow dialogs and move
 * sequences. Dispose, OnForceResume and OnResumeServer run the stored cleanup delegates so event
 * handlers and arrows do not outlive the wait that created them.
 */
using UnityEngine;
using Lib.Core.Logging;
using Lib.Engine.Script;
using Lib.Engine.UIManagement;
using Game.UIControllers.ContextMenu;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Entity;
using Game.Entity.Base;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.Script;
using Lib.Engine.GameData;

namespace Game.Script {
	public sealed class ScriptFunctionBaseLibrary : ScriptFunctionLibrary {
		private static global::Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionBaseLibrary));
		public const string NAME = "base";
		public override string Name {
			get { return NAME; }
		}

		/// <summary>
		/// What the suspended script is waiting for. None means this library holds no wait and
		/// defers to the base class. ResumeNextFrame makes the next poll succeed at once.
		/// </summary>
		private enum SuspendReason {
			None,
			ResumeNextFrame,
			WaitingForPlace,
			WaitingForBaseControlledEntities,
			WaitingForModuleInUnpoweredLocation,
		};

		private SuspendReason mSuspendReason = SuspendReason.None;
		/// <summary>
		/// Undoes the subscriptions of a pending wait when the wait ends early. Only
		/// WaitForModulePlace sets it. It is called on force-resume or dispose and simply dropped
		/// on a normal resume.
		/// </summary>
		private System.Action mForcedResumeCall = null;
		/// <summary>
		/// Controller ids parsed from the comma-separated script argument. Every one must resolve
		/// to an entity before the script resumes, and the array is nulled after success.
		/// </summary>
		private string[] mWaitForControlledEntities = null;
		/// <summary>
		/// The unpowered and powered cells are written by the placement manager in
		/// OnOverrideGridPlacement and zeroed by SetNextModuleToUnpoweredLocation.
		/// SetPoweredLocataionTo can replace the powered cell.
		/// </summary>
		private Vec2 mUnpoweredLocation = Vec2.zero;
		private Vec2 mPoweredLocation = Vec2.zero;
		private Vec2 mTargetUnpoweredLocation = Vec2.zero;
		/// <summary>
		/// Set only by a successful placement override and polled by the
		/// WaitingForModuleInUnpoweredLocation wait.
		/// </summary>
		private bool mFoundUnpoweredLocation = false;
		private bool mFindUnpoweredClosestToTarget = false;
		/// <summary>
		/// Controller id of the module the override placed. GetUnpoweredModuleEntity resolves it.
		/// </summary>
		private string mUnpoweredModuleId = null;
		/// <summary>
		/// Cancels the active move sequence built by ModuleMoveWithEntity: it stops a pending arrow
		/// setup and unhooks pickup and drop handlers.
		/// </summary>
		private System.Action mClearUnpoweredToPoweredArrow = null;

		public ScriptFunctionBaseLibrary() {}

		/// <summary>
		/// Each registration maps a script function name to a handler. The lambdas read the
		/// location fields when the script calls them, not at registration, so they always use the
		/// most recently recorded cells.
		/// </summary>
		public override void Init(global::Lib.Engine.Script.ScriptInstance instance) {
			base.Init(instance);

			Register<string, float>("focusOnBuilding", FocusOnBuilding);
			Register<Vector2, Vector2, float>("focusOnGridCell", FocusOnGridCell);
			Register<Vector2, Vector2>("lockBuildingPlacement", LockBuildingPlacement);
			Register("clearBuildingPlacementLock", ClearBuildingPlacementLock);
			Register("disableBuildingPlacement", DisableBuildingPlacement);
			Register("enableBuildingPlacement", EnableBuildingPlacement);
			Register("waitForModulePlace", WaitForModulePlace);
			Register("disableCameraMoveOnModuleDrag", DisableCameraMoveOnModuleDrag);
			Register("enableCameraMoveOnModuleDrag", EnableCameraMoveOnModuleDrag);
			Register("disableModuleSelect", DisableModuleSelect);
			Register("enableModuleSelect", EnableModuleSelect);
			Register("disableModuleMove", DisableModuleMove);
			Register("enableModuleMove", EnableModuleMove);
			Register<string>("preventCompletion", PreventCompletion);
			Register<string>("allowCompletion", AllowCompletion);
			Register<string>("waitForBaseControllerEntities", WaitForBaseControllerEntities);
			Register<string>("selectModule", SelectModule);
			Register<string>("setHomePlanetContext", SetHomePlanetContext);
			// Passes false with a zero target so the placement manager picks a location with no
			// target preference.
			Register("setNextModuleToUnpoweredLocation", () => SetNextModuleToUnpoweredLocation(false, Vec2.zero));
			Register("waitForModuleInUnpoweredLocation", WaitForModuleInUnpoweredLocation);
			Register("enableInputOnUnpoweredModule", EnableInputOnUnpoweredModule);
			Register("disableInputOnUnpoweredModule", DisableInputOnUnpoweredModule);
			// An empty selectFx makes the move sequence skip all effect-group changes, because
			// every fx step checks string.IsNullOrEmpty.
			Register<string, string>("playUnpoweredMoveModuleSquence", (a, b) => PlayUnpoweredMoveModuleSquence(a, b, string.Empty));
			Register<ArrowDialogController.ArrowDir, bool>("pointArrowAtUnpoweredModule", (a, b) => PointArrowAtUnpoweredModule(a, b, null));
			Register<ArrowDialogController.ArrowDir, bool, string>("pointArrowModeAtUnpoweredModule", PointArrowAtUnpoweredModule);
			// Locks placement to a one-by-one cell area at the powered location as it stands when
			// the script calls this.
			Register("lockBuildingPlacementToPoweredLocation", () => LockBuildingPlacement(mPoweredLocation.ToVector2(), Vector2.one));
			Register<string, string>("loadFollowDialogAtUnpoweredLocation", (a, b) => LoadFollowDialogAtGridPosition(a, b, mUnpoweredLocation.X, mUnpoweredLocation.Y));
			Register<string, Color32>("showFootprintAtUnpoweredLocation", (a, b) => ShowFootprintAt(mUnpoweredLocation, a, b));
			Register<ArrowDialogController.ArrowDir, bool>("pointArrowAtUnpoweredLocation", (a, b) => PointArrowAtGridPos(mUnpoweredLocation, a, b, null));
			Register<ArrowDialogController.ArrowDir, bool, string>("pointArrowMoveAtUnpoweredLocation", (a, b, c) => PointArrowAtGridPos(mUnpoweredLocation, a, b, c));
			Register<string, string>("loadFollowDialogAtPoweredLocation", (a, b) => LoadFollowDialogAtGridPosition(a, b, mPoweredLocation.X, mPoweredLocation.Y));
			Register<string, Color32>("showFootprintAtPoweredLocation", (a, b) => ShowFootprintAt(mPoweredLocation, a, b));
			Register<ArrowDialogController.ArrowDir, bool>("pointArrowAtPoweredLocation", (a, b) => PointArrowAtGridPos(mPoweredLocation, a, b, null));
			Register<ArrowDialogController.ArrowDir, bool, string>("pointArrowMoveAtPoweredLocation", (a, b, c) => PointArrowAtGridPos(mPoweredLocation, a, b, c));
			// The Vector2 argument is converted to Vec2 and used as the target for the
			// closest-location search.
			Register<Vector2>("setNextModuleToUnpoweredLocationClosestTo", (pos) => SetNextModuleToUnpoweredLocation(true, new Vec2(pos)));
			Register<string, string>("setModuleCTAfx", SetModuleCTAfx);
			Register<string>("clearModuleCTAfx", ClearModuleCTAfx);
			Register<string, string, string>("playUnpoweredMoveModuleSquenceWithFx", PlayUnpoweredMoveModuleSquence);
			Register<int, int>("setPoweredLocationTo", SetPoweredLocataionTo);
			Register<string, string, string, string>("playModuleMoveSequenceWithFx", PlayModuleMoveSequence);
			Register<float>("focusOnSelectedBuilding", FocusOnSelectedBuilding);
		}

		/// <summary>
		/// After base disposal, any pending module-placed subscription and move-sequence handlers
		/// are released. The placement override is removed only if it still points at this
		/// instance.
		/// </summary>
		public override void Dispose() {
			base.Dispose();
			if (mForcedResumeCall != null) {
				mForcedResumeCall();
				mForcedResumeCall = null;
			}
			if (mClearUnpoweredToPoweredArrow != null) {
				mClearUnpoweredToPoweredArrow();
				mClearUnpoweredToPoweredArrow = null;
			}
			ClearPlacementCallback();
		}

		/// <summary>
		/// On a server resume only the move-sequence arrow is torn down. The suspend state is left
		/// to the other paths.
		/// </summary>
		public override void OnResumeServer() {
			base.OnResumeServer();
			if (mClearUnpoweredToPoweredArrow != null) {
				mClearUnpoweredToPoweredArrow();
				mClearUnpoweredToPoweredArrow = null;
			}
		}

		/// <summary>
		/// The cleanup call runs only if this library was still waiting. It is nulled in every case
		/// so a stale delegate cannot run later. The move sequence is cancelled as well.
		/// </summary>
		public override void OnForceResume() {
			base.OnForceResume();
			if (mSuspendReason != SuspendReason.None) {
				mSuspendReason = SuspendReason.None;
				if (mForcedResumeCall != null) { mForcedResumeCall(); }
			}
			mForcedResumeCall = null;
			if (mClearUnpoweredToPoweredArrow != null) {
				mClearUnpoweredToPoweredArrow();
				mClearUnpoweredToPoweredArrow = null;
			}
		}

		/// <summary>
		/// The &amp;&amp; short-circuits, so with no wait of its own this library falls through to
		/// the base class. On a met condition the cleanup delegate is dropped uncalled, since the
		/// handler that ended the wait already unsubscribed itself.
		/// </summary>
		public override ScriptUpdateState UpdateSuspended(float dt, ref string serverReturnVariable) {
			if (mSuspendReason != SuspendReason.None && InteralUpdateSuspended(dt)) {
				mSuspendReason = SuspendReason.None;
				mForcedResumeCall = null;
				return ScriptUpdateState.Resume;
			}
			return base.UpdateSuspended(dt, ref serverReturnVariable);
		}

		/// <summary>
		/// Returns false for None and WaitingForPlace. A placement wait ends only when its event
		/// handler switches the reason to ResumeNextFrame.
		/// </summary>
		private bool InteralUpdateSuspended(float dt) {
			switch(mSuspendReason) {
				case SuspendReason.ResumeNextFrame: return true;
				// Needs a BaseView, a controller for each id and a visual entity for each
				// controller. For ids "a,b", if "b" has a controller but no entity yet, this
				// returns false and checks again on the next update. Ids are not trimmed, so " b"
				// would be looked up with its space.
				case SuspendReason.WaitingForBaseControlledEntities: {
					var baseControl = RootView.Inst.BaseControl;
					var baseView = RootView.Inst.CurrentView as BaseView;
					if(baseView == null || baseControl == null) { return false; }
					foreach(var id in mWaitForControlledEntities) {
						var controller = baseControl.FindObj(id);
						if(controller == null) { return false; }
						global::Lib.Engine.Entity.Entity entity = baseView.GetEntityFromController(controller);
						if(entity == null) { return false; }
					}
					mWaitForControlledEntities = null;
					return true;
				}
				case SuspendReason.WaitingForModuleInUnpoweredLocation: return mFoundUnpoweredLocation;
			}
			return false;
		}

		private void FocusOnBuilding(string id, float time) {
			RootView.Inst.ScrollToBaseObjectByID(id, time);
		}

		/// <summary>
		/// Focuses on the current context menu target. A missing menu or a null or disposed target
		/// is logged both locally and remotely, and no camera move happens.
		/// </summary>
		private void FocusOnSelectedBuilding(float time) {
			var contextMenu = RootView.Inst.ContextMenu;
			if(contextMenu == null) {
				log.Error(LogPrefix(), "Attempting to focus on current context menu target, but context menu is null");
				log.Remote("ERROR.ScriptFunctionBaseLibrary.FocusOnSelectedBuilding", "Attempting to focus on current context menu target, but context menu is null");
				return;
			}
			var target = contextMenu.CurrentContextTarget();
			if(Disposable.IsNullOrDisposed(target)) {
				log.Error(LogPrefix(), "Attempting to focus on current context menu target, but context menu target is null");
				log.Remote("ERROR.ScriptFunctionBaseLibrary.FocusOnSelectedBuilding", "Attempting to focus on current context menu target, but context menu target is null");
				return;
			}
			FocusOnBuilding(target.Id, time);
		}

		/// <summary>
		/// Looks the context up by name from Context.Root. A missing view ends silently, while an
		/// unknown name is logged.
		/// </summary>
		private void SetHomePlanetContext(string contextStr) {
			var view = GetView<GameView>();
			if(view == null) { return; }
			var context = Context.Root.Exists(contextStr) as Context;
			if(context == null) {
				log.Error(LogPrefix(), "Unable to find home planet context: ", contextStr);
				return;
			}
			view.SetHomePlanetContext(context);
		}

		private void FocusOnGridCell(Vector2 gridPos, Vector2 gridSize, float time) {
			var view = GetView<GameView>();
			if(view == null) { return; }
			view.ScrollToGridCoordinates(gridPos, gridSize, time);
		}

		/// <summary>
		/// Locks building placement to the given grid position and size. It does nothing when no
		/// BaseView is available.
		/// </summary>
		private void LockBuildingPlacement(Vector2 pos, Vector2 size) {
			var view = GetView<BaseView>();
			if(view == null) { return; }
			view.SetPlacementLocked(pos, size);
		}

		private void DisableCameraMoveOnModuleDrag() {
			var view = GetView<GameView>();
			if(view == null) { return; }
			view.AllowModuleDragMoveCamera = false;
		}

		private void EnableCameraMoveOnModuleDrag() {
			var view = GetView<GameView>();
			if(view == null) { return; }
			view.AllowModuleDragMoveCamera = true;
		}

		private void DisableModuleSelect() {
			var view = GetView<GameView>();
			if(view == null) { return; }
			view.AllowModuleSelect = false;
		}

		private void EnableModuleSelect() {
			var view = GetView<GameView>(false);
			if(view == null) { return; }
			view.AllowModuleSelect = true;
		}

		private void DisableModuleMove() {
			var view = GetView<GameView>(true);
			if(view == null) { return; }
			view.AllowModuleMove = false;
		}

		private void EnableModuleMove() {
			var view = GetView<GameView>(false);
			if(view == null) { return; }
			view.AllowModuleMove = true;
		}

		private void ClearBuildingPlacementLock() {
			var view = GetView<BaseView>(false);
			if(view == null) { return; }
			view.ClearPlacementLock();
		}

		private void DisableBuildingPlacement() {
			var view = GetView<BaseView>();
			if(view == null) { return; }
			view.DisableBuildingPlacement(true);
		}

		private void EnableBuildingPlacement() {
			var view = GetView<BaseView>(false);
			if(view == null) { return; }
			view.DisableBuildingPlacement(false);
		}

		/// <summary>
		/// The handler removes itself on first use, and its own null check stops a second run. It
		/// switches to ResumeNextFrame instead of resuming directly, so the resume happens in
		/// UpdateSuspended. If the library was disposed or the wait already changed, it only
		/// unsubscribes.
		/// </summary>
		private void WaitForModulePlace() {
			var view = GetView<BaseView>();
			if(view == null) { return; }

			System.Action<Module> onPlacedCallback = null;
			onPlacedCallback = (Module m) => {
				if(onPlacedCallback == null) { return; }
				view.OnModulePlaced -= onPlacedCallback;
				onPlacedCallback = null;
				if(IsDisposed || mSuspendReason != SuspendReason.WaitingForPlace) { return; }
				mSuspendReason = SuspendReason.ResumeNextFrame;
			};
			
			// If the script is force-resumed or disposed before any placement, this removes the
			// handler that never fired.
			mForcedResumeCall = () => {
				if(onPlacedCallback != null) {
					view.OnModulePlaced -= onPlacedCallback;
					onPlacedCallback = null;
				}
			};

			// The subscription is made before suspending, so a placement raised during the suspend
			// call is still caught.
			view.OnModulePlaced += onPlacedCallback;

			mSuspendReason = SuspendReason.WaitingForPlace;
			mInstance.SuspendExecution();
		}

		/// <summary>
		/// Both completion commands find the module controller by id and pass true to prevent or
		/// false to allow. An unknown id is only logged.
		/// </summary>
		private void PreventCompletion(string id) {
			var ctrl = RootView.Inst.BaseControl.FindObj<ModuleController>(id);
			if(ctrl == null) {
				log.Error(LogPrefix(), "Unable to find module: ", id);
				return;
			}
			ctrl.DisableProgressCompleteAndReset(true);
		}

		private void AllowCompletion(string id) {
			var ctrl = RootView.Inst.BaseControl.FindObj<ModuleController>(id);
			if(ctrl == null) {
				log.Error(LogPrefix(), "Unable to find module: ", id);
				return;
			}
			ctrl.DisableProgressCompleteAndReset(false);
		}

		/// <summary>
		/// Splits the id list on commas and suspends until InteralUpdateSuspended finds entities
		/// for all of them.
		/// </summary>
		private void WaitForBaseControllerEntities(string ids) {
			mWaitForControlledEntities = ids.Split(new char[] {','});
			mSuspendReason = SuspendReason.WaitingForBaseControlledEntities;
			mInstance.SuspendExecution();
		}

		/// <summary>
		/// Resolves id to controller, then to its Module entity, and selects it. Each failed step
		/// logs and returns.
		/// </summary>
		private void SelectModule(string id) {
			var baseView = GetView<BaseView>();
			if(baseView == null) { return; }
			var ctrl = RootView.Inst.BaseControl.FindObj<ModuleController>(id);
			if(ctrl == null) {
				log.Error(LogPrefix(), "Unable to find module: ", id);
				return;
			}
			var ent = baseView.GetEntityFromController(ctrl) as Module;
			if(ent == null) {
				log.Error(LogPrefix(), "Unable to find entity for module: ", id);
				return;
			}
			ent.ModuleSelect();
		}

		/// <summary>
		/// Only SetNextModuleToUnpoweredLocation resets the found flag. Without a fresh call before
		/// this, the flag left by the previous placement decides whether the wait ends.
		/// </summary>
		private void WaitForModuleInUnpoweredLocation() {
			mSuspendReason = SuspendReason.WaitingForModuleInUnpoweredLocation;
			mInstance.SuspendExecution();
		}

		/// <summary>
		/// Clears every recorded result before installing the override, so commands that read the
		/// locations see zero until the next placement is handled.
		/// </summary>
		private void SetNextModuleToUnpoweredLocation(bool useClosestTarget, Vec2 targetLocation) {
			mFindUnpoweredClosestToTarget = useClosestTarget;
			mFoundUnpoweredLocation = false;
			mUnpoweredLocation = Vec2.zero;
			mPoweredLocation = Vec2.zero;
			mTargetUnpoweredLocation = targetLocation;
			RootView.Inst.OverrideGridPlacementFunction = OnOverrideGridPlacement;
		}

		/// <summary>
		/// Delegate equality compares target and method, so this removes the override only when it
		/// belongs to this instance and leaves any other handler in place.
		/// </summary>
		private void ClearPlacementCallback() {
			if(RootView.Inst.OverrideGridPlacementFunction == new OverrideGridPlacementDelegate(OnOverrideGridPlacement)) {
				RootView.Inst.OverrideGridPlacementFunction = null;
			}
		}

		/// <summary>
		/// On the disposed or missing-controller path it returns false with a zero position and
		/// stays installed for the next placement. On success it records the results, hands back
		/// the unpowered cell and removes itself, so it applies to one module only.
		/// </summary>
		private bool OnOverrideGridPlacement(GridPlacementManager placementManager, Module module, out Vec2 pos) {
			if(IsDisposed || module == null || module.Controller == null) {
				pos = Vec2.zero;
				return false;
			}
			mUnpoweredModuleId = module.Controller.Id;
			mFoundUnpoweredLocation = true;
			if(mFindUnpoweredClosestToTarget) {
				// The closest-to-target overload uses mTargetUnpoweredLocation stored by
				// SetNextModuleToUnpoweredLocation.
				placementManager.SelectTutorialUnpoweredLocation(out mUnpoweredLocation, out mPoweredLocation, mTargetUnpoweredLocation);
			} else {
				placementManager.SelectTutorialUnpoweredLocation(out mUnpoweredLocation, out mPoweredLocation);
			}
			pos = mUnpoweredLocation;
			ClearPlacementCallback();
			return true;
		}

		/// <summary>
		/// Returns null and logs if no placement has been recorded yet, because the id is still
		/// null or empty.
		/// </summary>
		private Module GetUnpoweredModuleEntity() {
			return GetModuleFromId(mUnpoweredModuleId);
		}

		/// <summary>
		/// Resolves id, base controller, BaseView, controller and Module entity in order. The first
		/// failure logs and returns null.
		/// </summary>
		private Module GetModuleFromId(string id) {
			if(string.IsNullOrEmpty(id)) {
				log.Error(LogPrefix(), "Unpowered module id not specified");
				return null;
			}

			if(RootView.Inst.BaseControl == null) {
				log.Error(LogPrefix(), "Base controller is null");
				return null;
			}

			var baseView = GetView<BaseView>();
			if(baseView == null) { return null; }

			var ctrl = RootView.Inst.BaseControl.FindObj(id);
			if(ctrl == null) {
				log.Error(LogPrefix(), "Unable to find controller: ", id);
				return null;
			}
			var ent = baseView.GetEntityFromController(ctrl) as Module;
			if(ent == null) {
				log.Error(LogPrefix(), "Unable to find visual entity for controller: ", id);
				return null;
			}
			return ent;
		}
				
		/// <summary>
		/// Both input commands act on the recorded module. They add or remove its manual input
		/// exception on the script instance.
		/// </summary>
		private void EnableInputOnUnpoweredModule() {
			var ent = GetUnpoweredModuleEntity();
			if(ent == null) { return; }
			mInstance.ManualEnableInputOnEntity(ent);
		}

		private void DisableInputOnUnpoweredModule() {
			var ent = GetUnpoweredModuleEntity();
			if(ent == null) { return; }
			mInstance.RemoveManualEnableInput(ent);
		}

		/// <summary>
		/// Leads the player to drag a module. While it sits still, an arrow points at it, the
		/// "unpowered" dialogs show and the select fx plays. While it is carried, the arrow points
		/// at the powered cell, the "powered" dialogs show and the fx is removed.
		/// </summary>
		private void ModuleMoveWithEntity(BaseView view, Module ent, string selectFx, string[] unpoweredDialogsPaths, string[] poweredDialogsPaths) {
			var commonLibrary = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(commonLibrary == null) {
				log.Error(LogPrefix(), "Common library is not currently active");
				return;
			}

			System.Action clearCallbacks = null;

			// The arrow arrives through a callback. This flag covers a cancel that happens before
			// it arrives, while clearCallbacks exists only after the arrow is set up.
			bool cancelled = false;
			mClearUnpoweredToPoweredArrow = () => {
				cancelled = true;
				if(clearCallbacks != null) { clearCallbacks(); }
				clearCallbacks = null;
			};

			commonLibrary.GetArrow(Call<ArrowDialogController>.Make(arrow => {
				if(cancelled) { return; }
				arrow.Init(view.Iso);
				arrow.SetArrowDir(ArrowDialogController.ArrowDir.Down);
				arrow.SetArrowMode(null);
				arrow.gameObject.SetActive(true);

				System.Action onArrowPickup = null;
				System.Action onArrowDrop = null;
				// Unhooks both handlers, removes the fx and nulls the shared ent and arrow
				// captures. Any late handler call then hits the null guards and returns.
				clearCallbacks = () => {
					if(onArrowPickup != null || onArrowDrop != null) {
						if(onArrowPickup != null) {
							ent.OnModulePickup -= onArrowPickup;
							onArrowPickup = null;
						}
						if(onArrowDrop != null) {
							ent.OnModuleDrop -= onArrowDrop;
							onArrowDrop = null;
						}
						if(ent != null && !string.IsNullOrEmpty(selectFx)) { ent.RemoveFxGroup(selectFx); }
						ent = null;
						arrow = null;
					}
				};

				// true shows the powered dialogs and hides the unpowered ones, and false does the
				// opposite. Dialog paths that GetDialog cannot find are skipped.
				var showDialogs = new System.Action<bool>(showPowered => {
					if(IsDisposed || mInstance == null) { return; }
					foreach(var path in poweredDialogsPaths) {
						DialogController dialog = mInstance.GetDialog(path);
						if(dialog != null) { dialog.gameObject.SetActive(showPowered); }
					}
					foreach(var path in unpoweredDialogsPaths) {
						DialogController dialog = mInstance.GetDialog(path);
						if(dialog != null) { dialog.gameObject.SetActive(!showPowered); }
					}
					if(!string.IsNullOrEmpty(selectFx)) {
						if(showPowered) { ent.RemoveFxGroup(selectFx); }
						else { ent.CreateFxGroup(selectFx); }
					}
				});

				// The powered cell is read once, when the arrow arrives, so a later
				// SetPoweredLocataionTo does not move the target of an arrow already set up.
				var powerdLoc = mPoweredLocation.ToVector2();
				onArrowPickup = () => {
					if(IsDisposed || mInstance == null || arrow == null || ent == null) { return; }
					arrow.SetGridPosTarget(powerdLoc);
					showDialogs(true);
				};

				onArrowDrop = () => {
					if(IsDisposed || mInstance == null || arrow == null || ent == null) { return; }
					arrow.SetEntityTarget(ent);
					showDialogs(false);
				};
				// Deselects before hooking the handlers. The direct onArrowDrop call then sets the
				// starting state: arrow on the module, unpowered dialogs, fx on.
				ent.Deselect();
				ent.OnModulePickup += onArrowPickup;
				ent.OnModuleDrop += onArrowDrop;
				onArrowDrop();
			}), true);
		}

		/// <summary>
		/// Comma-separated dialog path lists are split, then the sequence runs on the module
		/// recorded by the placement override.
		/// </summary>
		private void PlayUnpoweredMoveModuleSquence(string unpoweredDialogsStr, string poweredDialogsStr, string selectFx) {

			var unpoweredDialogsPaths = unpoweredDialogsStr.Split(new[] {','});
			var poweredDialogsPaths = poweredDialogsStr.Split(new[] {','});

			var ent = GetUnpoweredModuleEntity();
			if(ent == null) { return; }

			var view = GetView<BaseView>();
			if(view == null) { return; }

			ModuleMoveWithEntity(view, ent, selectFx, unpoweredDialogsPaths, poweredDialogsPaths);
		}

		/// <summary>
		/// Same sequence for any module id. The "current" dialogs show while the module sits still,
		/// and the "target" dialogs show while it is carried.
		/// </summary>
		private void PlayModuleMoveSequence(string currentDialogString, string targetDialogString, string targetModuleId, string selectFx) {

			var unpoweredDialogsPaths = currentDialogString.Split(new[] {','});
			var poweredDialogsPaths = targetDialogString.Split(new[] {','});

			var ent = GetModuleFromId(targetModuleId);
			if(ent == null) { return; }

			var view = GetView<BaseView>();
			if(view == null) { return; }

			ModuleMoveWithEntity(view, ent, selectFx, unpoweredDialogsPaths, poweredDialogsPaths);
		}

		/// <summary>
		/// Replaces the recorded powered cell. Later calls that read it, such as
		/// lockBuildingPlacementToPoweredLocation or a new move sequence, see the new value.
		/// </summary>
		private void SetPoweredLocataionTo(int poweredXPos, int poweredYPos) {
			mPoweredLocation = new Vec2(poweredXPos, poweredYPos);
		}

		/// <summary>
		/// The arrow, footprint and follow-dialog helpers below forward to
		/// ScriptFunctionCommonLibrary. They log and do nothing when that library is not active.
		/// </summary>
		private void PointArrowAtUnpoweredModule(ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode) {
			var commonLibrary = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(commonLibrary == null) {
				log.Error(LogPrefix(), "Common library is not currently active");
				return;
			}
			var ent = GetUnpoweredModuleEntity();
			if(ent == null) { return; }
			commonLibrary.PointArrowAtEntity(ent, dir, autoHide, arrowMode);
		}

		private void PointArrowAtGridPos(Vec2 pos, ArrowDialogController.ArrowDir dir, bool autoHide, string arrowMode) {
			var commonLibrary = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(commonLibrary == null) {
				log.Error(LogPrefix(), "Common library is not currently active");
				return;
			}
			commonLibrary.PointArrowAtGridPos(pos.ToVector2(), dir, autoHide, arrowMode);
		}

		private void ShowFootprintAt(Vec2 pos, string name, Color32 color) {
			var commonLibrary = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(commonLibrary == null) {
				log.Error(LogPrefix(), "Common library is not currently active");
				return;
			}
			// The footprint always covers a single one-by-one cell at the given position.
			commonLibrary.ShowFootprintAt(name, pos.X, pos.Y, 1, 1, color);
		}

		private void LoadFollowDialogAtGridPosition(string name, string path, int xGrid, int yGrid) {
			var commonLibrary = mInstance.GetActiveLibrary<ScriptFunctionCommonLibrary>();
			if(commonLibrary == null) {
				log.Error(LogPrefix(), "Common library is not currently active");
				return;
			}
			commonLibrary.LoadFollowDialogAtGridPosition(name, path, xGrid, yGrid);
		}

		/// <summary>
		/// Clearing and setting CTA fx use the same lookup chain as SelectModule: controller by id,
		/// then Module entity.
		/// </summary>
		private void ClearModuleCTAfx(string id) {
			var baseView = GetView<BaseView>();
			if(baseView == null) { return; }
			var ctrl = RootView.Inst.BaseControl.FindObj<ModuleController>(id);
			if(ctrl == null) {
				log.Error(LogPrefix(), "Unable to find module: ", id);
				return;
			}
			var ent = baseView.GetEntityFromController(ctrl) as Module;
			if(ent == null) {
				log.Error(LogPrefix(), "Unable to find entity for module: ", id);
				return;
			}
			ent.ClearCTAfx(false);
		}

		private void SetModuleCTAfx(string id, string fxStr) {
			var baseView = GetView<BaseView>();
			if(baseView == null) { return; }
			var ctrl = RootView.Inst.BaseControl.FindObj<ModuleController>(id);
			if(ctrl == null) {
				log.Error(LogPrefix(), "Unable to find module: ", id);
				return;
			}
			var ent = baseView.GetEntityFromController(ctrl) as Module;
			if(ent == null) {
				log.Error(LogPrefix(), "Unable to find entity for module: ", id);
				return;
			}
			ent.SetCTAfx(fxStr, false);
		}

	}
}
