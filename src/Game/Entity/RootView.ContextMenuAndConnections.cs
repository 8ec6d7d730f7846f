/*
 * Wires the root view's dialogs and network sessions. It finishes setting up the fleet tabs,
 * notification HUD and context menu once their dialogs load, and routes context menu clicks to the
 * FleetManager or the current view. Meta connections are counted per map id in mMetaConnections:
 * each handle from ConnectMeta adds one count, and each handle disposal removes one, switching the
 * server subscription to a lower type or closing it as counts fall. Combat requests fill
 * mCombatInitParams, then ConnectToCombatServer builds a BattleSocketConnection whose connected,
 * joined and failed events drive the join and the switch to the combat view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Engine.ClientSettings;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Comms;
using Game.Comms.Combat;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Params.UI;
using Game.UIControllers;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.HUD;
using Game.UIControllers.FleetTabs;
using Game.UIControllers.FleetTabs.Components;
using Game.UIControllers.SpendConfirmation.InitData;
using Game.UIControllers.Common;
using Game.Utils;
using Game.Controllers.Meta;
using Game.Workers.ViewSwitch.Default;
using Lib.Core;

namespace Game.Entity
{
    public partial class RootView : Singleton<RootView>
    {
        /// <summary>
        /// Runs when the FleetTabs dialog has loaded. The loaded object is only asserted on; the
        /// controller itself is fetched again from UIManager by the "FleetTabs" tag.
        /// </summary>
        private void OnFleetTabsLoaded(object obj)
        {

            // A failed assert here does not stop the method, so the tag lookup below still runs.
            DebugUtils.Assert(obj != null, "OnFleetTabsLoaded: obj is null");

            // Destroy any previously initialyzed FleetTabs #diagnosis
            Disposable.SafeDisposeGameObject<FleetTabGroupController>(ref mFleetTabs);

            // The dialog's controller is taken by tag rather than from obj, so a dialog registered
            // under another tag would not be picked up.
            DialogPackage fleetTabsDialog = UIManager.Inst.GetDialogPackageWithTag("FleetTabs");

            // The cast yields null if the dialog is not a FleetTabGroupController, and Init would
            // then throw.
            mFleetTabs = fleetTabsDialog.Dialog as FleetTabGroupController;
            mFleetTabs.Init();

        }

        /// <summary>
        /// Selects the tab of the fleet at the given index, as the FleetManager numbers its fleets.
        /// It returns true whether or not a tab was actually pressed.
        /// </summary>
        public bool SelectFleetTab(int index)
        {
            // Tab hotkeys are ignored while the tabs have not loaded or a full screen dialog
            // covers the HUD.
            if (mFleetTabs != null && !UIManager.Inst.IsFullScreenDialogOpen())
            {
                ProxyFleet fleet = FleetManager.Inst.GetFleetFromIndex(index);
                if(fleet != null)
                {
                    // A fleet can exist without a tab; in that case nothing is pressed.
                    FleetTabController fleetTab = mFleetTabs.FindTabForFleet(fleet);
                    if(fleetTab != null)
                    {
                        mFleetTabs.OnFleetTabPressed(fleetTab);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs when the NotificationHUD dialog has loaded. It links the display controller and
        /// mHUDNotificationManager to each other, seeds the alliance invite notification, and only
        /// then marks the HUD as ready.
        /// </summary>
        private void OnNotificationPanelLoaded(object obj)
        {

            // Any earlier panel object is disposed first, so a reload does not leave two panels
            // alive.
            Disposable.SafeDispose(ref mNotificationPanel);

            mNotificationPanel = UIManager.Inst.GetDialogPackageWithTag("NotificationHUD").DialogObj;

            mNotificationController = mNotificationPanel.GetComponent<NotificationDisplayController>();
            if (mNotificationController != null)
            {
                mNotificationController.Init();
            }
            // Both links are set, so the manager can push items to the display and the display can
            // call back into the manager.
            mNotificationController.Manager = mHUDNotificationManager;
            mHUDNotificationManager.Controller = mNotificationController;
            // The invite notification is added before HUDReady is set, so it is already queued
            // when the manager starts treating the HUD as live.
            AddConnectedNotifications();
            mHUDNotificationManager.HUDReady = true;

        }

        /// <summary>
        /// Counts the alliance invite controllers in the scene that are not yet viewed and posts a
        /// single HUD notification with that count. For example, three unviewed invites set "count"
        /// to "3" before the two localized strings are processed.
        /// </summary>
        private void AddConnectedNotifications()
        {
            int inviteCount = 0;

            // Every BaseAllianceInviteController found is checked; viewed ones are not counted.
            BaseAllianceInviteController[] controllers = BaseControl.FindAllObjectsOf<BaseAllianceInviteController>();
            foreach (BaseAllianceInviteController item in controllers)
            {
                if (!item.Viewed)
                {
                    inviteCount++;
                }
            }

            // With no unviewed invites, no notification is added.
            if (inviteCount <= 0)
                return;

            // The count is written into the shared feed builder context so the localized templates
            // below can insert it.
            Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get("dialog.allianceController.feedBuilder");
            // The old value is cleared before the new one is written.
            context.ClearData("count");
            context["count"] = inviteCount.ToString();

            // The click callback opens the alliance "invitations" view through GameEventManager;
            // the category string and remaining arguments are passed through as the manager
            // expects them.
            mHUDNotificationManager.AddNotification(
                "Alliance",
                "inviteCount",
                context.Process("[/s.notification_alliance_InviteCount_upper]"),
                context.Process("[/s.notification_alliance_InviteCount_lower]"),
                true,
                false,
                true,
                true,
                UnityEngine.Time.time,
                "Base,Planet,Sector",
                3,
                Call.Make<string>(GameEventManager.Inst.OnAllianceNotificationClick, "invitations"),
                "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab",
                string.Empty,
                string.Empty,
                false);
        }

        /// <summary>
        /// Callback after mobile context menu description has been loaded
        /// </summary>
        /// <param name="contextMenuParams">Mobile context menu params</param>
        private void OnContextMenuDescrLoaded(MobileContextMenuParams contextMenuParams)
        {
            // Queues the context menu prefab on the LAYER_CONTEXT_MENUS layer and binds the params
            // into the load callback, so OnContextMenuLoaded receives them together with the
            // created object.
            UIManager.Inst.QueueDialog("ContextMenu", "GameAssets/UI/Prefabs/Desktop/ContextMenu/ContextMenu.prefab", Call<GameObject>.Make<MobileContextMenuParams>(OnContextMenuLoaded, contextMenuParams), LAYER_CONTEXT_MENUS, 1);
        }

        /// <summary>
        /// Callback after mobile context menu is loaded
        /// </summary>
        /// <param name="obj">Mobile context menu object</param>
        /// <param name="contextMenuParams">Mobile context menu params</param>
        private void OnContextMenuLoaded(object obj, MobileContextMenuParams contextMenuParams)
        {
            // Takes over the newly loaded context menu: it initialises the menu with the params
            // bound in OnContextMenuDescrLoaded and subscribes to its click event.
            log.Info("ContextMenuLoaded");

            DebugUtils.Assert(obj != null, "OnContextMenuLoaded: obj is null");
            // A second load is expected never to happen. If it does, the assert reports it and the
            // dispose below still removes the old menu before the new one is taken.
            DebugUtils.Assert(mContextMenu == null, "Context Menu already exists");

            // Destroy any previously initialyzed ContextMenu #diagnosis
            Disposable.SafeDisposeGameObject<ContextMenuController>(ref mContextMenu);

            DialogPackage contextMenuDialog = UIManager.Inst.GetDialogPackageWithTag("ContextMenu");

            // As with the fleet tabs, the controller is fetched by the "ContextMenu" tag, not from
            // obj.
            mContextMenu = contextMenuDialog.Dialog as ContextMenuController;
            mContextMenu.Init(contextMenuParams);

            // Unsubscribing first keeps OnContextMenuClick registered exactly once, even if the
            // menu is loaded again.
            UIEventController.onContextMenuClick -= OnContextMenuClick;
            UIEventController.onContextMenuClick += OnContextMenuClick;
        }

        /// <summary>
        /// Shows a custom menu at a screen position. It does nothing when the menu has not loaded
        /// or has been disabled through SetContextMenuDisabled.
        /// </summary>
        public void SpawnCustomContextMenu(string tag, string state, string contextString, Vector2 position)
        {
            if (mContextMenu && !mContextMenuDisabled)
            {
                mContextMenu.Show();
                mContextMenu.SpawnCustomMenu(tag, state, contextString, position);
            }
        }

        public void SetContextMenuController(ObjectController targetController)
        {
            // The pending escort flag is cleared on every call, even when the menu stays hidden.
            FleetManager.Inst.HasPendingEscort = false;

            if (mContextMenu && !mContextMenuDisabled)
            {
                mContextMenu.Show();
                mContextMenu.SetController(targetController);
            }
        }

        /// <summary>
        /// Set the ContextMenu dis/enAbleD flag
        /// </summary>
        /// <param name="disable">True if ContextMenu shouldn't show</param>
        public void SetContextMenuDisabled(bool disable = true)
        {
            // The flag only blocks later show calls. The menu is hidden on every call, including
            // when disable is false.
            mContextMenuDisabled = disable;
            if (mContextMenu)
            {
                mContextMenu.Hide();
            }
        }

        public Vector2 GetContextMenuTargetPoint()
        {
            // Returns a zero vector when no context menu has loaded yet.
            if (mContextMenu)
            {
                return mContextMenu.ContextMenuTargetPoint;
            }

            return new Vector2();
        }

        /// <summary>
        /// Forwards a hotkey to the context menu. It returns false when the menu is missing or a
        /// full screen dialog is open; otherwise it returns the menu's own result.
        /// </summary>
        public bool TriggerContextMenuFromKey(int key)
        {
            if (mContextMenu != null && !UIManager.Inst.IsFullScreenDialogOpen())
            {
                return mContextMenu.TriggerContextMenuFromKey(key);
            }
            return false;
        }

        /// <summary>
        /// Callback when a button on the context menu is pressed
        /// </summary>
        /// <param name="type">Command associated with the button</param>
        private void OnContextMenuClick(ObjectController controller, ContextMenuController.ContextButton type)
        {
            // Any exception from the handlers below is caught and logged, both locally and
            // remotely, so a failing button does not escape into the UI event dispatch.
            try
            {
                FleetManager.Inst.HasPendingEscort = false;

                // Fleet clicks go to the FleetManager first; only when it reports them unhandled
                // do they fall through to the switch below.
                if (controller is ProxyFleet && FleetManager.Inst.OnContextMenuClick(controller as ProxyFleet, type))
                {
                    // context menu click handled by FleetManager
                    return;
                }

                switch (type)
                {
                    case ContextMenuController.ContextButton.Alliance_Help:
                        {
                            // Alliance help is sent only for module targets and only while
                            // BaseComms exists. The request carries the module id and its current
                            // state tag.
                            ModuleController moduleController = controller as ModuleController;
                            if (moduleController != null && BaseComms != null)
                            {
                                BaseComms.RequestHelpProcess(moduleController.Id, moduleController.GetCurrentStateTag());
                            }
                            break;
                        }
                    #region Instant
                    case ContextMenuController.ContextButton.Instant:
                        {
                            ModuleController moduleController = controller as ModuleController;
                            if (moduleController != null && BaseComms != null)
                            {
                                // get instant costs
                                int instCost = 0;
                                // Repairs take their instant cost from the module's own context
                                // and use the "repairmodule" command. Any other activity reads the
                                // cost of the module's active build queue.
                                string moduleCmd = moduleController.ActivityName;
                                if (moduleCmd == "repair")
                                {
                                    instCost = moduleController.CurrentContext.GetValueOrElse("activeProcess.instCost", 0);
                                    moduleCmd = "repairmodule";
                                }
                                else
                                {
                                    // Example: for a module whose active queue is "q1", the cost
                                    // path is "/buildqueues.q1.build.instCost", and 0 is used when
                                    // the path is absent.
                                    string queue = mBaseQueueAgent.GetActiveQueueFromModule(moduleController);
                                    moduleCmd = moduleController.GetCurrentStateTag();
                                    instCost = Lib.Engine.GameData.Context.Root.GetValueOrElse("/buildqueues." + queue + ".build.instCost", 0);
                                }

                                // A positive cost opens a spend confirmation anchored to the
                                // context menu dialog, and confirming it replays the same click to
                                // the current view. A zero cost forwards the click straight away.
                                if (instCost > 0)
                                {
                                    GameObject obj = UIManager.Inst.GetDialogPackageWithTag("ContextMenu").DialogObj;
                                    // The confirmation key is the command plus "_contextmenu", for
                                    // example "repairmodule_contextmenu".
                                    UIManager.Inst.QueueDialog(new SpendConfirmInitData(instCost, Call.Make<ObjectController, ContextMenuController.ContextButton>(OnContextMenuInstantSpendConfirmation, controller, type), obj, moduleCmd + "_contextmenu"));
                                }
                                else
                                {
                                    CurrentView.OnContextMenuClick(controller, type);
                                }
                            }
                            break;
                        }
                    #endregion
                    default:
                        //send data to current View
                        CurrentView.OnContextMenuClick(controller, type);
                        break;
                }
            }
            catch (Exception e)
            {
                // The log line adds the controller's type, id and context type only when the
                // controller is still alive, so building the message cannot fail on a disposed
                // controller.
                if (Disposable.IsNullOrDisposed(controller))
                { log.Error("Failed processing context menu button: ", type, ", Controller: null (or disposed)"); }
                else
                { log.Error("Failed processing context menu button: ", type, ", Controller: ", controller.GetType().Name, ", ID: ", controller.Id, ", Controller Type: ", controller.CurrentContext.GetValueOrElse("type.type", string.Empty)); }

                log.Remote("CRITICAL.RootView.OnContextMenuClick", "Failed processing context menu button: ", type, ", Exception: ", e);
            }
        }

        /// <summary>
        /// Runs after the player confirms an instant spend. It hands the original click to the
        /// current view, which performs the action.
        /// </summary>
        private void OnContextMenuInstantSpendConfirmation(ObjectController controller, ContextMenuController.ContextButton type)
        {
            CurrentView.OnContextMenuClick(controller, type);
        }

        /// <summary>
        /// Invokes every OnHudReady subscriber. Nothing happens when there are none.
        /// </summary>
        public void HudReady()
        {
            if (OnHudReady != null)
            {
                OnHudReady(); // Release OnHudReady Delegates.;
            }
        }

        /// <summary>
        /// Handles a release on the background: it hides the context menu and clears the selected
        /// entity. Without a current view it does nothing.
        /// </summary>
        public void OnBackgroundRelease()
        {
            if (CurrentView == null)
            {
                return;
            }
            if (mContextMenu)
            {
                mContextMenu.Hide();
            }
            CurrentView.SelectedEntity = null;
        }

        /// <summary>
        /// Callback for a disposed meta handle. It removes one count of the handle's type from its
        /// map entry, then closes the map when no counts remain, or switches it to fleet-only data
        /// when the last spectator has left.
        /// </summary>
        private void OnMetaConnectionHandleDisposed(int resetId, int mapId, MetaConnectionType connectionType)
        {
            // DisconnectAllMetaMaps increments mMetaResetCount. Handles stamped with an older
            // count belong to connections already dropped, so their disposal must not touch the
            // new entries.
            if (resetId != mMetaResetCount)
            {
                // connection was purged due to reset, so ignore this disconnect
                return;
            }

            MetaConnectionInfo connectionInfo;
            // Maps that are no longer in the table are ignored.
            if (!mMetaConnections.TryGetValue(mapId, out connectionInfo))
            {
                return;
            }

            log.Info("Destroying meta connection handle. MapId: ", mapId, ", ConnectionType: ", connectionType, ", Fleet: ", connectionInfo.Fleet, ", Fleet Extended: ", connectionInfo.FleetExtended, ", Spectator: ", connectionInfo.Spectator);

            // This is read before the decrement so the code below can tell whether this call
            // removed the last spectator.
            bool isSpectator = connectionInfo.Spectator > 0;

            switch (connectionType)
            {
                case (MetaConnectionType.Fleet):
                    connectionInfo.Fleet--;
                    // A count below zero means more handles were disposed than created. The count
                    // is reset to 0 and the method returns without closing or changing the
                    // connection.
                    if (connectionInfo.Fleet < 0)
                    {
                        log.Remote("ERROR.OnMetaConnectionHandleDisposed", "Too many fleet connections destroyed");
                        connectionInfo.Fleet = 0;
                        return;
                    }
                    break;
                case (MetaConnectionType.FleetExtended):
                    connectionInfo.FleetExtended--;
                    if (connectionInfo.FleetExtended < 0)
                    {
                        log.Remote("ERROR.OnMetaConnectionHandleDisposed", "Too many fleet extended connections destroyed");
                        connectionInfo.FleetExtended = 0;
                        return;
                    }
                    break;
                case (MetaConnectionType.Spectator):
                    connectionInfo.Spectator--;
                    if (connectionInfo.Spectator < 0)
                    {
                        log.Remote("ERROR.OnMetaConnectionHandleDisposed", "Too many spectator connections destroyed");
                        connectionInfo.Spectator = 0;
                        return;
                    }
                    break;
                default:
                    log.Remote("ERROR.OnMetaConnectionHandleDisposed", "Unknown connection type: ", Enum.GetName(typeof(MetaConnectionType), connectionType));
                    return;
            }

            // Example: with Fleet 0, FleetExtended 0 and Spectator 1, disposing the spectator
            // handle brings the total to 0. The server subscription is dropped, the controller is
            // disposed and the entry is removed.
            if (connectionInfo.Fleet + connectionInfo.Spectator + connectionInfo.FleetExtended == 0)
            {
                // No more connection handles to this id
                log.Info("Closing map connection as there are no more references to ", mapId);
                mSectorComms.DisconnectMeta(mapId);
                connectionInfo.Controller.Dispose();
                mMetaConnections[mapId] = new MetaConnectionInfo(null);
                mMetaConnections.Remove(mapId);
            }
            else if ((connectionInfo.Fleet > 0 || connectionInfo.FleetExtended > 0) && isSpectator && connectionInfo.Spectator == 0)
            {
                connectionInfo.Controller.PrepareForServerReload();
                // There are fleets, but no more spectators, switch to sending only fleet data from now on
                if (connectionInfo.FleetExtended > 0)
                {
                    connectionInfo.Controller.ConnectionType = MetaConnectionType.FleetExtended;
                    mSectorComms.ConnectToMetaFleetExtended(mapId);
                }
                else
                {
                    connectionInfo.Controller.ConnectionType = MetaConnectionType.Fleet;
                    mSectorComms.ConnectToMetaFleet(mapId);
                }
                // The adjusted counts are stored back into the dictionary, because the edits above
                // were made on the local connectionInfo.
                mMetaConnections[mapId] = connectionInfo;
            }
            else
            {
                mMetaConnections[mapId] = connectionInfo;
            }
        }

        /// <summary>
        /// Adds one count of the given type to an existing map entry and returns a handle stamped
        /// with the current reset count. The entry must already exist, because the indexer is used
        /// without a check.
        /// </summary>
        private MetaConnectionHandle MakeMetaConnectionHandle(int mapId, MetaConnectionType connectionType)
        {
            MetaConnectionInfo connectionInfo = mMetaConnections[mapId];
            switch (connectionType)
            {
                case MetaConnectionType.Fleet:
                    connectionInfo.Fleet++;
                    break;
                case MetaConnectionType.FleetExtended:
                    connectionInfo.FleetExtended++;
                    break;
                case MetaConnectionType.Spectator:
                    connectionInfo.Spectator++;
                    break;
                default:
                    DebugUtils.Break("Unknown connection type: ", Enum.GetName(typeof(MetaConnectionType), connectionType));
                    break;
            }
            // The incremented counts are stored back before the handle is built, so the handle's
            // later disposal finds them.
            mMetaConnections[mapId] = connectionInfo;

            return new MetaConnectionHandle(mMetaResetCount, mapId, connectionType, connectionInfo.Controller, mOnMetaHandleClosed);
        }

        /// <summary>
        /// Request a metaconnection for a mapId
        /// </summary>
        /// <param name="mapId">Map id for meta</param>
        /// <returns>A connection to the meta</returns>
        public MetaConnectionHandle ConnectMeta(int mapId, MetaConnectionType connectionType)
        {
            // Returns a counted handle for the map, creating a SectorController or
            // PlanetController on first use. An existing connection whose type compares at or
            // above the requested one is reused as it is. Otherwise the controller is switched to
            // the requested type, prepared for reload and reconnected. Returns null when there are
            // no sector comms.
            if (mSectorComms != null)
            {
                // Does the current score provide a high enough level of connection
                if (mMetaConnections.ContainsKey(mapId) && mMetaConnections[mapId].Controller.ConnectionType >= connectionType)
                {
                    return MakeMetaConnectionHandle(mapId, connectionType);
                }
                else if (!mMetaConnections.ContainsKey(mapId))
                {
                    // Sector controller
                    MetaController controller;
                    // MetaUtils decides from the id whether the map is a sector; every other id
                    // gets a PlanetController.
                    if (MetaUtils.IsSectorMap(mapId))
                    {
                        controller = new SectorController(mSectorComms, mapId);
                    }
                    // Star controller
                    else
                    {
                        controller = new PlanetController(mSectorComms, mapId);
                    }
                    controller.Init();
                    mMetaConnections.Add(mapId, new MetaConnectionInfo(controller));
                }

                // Reached for a new entry or for one whose current type is lower than requested.
                // In both cases the controller takes the requested type and the server is asked
                // for the matching subscription.
                mMetaConnections[mapId].Controller.ConnectionType = connectionType;
                mMetaConnections[mapId].Controller.PrepareForServerReload();
                switch (connectionType)
                {
                    case MetaConnectionType.Fleet:
                        mSectorComms.ConnectToMetaFleet(mapId);
                        break;
                    case MetaConnectionType.FleetExtended:
                        mSectorComms.ConnectToMetaFleetExtended(mapId);
                        break;
                    case MetaConnectionType.Spectator:
                        mSectorComms.ConnectToMeta(mapId);
                        break;
                    default:
                        log.Error("[ConnectMeta] Unknown connection type: ", Enum.GetName(typeof(MetaConnectionType), connectionType));
                        break;
                }

                // The count is added after connecting, so a new entry starts at one handle of the
                // requested type.
                return MakeMetaConnectionHandle(mapId, connectionType);
            }
            return null;
        }

        /// <summary>
        /// Send a keep alive packet to the server. Keeps current map active.
        /// </summary>
        public void SendMetaKeepAlive(string pingTimestamp)
        {
            // Pings only the home planet and home sector maps that have open meta connections, and
            // only while the sector socket is connected.
            if (mSectorComms != null && mSectorComms.Connected)
            {
                if (mMetaConnections.ContainsKey(HomePlanet))
                {
                    mSectorComms.Ping(mHomePlanet, pingTimestamp);
                }
                if (mMetaConnections.ContainsKey(HomeSector))
                {
                    mSectorComms.Ping(mHomeSector, pingTimestamp);
                }
            }
        }

        /// <summary>
        /// Drops every meta connection at once. The server is told to disconnect only while the
        /// socket is connected, but every controller is disposed either way.
        /// </summary>
        private void DisconnectAllMetaMaps()
        {
            foreach (KeyValuePair<int, MetaConnectionInfo> connectionInfo in mMetaConnections)
            {
                if (mSectorComms != null && mSectorComms.Connected)
                {
                    mSectorComms.DisconnectMeta(connectionInfo.Key);
                }
                connectionInfo.Value.Controller.Dispose();
            }

            // Incrementing the reset count makes handles issued before this point no-ops when they
            // are later disposed; see OnMetaConnectionHandleDisposed.
            mMetaResetCount++;
            mMetaConnections = new Dictionary<int, MetaConnectionInfo>();
            mMetaInitParams = new MetaInitParams();
        }

        /// <summary>
        /// Tears down the current battle socket and combat controller. Passing
        /// userTriggeredDisconnect marks the socket before it is disposed.
        /// </summary>
        private void DisposeBattleComms(bool userTriggeredDisconnect = false)
        {
            if (mBattleComms != null)
            {
                // The field is cleared before Dispose runs, so any code that checks mBattleComms
                // during disposal finds no active connection.
                BattleSocketConnection battleComms = mBattleComms;
                mBattleComms = null;
                if (userTriggeredDisconnect)
                    battleComms.UserTriggeredDisconnect = true;
                battleComms.Dispose();
                battleComms.OnBattleJoined -= OnBattleCommsBattleJoined;
                battleComms.OnConnected -= OnBattleCommsConnected;
                battleComms.OnConnectionFailed -= OnBattleCommsConnectionFailed;
            }
            if (mCombatController != null)
            {
                mCombatController.Dispose();
                mCombatController = null;
            }
        }

        /// <summary>
        /// Parses the requested battle id, replaces any existing battle socket with a new
        /// BattleSocketConnection, and subscribes to its events. OnBattleCommsConnected then sends
        /// the join request.
        /// </summary>
        private void ConnectToCombatServer()
        {
            string battleId = mCombatInitParams.BattleId;
            string battleIp = null;
            // The host comes from config, falling back to the loopback host when it is empty; the
            // ports always come from config.
            string battleHost = Config.Inst.COMBAT_SERVER_HOST.Length > 0 ? Config.Inst.COMBAT_SERVER_HOST : "127.0.0.1";
            int[] battlePorts = Config.Inst.COMBAT_SERVER_PORTS;
            if (!string.IsNullOrEmpty(battleId))
            {
                // An id of the form "hostA:port/ipB#id7|uid9" gives host "hostA", address "ipB",
                // id "id7" and UID "uid9". The port after ':' is discarded. Without '#', the whole
                // string is the id and the config host is kept.
                string[] hostAndId = battleId.Split('#');
                if (hostAndId.Length > 1)
                {
                    battleId = hostAndId[1];
                    battleHost = hostAndId[0].Split(':')[0];
                    string[] hostAndIp = battleHost.Split('/');
                    battleHost = hostAndIp[0];
                    if (hostAndIp.Length > 1)
                    {
                        battleIp = hostAndIp[1];
                    }
                }

                string[] idAndUid = battleId.Split('|');
                // The stored BattleId is overwritten with the bare id, without host or UID.
                mCombatInitParams.BattleId = idAndUid[0];
                if (idAndUid.Length > 1)
                {
                    mCombatInitParams.BattleUID = idAndUid[1];
                }
            }

            // Any previous battle socket is closed as user-triggered before the new one is made.
            DisposeBattleComms(true);


            string battleServerAddress = battleIp;
            // In the sandbox build, a missing or local battle address is replaced by the gateway
            // server address.
            if (Config.Inst.BUILD_ENV == "sandbox")
            {
                if (string.IsNullOrEmpty(battleServerAddress) || battleServerAddress == "127.0.0.1" || battleServerAddress == "localhost")
                {
                    battleServerAddress = Config.Inst.GATEWAY_SERVER_IP;
                }
            }

            mBattleComms = new BattleSocketConnection(Config.Inst.USER_ID_INT, battleHost, battleServerAddress, battlePorts);


            mBattleComms.OnBattleJoined += OnBattleCommsBattleJoined;
            mBattleComms.OnConnected += OnBattleCommsConnected;
            mBattleComms.OnConnectionFailed += OnBattleCommsConnectionFailed;
            // Grouped unit syncing follows the "meta.holdgroupformation" client setting, and is
            // off when the setting is unset.
            mBattleComms.ShouldSyncGroupedUnits = ClientSettingsManager.Inst.GetSettingOrElse<bool>("meta.holdgroupformation", false);
        }

        /// <summary>
        /// When the socket cannot connect, the battle state is torn down and the loading screen is
        /// dismissed, which returns control to the player.
        /// </summary>
        private void OnBattleCommsConnectionFailed()
        {
            log.Error("Failed to connect to battle");
            DisposeBattleComms(false);
            DisableLoadingScreen();
        }

        /// <summary>
        /// Sends the join request once the socket is up. An empty BattleId means an encounter join,
        /// as RequestCombatEncounterView sets it; otherwise the stored battle is joined.
        /// </summary>
        private void OnBattleCommsConnected()
        {
            bool isFollowingEncounter = String.IsNullOrEmpty(mCombatInitParams.BattleId);
            if (isFollowingEncounter)
            {
                log.Info("[combat] onCombatSocketConnected: connecting to encounter " + mCombatInitParams.EncounterId);
            }
            else
            {
                log.Info("[combat] onCombatSocketConnected: connecting to " + mCombatInitParams.BattleId);
            }

            bool combatAiEnabled;
            // Combat AI is sent as 1 unless the "combatHud.combatAI" setting exists and is false.
            // A missing setting still sends 1.
            uint combatAiField = 1u;
            if(ClientSettingsManager.Inst.TryGetSetting<bool>("combatHud.combatAI", out combatAiEnabled) && !combatAiEnabled)
            {
                combatAiField = 0;
            }



            string playerName = mPlayerInfo != null ? mPlayerInfo.PlayerName : string.Empty;

            if (!isFollowingEncounter)
            {
                mBattleComms.ConnectToBattle(mCombatInitParams.BattleId, mCombatInitParams.BattleUID, mCombatInitParams.IsSpectator, playerName, combatAiField, mCombatInitParams.TestBattleSide);
            }
            else
            {
                mBattleComms.ConnectToEncounter(mCombatInitParams.EncounterId, mCombatInitParams.FleetId, playerName, combatAiField);
            }
        }

        /// <summary>
        /// Handles the server's confirmation of a battle join. Normally it switches to the combat
        /// view unless the current combat controller already uses this socket.
        /// </summary>
        private void OnBattleCommsBattleJoined()
        {

            // When mWaitingForCombatResetCommand_HACK is set, the flag is cleared, a restart is
            // sent, and ConnectToCombatServer is scheduled through a Process on the Scheduler
            // instead of opening the view.
            if (mWaitingForCombatResetCommand_HACK)
            {
                mWaitingForCombatResetCommand_HACK = false;
                mBattleComms.SendBattleRestartCommand();
                Process process = new Process();
                process.Init(Call.Make(ConnectToCombatServer), 0.25f, 0);
                Scheduler.Inst.Register(process);
            }
            else
            {
                log.Info("[combat] Joined Battle");
                // A controller bound to this same socket means the battle is already shown, so
                // only a warning is logged.
                if (mCombatController != null && mCombatController.Comms == mBattleComms)
                {
                    log.Warn("Reload Same Combat");
                }
                else
                {
                    RequestView(ViewType.Combat, null, new DefaultCombatViewSwitchWorker());
                }
            }
        }

        /// <summary>
        /// LeaveBattle and the max damage and debug commands below send only while a battle socket
        /// exists; otherwise they do nothing.
        /// </summary>
        public void LeaveBattle()
        {
            if (mBattleComms != null)
            {
                mBattleComms.LeaveBattleCommand();
            }
        }

        public void SetCombatMaxDamage(float maxDamage)
        {
            if (mBattleComms != null)
            {
                mBattleComms.SendMaxDamageCommand(maxDamage);
            }
        }

        public void DebugStopBattle(uint outcome, uint stars, uint damagePercentage)
        {
            if (mBattleComms != null)
            {
                mBattleComms.DebugStopBattleCommand(outcome, stars, damagePercentage);
            }
        }

        public void DebugDamageFleet(float targetHealth, uint side)
        {
            if (mBattleComms != null)
            {
                mBattleComms.DebugDamageFleetCommand(targetHealth, side);
            }
        }

        /// <summary>
        /// Loads a replay file behind the CombatReplayPending loading screen. OnReplayStreamLoaded
        /// decides whether the replay view opens. An empty filename is rejected before any state
        /// changes.
        /// </summary>
        public void RequestCombatReplayView(string filename, bool secure = true)
        {
            if (String.IsNullOrEmpty(filename))
            {
                log.Error("Ignoring request to load a null/empty battle");
                return;
            }
            else
            {
                log.Trace("RequestCombatReplayView: ", filename);
            }

            EnableLoadingScreen(ViewType.CombatReplayPending);

            // Any earlier replay stream is disposed and replaced, so only the latest load can
            // reach the callback through mBattleReplayStream.
            Disposable.SafeDispose(ref mBattleReplayStream);
            mBattleReplayStream = new BattleReplayStream();
            // The gateway time offset is passed so the stream can align replay times with the
            // server clock.
            mBattleReplayStream.LoadReplay(filename, mGatewayComms.TimeOffsetSeconds, Call<bool>.Make(OnReplayStreamLoaded), secure);


        }

        private void OnReplayStreamLoaded(bool wasSuccessfull)
        {
            // A failed load, or a stream that was cleared in the meantime, hides the loading
            // screen, frees the stream and shows the battleReplayFail popup.
            if (!wasSuccessfull || mBattleReplayStream == null)
            {
                DisableLoadingScreen();
                Disposable.SafeDispose(ref mBattleReplayStream);
                global::Game.UIControllers.GameEventManager.Inst.AddPopupDialog("battleReplayFail", "/dialog.messagebox.battleReplayFail", Call<GameObject>.Make((GameObject o) => { }),
                    string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", LAYER_WARNING_DIALOGS, 0);
                return;
            }

            // Replays are watched as a spectator with no battle id. ReturnToBase is set only if
            // the player started from the base view.
            bool returnToBase = CurrentViewType == ViewType.Base;
            mCombatInitParams = new CombatInitParams()
            {
                BattleId = string.Empty,
                BattleLocClientCoords = null,
                IsSpectator = true,
                IsBaseCombat = false,
                ReturnToBase = returnToBase,
                IsClientBase = false
            };

            RequestView(ViewType.CombatReplay, null, new DefaultCombatViewSwitchWorker());
        }

        /// <summary>
        /// Request view to switch to combat view
        /// </summary>
        public void RequestCombatView(string battleId, string locationClientCoords, bool isSpectator = false, bool isBaseCombat = false,
            bool returnToBase = false, bool isClientBase = false, bool isTutorial = false, IWorker returnWorker = null, int testBattleSide = 0)
        {
            // The assert reports an empty id in debug builds; the check below rejects it in every
            // build.
            DebugUtils.Assert(!String.IsNullOrEmpty(battleId), "Requested to join a null battle");
            if (String.IsNullOrEmpty(battleId))
            {
                log.Error("Ignoring request to join null battle");
                return;
            }

            // PvE notifications are removed before the new combat request is made.
            global::Game.UIControllers.GameEventManager.Inst.RemoveAllNotificationsByType(NOTIF_TYPE_PVE);

            // ignore request if currently loading same battle
            if (mCombatInitParams.BattleId == battleId && mBattleComms != null && mCombatInitParams.IsSpectator == isSpectator)
            {
                return;
            }

            // Base combat shows the BaseDeCloakPending loading screen; other battles show
            // CombatPending.
            EnableLoadingScreen(isBaseCombat ? ViewType.BaseDeCloakPending : ViewType.CombatPending);
            mCurrBattleId = battleId;
            mCombatInitParams = new CombatInitParams()
            {
                IsTutorial = isTutorial,
                BattleId = battleId,
                BattleLocClientCoords = locationClientCoords,
                IsSpectator = isSpectator,
                IsBaseCombat = isBaseCombat,
                ReturnToBase = returnToBase,
                IsClientBase = isClientBase,
                ReturnWorker = returnWorker,
                TestBattleSide = testBattleSide
            };

            // Disconnect from current battle and then ConnectToCombatServer
            ConnectToCombatServer();
        }

        /// <summary>
        /// Request view to switch to combat view, joining an encounter as commander
        /// </summary>
        /// <returns>True if the request has been submitted or false if it was rejected</returns>
        public bool RequestCombatEncounterView(string encounterId, uint fleetInd = 1)
        {
            // Joins an encounter with the fleet at a 1-based index. It returns true when the
            // request is made or is already in progress, and false when the id or the fleet is
            // invalid.
            DebugUtils.Assert(!string.IsNullOrEmpty(encounterId), "Requested to join a null battle");
            if (string.IsNullOrEmpty(encounterId))
            {
                return false;
            }

            global::Game.UIControllers.GameEventManager.Inst.RemoveAllNotificationsByType(NOTIF_TYPE_PVE);

            // ignore request if currently loading same battle
            if (mCombatInitParams.EncounterId == encounterId && mBattleComms != null)
            {
                return true;
            }


            // convert to zero based and get fleetId
            int fleetId = 0;
            // Index 0, or one past the fleet count, is rejected before the list is indexed.
            // Example: fleetInd 2 uses ProxyFleets[1]; that fleet must be launchable and its Id
            // must parse as an int.
            if(fleetInd == 0 || fleetInd > FleetManager.Inst.ProxyFleets.Count || !FleetManager.Inst.CanLaunchFleet(FleetManager.Inst.ProxyFleets[(int)fleetInd - 1].Id) || !int.TryParse(FleetManager.Inst.ProxyFleets[(int)fleetInd - 1].Id, out fleetId))
            {
                log.Error("Join encounter - fleet index ", fleetInd, " does not exist");
                return false;
            }

            EnableLoadingScreen(ViewType.Combat);
            mCurrBattleId = encounterId;
            // BattleId is null so that ConnectToCombatServer skips id parsing and
            // OnBattleCommsConnected takes the encounter path.
            mCombatInitParams = new CombatInitParams()
            {
                IsTutorial = false,
                BattleId = null,
                BattleLocClientCoords = null,
                IsSpectator = false,
                IsBaseCombat = false,
                ReturnToBase = false,
                IsClientBase = false,
                ReturnWorker = null,
                TestBattleSide = 0,
                EncounterId = encounterId,
                FleetId = fleetId
            };

            // Disconnect from current battle and then ConnectToCombatServer
            ConnectToCombatServer();
            return true;
        }

        /// <summary>
        /// Called when connected to sector map.  Issues requests for updates on screens.
        /// </summary>
        public void RequestMetaView(int mapId, IWorker viewSwitchWorker = null)
        {
            // Opens a sector or planet view. It takes new meta handles for the target before it
            // releases those of the previous view.
            log.Info("Requesting meta view: ", mapId);

            // Ids below LAYER_HUD are rejected and the player is sent to the base view instead.
            DebugUtils.Assert(mapId >= LAYER_HUD, "Request to connect to an invalid map ID: ", mapId);
            if (mapId < LAYER_HUD)
            {
                log.Error("Invalid map ID: ", mapId);
                log.Remote("ERROR.RequestMetaView", "Requested to connect to an invalid map id");
                RequestBaseView(); //default to home
                return;
            }
            // ignore requests to view a map that is already being shown
            else if (mRequestedViewType == ViewType.Sector || mRequestedViewType == ViewType.Planet)
            {
                log.Info("Ignoring a request to load a map as we are already loading a map");
                return;
            }

            if (viewSwitchWorker == null)
                viewSwitchWorker = new DefaultViewSwitchWorker();

            ProxyFleet followFleet = FleetManager.Inst.HasFollowFleet();
            // Following a fleet on a different map is cancelled, because the new view would not
            // show it.
            if (followFleet != null && followFleet.MetaFleet != null && followFleet.MapID != mapId)
            {
                FleetManager.Inst.FollowFleet(null);
            }

            // The old handles are kept so they can be released only after the new ones have added
            // their counts.
            MetaConnectionHandle previousPrimaryHandle = mMetaInitParams.PrimaryConnection;
            MetaConnectionHandle previousSecondaryHandle = mMetaInitParams.SecondaryConnection;

            if (MetaUtils.IsSectorMap(mapId))
            {
                mMetaInitParams = new MetaInitParams()
                {
                    MapId = mapId,
                    PrimaryConnection = ConnectMeta(mapId, MetaConnectionType.Spectator),
                    SecondaryConnection = null
                };
                RequestView(ViewType.Sector, mMetaInitParams, viewSwitchWorker);
            }
            else
            {
                // A planet takes a spectator connection on itself and a FleetExtended connection
                // on its sector map.
                MetaConnectionHandle primary = ConnectMeta(mapId, MetaConnectionType.Spectator);
                MetaConnectionHandle secondary = ConnectMeta(MetaUtils.GetSectorMap(mapId), MetaConnectionType.FleetExtended);
                mMetaInitParams = new MetaInitParams()
                {
                    MapId = mapId,
                    PrimaryConnection = primary,
                    SecondaryConnection = secondary
                };
                RequestView(ViewType.Planet, mMetaInitParams, viewSwitchWorker);
            }

            // Releasing the old handles last keeps a map shared by both views above zero counts.
            // Example: going from a planet to its sector takes the sector spectator handle first,
            // so disposing the old FleetExtended handle leaves one count and the sector stays
            // connected.
            Disposable.SafeDispose(ref previousPrimaryHandle);
            Disposable.SafeDispose(ref previousSecondaryHandle);
        }
    }
}
