/*
 * Shows one fleet as a collapsible tab. Assigning Fleet points the tab's context path and script
 * ids at that fleet and subscribes to its change events. Every fleet change, selection change or
 * open/close toggle runs ProcessColourState, which maps the fleet's simple state string to one
 * FleetTabStyle child. Opening chains two tweens: when the height tween ends the content fades in,
 * and the end of the fade either raises TweenFinished or collapses the tab. In OnInputChanged, a
 * select action raises FleetTabSelected and a double tap asks FleetManager to locate the fleet.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Script;
using Game.Entity;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Lib.Core;

namespace Game.UIControllers.FleetTabs.Components
{
    public class FleetTabController : TaldevexBehaviour, IKeyboardEvent, IEvent
    {
		public event Action<FleetTabController> FleetTabSelected;
		public event Action TweenFinished;		
		
		[Serializable] public class StatePair: SyviTia
		{
			public TabStates Key;
			public FleetTabStyle Style;
		}
		
		public TabStates[] ActionStates = {
			TabStates.Normal,
			TabStates.Battle,
			TabStates.Empty,
			TabStates.Unavailable,
		};
		
		private static Logger log = Log.GetLoggerForClass(typeof(FleetTabController));
		
		public TweenHeight TabOpenTween;
		public TweenAlpha TabOpenAlpha;
		public GameObject ContentContainer;
		public ContextFilledSpriteProgressComponent HealthBar;
		public GameObject JoinButton;
		/// <summary>
		/// Must hold a style for Normal and for every state StateDictionary can yield, because
		/// ProcessColourState indexes mStateSprites without checking for the key.
		/// </summary>
		public StatePair[] StateList;
		private bool mIsSelected = false;
		private bool mIsOpen = false;
		private ProxyFleet mFleet = null;
		private ScriptIDComponent mJoinButtonScriptId;
		private ScriptIDComponent mScriptId;
		private Dictionary<TabStates, FleetTabStyle> mStateSprites;
		private FleetTabStyle mCurrentFleetTabStyle;
		
		/// <summary>
		/// Last simple state string seen; a style swap and health bar rebinding happen only when
		/// the new string differs from it.
		/// </summary>
		private string mOldState = string.Empty;
		
		public enum TabStates
		{
			Empty = 0,
			Repairing,
			Damaged,
			Normal,
			Battle,
			Unavailable,
			Docked,
			DamagedDocked,
		}
		
		/// <summary>
		/// Maps GetSimpleState strings to tab states; "docking" and "docked" both give Docked, and
		/// any string not listed falls back to Normal.
		/// </summary>
		private static readonly Dictionary<string, TabStates> StateDictionary = new Dictionary<string, TabStates>()
		{
			{"empty", TabStates.Empty},
			{"unavailable", TabStates.Unavailable},
			{"repairing", TabStates.Repairing},
			{"docked", TabStates.Docked},
			{"docking", TabStates.Docked},
			{"destroyed", TabStates.Damaged},
			{"battle", TabStates.Battle},
			{"dockedanddestroyed", TabStates.DamagedDocked},
		};
		
		/// <summary>
		/// Returns true when the action is handled; both branches require RootView's FleetTabs to
		/// exist with fleet selection enabled.
		/// </summary>
		bool IEvent.OnInputChanged(int action)
        {
			if (this.IsSelectFleetTab(action))
			{
				this.OnFleetTabSelected();
				return true;
			}
			if (IsDoubleTabFleetTab(action))
			{
				log.Info("Requesting locate fleet: ", new object[]{
					Fleet.BaseFleet.Id
				});
				
				Singleton<FleetManager>.Inst.LocateFleet(Fleet.BaseFleet.Id);
				return true;
			}
			return false;
        }
		void IEvent.OnNGUIPress(Collider collider)
		{
		}
		void IEvent.OnNGUIEnd()
		{
		}
		bool IEvent.OnResize()
		{
			return false;
		}
		bool IEvent.OnDelay()
		{
			return false;
		}
		bool IEvent.OnEnter()
		{
			return false;
		}
		bool IEvent.OnLeave()
		{
			return false;
		}
		void IEvent.OnLockedUpdate()
		{
		}
		bool IEvent.OnLockRemoved()
		{
			return false;
		}
		void IEvent.OnDown()
		{
		}
		void IEvent.OnMove()
		{
		}
		void IEvent.OnUp()
		{
		}
		
		
		public bool Selected 
		{
			set
			{
				mIsSelected = value;
				ProcessColourState();
			}
		}
		
		public bool IsOpen
		{
			get {return mIsOpen;}
		}
		
		public ProxyFleet Fleet
		{
			get {return mFleet;}
			set
			{
				mFleet = value;
				// The value must be non-null, since its context string is read at once.
				SetContext(mFleet.FullContextStr);
				// The builder is reused after the first ToString: for a fleet id "f1" the tab's
				// script id becomes "f1" and the join button's becomes "f1.join".
				var namebuilder = StringUtil.EmptyStringBuilder.Append(mFleet.Id);
				string fleetid = namebuilder.ToString();
				string joinid = namebuilder.Append(".join").ToString();
				
				ScriptID.ScriptID = fleetid;
				JoinButtonScriptId.ScriptID = joinid;
				Fleet.OnContextMenuStateChange += OnFleetContextChange;
				Fleet.OnRedirectBindsUpdated += HandleOnRedirectBindsUpdated;
			}
		}
		
		public ScriptIDComponent JoinButtonScriptId
		{
			get
			{
				// Looked up once and cached; if the join button has no such component, one is
				// added to it.
				if (mJoinButtonScriptId == null)
				{
					mJoinButtonScriptId = JoinButton.GetComponent<ScriptIDComponent>();
	
					if (mJoinButtonScriptId == null)
					{
						mJoinButtonScriptId = JoinButton.AddComponent<ScriptIDComponent>();
					}
				}

				return mJoinButtonScriptId;
			}
		}

		public ScriptIDComponent ScriptID
		{
			get
			{
				if (mScriptId == null)
				{
					mScriptId = GetComponent<ScriptIDComponent>();
					if (mScriptId == null)
					{
						mScriptId = gameObject.AddComponent<ScriptIDComponent>();
					}
				}
				return mScriptId;
			}
		}
		
		private void HandleOnRedirectBindsUpdated()
		{
			gameObject.ForceUpdateContext();
		}

		void Awake()
        {
			Singleton<InputManager>.Inst.RegisterNGUIForActions(this);
			// These callbacks are bound by method name, so renaming OnTabHeightTweenFinished or
			// OnTabAlphaTweenFinished disconnects them without a compile error.
			TabOpenTween.onFinished.Add(new EventDelegate(this, "OnTabHeightTweenFinished"));
			TabOpenAlpha.onFinished.Add(new EventDelegate(this, "OnTabAlphaTweenFinished"));
			InitColourStates();
        }
		
		void Start()
		{
			// Playing forward and then in reverse in the same frame leaves the height tween
			// running back toward its start, so the tab begins collapsed.
			TabOpenTween.PlayForward();
			TabOpenTween.PlayReverse();
		}
		
		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			Dispose();
		}
		
		/// <summary>
		/// Also called from OnTaldevexDestroy; unregisters input, drops both tween callbacks and
		/// detaches the fleet handlers that the Fleet setter added.
		/// </summary>
		public void Dispose()
		{
			Singleton<InputManager>.Inst.UnregisterNGUIForActions(this);
			TabOpenTween.onFinished.Clear();
			TabOpenAlpha.onFinished.Clear();
			
			if (Fleet != null)
			{
				Fleet.OnContextMenuStateChange -= OnFleetContextChange;
				Fleet.OnRedirectBindsUpdated -= HandleOnRedirectBindsUpdated;
			}
		}
		
		private void InitColourStates()
		{
			mStateSprites = new Dictionary<TabStates, FleetTabStyle>();
			for (int i = 0; i < StateList.Length; i++)
			{
				// With duplicate keys in StateList the last pair wins.
				mStateSprites[StateList[i].Key] = StateList[i].Style;
			}
			
			// After this only mStateSprites holds the styles.
			StateList = null;
		}

        private void SetContext(string contextStr)
		{
			ContextPathComponent componentById = gameObject.GetComponent<ContextPathComponent>();
			componentById.Path = contextStr;
			ProcessColourState();
		}

        public void OnFleetContextChange()
        {
			ProcessColourState();
        }
		
		private void ProcessColourState()
		{
			// Without a fleet nothing is shown or changed; this default only matters once a fleet
			// is set.
			TabStates state = TabStates.Normal;
			if (Fleet != null)
			{
				string fleetState = Fleet.GetSimpleState();
				if (StateDictionary.ContainsKey(fleetState))
				{
					state = StateDictionary[fleetState];
				}
				else
				{
					state = TabStates.Normal;
				}
				
				if(mOldState != fleetState)
				{
					// The old style is hidden only when a different one replaces it, so two
					// strings mapping to one style, such as "docking" and "docked", keep it
					// visible.
					if(mCurrentFleetTabStyle != null && mStateSprites[state] != mCurrentFleetTabStyle)
					{
						mCurrentFleetTabStyle.Hide();
					}
					
					mCurrentFleetTabStyle = mStateSprites[state];
					mCurrentFleetTabStyle.Show();
					
					// Example: entering "repairing" binds the health bar to the RepairYard
					// repairfleet value, and going from "repairing" to "docked" binds it back to
					// "[health]".
					if (fleetState == "repairing")
					{
						HealthBar.SetValues("0", "[/instances.base.RepairYard.repairfleet.cur]", "1");
						gameObject.ForceUpdateContext();
					}
					else if(mOldState == "repairing")
					{
						HealthBar.SetValues("0", "[health]", "1");
						gameObject.ForceUpdateContext();
					}
				}
				
				// Runs on every call, even when the state string is unchanged, so toggling
				// Selected still updates the highlight.
				mCurrentFleetTabStyle.Select(mIsSelected);
				mOldState = fleetState;
			}
		}

        public void OnJoinCombatPress()
        {
            Singleton<FleetManager>.Inst.JoinCombat(Fleet);
        }

        public void OpenTab(bool value)
        {
			// A repeated call with the current value returns early, so running tweens are not
			// restarted.
			if (value == mIsOpen)
			{
				return;
			}
			
			mIsOpen = value;
			
			// On iPad the tweens and content toggling are skipped; only mIsOpen and the colour
			// state change.
			if(Singleton<Gfx>.Inst.QualitySettings.CurrentDevice != com.belvora.net.proto.DeviceTypes.IOS_IPAD)
			{
				if (value)
	            {
	                // The content stays hidden while the height grows; OnTabHeightTweenFinished
	                // shows it and starts the fade.
	                NGUITools.SetActive(ContentContainer.gameObject, false);
					TabOpenAlpha.ResetToBeginning();
	                TabOpenTween.PlayForward();
	            }
	            else
	            {
	                NGUITools.SetActive(ContentContainer.gameObject, false);
	                TabOpenTween.PlayReverse();
	            }
			}

            ProcessColourState();
        }

		private void OnTabHeightTweenFinished()
		{
			if(mIsOpen)
			{
				NGUITools.SetActive(ContentContainer.gameObject, true);
				TabOpenAlpha.ResetToBeginning();
				TabOpenAlpha.PlayForward();
			}
		}
		
		/// <summary>
		/// If the tab is closed by the time the fade ends, this hides the content and collapses the
		/// height instead of raising TweenFinished.
		/// </summary>
		private void OnTabAlphaTweenFinished()
		{
			if(mIsOpen)
			{
				if(TweenFinished != null)
				{
					TweenFinished();
				}
			}
			else
			{
				NGUITools.SetActive(ContentContainer.gameObject, false);
				TabOpenTween.PlayReverse();
			}
		}
		
		private bool IsSelectFleetTab(int action)
		{
			return Singleton<RootView>.Inst.FleetTabs != null && !Singleton<RootView>.Inst.FleetTabs.FleetSelectionDisabled && action == InputActionType.SelectFleetTab;
		}
		
		private bool IsDoubleTabFleetTab(int action)
		{
			// Unlike the select check, this compares against an InputManager enum value cast to
			// int.
			return Singleton<RootView>.Inst.FleetTabs != null && !Singleton<RootView>.Inst.FleetTabs.FleetSelectionDisabled && action == (int)InputManager.GameInputAction.DoubleTapFleetTab;
		}

        private void OnFleetTabSelected()
        {
			if (FleetTabSelected != null)
			{
				FleetTabSelected(this);
			}
        }
		
		public bool OnKeyDown(KeyboardEvent k)
		{
			return false;
		}
		public bool OnKeyUp(KeyboardEvent k)
		{
			return false;
		}
    }
}
