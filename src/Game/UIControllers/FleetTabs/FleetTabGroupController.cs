/*
 * Keeps a tray of per-fleet tabs and slides it between three open states. Init builds one tab for
 * each proxy fleet, and later new-fleet events add more; a tab whose base fleet id is already
 * listed is replaced. The tray is moved by a single position tween, started by clicks, by drags
 * sampled each frame in Update, or set instantly from the saved client setting. Each state change
 * through ProcessOpenStateChange opens or closes the current tab and saves the state. Stretch and
 * anchor components update continuously while the tray moves and go back to one-shot updates when
 * a tween finishes; Init must run first because it creates the tab list and hooks the events.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Meta;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.FleetTabs.Components;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Script;
using Object = UnityEngine.Object;

namespace Game.UIControllers.FleetTabs
{
    public class FleetTabGroupController : DialogController, IScriptContinueTrigger
    {
        /// <summary>
        /// The numeric values are what gets saved to client settings, and LoadClientSettings
        /// accepts only 0 to 2, so reordering or inserting members changes how saved values are
        /// read.
        /// </summary>
        public enum OpenState
        {
            Full = 0,
            Mini,
            Closed
        };

	    /// <summary>
	    /// Key under which the open state is saved as an int by SaveClientSettings and read back by
	    /// LoadClientSettings.
	    /// </summary>
	    private const string CLIENT_SETTING_EXPAND = "interface.fleetExpandState";
		
        /// <summary>
        /// X offset given to ButtonOffsetAnchor when the tray is Full; SetOpenState applies it and
        /// OnMinimiseTweenUpdated moves to or away from it.
        /// </summary>
        [SerializeField]
        private float ButtonOpenPosition;

        /// <summary>
        /// X offset given to ButtonOffsetAnchor when the tray is Mini; in Closed the offset is 0.
        /// </summary>
        [SerializeField]
        private float ButtonMiniPosition;
		
        [SerializeField]
        private UIAnchor CentreAnchor;
		
        [SerializeField]
        private UIStretch CentreStretch;
		
        [SerializeField]
        private UIStretch BackgroundStretch;
		
        [SerializeField]
        private UIAnchor BackgroundAnchor;
		
        [SerializeField]
        private UIAnchor TopBorderAnchor;
		
        [SerializeField]
        private UIAnchor BottomBorderAnchor;

        public UITable FleetTabTable;
		
        public GameObject FleetTabPrefab;
        /// <summary>
        /// Local position of the tween's transform in Mini; Full is Vector3.zero, and
        /// OnTrayButtonUp snaps using half of this x.
        /// </summary>
        public Vector3 TWEEN_MINI_POSITION;
        /// <summary>
        /// Local position in Closed; Update accepts a dragged x only between 0 and this x.
        /// </summary>
        public Vector3 TWEEN_CLOSE_POSITION;
        public TweenPosition MinimiseTween;
        public Lib.Engine.Components.GUI.BoneAnchorComponent ButtonOffsetAnchor;

        /// <summary>
        /// Defaults to Full (0) until settings load or the user moves the tray.
        /// </summary>
        private OpenState mOpenState;
        /// <summary>
        /// The one tab that is selected and may be open; it stays null until the first tab is
        /// opened through OpenTab.
        /// </summary>
        private FleetTabController mCurrentOpenTab;
        private List<FleetTabController> mFleetTabs;
        private SoundInitParams mSoundInitParams_Select;
        private bool mFleetSelectionDisabled;
        /// <summary>
        /// Set by AddFleetTab so the next ResortIfRequired(false) lays out again; cleared once that
        /// layout is done.
        /// </summary>
        private bool mUpdateTable;
        /// <summary>
        /// Held in a field so DeregisterControllers can remove the same delegate instance that
        /// RegisterControllers added.
        /// </summary>
        EventDelegate onTweenFinished;
        private bool mIsDragging;
        /// <summary>
        /// Scaled touch x most recently applied to the tray; Update moves it forward only when a
        /// move is accepted.
        /// </summary>
        private float mStartPoint;
        /// <summary>
        /// Zero means not computed yet; once set it is reused as the depth shift for every later
        /// tab.
        /// </summary>
        private int mCachedDepth;

        /// <summary>
        /// Rolling window of at most 10 scaled touch x samples; OnTrayButtonUp compares the first
        /// with the last to detect a flick.
        /// </summary>
        private List<float> mDragSamplePoints = new List<float>();
        private static Logger log = Log.GetLoggerForClass(typeof(FleetTabGroupController));
        /// <summary>
        /// Raised from OnMinimiseTweenFinished, only when the tween that just ended leaves the tray
        /// Full.
        /// </summary>
        public event UIEventListener.VoidDelegate OnScriptContinueEvent = null;

        public bool FleetSelectionDisabled
        {
            get
            {
                return mFleetSelectionDisabled;
            }
            set
            {
                mFleetSelectionDisabled = value;
            }
        }

        /// <summary>
        /// Unhooks the fleet manager, tween and settings handlers, then unhooks and disposes each
        /// tab before clearing the list.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            DeregisterControllers();
            Singleton<ClientSettingsManager>.Inst.OnClientSettingsLoadedCallback -= LoadClientSettings;
            if (mFleetTabs != null)
            {
                for (int i = 0; i < mFleetTabs.Count; ++i)
                {
                    mFleetTabs[i].FleetTabSelected -= OnFleetTabPressed;
                    mFleetTabs[i].Dispose();
                }
                mFleetTabs.Clear();
            }

            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Uses the forced path, which refreshes the stretches and anchors without calling the
        /// table's own UpdateNow.
        /// </summary>
        private void OnEnable()
        {
            ResortIfRequired(true);
        }

        public void Init()
        {
            // The tween calls this by method name, so OnMinimiseTweenFinished must keep that name;
            // it must exist before RegisterControllers adds it.
            onTweenFinished = new EventDelegate(this, "OnMinimiseTweenFinished");
            Context.Root["meta.contextMenu.selectedFleetOnMap"] = 0;
            // The list must exist before RegisterControllers, because a new-fleet event adds to
            // it.
            mFleetTabs = new List<FleetTabController>();
            RegisterControllers();
            // The button starts at the Full offset with its anchor disconnected, which matches the
            // default Full state.
            if (ButtonOffsetAnchor != null)
            {
                ButtonOffsetAnchor.mTweenOffset = new Vector3(ButtonOpenPosition, 0f, 0f);
                ButtonOffsetAnchor.ConnectAnchor = false;
            }

            // Fleets that already exist get tabs here; later fleets arrive through
            // OnNewProxyFleet.
            List<ProxyFleet> proxyFleets = Singleton<FleetManager>.Inst.ProxyFleets;
            for (int i = 0; i < proxyFleets.Count; ++i)
            {
                AddFleetTab(proxyFleets[i]);
            }

            // If settings arrive later, the callback applies them; it is removed in
            // OnTaldevexDestroy.
            if (Singleton<ClientSettingsManager>.Inst.HasDataLoaded)
            {
                LoadClientSettings();
            }
            else
            {
                Singleton<ClientSettingsManager>.Inst.OnClientSettingsLoadedCallback += LoadClientSettings;
            }
        }

        /// <summary>
        /// Applies the saved state instantly through SetOpenState, which also saves it again; a
        /// missing setting or a value outside 0 to 2 leaves the current state unchanged.
        /// </summary>
        private void LoadClientSettings()
        {
            int expandAmount;
            if (Singleton<ClientSettingsManager>.Inst.TryGetSetting(CLIENT_SETTING_EXPAND, out expandAmount))
            {
                if(expandAmount >= 0 && expandAmount <= 2)
                {
                    SetOpenState((OpenState)expandAmount);
                }
            }
        }

        private void SaveClientSettings()
        {
            Singleton<ClientSettingsManager>.Inst.SetSetting(CLIENT_SETTING_EXPAND, (int)mOpenState);
        }

        private void RegisterControllers()
        {
            Singleton<FleetManager>.Inst.OnNewProxyFleet += OnNewProxyFleet;
            Singleton<FleetManager>.Inst.OnFleetSelected += OnFleetSelected;
            MinimiseTween.OnUpdated += OnMinimiseTweenUpdated;

            MinimiseTween.onFinished.Add(onTweenFinished);
        }

        private void DeregisterControllers()
        {
            Singleton<FleetManager>.Inst.OnNewProxyFleet -= OnNewProxyFleet;
            Singleton<FleetManager>.Inst.OnFleetSelected -= OnFleetSelected;
            MinimiseTween.OnUpdated -= OnMinimiseTweenUpdated;
            MinimiseTween.onFinished.Remove(onTweenFinished);
        }

        private void OnNewProxyFleet(ProxyFleet p)
        {
            AddFleetTab(p);
        }

        /// <summary>
        /// With force false this does nothing unless AddFleetTab has flagged a change. With force
        /// true it skips the table's UpdateNow and refreshes only the stretches and anchors.
        /// </summary>
        public void ResortIfRequired(bool force)
        {
            if (mUpdateTable || force)
            {
                if (!force)
                {
                    FleetTabTable.UpdateNow();
                }

                CentreStretch.UpdateNow();
                CentreAnchor.UpdateNow();
                BackgroundStretch.UpdateNow();
                BackgroundAnchor.UpdateNow();
                TopBorderAnchor.UpdateNow();
                BottomBorderAnchor.UpdateNow();
                mUpdateTable = false;
            }
        }

        /// <summary>
        /// With no arguments it rebuilds every tab, because AddFleetTab replaces a tab that has the
        /// same base id. The ids are copied first because each AddFleetTab call removes an entry
        /// and appends a new one, which changes the list while it is being walked.
        /// </summary>
        public void DebugReload(string[] args)
        {
            if (args.Length == 0)
            {
                string[] ids = new string[mFleetTabs.Count];
                for (int i = 0; i < ids.Length; ++i)
                {
                    ids[i] = mFleetTabs[i].Fleet.BaseFleet.Id;
                }

                for (int i = 0; i < ids.Length; ++i)
                {
                    AddFleetTab(Singleton<FleetManager>.Inst.GetFleetFromBaseId(ids[i]));
                }
            }
        }

        /// <summary>
        /// The duplicate check compares base fleet ids, not references, and the break means at most
        /// one old tab is removed per call.
        /// </summary>
        public void AddFleetTab(ProxyFleet pFleet)
        {
            for (int i = 0; i < mFleetTabs.Count; ++i)
            {
                if (mFleetTabs[i].Fleet.BaseFleet.Id == pFleet.BaseFleet.Id)//do a check for duplicates.
                {
                    log.Info("Duplicate Fleet with id ", pFleet.BaseFleet.Id, " found.");

                    // destroy the old one.
                    mFleetTabs[i].FleetTabSelected -= OnFleetTabPressed;
                    mFleetTabs[i].TweenFinished -= HandleOnTweenFinished;
                    mFleetTabs[i].Dispose();
                    NGUITools.Destroy(mFleetTabs[i].gameObject);
                    mFleetTabs.RemoveAt(i);
                    break;
                }
            }
            // The new tab is a child of the table object, so the table lays it out with the
            // others.
            FleetTabController tab = NGUITools.AddChild(FleetTabTable.gameObject, FleetTabPrefab).GetComponent<FleetTabController>();
            tab.Fleet = pFleet;
            mFleetTabs.Add(tab);

            // cache widget depth to calculate new tab's depth at some stage. (prevents subsequent tabs sliding under the ones already in there)
            if (mCachedDepth == 0 && BackgroundStretch != null)
            {
                UIWidget wid = BackgroundStretch.gameObject.GetComponent<UIWidget>();
                if (wid != null)
                {
                    mCachedDepth = wid.depth + 1;
                }
            }

            // AdjustDepth shifts the tab's widget depths by the given amount. The fallback moves
            // the tab's own widget to the group's next free depth.
            if (mCachedDepth != 0)
            {
                NGUITools.AdjustDepth(tab.gameObject, mCachedDepth);
            }
            else
            {
                NGUITools.AdjustDepth(tab.gameObject, NGUITools.CalculateNextDepth(gameObject) - tab.gameObject.GetComponent<UIWidget>().depth);
            }

            // Numeric ids are zero-padded to nine digits so that text order matches number order:
            // 42 becomes "000000042", which sorts before "000000100", while plain "42" would sort
            // after "100". Ids that are not numbers are used as they are.
            int ID;
            if (int.TryParse(pFleet.BaseFleet.Id, out ID))
            {
                tab.name = ID.ToString("000000000");
            }
            else
            {
                tab.name = pFleet.BaseFleet.Id;
            }
            tab.FleetTabSelected += OnFleetTabPressed;
            tab.TweenFinished += HandleOnTweenFinished;

            // Lays out immediately and also sets mUpdateTable, so the next ResortIfRequired(false)
            // repeats the layout.
            FleetTabTable.UpdateNow();
            CentreStretch.UpdateNow();
            CentreAnchor.UpdateNow();
            BackgroundStretch.UpdateNow();
            BackgroundAnchor.UpdateNow();
            TopBorderAnchor.UpdateNow();
            BottomBorderAnchor.UpdateNow();
            mUpdateTable = true;
        }

        /// <summary>
        /// Called when a tab's own tween ends; it puts the stretches back to one-shot updates and
        /// settles them.
        /// </summary>
        private void HandleOnTweenFinished()
        {
            DisableStretch();
        }

        /// <summary>
        /// Starts a drag from the touch x, scaled by the UI root's pixel adjustment so it is in the
        /// same units as the tray's local position. The sound depends on the state the drag starts
        /// from, and during the tutorial the "out" sound always plays.
        /// </summary>
        public void OnTrayButtonDown()
        {
            mStartPoint = UICamera.lastTouchPosition.x * UIRoot.GetPixelSizeAdjustment(gameObject);
            mDragSamplePoints.Clear();
            mDragSamplePoints.Add(mStartPoint);
            mIsDragging = true;
            if (mOpenState == OpenState.Full && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
            {
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidefleettabin", null));
            }
            else if (mOpenState == OpenState.Mini && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
            {
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidefleettabclose", null));
            }
            else
            {
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidefleettabout", null));
            }
            
        }

        /// <summary>
        /// First checks for a flick: with more than two samples, outside the tutorial, a rise of
        /// more than 50 closes the tray and a fall of more than 50 opens it fully. For example,
        /// samples 100 to 170 give a diff of 70, so the tray goes to Closed. Each tween starts from
        /// the current position so the motion continues from where the drag stopped.
        /// </summary>
        public void OnTrayButtonUp()
        {
            if (!mIsDragging)
            {
                return;
            }

            if(mDragSamplePoints.Count > 2 && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
            {
                float diff = mDragSamplePoints[mDragSamplePoints.Count - 1] - mDragSamplePoints[0];
                if(diff > 50f)
                {
                    mIsDragging = false;
                    EnableStretch();
                    MinimiseTween.SetStartToCurrentValue();
                    MinimiseTween.to = TWEEN_CLOSE_POSITION;
                    mOpenState = OpenState.Closed;
                    MinimiseTween.tweenFactor = 0f;
                    MinimiseTween.PlayForward();
                    ProcessOpenStateChange();
                    return;
                }
                else if(diff < -50f)
                {
                    mIsDragging = false;
                    EnableStretch();
                    MinimiseTween.SetStartToCurrentValue();
                    MinimiseTween.to = Vector3.zero;
                    mOpenState = OpenState.Full;
                    MinimiseTween.tweenFactor = 0f;
                    MinimiseTween.PlayForward();
                    ProcessOpenStateChange();
                    return;
                }
            }

            // Without a flick, the tray snaps by position. With a mini x of 200: x 80 goes to
            // Full, x 150 goes to Mini, and x 240 goes to Closed. During the tutorial it always
            // goes to Full.
            mDragSamplePoints.Clear();
            mIsDragging = false;
            float current = MinimiseTween.transform.localPosition.x;
            EnableStretch();
            MinimiseTween.SetStartToCurrentValue();
            if(current < TWEEN_MINI_POSITION.x/2 || Singleton<RootView>.Inst.TutorialState == RootView.TutorialStateType.Active)
            {
                MinimiseTween.to = Vector3.zero;
                mOpenState = OpenState.Full;
            }
            else if(current > TWEEN_MINI_POSITION.x/2 && current < TWEEN_MINI_POSITION.x + 25f)
            {
                MinimiseTween.to = TWEEN_MINI_POSITION;
                mOpenState = OpenState.Mini;
            }
            else
            {
                MinimiseTween.to = TWEEN_CLOSE_POSITION;
                mOpenState = OpenState.Closed;
            }
            MinimiseTween.tweenFactor = 0f;
            MinimiseTween.PlayForward();
            ProcessOpenStateChange();
        }

        /// <summary>
        /// Turns off one-shot mode so the stretches and anchors follow the tray every frame while
        /// it moves.
        /// </summary>
        private void EnableStretch()
        {
            CentreStretch.runOnlyOnce = false;
            CentreStretch.enabled = true;
            CentreAnchor.runOnlyOnce = false;
            CentreAnchor.enabled = true;
            BackgroundStretch.runOnlyOnce = false;
            BackgroundStretch.enabled = true;
            BackgroundAnchor.runOnlyOnce = false;
            BackgroundAnchor.enabled = true;
            TopBorderAnchor.runOnlyOnce = false;
            TopBorderAnchor.enabled = true;
            BottomBorderAnchor.runOnlyOnce = false;
            BottomBorderAnchor.enabled = true;
        }

        /// <summary>
        /// Turns one-shot mode back on and forces one last update so the layout settles at the
        /// final position.
        /// </summary>
        private void DisableStretch()
        {
            CentreStretch.runOnlyOnce = true;
            CentreAnchor.runOnlyOnce = true;
            BackgroundStretch.runOnlyOnce = true;
            BackgroundAnchor.runOnlyOnce = true;
            TopBorderAnchor.runOnlyOnce = true;
            BottomBorderAnchor.runOnlyOnce = true;
            CentreStretch.UpdateNow();
            CentreAnchor.UpdateNow();
            BackgroundStretch.UpdateNow();
            BackgroundAnchor.UpdateNow();
            TopBorderAnchor.UpdateNow();
            BottomBorderAnchor.UpdateNow();
        }

        /// <summary>
        /// Each frame of a drag moves the tray by how far the touch has moved since the last
        /// accepted point. A move that would leave the range 0 to the close x is rejected without
        /// moving mStartPoint, so the next frame measures from the older point again.
        /// </summary>
        private void Update()
        {
            if(mIsDragging)
            {
                float current = UICamera.lastTouchPosition.x * UIRoot.GetPixelSizeAdjustment(gameObject);
                mDragSamplePoints.Add(current);
                if(mDragSamplePoints.Count > 10)
                {
                    mDragSamplePoints.RemoveAt(0);
                }

                float diff = current - mStartPoint;
                Vector3 pos = MinimiseTween.transform.localPosition;
                pos.x += diff;
                if (pos.x >= 0f && pos.x <= TWEEN_CLOSE_POSITION.x)
                {
                    MinimiseTween.transform.localPosition = pos;
                    mStartPoint = current;
                }
            }
        }
		
        public void OnTrayButtonClick()
        {
            ToggleGroupVisibility();
        }

        /// <summary>
        /// Outside the tutorial, each call steps Full to Mini to Closed to Full. During the
        /// tutorial the last branch always runs. The button anchor is connected only when the tray
        /// is Closed.
        /// </summary>
        public void ToggleGroupVisibility()
        {
            EnableStretch();
            if (mOpenState == OpenState.Full && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
            {
                MinimiseTween.from = Vector3.zero;
                MinimiseTween.to = TWEEN_MINI_POSITION;
                mOpenState = OpenState.Mini;
                MinimiseTween.tweenFactor = 0f;
                MinimiseTween.PlayForward();
                if(ButtonOffsetAnchor != null)
                {
                    ButtonOffsetAnchor.ConnectAnchor = false;
                }
            }
            else if (mOpenState == OpenState.Mini && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active)
            {
                MinimiseTween.from = TWEEN_MINI_POSITION;
                MinimiseTween.to = TWEEN_CLOSE_POSITION;
                mOpenState = OpenState.Closed;
                MinimiseTween.tweenFactor = 0f;
                MinimiseTween.PlayForward();
                if (ButtonOffsetAnchor != null)
                {
                    ButtonOffsetAnchor.ConnectAnchor = true;
                }
            }
            else
            {
                // Going from Closed to Full plays the zero-to-close tween in reverse from factor
                // 1, so the tray slides from the close position back to zero.
                MinimiseTween.from = Vector3.zero;
                MinimiseTween.to = TWEEN_CLOSE_POSITION;
                mOpenState = OpenState.Full;
                MinimiseTween.tweenFactor = 1f;
                MinimiseTween.PlayReverse();
                if (ButtonOffsetAnchor != null)
                {
                    ButtonOffsetAnchor.ConnectAnchor = false;
                }
            }
            ProcessOpenStateChange();
        }

        private void OnMinimiseTweenUpdated()
        {
            if (ButtonOffsetAnchor == null)
                return;

            // Maps the tween's current x to 0..1 by dividing its distance from the start by the
            // span between from and to, clamped so an overshoot or a drag past the ends cannot
            // push the button beyond its end positions. Example: from 100, to 300, value 150
            // gives t = 0.25.
            float t = Mathf.Clamp(((MinimiseTween.value.x - MinimiseTween.from.x) / (MinimiseTween.to.x - MinimiseTween.from.x)), 0f, 1f);
            float startPos = 0f;
            float endPos = 0f;
            float offset = 0f;
            // The offset equals endPos at t 0 and startPos at t 1. In Closed the button moves from
            // the mini offset to 0; in Mini it moves from the open offset to the mini offset; in
            // Full it ends at the open offset.
            switch(mOpenState)
            {
                case OpenState.Closed:
                    {
                        endPos = ButtonMiniPosition;
                        startPos = 0f;
                        break;
                    }
                case OpenState.Mini:
                    {
                        endPos = ButtonOpenPosition;
                        startPos = ButtonMiniPosition;
                        break;
                    }
                case OpenState.Full:
                    {
                        endPos = 0f;
                        startPos = ButtonOpenPosition;
                        // The Full branch is reached by playing the tween in reverse, where t
                        // falls as the tray slides back and is flipped, or forward toward zero
                        // after a drag, where t already rises.
                        if (MinimiseTween.direction == AnimationOrTween.Direction.Reverse)
                        {
                            t = 1 - t;
                        }
                        break;
                    }
            }

            // For example, in Mini with an open offset of 40 and a mini offset of 10, t 0.5 gives
            // 40 + (10 - 40) * 0.5 = 25.
            offset = endPos + (startPos - endPos) * t;
            ButtonOffsetAnchor.mTweenOffset = new Vector3(offset, 0f, 0f);
        }

        /// <summary>
        /// The current tab is shown open only in Full and is closed in Mini or Closed. The state is
        /// saved on every change, including changes made by SetOpenState while settings load.
        /// </summary>
        private void ProcessOpenStateChange()
        {
            if (mOpenState == OpenState.Mini || mOpenState == OpenState.Closed)
            {
                if (mCurrentOpenTab != null)
                {
                    mCurrentOpenTab.OpenTab(false);
                }
            }
            else if (mOpenState == OpenState.Full)
            {
                if (mCurrentOpenTab != null)
                {
                    mCurrentOpenTab.OpenTab(true);
                }
            }

            SaveClientSettings();
        }

        /// <summary>
        /// Places the tray and button at the end positions at once. The tween is disabled so it
        /// cannot move the transform afterwards, and its factor is set to match the end the tray
        /// now sits at.
        /// </summary>
        public void SetOpenState(OpenState state)
        {
            mOpenState = state;
            MinimiseTween.enabled = false;
            if (state == OpenState.Mini)
            {
                MinimiseTween.tweenFactor = 0f;
                MinimiseTween.transform.localPosition = TWEEN_MINI_POSITION;
                if (ButtonOffsetAnchor != null)
                {
                    ButtonOffsetAnchor.mTweenOffset = new Vector3(ButtonMiniPosition, 0f, 0f);
                    ButtonOffsetAnchor.ConnectAnchor = false;
                }
            }
            else if (state == OpenState.Closed)
            {
                MinimiseTween.tweenFactor = 1f;
                MinimiseTween.transform.localPosition = TWEEN_CLOSE_POSITION;
                if (ButtonOffsetAnchor != null)
                {
                    ButtonOffsetAnchor.mTweenOffset = new Vector3(0f, 0f, 0f);
                    ButtonOffsetAnchor.ConnectAnchor = true;
                }
            }
            else
            {
                MinimiseTween.tweenFactor = 0f;
                MinimiseTween.transform.localPosition = Vector3.zero;
                if (ButtonOffsetAnchor != null)
                {
                    ButtonOffsetAnchor.mTweenOffset = new Vector3(ButtonOpenPosition, 0f, 0f);
                    ButtonOffsetAnchor.ConnectAnchor = false;
                }
            }

            ProcessOpenStateChange();
        }

        /// <summary>
        /// Also called when a drag-started tween or a toggle finishes, so any of these can release
        /// a waiting script once the tray is Full.
        /// </summary>
        private void OnMinimiseTweenFinished()
        {
            DisableStretch();
            if (mOpenState == OpenState.Full)
            {
                if (OnScriptContinueEvent != null)
                    OnScriptContinueEvent(this.gameObject);
            }
        }

        /// <summary>
        /// Returns early when there is no current view, or when the base is in combat and this
        /// fleet is not deployed. A pending escort uses up the press without selecting the tab.
        /// </summary>
        public void OnFleetTabPressed(FleetTabController tab)
        {
            if(Singleton<RootView>.Inst.CurrentView == null)
            {
                return;
            }
            if (Singleton<RootView>.Inst.BaseInCombat && tab.Fleet.BaseFleet.GetState() != BaseFleetController.STATE_DEPLOYED)
            {
                return;
            }

            if (Singleton<FleetManager>.Inst.HasPendingEscort)
            {
                Singleton<FleetManager>.Inst.ProcessPendingEscort(tab.Fleet.MetaFleet);
                return;
            }
            
            Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(tab.gameObject);
            // If an attached market exists, it takes the place of the fleet both as the selected
            // entity and as the context-menu controller.
            MetaMarketController mm = (tab.Fleet.MetaFleet == null) ? null : tab.Fleet.MetaFleet.GetAttachedBlackedMarket();

            // If the fleet is on the map being shown, its entity, or its market's entity, is
            // selected on the map. Otherwise a select sound plays, with its parameters fetched
            // once and reused, and the view's selection is cleared.
            if (tab.Fleet.MetaFleet != null &&
                Singleton<RootView>.Inst.CurrentView is MetaView &&
                tab.Fleet.BaseFleet.MetaId == (Singleton<RootView>.Inst.CurrentView as MetaView).MapId)
            {
                tab.Fleet.MetaFleet.OnMessageForViewRecieved(ObjectController.MessageForView.Selected, tab.Fleet.MetaFleet);
                if (mm != null)
                {
                    Singleton<RootView>.Inst.CurrentView.SelectedEntity = Singleton<RootView>.Inst.CurrentView.GetEntityFromController(mm);
                }
                else
                {
                    Singleton<RootView>.Inst.CurrentView.SelectedEntity = Singleton<RootView>.Inst.CurrentView.GetEntityFromController(tab.Fleet.MetaFleet);
                }
            }
            else
            {
                if (mSoundInitParams_Select == null)
                {
                    mSoundInitParams_Select = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uiselect", null);
                }
                mSoundInitParams_Select.SetPos(Singleton<AudioEngine>.Inst.ListenerPosition);
                Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Select);

                if (tab.Fleet.GetSimpleState() != "empty")
                {
                    Singleton<VoiceActor>.Inst.Play(tab.Fleet.VoiceActor, "vofleetselect", tab.Fleet, Singleton<AudioEngine>.Inst.ListenerPosition);
                }
                // clear entity selection if no fleet of current context
                Singleton<RootView>.Inst.CurrentView.SelectedEntity = null;
            }
            // Stretching is enabled before the tab opens, so the layout follows the tab's own
            // tween; HandleOnTweenFinished turns it off again.
            EnableStretch();
            OpenTab(tab, true);
            RootView.Inst.SetContextMenuController(mm == null ? (ObjectController)tab.Fleet : (ObjectController)mm);
        }

        /// <summary>
        /// Keeps at most one selected tab: the previous tab is deselected before the new one is
        /// selected. OnFleetSelected passes false because it is answering the manager's own
        /// selection. Pressing the current tab again only reopens it when it is open and the tray
        /// is Full.
        /// </summary>
        private void OpenTab(FleetTabController tab, bool CallSelect)
        {
            if (mCurrentOpenTab == null)
            {
                mCurrentOpenTab = tab;
                SelectTab(mCurrentOpenTab, true);
                if (CallSelect)
                {
                    SelectFleet(mCurrentOpenTab);
                }
            }
            else if (mCurrentOpenTab != tab)
            {
                SelectTab(mCurrentOpenTab, false);
                mCurrentOpenTab = tab;
                SelectTab(mCurrentOpenTab, true);
                if (CallSelect)
                {
                    SelectFleet(mCurrentOpenTab);
                }
            }
            else if (mCurrentOpenTab.IsOpen)
            {
                if (mOpenState == OpenState.Full)
                {
                    mCurrentOpenTab.OpenTab(true);
                }
            }
        }

        /// <summary>
        /// The selected flag is always set, but a tab opens or closes here only in Full; in Mini
        /// and Closed, ProcessOpenStateChange decides this later.
        /// </summary>
        private void SelectTab(FleetTabController tab, bool value)
        {
            tab.Selected = value;

            if (mOpenState == OpenState.Full)
            {
                tab.OpenTab(value);
            }
        }

        /// <summary>
        /// Ignores a fleet that is already current or that has no tab.
        /// </summary>
        private void OnFleetSelected(ProxyFleet pFleet)
        {
            if (mCurrentOpenTab == null)
            {
                FleetTabController newTab = FindTabForFleet(pFleet);
                if (newTab != null)
                    OpenTab(newTab, false);
            }
            else if (mCurrentOpenTab.Fleet != pFleet)
            {
                FleetTabController newTab = FindTabForFleet(pFleet);
                if (newTab != null)
                    OpenTab(newTab, false);
            }
        }

        /// <summary>
        /// Compares fleet references, unlike AddFleetTab, which compares base ids; returns null
        /// when no tab holds this fleet.
        /// </summary>
        public FleetTabController FindTabForFleet(ProxyFleet pFleet)
        {
            for (int i = 0; i < mFleetTabs.Count; i++)
            {
                if (mFleetTabs[i].Fleet == pFleet)
                {
                    return mFleetTabs[i];
                }
            }

            return null;
        }

        /// <summary>
        /// The manager is asked to select by base id, the same id used to detect duplicate tabs.
        /// </summary>
        private void SelectFleet(FleetTabController tab)
        {
            Singleton<FleetManager>.Inst.SelectFleet(tab.Fleet.BaseFleet.Id);
        }

        /// <summary>
        /// Passes a context change to each tab, in list order.
        /// </summary>
        public void Refresh()
        {
            for (var i = 0; i < mFleetTabs.Count; i++)
            {
                mFleetTabs[i].OnFleetContextChange();
            }
        }
    }
}
