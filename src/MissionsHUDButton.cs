/*
 * Drives a HUD flyout button that shows one current mission from the MissionsController's context.
 * The controller is found through RootView's base control. Its change, completed-change and
 * disposal events, plus the bind dispatch update, lead to LoadMissionList, which rebuilds the
 * active and completed lists, publishes the unread count and picks the mission to display.
 * SetDisplayedMission points the button's context at that mission. OnGoldButtonPressed routes a
 * press to a fleet, a module, a dialog or the missions dialog, depending on the mission's data.
 * The open state persists in the interface.missionbutton client setting.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.HUD;
using Game.Utils;
using Game.Workers.Meta;
using UnityEngine;
using Game.Entity.Meta;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Process;
using Game.Controllers.Managers;
using Lib.Core.Logging;

public class MissionsHUDButton : HudFlyoutButton, Lib.Engine.Script.IScriptMessageReciever
{
    [UnityEngine.SerializeField] private MultiStateButton mButton;
    [UnityEngine.SerializeField] private UISprite mAlertSprite;
    [UnityEngine.SerializeField] private Lib.Engine.Components.ContextLabelComponent mLabel;
    [UnityEngine.SerializeField] private Lib.Engine.Components.ContextBindDispatchComponent mBindDispatch;
    [UnityEngine.SerializeField] private GameObject m_MainContainer;
    [UnityEngine.SerializeField] private GameObject m_MiniContainer;

    /// <summary>
    /// Key of the mission last passed to SetDisplayedMission; the press handlers act on it, and it
    /// stays empty until a mission has been shown.
    /// </summary>
    private string mCurrentMission = string.Empty;
    private MissionsController mMissionController;
    /// <summary>
    /// Both lists are cleared and refilled on every LoadMissionList in context key order: missions
    /// in the complete state go here, other shown states go in mValidMissions.
    /// </summary>
    private List<string> mValidCompletedMissions = new List<string>();
    private List<string> mValidMissions = new List<string>();

    static Logger log = Log.GetLoggerForClass(typeof(MissionsHUDButton));

    /// <summary>
    /// Order matters here. The controller is registered first so LoadMissionList has data.
    /// lastSelectedMission is reset to empty, so the first load falls back to completed or daily
    /// missions. The saved open state is restored only outside an active tutorial.
    /// </summary>
    protected virtual void Awake()
    {
        RegisterMissionsController();
        Lib.Engine.GameData.Context.Root["hud.lastSelectedMission"] = string.Empty;
        mBindDispatch.OnBindUpdate += OnTargetMissionChanged;
        LoadMissionList();
        if (Lib.Core.Utils.Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
        {
            var buttonShowing = false;
            // The flyout is reopened only when the stored setting reads true.
            Lib.Core.Utils.Singleton<Lib.Engine.ClientSettings.ClientSettingsManager>.Inst.TryGetSetting<bool>("interface.missionbutton", out buttonShowing);
            if (buttonShowing)
            {
                OnTargetsButtonPressed();
            }
        }
    }

    /// <summary>
    /// Unhooks the bind dispatch and the controller events so neither calls back into this button
    /// after it is destroyed.
    /// </summary>
    protected override void OnTaldevexDestroy()
    {
        base.OnTaldevexDestroy();
        mBindDispatch.OnBindUpdate -= OnTargetMissionChanged;
        UnregisterMissionsController();
    }

    /// <summary>
    /// Rebuilds the list each time the button is enabled, on top of the event-driven reloads.
    /// </summary>
    protected virtual void OnEnable()
    {
        LoadMissionList();
    }

    /// <summary>
    /// Does nothing while RootView has no base control. Otherwise it drops any previous
    /// subscription first, so handlers are never attached twice, and then hooks the first
    /// MissionsController found; if none is found, mMissionController ends up null.
    /// </summary>
    private void RegisterMissionsController()
    {
        if (Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl != null)
        {
            UnregisterMissionsController();
            mMissionController = Lib.Core.Utils.Singleton<RootView>.Inst.BaseControl.FindFirstObj<MissionsController>();
            if (mMissionController != null)
            {
                mMissionController.OnMissionsChanged += LoadMissionList;
                mMissionController.OnCompletedMissionsChanged += OnCompletedMissionsChanged;
                mMissionController.OnDisposed += OnMissionsControllerDisposed;
            }
        }
    }

    /// <summary>
    /// Works when nothing is registered and always leaves mMissionController null.
    /// </summary>
    private void UnregisterMissionsController()
    {
        if (mMissionController != null)
        {
            mMissionController.OnMissionsChanged -= LoadMissionList;
            mMissionController.OnCompletedMissionsChanged -= OnCompletedMissionsChanged;
            mMissionController.OnDisposed -= OnMissionsControllerDisposed;
        }
        mMissionController = null;
    }

    /// <summary>
    /// Drops the reference once the controller is disposed; the next LoadMissionList looks for a
    /// new controller.
    /// </summary>
    private void OnMissionsControllerDisposed()
    {
        UnregisterMissionsController();
    }

    /// <summary>
    /// The passed list is ignored; everything is rebuilt from the controller's context.
    /// </summary>
    private void OnCompletedMissionsChanged(List<string> list)
    {
        LoadMissionList();
    }

    private void OnTargetMissionChanged(Lib.Engine.GameData.Context obj)
    {
        LoadMissionList();
    }

    /// <summary>
    /// Re-registers lazily: with no live controller it tries once to find one, and if that fails it
    /// returns without touching the lists, the unread count or the button.
    /// </summary>
    private void LoadMissionList()
    {
        if (mMissionController == null || mMissionController.IsDisposed)
        {
            RegisterMissionsController();
            if (mMissionController == null || mMissionController.IsDisposed)
            {
                return;
            }
        }
        mValidMissions.Clear();
        mValidCompletedMissions.Clear();
        string currentSelectedMission;
        // Uses "none" for a missing or empty selection; it contains neither MIS_ nor SCRIPT_, so
        // it can never match a listed mission.
        if (!Lib.Engine.GameData.Context.Root.TryGetValue("hud.lastSelectedMission", out currentSelectedMission) || string.IsNullOrEmpty(currentSelectedMission))
        {
            currentSelectedMission = "none";
        }
        int unreadCount = 0;
        foreach (var missionKey in mMissionController.CurrentContext.Keys)
        {
            // Only keys containing MIS_ or SCRIPT_ anywhere count as missions; other entries in
            // the controller context are skipped.
            if (missionKey.Contains("MIS_") || missionKey.Contains("SCRIPT_"))
            {
                var missionContext = mMissionController.CurrentContext.Get(missionKey);
                string state;
                // Missions with no state, an empty state, or the state claim or hide are left out
                // of both lists and out of the unread count.
                if (missionContext.TryGetValue("state", out state) && !string.IsNullOrEmpty(state) && state!= "claim" && state != "hide")
                {
                    if (state == "complete")
                    {
                        mValidCompletedMissions.Add(missionKey);
                    }
                    else
                    {
                        mValidMissions.Add(missionKey);
                    }

                    // Add to unread count if necessary
                    if (state != "read")
                    {
                        // Every listed mission whose state is not read counts, complete ones
                        // included; for example, states complete, read and active give an unread
                        // count of 2.
                        unreadCount++;
                    }
                }
            }
        }
        // Published before SetDisplayedMission marks the chosen mission read, so that mission is
        // still counted until the next reload.
        Lib.Engine.GameData.Context.Root["hud.unreadmissions"] = unreadCount;

        // Selection priority: the last selected mission if it is still listed, else the first
        // completed mission, else the first active mission whose key contains DAY, else the first
        // active mission. With none of these, the button shows the empty state.
        if (currentSelectedMission != "none" && (mValidMissions.Contains(currentSelectedMission) || mValidCompletedMissions.Contains(currentSelectedMission)))
        {
            log.Info("Showing last selected mission: ", currentSelectedMission);
            ActivateCompleteButton(true);
            SetDisplayedMission(currentSelectedMission);
        }
        else if (mValidCompletedMissions.Count > 0)
        {
            log.Info("Showing completed mission: ", mValidCompletedMissions[0]);
            ActivateCompleteButton(true);
            SetDisplayedMission(mValidCompletedMissions[0]);
        }
        else if (mValidMissions.Count > 0)
        {
            // Returns on the first key containing DAY, so a daily mission outranks non-daily
            // missions listed before it.
            for (int i = 0; i < mValidMissions.Count; i++)
            {
                if (mValidMissions[i].Contains("DAY"))
                {
                    log.Info("Showing highest priority daily mission: ", mValidMissions[i]);
                    ActivateCompleteButton(true);
                    SetDisplayedMission(mValidMissions[i]);
                    return;
                }
            }
            log.Info("Showing highest priority mission: ", mValidMissions[0]);
            ActivateCompleteButton(true);
            SetDisplayedMission(mValidMissions[0]);
        }
        else
        {
            log.Info("No missions to show");
            ActivateCompleteButton(false);
        }
    }

    /// <summary>
    /// Returns early when the alert sprite already has the requested state, which also skips the
    /// label text and the expanded-section update. With no alert sprite assigned, the label branch
    /// runs on every call.
    /// </summary>
    private void ActivateCompleteButton(bool value)
    {
        if (mAlertSprite != null)
        {
            if (mAlertSprite.gameObject.activeSelf == value)
            {
                return;
            }

			NGUITools.SetActive(mAlertSprite.gameObject, value);
        }
        if (mLabel != null)
        {
            if (value)
            {
                mLabel.SetText("[shortDescription]");
            }
            else
            {
                mLabel.SetText("[/s.no_missions_to_collect]");
            }

            // Runs only when a label is assigned, because ShowExpandedSection also toggles the
            // label's own object.
            ShowExpandedSection(value);
        }
    }

    /// <summary>
    /// Updates the controller's module-target and dialog-target context for the mission and marks
    /// it read. It then rebinds this object to FullContextStr + "." + missionName; for example,
    /// "missions.MIS_A" when the context string is "missions".
    /// </summary>
    private void SetDisplayedMission(string missionName)
    {
        if (mMissionController != null)
        {
            mMissionController.UpdateHasModuleTargetContext(missionName);
            mMissionController.UpdateHasDialogTargetContext(missionName);
            mMissionController.MarkAsRead(missionName);
        }

        gameObject.SetContext(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(mMissionController.FullContextStr).Append(".").Append(missionName).ToString());
        mCurrentMission = missionName;
    }

    private void RefreshOpenState()
    {
        OnTargetsButtonPressed();
    }

    /// <summary>
    /// The main container, the mini container and the label are always shown or hidden together.
    /// </summary>
    private void ShowExpandedSection(bool visible)
    {
        m_MainContainer.SetActive(visible);
        m_MiniContainer.SetActive(visible);
        mLabel.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Stores mOpen under interface.missionbutton, the setting Awake reads to reopen the flyout.
    /// </summary>
    protected override void SaveState()
    {
        Lib.Core.Utils.Singleton<Lib.Engine.ClientSettings.ClientSettingsManager>.Inst.SetSetting<bool>("interface.missionbutton", mOpen);
        base.SaveState();
    }

    /// <summary>
    /// Routes the press by the current mission's data, checked in this order: a fleet target number
    /// above zero locates that fleet; a locate-module mission finds its module; a show-dialog
    /// mission queues the dialog named in type.showDialog; anything else opens the missions dialog.
    /// </summary>
    public override void OnGoldButtonPressed()
    {
        if (mMissionController == null)
        {
            log.Remote("ERROR.MissionsDialogHH.OnFindModuleClick", "Find module clicked but missing mission controller");
            return;
        }

        // Builds the same context path that SetDisplayedMission binds the button to.
        var missionContext = Lib.Engine.GameData.Context.Root.Get(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append(mMissionController.FullContextStr).Append(".").Append(mCurrentMission).ToString());
        int missionFleet = mMissionController.IsMetaFleetTarget(missionContext);
        if (missionFleet > 0)
        {
            // Make sure there is a selected fleet (while loading might not have been set due to the fleet manager removing empty fleets)
            Lib.Core.Utils.Singleton<Game.Controllers.Managers.FleetManager>.Inst.EnsureNonEmptyFleetSelected();

            string missionType = mMissionController.GetMetaFleetTargetType(missionContext);
            Lib.Core.Utils.Singleton<RootView>.Inst.LocateMissionFleet(missionFleet, missionType, mCurrentMission, Game.Workers.Meta.FindFleetTargetWorker.FleetLocationType.MissionKey);

        }
        else if (mMissionController.IsLocateModule(missionContext))
        {
            // lets find a module
            LocateModuleTarget(mCurrentMission);
        }
        else if (mMissionController.IsShowDialog(missionContext))
        {
            // Let's show a dialog
            string dialogName;
            // When the dialog name is missing or empty, the press does nothing.
            if (missionContext.TryGetValue("type.showDialog", out dialogName) && !string.IsNullOrEmpty(dialogName))
            {
                // All open dialogs are closed before queuing so the target dialog opens on its
                // own; the callback passed with it is empty.
                Lib.Core.Utils.Singleton<UIManager>.Inst.CloseAll();
                Lib.Core.Utils.Singleton<UIManager>.Inst.QueueDialog("MissionsDialogTarget", dialogName, Call<GameObject>.Make(delegate(GameObject o) {}));
            }
        }
        else
        {
            OnMissionButtonPress();
        }
    }

    public void OnMissionButtonPress()
    {
        // Open Mission dialog
        Lib.Core.Utils.Singleton<GameEventManager>.Inst.SpawnMissionsDialog(mCurrentMission);
    }

    /// <summary>
    /// Does nothing when the controller finds no module target for the mission; otherwise it asks
    /// the game event manager to locate that controller by Id.
    /// </summary>
    private void LocateModuleTarget(string missionName)
    {
        if (mMissionController == null)
        {
            log.Remote("ERROR.MissionsDialogHH.OnFindModuleClick", "Find module clicked but missing mission controller");
            return;
        }
        var controller = mMissionController.FindShowModuleTargetController(missionName);
        if (controller == null)
        {
            return;
        }
        Lib.Core.Utils.Singleton<GameEventManager>.Inst.LocateModule(controller.Id);
    }

    /// <summary>
    /// Handles messages such as MissionsHudButtonOpen:true by setting the open state from the text
    /// after the first colon. bool.Parse throws for anything other than true or false in any case.
    /// Other messages return false, marking them as not handled here.
    /// </summary>
    public bool OnScriptMessage(string message)
    {
        if (message.StartsWith("MissionsHudButtonOpen:"))
        {
            var parts = message.Split(':');
            SetOpenState(bool.Parse(parts[1]));
            return true;
        }
        return false;
    }
}
