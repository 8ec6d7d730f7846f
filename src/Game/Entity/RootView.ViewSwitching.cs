/*
 * Switches the game between its base, planet, sector and combat views and tears down whatever view
 * was showing before. Public request methods (RequestBaseView, RequestView, RequestPreviousView,
 * HandleTempMenu) pick an IWorker to drive each transition. RequestView then either asks the base
 * server for data or queues a delayed switch that UpdateSetCurrentView starts from the frame loop.
 * StartCoroutineImmediate shuts the old view down, clears caches, and dispatches to an
 * OnXViewLoaded method that builds the new view. mRequestedViewType, mExpectedViewIndex,
 * mSetCurrentViewinfo and the pending base fields carry state between these steps, and battle
 * comms are disposed on any switch to a non-combat view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Core.Profile;
using Lib.Engine.Script;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Game.Data;
using Lib.Engine.Workers;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Descriptor;
using Game.Comms;
using Game.Comms.Combat;
using Game.UIControllers;
using Game.Utils;
using Lib.Core;
using Lib.Core.Profile;
using Lib.Engine.ClientSettings;
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;
using Lib.Engine.Utils;
using Game.Workers.ViewSwitch.Base;
using Game.Workers.ViewSwitch.Default;
using Game.Workers.ViewSwitch.Meta;
using Game.Workers.ViewSwitch;

namespace Game.Entity
{
	public partial class RootView : Singleton<RootView>
	{
		/// <summary>
		/// Picks the transition worker in priority order. A caller-supplied worker wins. Otherwise
		/// a battle log runs the default base switch in parallel with a toast for that battle, and
		/// with neither the default base switch runs alone. Any pending PVE notifications and the
		/// current battle id are cleared first.
		/// </summary>
		public void RequestBaseView(global::Game.Descriptor.BattleResultDescr showBattleLog = null, string battleID = null, IWorker specificWorker = null)
		{
			Singleton<GameEventManager>.Inst.RemoveAllNotificationsByType(NOTIF_TYPE_PVE);
			this.mCurrBattleId = string.Empty;
			if (specificWorker == null)
			{
				if (showBattleLog != null)
				{
					this.RequestView(global::Game.Entity.RootView.ViewType.Base, null, new ParallelWorker(new IWorker[]
					{
						new DefaultBaseViewSwitchWorker(),
						new BaseLoadBattleToastWorker(showBattleLog, battleID)
					}));
				}
				else
				{
					this.RequestView(global::Game.Entity.RootView.ViewType.Base, null, new DefaultBaseViewSwitchWorker());
				}
			}
			else
			{
				this.RequestView(global::Game.Entity.RootView.ViewType.Base, null, specificWorker);
			}
		}

		/// <summary>
		/// Dialog button handler: only the button named "ok" acts. The callback is placed after the
		/// base switch worker inside a SequentialWorker; any other button does nothing and the
		/// callback is never run.
		/// </summary>
		public void OnReturnToBaseConfirmAction(GameObject g, Call callback)
		{
			if (g.name == "ok")
			{
				this.RequestView(global::Game.Entity.RootView.ViewType.Base, null, new SequentialWorker(new IWorker[]
				{
					new DefaultBaseViewSwitchWorker(),
					new RunCallWorker(callback)
				}));
			}
		}

		/// <summary>
		/// Central entry point for every view change. A request for the view already pending is
		/// swallowed, so repeated taps don't restart a switch. The Base view waits for the server,
		/// while other views go through the delayed SetCurrentView.
		/// </summary>
		public void RequestView(global::Game.Entity.RootView.ViewType view, object initParams, IWorker viewSwitchWorker = null)
		{
			if (viewSwitchWorker != null)
			{
				// Walks every worker in the tree, including nested ones. If any ViewSwitchWorker
				// rejects the target view, the captured parameter is set to null, so the switch
				// still happens but with no worker at all.
				viewSwitchWorker.ForAllWorkers(delegate(IWorker w)
				{
					ViewSwitchWorker worker = w as ViewSwitchWorker;
					if (worker != null && !worker.IsValidView(view))
					{
						global::Game.Entity.RootView.log.Info("Invalid view '", new object[]
						{
							view,
							"' for worker: ",
							worker.WorkerInfo(StringUtil.EmptyStringBuilder)
						});
						global::Game.Entity.RootView.log.Remote("ERROR.RootView.RequestView", "Invalid view '", new object[]
						{
							view,
							"' for worker: ",
							worker.GetType().Name
						});
						viewSwitchWorker = null;
					}
				});
			}
			global::Game.Entity.RootView.log.Info("RequestView: ", new object[]
			{
				view
			});
			if (base.IsDisposed)
			{
				global::Game.Entity.RootView.log.Info("Ignoring request to change view as RootView is disposed", new object[0]);
				return;
			}
			// mRequestedViewType is reset to None once a switch actually starts, so this check
			// only rejects duplicates while a request is still in flight; it just closes the
			// settings dialog.
			if (this.mRequestedViewType == view)
			{
				Singleton<UIManager>.Inst.CloseDialogWithTag("PlayerSettings");
				return;
			}
			if (view != global::Game.Entity.RootView.ViewType.Base && this.BaseControl != null)
			{
				this.BaseControl.ReadyForBattleCompleteSplash = false;
			}
			Singleton<UIManager>.Inst.ClearCurrentToast();
			// Any earlier base request still waiting for server data is dropped here, so only the
			// newest request is applied when the data arrives.
			this.mPendingBaseInitParams = null;
			this.mPendingBaseViewWorkers = null;
			this.CloseBookmarksPanel();
			// Leaving the meta views (Sector or Planet) for a different kind of view disposes
			// connections opened for the meta view that were never used. Sector to Planet keeps
			// them. The references are nulled on mMetaInitParams before disposal, so nothing else
			// can reach a disposed handle through it.
			if (view != global::Game.Entity.RootView.ViewType.Sector && view != global::Game.Entity.RootView.ViewType.Planet && (this.mRequestedViewType == global::Game.Entity.RootView.ViewType.Sector || this.mRequestedViewType == global::Game.Entity.RootView.ViewType.Planet))
			{
				global::Game.Entity.RootView.log.Info("Clearing pending meta view connections", new object[0]);
				MetaConnectionHandle primaryConnection = this.mMetaInitParams.PrimaryConnection;
				MetaConnectionHandle secondaryConnection = this.mMetaInitParams.SecondaryConnection;
				this.mMetaInitParams.PrimaryConnection = null;
				this.mMetaInitParams.SecondaryConnection = null;
				Disposable.SafeDispose<MetaConnectionHandle>(ref primaryConnection);
				Disposable.SafeDispose<MetaConnectionHandle>(ref secondaryConnection);
			}
			global::Game.Entity.RootView.log.Info("Requested view: ", new object[]
			{
				Enum.GetName(typeof(global::Game.Entity.RootView.ViewType), view)
			});
			this.mRequestedViewType = view;
			switch (view)
			{
			case global::Game.Entity.RootView.ViewType.Base:
			{
				FleetManager.Inst.FollowFleet(null);
				// The base view needs server data. The params and worker are parked in the pending
				// fields until it arrives, and the argument is true only on the first data
				// request. Bumping mExpectedViewIndex makes an OnBaseViewLoaded call carrying an
				// older index return without building anything.
				if (this.mBaseComms.Ready && this.mBaseComms.Connected)
				{
					this.mSetCurrentViewinfo = null;
					this.mPendingBaseInitParams = initParams;
					this.mPendingBaseViewWorkers = viewSwitchWorker;
					this.mBaseComms.ViewBase(!this.BaseControl.DataRequested);
					this.mBaseController.DataRequested = true;
					this.mExpectedViewIndex += 1u;
					return;
				}
				global::Game.Entity.RootView.log.Error("Failed to view base", new object[0]);
				return;
			}
			default:
				// Non-base views start after a short delay, which UpdateSetCurrentView counts
				// down.
				this.SetCurrentView(view, initParams, viewSwitchWorker, 0.0333f);
				return;
			}
		}

		/// <summary>
		/// Maps the server's reject code to a failure message and event tag, then always disposes
		/// the battle comms. The one exception is the tutorial case below, which returns early.
		/// </summary>
		public void OnCombatRejected(uint reason)
		{
			global::Game.Entity.RootView.log.Info("Combat Rejected.  Reason: ", new object[]
			{
				reason
			});
			// In the combat tutorial, combat not found means the tutorial battle has
			// ended, so it is not shown as an error.
			if (this.mCombatController != null && this.mCombatController is CombatTutorialController && reason == BattleSocketConnection.CONNECTION_STATE_COMBAT_NOT_FOUND)
			{
				global::Game.Entity.RootView.log.Info("OnCombatRejected in Combat Tutorial. Tutorial is complete", new object[0]);
				return;
			}
			string title;
			if (reason == BattleSocketConnection.CONNECTION_STATE_COMBAT_NOT_FOUND)
			{
				title = "Combat Not Found";
				Game.Inst.OnCombatServerFail("Combat Rejected: " + title, "bdcnotfound");
			}
			else if (reason == BattleSocketConnection.CONNECTION_STATE_COMBAT_FULL)
			{
				title = "Combat Full. No more spectators allowed";
				// Flagged as user-triggered, so this disconnect can be told apart from an
				// unexpected drop of the same connection.
				this.mBattleComms.UserTriggeredDisconnect = true;
				Game.Inst.OnCombatServerFail("Combat Rejected: " + title, "bdcfull");
			}
			else
			{
				title = "Unknown. Code: " + reason.ToString();
				Game.Inst.OnCombatServerFail("Combat Rejected: " + title, "bdc");
			}
			this.DisposeBattleComms(true);
		}

		/// <summary>
		/// Connection callbacks may arrive off the main thread, so all handling is marshalled onto
		/// it.
		/// </summary>
		public void OnBattleDisconnected(BattleSocketConnection connection)
		{
			ThreadManager.Inst.RunInMainThread(delegate
			{
				// Ignores callbacks from a connection that is no longer the active one, and any
				// that arrive after teardown or during a game-wide disconnect.
				if (connection != this.mBattleComms || base.IsDisposed || Game.Inst.IsDisconnecting)
				{
					return;
				}
				if (this.CurrentView is CombatTutorialView)
				{
					return;
				}
				if (this.CurrentView is CombatView)
				{
					// Mid-battle drop: return to where the player came from, but only if no other
					// switch has been requested meanwhile.
					if (this.mRequestedViewType == global::Game.Entity.RootView.ViewType.None || this.mRequestedViewType == global::Game.Entity.RootView.ViewType.Combat)
					{
						this.RequestPreviousView(null, null, false);
						return;
					}
				}
				else if (this.mRequestedViewType == global::Game.Entity.RootView.ViewType.None)
				{
					this.OnBattleCommsConnectionFailed();
					global::Game.Entity.RootView.log.Remote("ERROR.RootView.OnBattleDisconnected", "Failed initial connection to combat server", new string[]
					{
					});
					Singleton<GameEventManager>.Inst.AddPopupDialog("CombatInitialConnectionFailure", "/dialog.messagebox.bdc", Call<GameObject>.Make(new Delegate<GameObject>(delegate(GameObject go)
					{
					})), string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", LAYER_WARNING_DIALOGS, 0);
				}
			});
		}

		/// <summary>
		/// Leaves Combat or CombatReplay for the appropriate previous view. Called from any other
		/// view, it logs a remote error and falls back to the base. A non-empty battleLog is parsed
		/// up front, and the result decides between the base, with a battle toast, and the meta
		/// map.
		/// </summary>
		public void RequestPreviousView(string battleLog = null, string battleid = null, bool forceExit = false)
		{
			BattleResultDescr bLog = string.IsNullOrEmpty(battleLog) ? null : BattleResultDescr.LoadFromJSON(battleLog, battleid);
			if (this.CurrentViewType == global::Game.Entity.RootView.ViewType.Combat || this.CurrentViewType == global::Game.Entity.RootView.ViewType.CombatReplay)
			{
				// Forced exit ignores the battle log. Example: ReturnToBase false, no ReturnWorker
				// and MapId 25 lands in the last branch, giving the meta view of map 25 with the
				// default worker. MapId 5 with the base not in combat gives the base view.
				if (forceExit)
				{
					if (this.mCombatInitParams.ReturnToBase)
					{
						if (this.CurrentViewType == global::Game.Entity.RootView.ViewType.CombatReplay && !Singleton<RootView>.Inst.BaseInCombat)
						{
							this.RequestBaseView(null, null, null);
						}
						else
						{
							this.RequestMetaView(this.HomePlanet, new DefaultViewSwitchWorker());
						}
					}
					else if (this.mCombatInitParams.ReturnWorker != null && this.mMetaInitParams.MapId >= 19)
					{
						this.RequestMetaView(this.mMetaInitParams.MapId, this.mCombatInitParams.ReturnWorker);
					}
					else if (this.mMetaInitParams.MapId < 19)
					{
						if (Singleton<RootView>.Inst.BaseInCombat)
						{
							this.RequestMetaView(this.HomePlanet, new DefaultViewSwitchWorker());
						}
						else
						{
							this.RequestBaseView(null, null, null);
						}
					}
					else
					{
						this.RequestMetaView(this.mMetaInitParams.MapId, new DefaultViewSwitchWorker());
					}
				}
				else if (bLog != null)
				{
					// The battle result decides the destination. If the local player had module
					// results, the player returns to the base; otherwise they return to the meta
					// map with a battle toast.
					bool hasModules = false;
					BattleResultDescr.PlayerResult localPlayerResult = bLog.GetLocalPlayerResult();
					hasModules = (localPlayerResult.modules != null && localPlayerResult.modules.Count<BattleResultDescr.ModuleResult>() > 0);
					if (bLog.HasAI)
					{
						// For AI battles, the base's display name is read from the context at
						// "instances.base.<ViewFleetId>". A battle-report notification is added
						// only when that name exists and is non-empty. Tapping it reloads the same
						// log through LoadBattleLog.
						string contextKey = StringUtil.EmptyStringBuilder.Append("instances.base.").Append(this.mMetaInitParams.ViewFleetId).ToString();
						Context context = Context.Root.Get(contextKey);
						string baseName = string.Empty;
						if (context.TryGetValue("name", out baseName) && !string.IsNullOrEmpty(baseName))
						{
							this.mHUDNotificationManager.AddNotification(NOTIF_TYPE_PVE, null, Context.Root.Process("[/s.battle_report_title]"), baseName, true, false, true, true, Time.time, "Base,Planet,Sector", 21, Call.Make<string, string>(new Delegate<string, string>(this.LoadBattleLog), battleLog, battleid), "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItemBattleReport.prefab", string.Empty, string.Empty, false);
						}
					}
					if (hasModules)
					{
						this.RequestBaseView(bLog, battleid, null);
					}
					else if (this.mCombatInitParams.ReturnWorker != null)
					{
						// The toast worker runs in parallel with whichever return worker applies,
						// either the stored ReturnWorker or a default one.
						this.RequestMetaView(this.mMetaInitParams.MapId, new ParallelWorker(new IWorker[]
						{
							new MetaLoadBattleToastWorker(bLog, battleid),
							this.mCombatInitParams.ReturnWorker
						}));
					}
					else
					{
						this.RequestMetaView(this.mMetaInitParams.MapId, new ParallelWorker(new IWorker[]
						{
							new MetaLoadBattleToastWorker(bLog, battleid),
							new DefaultViewSwitchWorker()
						}));
					}
				}
				else if (this.mCombatInitParams.ReturnWorker != null)
				{
					this.RequestMetaView(this.mMetaInitParams.MapId, this.mCombatInitParams.ReturnWorker);
				}
				else
				{
					this.RequestMetaView(this.mMetaInitParams.MapId, new DefaultViewSwitchWorker());
				}
			}
			else
			{
				global::Game.Entity.RootView.log.Info("Current ViewType (", new object[]
				{
					this.CurrentViewType,
					") is not Combat or CombatReplay"
				});
				global::Game.Entity.RootView.log.Remote("ERROR.RootView.RequestPreviousView", "Current ViewType is not combat or combat replay", new string[]
				{
				});
				this.RequestBaseView(null, null, null);
			}
		}

		/// <summary>
		/// True only while a delayed switch is queued and its countdown has reached zero, that is,
		/// during the frame before UpdateSetCurrentView starts it.
		/// </summary>
		public bool IsFirstLoadingFrame
		{
			get
			{
				return this.mSetCurrentViewinfo != null && this.mSetCurrentViewinfo.delay <= 0f;
			}
		}

		/// <summary>
		/// Per-frame countdown for the delayed switch. Example: delay 0.0333 with dt 0.02 goes to
		/// 0.0133 and then to -0.0067. Only the third call starts the switch, so one extra frame
		/// passes with IsFirstLoadingFrame true.
		/// </summary>
		private void UpdateSetCurrentView(float dt)
		{
			if (this.mSetCurrentViewinfo != null)
			{
				if (this.mSetCurrentViewinfo.delay <= 0f)
				{
					this.StartCoroutineImmediate(this.mSetCurrentViewinfo.viewType, this.mSetCurrentViewinfo.initParams, this.mSetCurrentViewinfo.viewSwitchWorker);
					this.mSetCurrentViewinfo = null;
				}
				else
				{
					this.mSetCurrentViewinfo.delay -= dt;
				}
			}
		}

		/// <summary>
		/// Shows the loading screen and queues the switch. Queueing replaces any switch already
		/// waiting, so the last call wins. A delay of zero or less starts it at once.
		/// </summary>
		private void SetCurrentView(global::Game.Entity.RootView.ViewType viewType, object initParams, IWorker viewSwitchWorker, float delay = 0.0333f)
		{
			global::Game.Entity.RootView.log.Info("SetCurrentView: ", new object[]
			{
				viewType,
				" with delay: ",
				delay,
				", mSetCurrentViewInfo: ",
				this.mSetCurrentViewinfo
			});
			this.mChangeViewPending = true;
			this.EnableLoadingScreen(viewType);
			this.mSetCurrentViewinfo = null;
			this.mPendingBaseInitParams = null;
			this.mPendingBaseViewWorkers = null;
			if (delay <= 0f)
			{
				this.StartCoroutineImmediate(viewType, initParams, viewSwitchWorker);
			}
			else
			{
				this.mSetCurrentViewinfo = new RootView.SetCurrentViewInfo();
				this.mSetCurrentViewinfo.viewType = viewType;
				this.mSetCurrentViewinfo.initParams = initParams;
				this.mSetCurrentViewinfo.delay = delay;
				this.mSetCurrentViewinfo.viewSwitchWorker = viewSwitchWorker;
			}
		}

		/// <summary>
		/// Destroys the current view and frees its resources. Battle comms and the replay stream
		/// survive only if the next view is Combat, CombatReplay or BaseCombat.
		/// </summary>
		private void ShutDownCurrentView(global::Game.Entity.RootView.ViewType viewType)
		{
			global::Game.Entity.RootView.log.Info("ShutdownCurrentView: ", new object[]
			{
				viewType,
				", current view is ",
				this.mCurrentView
			});
			if (this.mCurrentView != null)
			{
				if (this.mCurrentView.ScrollCamera != null)
				{
					this.mCurrentView.ScrollCamera.StopLerp();
				}
				// Performance buckets are reported under the outgoing view's type, before
				// mCurrentViewType is overwritten.
				PerformanceManager.Inst.ReportBuckets(this.mCurrentViewType.ToString());
				if (this.mCombatController != null)
				{
					this.mCombatController.DisposeDebug();
				}
				DataManager.Inst.ClearCache();
				RealtimeParametersBase.ClearCache();
				GfxMeshBuilder.ClearCache();
				// The root entity is detached before DestroySelf. Textures, materials and unused
				// assets are unloaded only after the view reference is dropped.
				Singleton<EntityManager>.Inst.EntityRoot.RemoveChild(this.mCurrentView.RootEntity);
				this.mCurrentView.DestroySelf();
				this.mCurrentView = null;
				Singleton<Gfx>.Inst.UnloadTextures();
				Singleton<Gfx>.Inst.ClearMaterialsCache();
				Resources.UnloadUnusedAssets();
			}
			if (this.mCombatController != null || this.mBattleComms != null || this.mBattleReplayStream != null)
			{
				if (viewType != global::Game.Entity.RootView.ViewType.Combat && viewType != global::Game.Entity.RootView.ViewType.CombatReplay && viewType != global::Game.Entity.RootView.ViewType.BaseCombat)
				{
					this.DisposeBattleComms(true);
					Disposable.SafeDispose<BattleReplayStream>(ref this.mBattleReplayStream);
				}
			}
		}

		/// <summary>
		/// Reacts only to the power-saving threshold key and keeps the value clamped to 0..1. The
		/// default is 0.05 when the setting is absent.
		/// </summary>
		private void OnClientSettingsValueChanged(string key)
		{
			if (key == CLIENT_SETTINGS_KEY_POWER_SAVING_KICKIN_VALUE)
			{
				this.BatterySavingModeLimit = Mathf.Clamp01(Singleton<ClientSettingsManager>.Inst.GetSettingOrElse<float>(CLIENT_SETTINGS_KEY_POWER_SAVING_KICKIN_VALUE, 0.05f));
			}
		}

		private void OnClientSettingsLoaded()
		{
			this.BatterySavingModeLimit = Mathf.Clamp01(Singleton<ClientSettingsManager>.Inst.GetSettingOrElse<float>(CLIENT_SETTINGS_KEY_POWER_SAVING_KICKIN_VALUE, 0.05f));
		}

		/// <summary>
		/// Returns "PowerSavingOn" or "PowerSavingOff" only when the battery mode changes, and an
		/// empty string otherwise. A positive ForceBatteryLevel overrides the platform reading.
		/// Example: a level of 0.03 against a limit of 0.05 selects MaximizeBatteryLife. A level
		/// equal to the limit selects performance, because the comparison is strict.
		/// </summary>
		private string AdjustBatterySettings()
		{
			float batteryLevel = Game.Inst.PlatformComms.GetBatteryLevel();
			if (this.ForceBatteryLevel > 0f)
			{
				batteryLevel = this.ForceBatteryLevel;
			}
			GfxQualitySettings.BatteryMode batteryMode = (batteryLevel < this.BatterySavingModeLimit) ? GfxQualitySettings.BatteryMode.MaximizeBatteryLife : GfxQualitySettings.BatteryMode.MaximizePerformance;
			global::Game.Entity.RootView.log.Info("Battery Level: ", new object[]
			{
				batteryLevel,
				", BatterySavingModeLimit: ",
				this.BatterySavingModeLimit,
				", battery mode: ",
				batteryMode
			});
			if (Singleton<Gfx>.Inst.QualitySettings.CurrentBatteryMode != batteryMode)
			{
				Singleton<Services>.Inst.DebugText.Add("Battery Level: " + batteryLevel + ", battery mode: " + batteryMode, 5f);
				bool savingBattery = batteryMode == GfxQualitySettings.BatteryMode.MaximizeBatteryLife;
				string result = (!savingBattery) ? "PowerSavingOff" : "PowerSavingOn";
				Singleton<Gfx>.Inst.QualitySettings.UpdateBatteryMode(batteryMode);
				return result;
			}
			return string.Empty;
		}

		/// <summary>
		/// Any type other than "PowerSavingOn" uses the exit text. The fixed idTag "powersetting"
		/// is given to every power notification.
		/// </summary>
		private void CreateBatterySettingsNotification(string notifType)
		{
			string idTag = "powersetting";
			string source = Context.Root.Process("[/s.low_power_setting]");
			string preparedLongMessage = Context.Root.Process((notifType != "PowerSavingOn") ? "[/s.low_power_exit]" : "[/s.low_power_enter]");
			this.NotificationManager.AddNotification(notifType, idTag, source, preparedLongMessage, true, false, true, true, Time.time, "Base,Sector,Planet,Combat,BaseCombat", 0, null, "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab", string.Empty, string.Empty, false);
		}

		/// <summary>
		/// Shows the battery mode and the resolution as debug text when DebugBatteryLevel is set
		/// and TimeManager.TimeTenSecondPassed is true.
		/// </summary>
		private void DebugBatterySettings()
		{
			if (this.DebugBatteryLevel && TimeManager.TimeTenSecondPassed)
			{
				string str = string.Concat(new object[]
				{
					"Battery Level: ",
					Singleton<Gfx>.Inst.QualitySettings.CurrentBatteryMode,
					"\nResolution: ",
					Screen.width,
					" x ",
					Screen.height,
					" at ",
					Application.targetFrameRate,
					" fps"
				});
				Singleton<Services>.Inst.DebugText.Add(str, 6f);
			}
		}

		/// <summary>
		/// Performs the actual switch. The order matters: the UI is locked, then the old view is
		/// shut down with knowledge of the target, then the requested type is reset to None so new
		/// requests are accepted again. Each OnXViewLoaded then unlocks the UI.
		/// </summary>
		private void StartCoroutineImmediate(global::Game.Entity.RootView.ViewType viewType, object initParams, IWorker viewSwitchWorker)
		{
			if (base.IsDisposed)
			{
				return;
			}
			Singleton<UIManager>.Inst.LockView();
			Singleton<ScriptManager>.Inst.OnViewChangeInitiated(viewType);
			this.ShutDownCurrentView(viewType);
			global::Game.Entity.RootView.log.Info("Setting view to: ", new object[]
			{
				viewType,
				"\n",
				Environment.StackTrace
			});
			this.mRequestedViewType = global::Game.Entity.RootView.ViewType.None;
			this.mCurrentViewType = viewType;
			if (this.mHUDNotificationManager != null)
			{
				// A live battle flagged as the client's own base puts the HUD notifications into
				// BaseCombat mode rather than Combat.
				if (this.mCurrentViewType == global::Game.Entity.RootView.ViewType.Combat && this.mCombatInitParams.IsClientBase)
				{
					this.mHUDNotificationManager.SetGameMode(global::Game.Entity.RootView.ViewType.BaseCombat);
				}
				else
				{
					this.mHUDNotificationManager.SetGameMode(viewType);
				}
			}
			else
			{
				global::Game.Entity.RootView.log.Error("Hud notification manager is null", new object[0]);
				DebugUtils.Break("Hud notification manager is null", new string[]
				{
				});
			}
			if (this.mPersistentBaseHUD != null)
			{
				this.mPersistentBaseHUD.OnViewSwitch(viewType);
			}
			global::Game.Entity.RootView.log.Info("Clearing all delayed dispose objects", new object[0]);
			// Delayed disposals and a full GC run while the loading screen is up, so the new view
			// starts from a cleared heap.
			DisposeDelayedManager.Inst.DisposeAllNow();
			global::Game.Entity.RootView.log.Info("Running GC", new object[0]);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			global::Game.Entity.RootView.log.Info("Loading view: ", new object[]
			{
				viewType
			});
			Context.Root["hud.currentView"] = viewType.ToString();
			// Battery mode is adjusted before loading, but its notification is added only after
			// the new view is set up.
			string batteryNotification = this.AdjustBatterySettings();
			switch (viewType)
			{
			case global::Game.Entity.RootView.ViewType.None:
				break;
			case global::Game.Entity.RootView.ViewType.Base:
				// The index is pre-incremented and passed straight in, so OnBaseViewLoaded's index
				// check passes for this call, while calls holding an older index fail it.
				this.OnBaseViewLoaded(this.mGlobalParams.Data.ViewInit.BaseView, ++this.mExpectedViewIndex, initParams, viewSwitchWorker);
				break;
			case global::Game.Entity.RootView.ViewType.Planet:
			{
				DebugUtils.Assert(initParams is MetaInitParams, "Missing MetaInitParams");
				MetaInitParams metaInitParams = (MetaInitParams)initParams;
				DebugUtils.Assert(metaInitParams.PrimaryConnection != null && metaInitParams.SecondaryConnection != null, "Planet view expects a full to planet, and a fleet connection to sector");
				// Clears mMetaInitParams' references before handing the handles from initParams to
				// the view, so the meta cleanup in RequestView finds nothing to dispose.
				this.mMetaInitParams.PrimaryConnection = null;
				this.mMetaInitParams.SecondaryConnection = null;
				this.OnPlanetViewLoaded(this.mGlobalParams.Data.ViewInit.PlanetView, metaInitParams, metaInitParams.PrimaryConnection, metaInitParams.SecondaryConnection, ++this.mExpectedViewIndex, viewSwitchWorker);
				break;
			}
			case global::Game.Entity.RootView.ViewType.Sector:
			{
				DebugUtils.Assert(initParams is MetaInitParams, "Missing MetaInitParams");
				MetaInitParams sectorInitParams = (MetaInitParams)initParams;
				DebugUtils.Assert(sectorInitParams.PrimaryConnection != null && sectorInitParams.SecondaryConnection == null, "Sector view expects a full connection to sector map and no secondary connection");
				this.mMetaInitParams.PrimaryConnection = null;
				this.mMetaInitParams.SecondaryConnection = null;
				this.OnSectorViewLoaded(this.mGlobalParams.Data.ViewInit.SectorView, sectorInitParams, sectorInitParams.PrimaryConnection, ++this.mExpectedViewIndex, viewSwitchWorker);
				break;
			}
			case global::Game.Entity.RootView.ViewType.Combat:
				this.OnCombatViewLoaded(this.mGlobalParams.Data.ViewInit.CombatView, false, this.mCombatInitParams, viewSwitchWorker);
				break;
			case global::Game.Entity.RootView.ViewType.CombatReplay:
				this.OnCombatViewLoaded(this.mGlobalParams.Data.ViewInit.CombatReplayView, true, this.mCombatInitParams, viewSwitchWorker);
				break;
			// BaseCombat reuses the live combat view parameters; only the HUD mode set above
			// differs.
			case global::Game.Entity.RootView.ViewType.BaseCombat:
				this.OnCombatViewLoaded(this.mGlobalParams.Data.ViewInit.CombatView, false, this.mCombatInitParams, viewSwitchWorker);
				break;
			}
			if (!string.IsNullOrEmpty(batteryNotification))
			{
				this.CreateBatterySettingsNotification(batteryNotification);
			}
		}

		private void OnBaseViewLoaded(GlobalParams.ViewParams viewParams, uint viewIndex, object initParams, IWorker viewSwitchWorker)
		{
			// Stale load, because a newer request has bumped mExpectedViewIndex. Nothing is built
			// and the UI is not unlocked here.
			if (this.mExpectedViewIndex != viewIndex)
			{
				return;
			}
			this.mCurrentView = new BaseView();
			this.mCurrentView.Init(viewParams, this.mBaseController, viewSwitchWorker);
			Singleton<AudioStateMixer>.Inst.CurrentView = "base";
			this.LoadingScreen.ItemFinishedLoading(1f);
			this.SetHUDInCombatMode(false);
			Singleton<UIManager>.Inst.UnlockView();
			this.OnViewLoaded();
			if (!this.mWasTutorialSession)
			{
				// Skipped for tutorial sessions. Otherwise the wrapper's delayed init starts with
				// the configured user id after 2 seconds.
				Game.Inst.AppboyWrapper.InitAfterDelay(Singleton<Config>.Inst.USER_ID, 2f);
			}
		}

		private void OnPlanetViewLoaded(GlobalParams.ViewParams viewParams, MetaInitParams initParams, MetaConnectionHandle planetConnection, MetaConnectionHandle sectorConnection, uint viewIndex, IWorker viewSwitchWorker)
		{
			if (this.mExpectedViewIndex != viewIndex)
			{
				return;
			}
			global::Game.Entity.RootView.log.Info("OnPlanetViewLoaded: ", new object[]
			{
				initParams.MapId,
				", ViewFleetId: ",
				initParams.ViewFleetId
			});
			DebugUtils.Assert(!MetaUtils.IsSectorMap(initParams.MapId), "OnPlanetViewLoaded: Loading a planet view but map ID is a sector");
			// A disposed connection is logged locally and remotely, but loading continues with it.
			if (planetConnection.IsDisposed)
			{
				global::Game.Entity.RootView.log.Error("Planet connection disposed while loading planet view. DisposeInfo: ", new object[]
				{
					planetConnection.GetDisposedLogInfo(null)
				});
				global::Game.Entity.RootView.log.Remote("CRITICAL.RootView.OnPlanetViewLoaded", "Planet connection disposed while loading planet view", new string[]
				{
				});
			}
			if (sectorConnection.IsDisposed)
			{
				global::Game.Entity.RootView.log.Error("Sector connection disposed while loading planet view. DisposeInfo: ", new object[]
				{
					sectorConnection.GetDisposedLogInfo(null)
				});
				global::Game.Entity.RootView.log.Remote("CRITICAL.RootView.OnPlanetViewLoaded", "Sector connection disposed while loading planet view", new string[]
				{
				});
			}
			// The view is given both connections, and it runs on the planet connection's
			// controller.
			this.mCurrentView = new PlanetView(planetConnection, sectorConnection, initParams);
			this.mCurrentView.Init(viewParams, planetConnection.Controller, viewSwitchWorker);
			Singleton<AudioStateMixer>.Inst.CurrentView = "planet";
			this.SetHUDInCombatMode(false);
			Singleton<UIManager>.Inst.UnlockView();
			this.OnViewLoaded();
		}

		private void OnSectorViewLoaded(GlobalParams.ViewParams viewParams, MetaInitParams initParams, MetaConnectionHandle sectorConnection, uint viewIndex, IWorker viewSwitchWorker)
		{
			if (this.mExpectedViewIndex != viewIndex)
			{
				return;
			}
			global::Game.Entity.RootView.log.Info("OnSectorViewLoaded: ", new object[]
			{
				initParams.MapId,
				", ViewFleetId: ",
				initParams.ViewFleetId
			});
			DebugUtils.Assert(MetaUtils.IsSectorMap(initParams.MapId), "OnSectorViewLoaded: Loading a sector view but map ID is a planet");
			if (sectorConnection.IsDisposed)
			{
				global::Game.Entity.RootView.log.Error("Sector connection disposed while loading sector view. DisposeInfo: ", new object[]
				{
					sectorConnection.GetDisposedLogInfo(null)
				});
				global::Game.Entity.RootView.log.Remote("CRITICAL.RootView.OnPlanetViewLoaded", "Sector connection disposed while loading sector view", new string[]
				{
				});
			}
			this.mCurrentView = new SectorView(sectorConnection, initParams);
			this.mCurrentView.Init(viewParams, sectorConnection.Controller, viewSwitchWorker);
			Singleton<AudioStateMixer>.Inst.CurrentView = "sector";
			this.SetHUDInCombatMode(false);
			Singleton<UIManager>.Inst.UnlockView();
			this.OnViewLoaded();
		}

		private void OnCombatViewLoaded(GlobalParams.ViewParams viewParams, bool isReplay, CombatInitParams initParams, IWorker viewSwitchWorker)
		{
			// A leftover controller is disposed only if it is bound to a different stream or
			// comms. Reusing the same source hits a debug break instead.
			if (this.mCombatController != null)
			{
				global::Game.Entity.RootView.log.Warn("Disposing previous combat controller as new view has loaded", new object[0]);
				if ((isReplay && this.mCombatController.BattleStateListener == this.mBattleReplayStream) || (!isReplay && this.mCombatController.Comms == this.mBattleComms))
				{
					DebugUtils.Break("The game has attempted to reload the same battle without reconnecting", new string[]
					{
					});
				}
				else
				{
					Disposable.SafeDispose<CombatController>(ref this.mCombatController);
				}
			}
			if (isReplay)
			{
				// Replays take their state from the replay stream and are paired with a
				// NullBattleComms. Live and tutorial battles use mBattleComms in both roles.
				this.mCombatController = new CombatReplayController(new NullBattleComms(), this.mBattleReplayStream);
			}
			else if (initParams.IsTutorial)
			{
				this.mCombatController = new CombatTutorialController(this.mBattleComms, this.mBattleComms);
			}
			else
			{
				this.mCombatController = new CombatController(this.mBattleComms, this.mBattleComms);
			}
			// The controller must be initialised before the view's Init receives it.
			this.mCombatController.Init();
			if (initParams.IsTutorial)
			{
				this.mCurrentView = new CombatTutorialView(initParams);
			}
			else
			{
				this.mCurrentView = new CombatView(initParams);
			}
			this.mCurrentView.Init(viewParams, this.mCombatController, viewSwitchWorker);
			this.SetHUDInCombatMode(true);
			Singleton<UIManager>.Inst.UnlockView();
			// If the base is under attack during the combat tutorial, a forced dialog is raised
			// once the view is up.
			if (this.mCurrentView is CombatTutorialView && this.BaseInCombat)
			{
				this.LoadBaseUnderAttackForcedDialog(null);
			}
		}

		/// <summary>
		/// Hides the context menu and toggles fleet tabs for the mode. Tabs are hidden in combat
		/// and re-sorted when outside it. UIManagerHide follows whether a full-screen dialog is
		/// open.
		/// </summary>
		public void SetHUDInCombatMode(bool combat)
		{
			if (this.mContextMenu != null)
			{
				this.mContextMenu.Hide();
			}
			if (this.mFleetTabs != null)
			{
				this.mFleetTabs.gameObject.SetActive(!combat);
				this.mFleetTabs.UIManagerHide(Singleton<UIManager>.Inst.IsFullScreenDialogOpen());
				if (!combat)
				{
					this.mFleetTabs.ResortIfRequired(false);
				}
			}
		}

		/// <summary>
		/// Debug menu dispatcher. For "Planet" or "Sector", a first argument that is not "Home" is
		/// parsed as a map id; for example ("Planet", ["42"]) opens map 42. A first argument that
		/// does not parse only logs an error. A missing, empty or "Home" argument opens the home
		/// planet or sector.
		/// </summary>
		public void HandleTempMenu(string name, List<string> args)
		{
			if ((name == "Planet" || name == "Sector") && args.Count > 0 && args[0].Length > 0 && !args[0].Equals("Home", StringComparison.OrdinalIgnoreCase))
			{
				int mapID;
				if (int.TryParse(args[0], out mapID))
				{
					this.RequestMetaView(mapID, null);
				}
				else
				{
					global::Game.Entity.RootView.log.Error("Invalid map: ", new object[]
					{
						args[0]
					});
				}
			}
			else if (name == "Planet")
			{
				this.RequestMetaView(this.HomePlanet, null);
			}
			else if (name == "Sector")
			{
				this.RequestMetaView(this.HomeSector, null);
			}
			else if (name == "Combat")
			{
				// The "Combat", "Combat 2" and "Restart Combat" entries set the reset flag before
				// joining a configured test combat. The "Join" entries leave it unset and differ
				// only in the final integer argument.
				this.mWaitingForCombatResetCommand_HACK = true;
				this.RequestCombatView(Singleton<Config>.Inst.COMBAT_SERVER_TEST_COMBAT, string.Empty, false, false, false, false, false, null, 0);
			}
			else if (name == "Combat 2")
			{
				this.mWaitingForCombatResetCommand_HACK = true;
				this.RequestCombatView(Singleton<Config>.Inst.COMBAT_SERVER_TEST_COMBAT2, string.Empty, false, false, false, false, false, null, 0);
			}
			else if (name == "Restart Combat")
			{
				this.mWaitingForCombatResetCommand_HACK = true;
				this.RequestCombatView(Singleton<Config>.Inst.COMBAT_SERVER_TEST_COMBAT3, string.Empty, false, false, false, false, false, null, 1);
			}
			else if (name == "Join 1")
			{
				this.RequestCombatView(Singleton<Config>.Inst.COMBAT_SERVER_TEST_COMBAT3, string.Empty, false, false, false, false, false, null, 1);
			}
			else if (name == "Join 2")
			{
				this.RequestCombatView(Singleton<Config>.Inst.COMBAT_SERVER_TEST_COMBAT3, string.Empty, false, false, false, false, false, null, 2);
			}
			else if (name == "Base")
			{
				this.RequestBaseView(null, null, null);
			}
		}

		/// <summary>
		/// BaseCombat counts as both combat and base; CombatReplay counts as neither.
		/// </summary>
		public bool IsCombat()
		{
			return this.mCurrentViewType == global::Game.Entity.RootView.ViewType.BaseCombat || this.mCurrentViewType == global::Game.Entity.RootView.ViewType.Combat;
		}

		public bool IsBase()
		{
			return this.mCurrentViewType == global::Game.Entity.RootView.ViewType.BaseCombat || this.mCurrentViewType == global::Game.Entity.RootView.ViewType.Base;
		}

		/// <summary>
		/// Forwards Unity's OnGUI to the current view, if there is one.
		/// </summary>
		public void OnGUI()
		{
			if (this.mCurrentView != null)
			{
				this.mCurrentView.OnGUI();
			}
		}
	}
}
