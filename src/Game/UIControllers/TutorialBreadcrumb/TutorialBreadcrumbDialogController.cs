/*
 * Shows a tutorial hint icon over a base module while any of its script triggers is still pending,
 * and closes itself once none are. InitDialog checks the module and trigger system, reads each
 * trigger's config under the trigger system's ".triggers" context, splits its visualDepends into
 * trigger and "MIS_" mission dependencies, and binds to each code's techComplete value. Events
 * from the trigger system, module, module controller, base, missions controller and client
 * settings all lead to UpdateIconState, which acts on the first pending trigger whose conditions
 * decide the icon. Update resizes and places the icon each frame, and OnTaldevexDestroy unhooks
 * what RegisterToControllerEvents attached.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.Entity.Base;
using Game.UIControllers.TutorialBreadcrumb.Components;
using Game.UIControllers.TutorialBreadcrumb.InitData;
using Game.Utils;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.Graphics;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.TutorialBreadcrumb
{
    public sealed class TutorialBreadcrumbDialogController : DialogController, IPropertyInitialisableDialog<TutorialBreadcrumbInitData>
    {
        /// <summary>
        /// Turned on or off by UpdateIconState and resized every frame in Update; its size at init
        /// is kept as the base for that resizing.
        /// </summary>
        [SerializeField]
        private UIWidget BreadcrumbIcon;

        /// <summary>
        /// Optional; when assigned it gets one "&lt;code&gt;.animate" context key per trigger code,
        /// in the same order as the codes.
        /// </summary>
        [SerializeField]
        private TutorialBreadcrumbAnimationController AnimationController;
        
        /// <summary>
        /// Alpha is 0 when the pending trigger plays a ctaFx effect on the module and 1 otherwise,
        /// so the icon and the effect are not both visible.
        /// </summary>
        [SerializeField]
        private UISprite IconVisual;

        /// <summary>
        /// The trigger system of the base; its pending and completion queries decide every show,
        /// hide and close.
        /// </summary>
        private ScriptTriggerController                mController;
        private BaseController                         mBaseController;
        private MissionsController                     mMissionController;
        private ContextBindDispatchComponent           mBindDispatch;
        private BaseView                               mView;
        private Module                                 mModule;
        private ModuleController                       mModuleController;
        /// <summary>
        /// Width and height captured in InitDialog; Update divides these, not the current size, so
        /// repeated frames do not compound the scaling.
        /// </summary>
        private float                                  mInitialWidth;
        private float                                  mInitialHeight;
        /// <summary>
        /// The "/&lt;trigger system context&gt;.triggers" context; each trigger's config is read as
        /// its child keyed by the trigger code.
        /// </summary>
        private Context                                mCurrentContext;
        /// <summary>
        /// Parallel to mTriggerKeys: entry i holds the dependencies parsed for code i.
        /// </summary>
        private ScriptTriggerData[]                    mTriggerData;
        private string[]                               mTriggerKeys;
        /// <summary>
        /// Union of the non-mission visual dependency codes of all triggers, without duplicates;
        /// null when there are none.
        /// </summary>
        private string[]                               mAllVisualDepends;
        
        /// <summary>
        /// Fills all state that the event handlers and Update read, so it must run before any of
        /// them. If the trigger system is missing or the module is null, disposed, has no context
        /// or is not driven by a ModuleController, the dialog closes without registering any event.
        /// </summary>
        public void InitDialog(TutorialBreadcrumbInitData data)
        {
            if (Singleton<RootView>.Inst.BaseControl == null
                || Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem == null
                || data.ModuleEntity == null
                || data.ModuleEntity.IsDisposed
                || data.ModuleEntity.CurrentContext == null
                || !(data.ModuleEntity.Controller is ModuleController))
            {
                // No field is set yet, so mModule stays null and OnTaldevexDestroy skips the
                // module cleanup.
                Close();
                return;
            }

            string tName;
            // Renames the game object from the module type, e.g. type "hospital" gives
            // "ScriptBreadcrumb:hospital"; the name is left alone if the key is missing or empty.
            if (data.ModuleEntity.CurrentContext.TryGetValue("type.type", out tName)
                && !string.IsNullOrEmpty(tName))
            {
                name = StringUtil.EmptyStringBuilder.Append("ScriptBreadcrumb:").Append(tName).ToString();
            }

            string[] codes  = data.Codes;
            BaseView view   = data.View;

            mTriggerKeys = codes;
            mModule = data.ModuleEntity;
            // Cleared again on destroy, or in OnScriptTriggerComplete when every trigger is done.
            mModule.HasTutorialBreadcrumbController = true;
            mModuleController = data.ModuleEntity.Controller as ModuleController;

            mView           = view;
            mController     = Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem;
            mBaseController = Singleton<RootView>.Inst.BaseControl;
            mMissionController = mBaseController.FindFirstObj<MissionsController>();
            // Read before any Update call, so the captured size is the one set on the widget
            // itself.
            mInitialWidth   = BreadcrumbIcon.width;
            mInitialHeight  = BreadcrumbIcon.height;

            // E.g. a FullContextStr of "a.b" gives "/a.b.triggers"; the game object is given the
            // same context path that is read here.
            string desiredContext = StringUtil.EmptyStringBuilder.Append('/')
                                                                 .Append(mController.FullContextStr)
                                                                 .Append(".triggers").ToString();
            mCurrentContext = Context.Root.Get(desiredContext);
            gameObject.SetContext(desiredContext);

            // Dynamic binding with the string built in the loop below: one "[<code>.techComplete]"
            // token per code, e.g. codes {A, B} give "[A.techComplete][B.techComplete]"; every
            // bind update leads to UpdateIconState.
            mBindDispatch = gameObject.GetOrCreateComponent<ContextBindDispatchComponent>();
            mBindDispatch.SetDynamicBind(true);
            List<string> allVisualDepends = new List<string>();
            StringBuilder bindString = new StringBuilder();
            string[] animations = new string[codes.Length];
            mTriggerData = new ScriptTriggerData[codes.Length];
            for (int i = 0; i < codes.Length; i++)
            {
                String code = codes[i];

                string[] filteredVisualDepends = null;
                string[] missionDependencies = null;
                // The animation key for each code sits at the same index as the code, e.g. "A"
                // gives "A.animate".
                animations[i] = StringUtil.EmptyStringBuilder.Append(code).Append(".animate").ToString();
                bindString.Append('[').Append(code).Append(".techComplete]");

                Context triggerContext = mCurrentContext.Get(code);
                String visualDepends;
                if (triggerContext.TryGetValue("type.visualDepends", out visualDepends)
                    && !string.IsNullOrEmpty(visualDepends))
                {
                    // Split on commas with no trimming: "T1,MIS_X,T2" gives trigger dependencies
                    // {T1, T2} and mission dependencies {MIS_X}; any spaces around an entry stay
                    // part of the code.
                    string[] visualDependsArr = visualDepends.Split(',');
                    List<string> filteredVisualDependsList = new List<string>(visualDependsArr.Length);
                    List<string> missionDependenciesList = new List<string>(1);
                    foreach (string visualDepend in visualDependsArr)
                    {
                        if (visualDepend.StartsWith("MIS_"))
                        {
                            missionDependenciesList.Add(visualDepend);
                            continue;
                        }

                        filteredVisualDependsList.Add(visualDepend);
                        if (!allVisualDepends.Contains(visualDepend))
                        {
                            allVisualDepends.Add(visualDepend);
                        }
                    }

                    // Empty lists stay null, which UpdateIconState reads as having no dependency
                    // of that kind.
                    if (filteredVisualDependsList.Count > 0)
                    {
                        filteredVisualDepends = filteredVisualDependsList.ToArray();
                    }

                    if (missionDependenciesList.Count > 0)
                    {
                        missionDependencies = missionDependenciesList.ToArray();
                    }
                }

                mTriggerData[i] = new ScriptTriggerData()
                {
                    Code = code,
                    VisualDepends = filteredVisualDepends,
                    MissionVisualDepends = missionDependencies
                };
            }

            // Null instead of an empty array lets OnScriptTriggerComplete skip the lookup when no
            // trigger lists a visual dependency.
            if (allVisualDepends.Count <= 0)
            {
                mAllVisualDepends = null;
            }
            else
            {
                mAllVisualDepends = allVisualDepends.ToArray();
            }
            
            mBindDispatch.SetBindString(bindString.ToString());

            // Removing before adding keeps a single subscription if InitDialog runs more than once
            // on the same component.
            mBindDispatch.OnBindUpdate -= OnBindDispatch_OnBindUpdate;
            mBindDispatch.OnBindUpdate += OnBindDispatch_OnBindUpdate;

            if (AnimationController != null)
            {
                AnimationController.SetAnimationContextKeys(animations);
            }

            // Events are hooked first, then the icon state is computed through OnIsPoweredChanged
            // and Update places the icon once, before the dialog is shown or kept hidden per
            // CreateHidden.
            RegisterToControllerEvents();
            OnIsPoweredChanged(mModuleController.IsPowered);
            Update();

            UIManagerHide(data.CreateHidden);
        }

        /// <summary>
        /// Clears the module's flag and notifies it, then unhooks events while the references are
        /// still set; nulling the fields first would make ClearControllerEvents skip every
        /// unsubscription.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            if (mModule != null && !mModule.IsDisposed)
            {
                mModule.HasTutorialBreadcrumbController = false;
                mModule.OnTutorialDispose();
            }
            
            ClearControllerEvents();
            
            mController = null;
            mBaseController = null;
            mMissionController = null;
            mModule = null;
            mModuleController = null;
            mView = null;
            mCurrentContext = null;
            mTriggerData = null;
            mAllVisualDepends = null;

            if (mBindDispatch != null)
            {
                mBindDispatch.OnBindUpdate -= OnBindDispatch_OnBindUpdate;
                mBindDispatch = null;
            }
            
            base.OnTaldevexDestroy();
        }
        
        /// <summary>
        /// Clears first, so repeated calls never double-subscribe. Disposal of the trigger system
        /// or of the module closes the dialog; selection, deselection, drop, power, state and
        /// visual-state changes each re-evaluate the icon.
        /// </summary>
        private void RegisterToControllerEvents()
        {
            ClearControllerEvents();
            
            // controller events
            if (mController != null)
            {
                mController.OnDisposed += Close;
                mController.OnScriptTriggerComplete += OnScriptTriggerComplete;
            }

            if (mModule != null)
            {
                mModule.OnDisposed += Close;
                mModule.OnSelect += UpdateIconState;
                mModule.OnDeselect += UpdateIconState;
                mModule.OnModuleDrop += UpdateIconState;
                mModule.OnVisualStateChanged += OnModuleVisualStateChanged;
            }
            
            if (mModuleController != null)
            {
                mModuleController.OnIsPoweredChanged += OnIsPoweredChanged;
                mModuleController.OnStateChanged += OnModuleStateChanged;
            }
            
            if (mBaseController != null)
            {
                // Lets a missions controller added after init be picked up through
                // OnNewBaseObject.
                mBaseController.OnNewBaseObject += OnNewBaseObject;
            }

            RegisterToMissionsController();

            // Subscribed whether or not the other controllers are present, and always removed in
            // ClearControllerEvents.
            Singleton<ClientSettingsManager>.Inst.OnValueChanged += OnClientSettingChanged;
        }

        /// <summary>
        /// Unregisters first, so repeated calls leave one subscription; does nothing when no
        /// missions controller is held.
        /// </summary>
        private void RegisterToMissionsController()
        {
            UnregisterFromMissionsController();
            if (mMissionController == null)
            {
                return;
            }
            
            mMissionController.OnDisposed += OnMissionControllerDisposed;
            mMissionController.OnMissionsChanged += OnMissionsChanged;
        }
        
        /// <summary>
        /// Mirrors RegisterToControllerEvents; each block only runs for a reference that is still
        /// set.
        /// </summary>
        private void ClearControllerEvents()
        {
            if (mController != null)
            {
                mController.OnDisposed -= Close;
                mController.OnScriptTriggerComplete -= OnScriptTriggerComplete;
            }

            if (mModule != null)
            {
                mModule.OnDisposed -= Close;
                mModule.OnSelect -= UpdateIconState;
                mModule.OnDeselect -= UpdateIconState;
                mModule.OnModuleDrop -= UpdateIconState;
                mModule.OnVisualStateChanged -= OnModuleVisualStateChanged;
            }
            
            if (mModuleController != null)
            {
                mModuleController.OnIsPoweredChanged -= OnIsPoweredChanged;
                mModuleController.OnStateChanged -= OnModuleStateChanged;
            }
            
            if (mBaseController != null)
            {
                mBaseController.OnNewBaseObject -= OnNewBaseObject;
            }

            UnregisterFromMissionsController();
            
            Singleton<ClientSettingsManager>.Inst.OnValueChanged -= OnClientSettingChanged;
        }
        
        private void UnregisterFromMissionsController()
        {
            if (mMissionController == null)
            {
                return;
            }
            
            mMissionController.OnDisposed -= OnMissionControllerDisposed;
            mMissionController.OnMissionsChanged -= OnMissionsChanged;
        }

        /// <summary>
        /// Moves the subscriptions from any previous missions controller to the newly added one.
        /// </summary>
        private void OnNewBaseObject(BaseObjectController obj)
        {
            if (obj is MissionsController)
            {
                UnregisterFromMissionsController();
                mMissionController = (MissionsController)obj;
                RegisterToMissionsController();
            }
        }

        /// <summary>
        /// With the reference dropped, UpdateIconState treats every mission dependency as unmet
        /// until OnNewBaseObject supplies a new controller.
        /// </summary>
        private void OnMissionControllerDisposed()
        {
            UnregisterFromMissionsController();
            mMissionController = null;
        }

        private void OnMissionsChanged()
        {
            UpdateIconState();
        }

        /// <summary>
        /// Only the module-queue CTA setting affects the icon; every other setting change is
        /// ignored.
        /// </summary>
        private void OnClientSettingChanged(string settingName)
        {
            if (settingName == "base.enablemodulequeuecta")
            {
                UpdateIconState();
            }
        }

        /// <summary>
        /// True when none of the keys is still pending, and also when the trigger system reference
        /// has been cleared.
        /// </summary>
        private bool AreAllTriggersComplete()
        {
            if (mController == null)
            {
                return true;
            }    
            
            for (int i = 0; i < mTriggerKeys.Length; i++)
            {
                string triggerKey = mTriggerKeys[i];
                if (mController.IsTriggerPendingCompletion(triggerKey))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Codes not in mTriggerKeys are ignored. When one of its own codes completes, the dialog
        /// closes if nothing remains pending; otherwise it refreshes only if that code is also in
        /// the visual dependency union.
        /// </summary>
        private void OnScriptTriggerComplete(string code)
        {
            if (mTriggerData == null || mTriggerKeys == null || mTriggerKeys.Contains(code) == false)
            {
                return;
            }

            if (AreAllTriggersComplete())
            {
                // Cleared before Close; OnTaldevexDestroy clears it again and notifies the module
                // if it is still alive.
                if (mModule != null)
                {
                    mModule.HasTutorialBreadcrumbController = false;
                }
                Close();
                return;
            }

            if (mAllVisualDepends != null && mAllVisualDepends.Contains(code))
            {
                UpdateIconState();
            }
        }

        private void OnModuleStateChanged(string obj)
        {
            UpdateIconState();
        }

        private void OnIsPoweredChanged(bool isPowered)
        {
            UpdateIconState();
        }

        private void OnModuleVisualStateChanged(string newState)
        {
            UpdateIconState();
        }
        
        private void OnBindDispatch_OnBindUpdate(Context obj)
        {
            UpdateIconState();
        }
        
        [UnityEngine.ContextMenu("Update Icon State")]
        private void UpdateIconState()
        {
            for (int i = 0, iMax = mTriggerData.Length; i < iMax; ++i)
            {
                ScriptTriggerData data = mTriggerData[i];
                
                // are any tutorials available?
                if (!mController.IsTriggerPendingCompletion(data.Code))
                {
                    continue;
                }

                bool isPowered = false;
                bool isDestroyed = false;
                bool isModuleStateValid = false;
                bool hasCompletedVisualDepends = false;
                bool hasCompletedMissionDepends = false;

                // Per trigger code; a false result keeps the icon hidden for this trigger but does
                // not stop the scan.
                bool isTechCompletedValid = mController != null && mController.HasCompletedTechDepends(data.Code);
                
                // Defaults to true when the setting is absent; when false, no trigger can show the
                // icon or the unpowered effect.
                bool enableModuleQueueCTA = Singleton<ClientSettingsManager>.Inst.GetSettingOrElse<bool>("base.enablemodulequeuecta", true);

                // check module state (so an idle hospital doesn't show this)
                if (mModuleController != null && !mModuleController.IsDisposed)
                {
                    // this will be displayed over the Unpowered icon
                    isPowered = mModuleController.IsPowered;

                    // check if module is destroyed
                    isDestroyed = mModuleController.Health < 1.0f;
                    
                    // Only the "idle" and "prod" state tags count as valid; any other tag, or a
                    // missing or disposed module controller, leaves this flag false.
                    string state = mModuleController.GetCurrentStateTag();
                    isModuleStateValid = state == "idle" || state == "prod";
                }
                
                // if the breadcrumb has visual dependencies, check to make sure they are met before showing
                if (data.VisualDepends != null)
                {
                    // Without the trigger system the flag stays false; otherwise a single pending
                    // dependency fails it.
                    if (mController != null)
                    {
                        hasCompletedVisualDepends = true;
                        foreach(String trigger in data.VisualDepends)
                        {
                            if (mController.IsTriggerPendingCompletion(trigger))
                            {
                                hasCompletedVisualDepends = false;
                                break;
                            }
                        }
                    }
                } else
                {
                    hasCompletedVisualDepends = true;
                }

                // Each "MIS_" entry must name a mission whose "state" is "visible" or "read"; a
                // missing mission, a missing state or any other state fails it, and without a
                // missions controller the check fails outright.
                if (data.MissionVisualDepends != null)
                {
                    if (mMissionController != null)
                    {
                        hasCompletedMissionDepends = true;
                        foreach(String mission in data.MissionVisualDepends)
                        {
                            Context missionContext = mMissionController.CurrentContext.Exists(mission) as Context;
                            string missionState;
                            
                            if (missionContext == null
                                || !missionContext.TryGetValue("state",out missionState)
                                || (missionState != "visible" && missionState != "read"))
                            {
                                hasCompletedMissionDepends = false;
                                break;
                            }
                        }
                    } else
                    {
                        hasCompletedMissionDepends = false;
                    }
                } else
                {
                    hasCompletedMissionDepends = true;
                }


                // Every condition must hold. CheckSpecialConditions is evaluated last, so it only
                // runs after the module's control is known to be present and not disposed.
                if (enableModuleQueueCTA
                    && isPowered 
                    && !isDestroyed 
                    && isModuleStateValid 
                    && hasCompletedVisualDepends 
                    && hasCompletedMissionDepends
                    && isTechCompletedValid 
                    && mModule != null
                    && mModule.BaseModuleControl != null
                    && !mModule.BaseModuleControl.IsDisposed
                    && mController.CheckSpecialConditions(data.Code, mModule.BaseModuleControl))
                {
                    BreadcrumbIcon.gameObject.SetActive(true);
                    
                    // If this inner check fails the icon is still shown, but the module's effect
                    // and the icon alpha are left as they were.
                    if (mModule != null 
                        && !mModule.IsDisposed 
                        && mController != null 
                        && mController.IsTutorialValid(data.Code))
                    {
                        // E.g. trigger "A" reads "A.type.ctaFx" from the triggers context; a
                        // missing key gives an empty string.
                        String fx = mCurrentContext.GetValueOrElse(
                                StringUtil.EmptyStringBuilder.Append(data.Code)
                                         .Append(".type.ctaFx")
                                         .ToString(),
                                string.Empty);
                        
                        if (!string.IsNullOrEmpty(fx))
                        {
                            mModule.SetCTAfx(fx, false);
                            IconVisual.alpha = 0;
                        }
                        else
                        {
                            mModule.ClearCTAfx(false);
                            IconVisual.alpha = 1;
                        }

                        mModule.OnTutorialBreadcrumbIconDisplayActive(true);
                    }
                    
                    // Returning here means later triggers are not looked at.
                    return;
                }
                else if (enableModuleQueueCTA && !isPowered)
                {
                    // An unpowered module also ends the scan: the icon is hidden and the
                    // "unpowered" effect is shown on the module instead.
                    BreadcrumbIcon.gameObject.SetActive(false);
                    mModule.SetCTAfx("unpowered", false);
                    return;
                }
            }

            // Reached when no trigger is pending or none met the show or unpowered conditions.
            BreadcrumbIcon.gameObject.SetActive(false);
            if (mModule != null && !mModule.IsDisposed)
            {
                mModule.ClearCTAfx(false);
                mModule.OnTutorialBreadcrumbIconDisplayActive(false);
            }
        }

        /// <summary>
        /// Re-evaluates the icon every time the dialog is shown.
        /// </summary>
        public override void Show()
        {
            base.Show();
            UpdateIconState();
        }

        /// <summary>
        /// Runs every frame. The icon size is divided by the world-to-screen vertical multiplier
        /// over 1.6 and truncated, e.g. a multiplier of 3.2 gives 2 and an initial 100x60 becomes
        /// 50x30; the dialog is then pinned to the module's CTA position.
        /// </summary>
        void Update()
        {
            CommonView bView = Singleton<RootView>.Inst.CurrentView;
            ScrollCamera scroll = (bView != null ? bView.ScrollCamera : null);

            if (mModule != null && !mModule.IsDisposed && scroll != null)
            {
                float worldToScreenMultiplier = Singleton<Gfx>.Inst.CurrentWorldToScreenVerticalMultiplier / 1.6f;
                BreadcrumbIcon.width = (int)(mInitialWidth / worldToScreenMultiplier);
                BreadcrumbIcon.height = (int)(mInitialHeight / worldToScreenMultiplier);
                
                Vector2 moduleCenter = mModule.GetCTAPos();
                NGUIHelper.AttachToWorldPosition(gameObject, moduleCenter);
            }
        }

        /// <summary>
        /// Targets the module with the view's context menu; does nothing if either is missing.
        /// </summary>
        public void OnClickBreadcrumb()
        {
            if (mModule != null && mView != null)
            {
                mView.SetContextMenuTarget(mModule);
            }
        }

        /// <summary>
        /// Parse result for one trigger; each dependency array is null when the trigger lists none
        /// of that kind.
        /// </summary>
        private struct ScriptTriggerData
        {
            internal string   Code;
            internal string[] VisualDepends;
            internal string[] MissionVisualDepends;
        }
    }
}
