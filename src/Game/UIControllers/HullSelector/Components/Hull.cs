/*
 * Maps one ship's build, refit, fleet and health status onto a named visual state of mSelected, as
 * one selectable hull entry in the hull selector list. Init sets the switch id and a GameObject
 * name built from the fleet group, type, xp and id. It then computes the state and subscribes to
 * controller disposal and fleet-state bind updates, which later hide the entry or recompute its
 * state. The Constructing and Refitting setters raise the static OnRefitStarted event, swap the
 * fleet id for the refitting icon and recompute the state. A refit or scrap is first queued
 * through the Qued* setters and takes effect only when HullAvailiable(true) commits it;
 * HullAvailiable(false) drops it. PlayPulseAnimation shows a pulse that a scheduled call hides two
 * seconds later, and OnTaldevexDestroy removes the subscriptions and that schedule.
 */
using Game.Controllers.Base;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.Common.InstancedItems;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.HullSelector.Components
{
    public class Hull : ContextSwitch
    {
        /// <summary>
        /// SetState hides this bar while the ship's fleet is out or destroyed, and shows it for a
        /// docked fleet.
        /// </summary>
        public GameObject mHealthBar;

        /// <summary>
        /// When this hull is selected, SelectSwitch points this panel at the hull's controller.
        /// </summary>
        public ShipDetailsPanel mShipDetails;

        [SerializeField]
        private Animator m_PulseAnimation;

        /// <summary>
        /// Optional. When it is assigned, each bind update reruns SetState through
        /// HandleOnBindUpdate.
        /// </summary>
        [SerializeField]
        private ContextBindDispatchComponent m_FleetStateBindDispatch;

        public GameObject mFleetID;

        public GameObject mRefittingIcon;

        /// <summary>
        /// The pending call that hides the pulse. It is non-null only between PlayPulseAnimation
        /// and DisableAnimation or destroy.
        /// </summary>
        private ScheduledCall mAnimationSchedule;

        /// <summary>
        /// SetState loads this the first time it runs.
        /// </summary>
        private string mEmptyHullId;

        private bool mConstructing;
        private bool mRefitting;
        private bool mScrapped;
        /// <summary>
        /// The queued flags hold a refit or scrap choice that HullAvailiable either commits or
        /// discards.
        /// </summary>
        private bool mQueuedForRefit;
        private bool mQueuedForScrap;

        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(Hull));

        public delegate void RefitStarted(string id);

        /// <summary>
        /// The event is static, so one subscriber hears from every Hull instance. It fires with the
        /// controller id whenever Constructing or Refitting is set to true.
        /// </summary>
        public static event RefitStarted OnRefitStarted;

        /// <summary>
        /// Setting true requires mController, mRefittingIcon and mFleetID to be assigned. Setting
        /// false only hides the icon: it neither shows mFleetID again nor recomputes the state.
        /// </summary>
        public bool Constructing { get { return mConstructing; }
            set { mConstructing = value;
                if (value)
                {
                    if (OnRefitStarted != null)
                    {
                        OnRefitStarted(mController.Id);
                    }
                    mRefittingIcon.SetActive(true);
                    mFleetID.SetActive(false);
                    RefreshState();
                }
                else { mRefittingIcon.SetActive(false); }
            } }

        public bool QuedForRefit { set { mQueuedForRefit = value; } }

        public bool Refitting {
            get { return mRefitting; }
            // Any assignment clears a queued refit, then the setter behaves like Constructing.
            set { mQueuedForRefit = false;
                mRefitting = value;
                if( value )
                {
                    if (OnRefitStarted != null)
                    {
                        OnRefitStarted(mController.Id);
                    }
                    mRefittingIcon.SetActive(true);
                    mFleetID.SetActive(false);
                    RefreshState();
                }
                else { mRefittingIcon.SetActive(false);}
            } }

        public bool QuedForScrap { set { mQueuedForScrap = value; } }

        public bool Scrapped { get { return mScrapped; }
            // Any assignment clears a queued scrap. Nothing visual changes here.
            set { mQueuedForScrap = false;
                mScrapped = value; } }

        // context path initialization for old shipWeaponConfig
        public override void Init(string contextPath, ContextPathComponent detailsPanel, string category)
        {
            base.Init(contextPath, detailsPanel, category);
        }

        public override void Init(BaseObjectController controller, ContextPathComponent detailsPanel, string category)
        {
            SwitchId = controller.Id;
            base.Init(controller, detailsPanel, category);
            // The name is "_" + group + "_" + type + "_" + (xp + 100000000) + "_" + id. The offset
            // gives every xp from 0 to 899999999 the same nine digits, so 250 becomes "100000250"
            // and names compared as strings follow xp order.
            int unique = 100000000;

            int xp;
            // A ship with no xp value counts as 0.
            if (!controller.CurrentContext.TryGetValue("xp", out xp))
                xp = 0;

            int fleetsOutpost, outposts;
            // When Fleet.index and the outpost's fleet count are both positive, the group is the
            // count minus the index: 5 fleets and index 2 give "3". In every other case the group
            // is "Z".
            if (controller.CurrentContext.TryGetValue("Fleet.index", out outposts) && outposts > 0
                && Context.Root.Get("instances.base.Outpost.type").TryGetValue<int>("fleets", out fleetsOutpost) && fleetsOutpost > 0)
            {
                name = StringUtil.EmptyStringBuilder
                    .Append("_")
                    .Append(fleetsOutpost - outposts)
                    .Append("_")
                    .Append(controller.CurrentContext.GetValueOrElse("type.type", string.Empty))
                    .Append("_")
                    .Append(xp + unique)
                    .Append("_")
                    .Append(controller.Id)
                    .ToString();
            }
            else
            {
                name = StringUtil.EmptyStringBuilder
                    .Append("_")
                    .Append("Z")
                    .Append("_")
                    .Append(controller.CurrentContext.GetValueOrElse("type.type", string.Empty))
                    .Append("_")
                    .Append(xp + unique)
                    .Append("_")
                    .Append(controller.Id)
                    .ToString();
            }            

            // This sets the initial visual state. Later changes arrive through RefreshState.
            SetState(controller.FullContextStr);
            // Removing the handler before adding it keeps a single subscription if Init runs again
            // for the same controller.
            mController.OnDisposed -= OnControllerDisposed;
            mController.OnDisposed += OnControllerDisposed;

            if(m_FleetStateBindDispatch != null)
            {
                m_FleetStateBindDispatch.OnBindUpdate -= HandleOnBindUpdate;
                m_FleetStateBindDispatch.OnBindUpdate += HandleOnBindUpdate;
            }
        }

        private void HandleOnBindUpdate(Context obj)
        {
            // Any fleet-state bind update recomputes the whole state from the context.
            RefreshState();
        }

        protected virtual void Awake()
        {
            if(m_PulseAnimation != null)
            {
                // The pulse stays hidden and disabled until PlayPulseAnimation runs.
                m_PulseAnimation.gameObject.SetActive(false);
                m_PulseAnimation.enabled = false;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if (mController != null)
            {
                mController.OnDisposed -= OnControllerDisposed;
            }

            if (m_FleetStateBindDispatch != null)
            {
                m_FleetStateBindDispatch.OnBindUpdate -= HandleOnBindUpdate;
            }
            // Any pending DisableAnimation call is handed to the scheduler's
            // SafeUnregisterAndDispose before the base teardown.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mAnimationSchedule);
            base.OnTaldevexDestroy();
        }

        public bool HullAvailiable(bool confirm)
        {
            // With confirm false, pending refit and scrap choices are dropped. With confirm true,
            // a queued refit starts refitting, which raises OnRefitStarted, and a queued scrap
            // marks the hull as scrapped. Either way the result is whether the hull is not
            // scrapped, so a confirmed scrap returns false.
            if (!confirm)
            {
                if (mQueuedForRefit) { mQueuedForRefit = false; }
                if (mQueuedForScrap) { mQueuedForScrap = false; }
                return !mScrapped;
            }
            if (mQueuedForRefit)
            {
                Refitting = true;
                mSelected.SetState("refitting");
                mRefittingIcon.SetActive(true);
                mFleetID.SetActive(false);
            }
            if (mQueuedForScrap) { Scrapped = true; }
            return !mScrapped;
        }

        private void SetState(string context)
        {
            // State is decided in this order: constructing or refitting first, then the fleet's
            // state, then health. Anything left unresolved is logged and shown as "normal".
            if (string.IsNullOrEmpty(mEmptyHullId))
            {
                mEmptyHullId = Singleton<Entity.RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
            }

            // The fleet path is read from the root context at the controller's full context path.
            string fleet = Context.Root.GetRawValue(context + ".Fleet") as string;
            global::Game.Controllers.Fleet.ProxyFleet proxyFleet = null;
            string fleetId = string.Empty;

            if (mConstructing)
            {
                    mSelected.SetState("refitting");
                    return;
            }

            if (mRefitting)
            {
                mSelected.SetState("refitting");
                return;
            }

            if (!string.IsNullOrEmpty(fleet))
            {
                float health;
                // The fleet value is a path whose last segment is the fleet id.
                string[] split = fleet.Split('.');
                fleetId = split[split.Length - 1];
                // Ships whose fleet is the empty hull base object take the else branch.
                if (!string.IsNullOrEmpty(fleetId) && !string.IsNullOrEmpty(mEmptyHullId) && fleetId != mEmptyHullId)
                    {
                        proxyFleet = Singleton<global::Game.Controllers.Managers.FleetManager>.Inst.GetFleetFromBaseId(fleetId);
                        if (proxyFleet != null)
                        {
                            string simpleState = proxyFleet.GetSimpleState();
                            // In these states the fleet is away, so the health bar is hidden and
                            // the hull shows "out".
                            if (simpleState == "battle" || simpleState == "destroyed" || simpleState == "normal")
                            {
                                mHealthBar.SetActive(false);
                                mSelected.SetState("out");
                                return;
                            }
                            else
                            {
                                mHealthBar.SetActive(true);

                                // For "dockedanddestroyed", health decides between that state and
                                // "docked". If health is missing, control falls through to the log
                                // and "normal".
                                if (simpleState == "dockedanddestroyed")
                                {
                                    if ((mController as BaseShipController).CurrentContext.TryGetValue("health", out health))
                                    {
                                        if (health < 1f)
                                        {
                                            mSelected.SetState("dockedanddestroyed");
                                        }
                                        else {mSelected.SetState("docked");}
                                        return;
                                    }
                                }
                                else if(mSelected.HasState(simpleState))
                                {
                                    mSelected.SetState(simpleState);
                                    return;
                                }
                                else {mSelected.SetState("docked"); return;}
                            }
                        }
                    }
                    else
                    {
                        // In this branch a "repairing" fleet state comes before the health check.
                        var repairingState = (mController as BaseShipController).CurrentContext.GetValueOrElse("Fleet.state", string.Empty);
                        if (!string.IsNullOrEmpty(repairingState) && repairingState == "repairing")
                        {
                            mSelected.SetState("repairing");
                            return;
                        }

                        if ((mController as BaseShipController).CurrentContext.TryGetValue("health", out health))
                        {
                            // Health below 1, for example 0.4, shows "dockedanddestroyed". A value
                            // of 1 or more shows "docked".
                            if (health < 1f)
                            {
                                mSelected.SetState("dockedanddestroyed");
                            }
                            else { mSelected.SetState("docked"); }
                            return;
                        }
                    }
            }
            // Reached when the fleet value is empty, when a real fleet id has no proxy fleet, or
            // when the health value is missing.
            log.Info("Hull.cs state not set issue with -  fleet: ", string.IsNullOrEmpty(fleet) ? "true" : fleet,
                " Fleet Id:", string.IsNullOrEmpty(fleetId) ? "true" : fleetId, " EmptyHullId", string.IsNullOrEmpty(mEmptyHullId) ? "true" : mEmptyHullId, 
                " proxyFleet:", proxyFleet == null);
            mSelected.SetState("normal");
        }

        public override void SelectSwitch(bool selected)
        {
            mSelected.Selected = selected;
            if (selected)
            {
                // A hull built with a controller binds the ship details panel to it. A hull built
                // from a context path only sets the path on the details panel.
                if (mController != null)
                {
                    mShipDetails.TriggerObject = gameObject;
                    mShipDetails.SetContext(mController);
                }
                else if (mContextPath != null)
                {
                    mDetailsPanelContextPath.Path = mContextPath;
                }
            }
        }

        /// <summary>
        /// Init with a controller must have run first, because this dereferences mController.
        /// </summary>
        public void RefreshState() { SetState(mController.FullContextStr); }

        public bool Infleet()
        {
            // A hull created without a controller reports false. Otherwise the controller is read
            // as a BaseShipController.
            if(mController != null)
            {
                var shipController = mController as BaseShipController;
                return shipController.IsInFleet;
            }
            return false;
        }

        private void OnControllerDisposed()
        {
            // Once the ship's controller is disposed, the hull counts as scrapped and its
            // GameObject is hidden.
            Scrapped = true;
            gameObject.SetActive(false);
        }

        public void PlayPulseAnimation()
        {
            if(m_PulseAnimation != null)
            {
                m_PulseAnimation.gameObject.SetActive(true);
                m_PulseAnimation.enabled = true;
                m_PulseAnimation.Play("SinglePulseAnimation");

                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uishipupgrade", null));

                // Replacing any earlier pending hide keeps the pulse visible for two seconds after
                // the latest call.
                Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mAnimationSchedule);
                mAnimationSchedule = new ScheduledCall(Call.Make(DisableAnimation), 2f);
                Singleton<Scheduler>.Inst.Register(mAnimationSchedule);
            }
        }

        private void DisableAnimation()
        {
            // The field is cleared because the scheduled call has already fired.
            mAnimationSchedule = null;
            if(m_PulseAnimation != null)
            {
                m_PulseAnimation.gameObject.SetActive(false);
                m_PulseAnimation.enabled = false;
            }
        }
    }
}
