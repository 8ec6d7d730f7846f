/*
 * Drives a sprite-swapping UI button with two layers of state: a named visual state such as
 * normal, chosen by callers through SetState, and an interaction sub-state (normal, hover,
 * pressed, selected, disabled, selected disabled) set by the hover, press and click handlers.
 * Awake turns the editor's StateObject arrays into a two-level dictionary keyed by lowercased
 * state name and then by sub-state. UpdateVisualState looks up that pair and writes sprite names
 * onto the listed UISprites. OnDisable recomputes the sub-state and collider from ButtonEnabled
 * and the spam-protection lock, and Update lifts that lock once its time has passed. Nothing is
 * drawn until ProcessData has run, so earlier SetState calls are stored and applied then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components.Interfaces;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Common.MultiStateButton
{
    [RequireComponent(typeof(UISoundScript))]
    public sealed class MultiStateButton : TaldevexBehaviour, IContextConditionEnableable
    {
        /// <summary>
        /// Read only by ResetSpamProtectionUnlockTIme; clicks use m_SpamProtectionTime for their
        /// lock length instead.
        /// </summary>
        public const float BUTTON_SPAM_PROTECTION_TIME = 1.0f;

        /// <summary>
        /// Inner dictionary keys for the interaction sub-state held in mButtonState; the hover,
        /// press and click handlers return early only when it equals BUTTON_STATE_DISABLED.
        /// </summary>
        public const String BUTTON_STATE_NORMAL = "normal";
        public const String BUTTON_STATE_SELECTED = "selected";
        public const String BUTTON_STATE_HOVER = "hover";
        public const String BUTTON_STATE_PRESSED = "pressed";
        public const String BUTTON_STATE_DISABLED = "disabled";
        public const String BUTTON_STATE_SELECT_DISABLED = "selected disabled";

        [SerializeField]
        private UILabel mLabel;

        /// <summary>
        /// Each entry needs a non-blank State and a Normal array; the other arrays are registered
        /// only when they are non-empty.
        /// </summary>
        [SerializeField]
        private StateObject[] StateObjects;    // Intentionally exposed as an array so that it appears in the editor.

        /// <summary>
        /// ProcessData hands this to OnDisable, which keeps the collider enabled only while
        /// IsInteractable holds.
        /// </summary>
        [SerializeField]
        private Collider mButtonCollider;

        /// <summary>
        /// When set, a selected button keeps the selected look through hover, press release and
        /// plain clicks.
        /// </summary>
        [SerializeField]
        private bool isSwitch;

        /// <summary>
        /// Takes effect only together with isSwitch, where each click flips Selected.
        /// </summary>
        [SerializeField]
        private bool isToggle;

        [SerializeField]
        private bool isSelected = false;

        /// <summary>
        /// On a click, locks the button for m_SpamProtectionTime seconds; on a non-toggle click it
        /// takes precedence over DisableOnPressed.
        /// </summary>
        [SerializeField]
        private bool SpamProtection = false;

        /// <summary>
        /// Turns ButtonEnabled off after a non-toggle click, but only when SpamProtection is off.
        /// </summary>
        [SerializeField]
        private bool DisableOnPressed = false;

        /// <summary>
        /// Lets a selected button show the selected disabled visuals while it is not interactable,
        /// and lets OnSelected change the visuals while the button is disabled.
        /// </summary>
        [SerializeField]
        private bool EnableSelectedDisabale;
        
        /// <summary>
        /// OnClick invokes this only when it has at least one listener configured in the editor.
        /// </summary>
        [SerializeField]
        private ButtonClickedEvent m_ButtonClickedEvent;


        /// <summary>
        /// Backing field for ButtonEnabled; changing it through the property recomputes the
        /// collider and the sub-state.
        /// </summary>
        [SerializeField]
        private bool isEnabled = true;

        [SerializeField]
        private Single m_SpamProtectionTime = 1.0f;

        /// <summary>
        /// Pairs a sprite component with the sprite name it should show; the name BLANK, in any
        /// case, hides the sprite instead.
        /// </summary>
        [Serializable]
        public struct MultiStateVisual
        {
            public string SpriteName;
            public UISprite SpriteObject;
        }

        /// <summary>
        /// Editor description of one named visual state, with a visual list for each sub-state;
        /// Down maps to the pressed sub-state.
        /// </summary>
        [Serializable]
        public struct StateObject
        {
            public string State;
            public MultiStateVisual[] Normal;
            public MultiStateVisual[] Hover;
            public MultiStateVisual[] Down;
            public MultiStateVisual[] Disabled;
            public MultiStateVisual[] Selected;
            public MultiStateVisual[] SelectedDisabled;
        }

        private static Logger log = Log.GetLoggerForClass(typeof(MultiStateButton));

        /// <summary>
        /// Outer key is the lowercased State name and inner key a BUTTON_STATE_* constant; null
        /// until ProcessData runs in Awake.
        /// </summary>
        private Dictionary<String, Dictionary<String, MultiStateVisual[]>> mStates;
        /// <summary>
        /// Time.time at which the spam lock ends, or -1 when there is no lock; any positive value
        /// counts as locked.
        /// </summary>
        private Single mSpamProtectionUnlockTime = -1;

        /// <summary>
        /// Lowercased name of the selected visual state; before initialisation it may hold a name
        /// that has not been checked yet.
        /// </summary>
        private String mCurrentState = BUTTON_STATE_NORMAL;
        /// <summary>
        /// If the current state has no visuals for this sub-state, UpdateVisualState falls back to
        /// normal.
        /// </summary>
        private String mButtonState = BUTTON_STATE_NORMAL;
        private Boolean mInitialised = false;
        private Boolean mDisposing = false;

        /// <summary>
        /// Raised only when Selected actually changes value.
        /// </summary>
        public event System.Action OnSelectedChanged;
        /// <summary>
        /// Raised on every OnDisable pass, whether or not interactability changed.
        /// </summary>
        public event System.Action OnActiveStateChanged;

        
        #region --- Properties ---

        public string CurrentState
        {
            get { return mCurrentState; }
            set { SetState(value); }
        }

        [Obsolete("MultiStateButton.Enabled is obsolete (and confusing), please use MultiStateButton.ButtonEnabled instead")]
        public Boolean Enabled
        {
            get { return ButtonEnabled; }
            set { ButtonEnabled = value; }
        }

        public Boolean ButtonEnabled
        {
            get { return isEnabled; }
            set
            {
                // Assigning the current value does nothing; a change reruns OnDisable, which sets
                // the collider and sub-state and raises OnActiveStateChanged.
                if (value == isEnabled)
                {
                    return;
                }

                isEnabled = value;
                OnDisable();
            }
        }

        /// <summary>
        /// False while ButtonEnabled is off or while a spam lock is pending.
        /// </summary>
        public bool IsInteractable
        {
            get
            {
                return ButtonEnabled && !IsDisabledBySpamProtection;
            }
        }

        public Boolean Selected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    if(OnSelectedChanged != null)
                    {
                        OnSelectedChanged();
                    }
                }

                // Runs even when the value is unchanged, so every assignment re-syncs the
                // sub-state and the sprites.
                OnSelected(value);
            }
        }

        public float SpamProtectionTimeRem
        {
            // Goes negative once the lock has expired; it has no meaning while no lock is set and
            // the unlock time is -1.
            get { return mSpamProtectionUnlockTime - Time.time; }
        }

        public bool IsDisabledBySpamProtection
        {
            get { return mSpamProtectionUnlockTime > 0; }
        }
        #endregion

        #region IContextConditionEnableable Implementation
        public void OnContextConditionEnabled(Boolean enabled)
        {
            ButtonEnabled = enabled;
        }
        #endregion

        /// <summary>
        /// Editor helper that points every visual of every state at this object's UISprite, and
        /// takes this object's Collider if it has one; it reads StateObjects, which ProcessData
        /// sets to null.
        /// </summary>
        [ContextMenu("Load Sprite and Collider From This Object Into States")]
        private void EDITOR_LoadThisSpriteIntoStates()
        {
            UISprite currentSprite = gameObject.GetComponent<UISprite>();
            if (currentSprite == null)
            {
                Debug.LogError("Sprite does not exist on this game object");
                return;
            }

            Action<MultiStateVisual[]> ReferenceSprite = (MultiStateVisual[] arr) =>
                {
                    for (Int32 i = 0; i < arr.Length; i++)
                    {
                        // Uses an indexed write because MultiStateVisual is a struct; assigning
                        // through a foreach copy would leave the array element unchanged.
                        arr[i].SpriteObject = currentSprite;
                    }
                };

            for (int nCurrentStateObject = 0; nCurrentStateObject < StateObjects.Length; nCurrentStateObject++)
            {
                ReferenceSprite(StateObjects[nCurrentStateObject].Disabled);
                ReferenceSprite(StateObjects[nCurrentStateObject].Down);
                ReferenceSprite(StateObjects[nCurrentStateObject].Hover);
                ReferenceSprite(StateObjects[nCurrentStateObject].Normal);
                ReferenceSprite(StateObjects[nCurrentStateObject].Selected);
                ReferenceSprite(StateObjects[nCurrentStateObject].SelectedDisabled);
            }

            Collider thisCollider = GetComponent<Collider>();
            if (thisCollider != null)
            {
                mButtonCollider = thisCollider;
            }
        }

        private void Awake()
        {
            // Builds mStates before OnEnable's first redraw.
            ProcessData();
        }

        private void OnEnable()
        {
            // Redraws the current visuals whenever the object becomes active again.
            UpdateVisualState();
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            mDisposing = true;
        }

        private void Update()
        {
            // When the lock time passes, the lock is cleared and OnDisable re-enables the collider
            // and restores the sub-state; for example, a click at Time.time 10 with a 1.0 second
            // lock sets the unlock time to 11, and the first frame after 11 sees a negative
            // remaining time and unlocks.
            if (mSpamProtectionUnlockTime > 0 && SpamProtectionTimeRem < 0)
            {
                mSpamProtectionUnlockTime = -1f;
                OnDisable();
            }
        }

        public void ResetSpamProtectionUnlockTIme()
        {
            mSpamProtectionUnlockTime = BUTTON_SPAM_PROTECTION_TIME;
        }

        public void SetText(string text)
        {
            if (mLabel != null)
            {
                mLabel.text = text;
            }
        }

        private void ProcessData()
        {
            // mStates must still be null here; a second call would rebuild the states from
            // StateObjects, which this method sets to null.
            DebugUtils.Assert(mStates == null, "ProcessData() called more than once");

            mStates = new Dictionary<string, Dictionary<string, MultiStateVisual[]>>(StateObjects.Length);

            if (StateObjects == null || StateObjects.Length == 0)
            {
                log.Error("Multi State Button has no states. At least 1 'Normal' state is required: ", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/'));
                log.Remote("CRITICAL.MultiStateButton.ProcessData", "Multi State Button has no states. At least 1 'Normal' state is required.");
                return;
            }
            
            for (int i = 0; i < StateObjects.Length; ++i)
            {
                StateObject stateObj = StateObjects[i];

                // State names are stored lowercased below, which matches SetState, since it
                // lowercases its input.
                DebugUtils.Assert(!String.IsNullOrEmpty(stateObj.State), "Multi State Button ", gameObject.name, " has a BLANK state.");

                // Create a dictionary to manage button sub-states.
                Dictionary<String, MultiStateVisual[]> substateAndVisualline = new Dictionary<String, MultiStateVisual[]>();

                // Add the normal state by default...
                substateAndVisualline[BUTTON_STATE_NORMAL] = stateObj.Normal;
                
                // ... then add any optional states.
                if (stateObj.Hover.Length > 0)                      substateAndVisualline[BUTTON_STATE_HOVER]               = stateObj.Hover;
                // Empty arrays are left out, so UpdateVisualState falls back to the normal visuals
                // for those sub-states.
                if (stateObj.Down.Length > 0)                       substateAndVisualline[BUTTON_STATE_PRESSED]             = stateObj.Down;
                if (stateObj.Disabled.Length > 0)                   substateAndVisualline[BUTTON_STATE_DISABLED]            = stateObj.Disabled;
                if (stateObj.Selected.Length > 0)                   substateAndVisualline[BUTTON_STATE_SELECTED]            = stateObj.Selected;
                if (stateObj.SelectedDisabled.Length > 0)           substateAndVisualline[BUTTON_STATE_SELECT_DISABLED]     = stateObj.SelectedDisabled;

                // Finally, add the dictionary of sub-state/visual states to our dictionary of states.
                mStates[stateObj.State.ToLower()] = substateAndVisualline;
            }

            // No longer need the state objects.
            StateObjects = null;

            // From here on UpdateVisualState draws; earlier SetState or handler calls only changed
            // fields.
            mInitialised = true;

            // Redraws only when a state or sub-state was set before initialisation, for example
            // SetState("alternate") called before Awake.
            if(mButtonState != BUTTON_STATE_NORMAL || mCurrentState != BUTTON_STATE_NORMAL)
            {
                UpdateVisualState();
            }
        }

        [Conditional("FALSE")]
        private void CheckStateArray(MultiStateVisual[] visualArray, String stateName, String buttonStateName)
        {
            for (int i = 0; i < visualArray.Length; i++)
            {
                // Flags visuals with an empty sprite name or no sprite object, logging them both
                // locally and remotely.
                if (visualArray[i].SpriteName == String.Empty || visualArray[i].SpriteObject == null)
                {
                    log.Info("Invalid state error button full path: ", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/').ToString());
                    log.Remote("ERROR.MultiStateButton.CheckStateArray", "Button is missing sprite name or sprite object. State: ", stateName, ", Button Substate: ", buttonStateName, ", GameObject: ", gameObject.name);
                }
            }
        }

        public void OnHover(bool isOver)
        {
            // A disabled button ignores hover, and a selected switch keeps its selected look while
            // hovered.
            if (mButtonState == BUTTON_STATE_DISABLED)
            {
                return;
            }
            if (isSwitch && Selected)
            {
                mButtonState = BUTTON_STATE_SELECTED;
            }
            else if (isOver)
            {
                mButtonState = BUTTON_STATE_HOVER;
            }
            else
            {
                mButtonState = BUTTON_STATE_NORMAL;
            }

            UpdateVisualState();
        }

        [ContextMenu("Trigger OnClick")]
        public void OnClick()
        {
            if (mButtonState == BUTTON_STATE_DISABLED)
            {
                return;
            }

            // For a toggle switch, each click flips Selected; the Selected setter already updates
            // the sub-state, and the lines below set the matching value again.
            if (isSwitch && isToggle)
            {
                if (Selected)
                {
                    Selected = false;
                    mButtonState = BUTTON_STATE_NORMAL;
                }
                else
                {
                    Selected = true;
                    mButtonState = BUTTON_STATE_SELECTED;
                }

                // With the lock set, OnDisable sees IsInteractable as false, disables the collider
                // and moves to disabled, or to selected disabled when the button is selected and
                // EnableSelectedDisabale is on.
                if (SpamProtection)
                {
                    mSpamProtectionUnlockTime = Time.time + m_SpamProtectionTime;
                    OnDisable();
                }
            }
            else if (isSwitch && Selected)
            {
                // A non-toggle switch that is selected stays selected; clicking it does not clear
                // the selection.
                mButtonState = BUTTON_STATE_SELECTED;
            }
            else
            {
                // A plain click returns to normal and then may lock or disable the button; either
                // way OnDisable then picks a disabled sub-state.
                mButtonState = BUTTON_STATE_NORMAL;
                if (SpamProtection)
                {
                    mSpamProtectionUnlockTime = Time.time + m_SpamProtectionTime;
                    OnDisable();
                }
                else if (DisableOnPressed)
                {
                    ButtonEnabled = false;
                }
            }

            UpdateVisualState();

            // GetPersistentEventCount counts only listeners configured in the editor, so listeners
            // added only through AddListener never fire here, and the global click trigger fires
            // only together with the event.
            if (m_ButtonClickedEvent != null && m_ButtonClickedEvent.GetPersistentEventCount() > 0)
            {
                m_ButtonClickedEvent.Invoke();
                UIEventTrigger.TriggerAnyTriggerClickEvent(gameObject);
            }
        }

        [Serializable]
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent
        {
        }

        public void OnPress(bool isDown)
        {
            if (mButtonState == BUTTON_STATE_DISABLED)
            {
                return;
            }
            // Pressed wins while the pointer is down; on release a selected switch goes back to
            // selected and everything else to normal, not hover.
            if (isDown)
            {
                mButtonState = BUTTON_STATE_PRESSED;
            }
            else if (isSwitch && Selected)
            {
                mButtonState = BUTTON_STATE_SELECTED;
            }
            else
            {
                mButtonState = BUTTON_STATE_NORMAL;
            }

            UpdateVisualState();
        }

        /// <summary>
        /// Unity calls this when the component is disabled, and it is also called directly to
        /// recompute interactability; the collider and the sub-state both follow IsInteractable.
        /// </summary>
        private void OnDisable()
        {
            if (mButtonCollider != null)
            {
                mButtonCollider.enabled = IsInteractable;
            }

            if (IsInteractable)
            {
                if (isSwitch && Selected)
                {
                    mButtonState = BUTTON_STATE_SELECTED;
                }
                else
                {
                    mButtonState = BUTTON_STATE_NORMAL;
                }
            }
            else if (Selected && EnableSelectedDisabale)
            {
                // When the button is not interactable, a selected button uses selected disabled
                // only if EnableSelectedDisabale is on; all other cases use disabled.
                mButtonState = BUTTON_STATE_SELECT_DISABLED;
            }
            else
            {
                mButtonState = BUTTON_STATE_DISABLED;
            }

            if (OnActiveStateChanged != null)
            {
                OnActiveStateChanged();
            }

            UpdateVisualState();
        }

        private void OnSelected(Boolean selectButt)
        {
            // Without EnableSelectedDisabale a disabled button keeps its disabled look; the setter
            // has already stored the new Selected value.
            if (!EnableSelectedDisabale && mButtonState == BUTTON_STATE_DISABLED)
            {
                return;
            }

            // Keeps the disabled condition across selection changes; for example, deselecting a
            // button in selected disabled gives disabled, not normal.
            Boolean disabledState = mButtonState == BUTTON_STATE_DISABLED || mButtonState == BUTTON_STATE_SELECT_DISABLED;
            if (isSwitch && selectButt)
            {
                if (EnableSelectedDisabale && disabledState)
                {
                    mButtonState = BUTTON_STATE_SELECT_DISABLED;
                }
                else
                {
                    mButtonState = BUTTON_STATE_SELECTED;
                }

            }
            else
            {
                mButtonState = disabledState ? BUTTON_STATE_DISABLED : BUTTON_STATE_NORMAL;
            }

            UpdateVisualState();
        }

        public void SetState(String newState)
        {
            // Lowercased so callers can pass any case, because the outer keys are stored
            // lowercased.
            newState = newState.ToLower();
            // Allow state changes to be queued before we process data from the editor.
            if (mCurrentState == newState)
            {
                return;
            }

            // Before ProcessData the name is stored unchecked, and it is checked only when
            // UpdateVisualState runs.
            if (mStates == null)
            {
                mCurrentState = newState;
                return;
            }

            if (mStates.ContainsKey(newState))
            {
                mCurrentState = newState;
                UpdateVisualState();
            }
            else
            {
                // An unknown name is logged and the current state is kept.
                log.Info("Button ", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/').ToString(), " is missing state : ", newState);
                log.Remote("ERROR.MultiStateButton.SetState", "Button ", gameObject.name, " is missing state : ", newState);
            }
        }

        public bool HasState(String state)
        {
            // Keys are stored lowercased, so the name must be passed in lowercase to match.
            return mStates.ContainsKey(state);
        }

        public String GetState()
        {
            return mCurrentState;
        }

        private void UpdateVisualState()
        {
            // Nothing is drawn before ProcessData, after destroy, or once the game has quit.
            if (!mInitialised || mDisposing || Game.GameHasQuit)
            {
                return;
            }

            // Sanity checking.
            DebugUtils.Assert(mStates != null, "MultiStateButton has not yet been initialised.  Name: ", name);
            DebugUtils.Assert(mStates.ContainsKey(mCurrentState), "Button ", gameObject.name, " is missing state : ", mCurrentState);

            // Get the current active sub-state.
            MultiStateVisual[] currentVisuals;
            // A sub-state with no visuals in this state falls back to the state's normal visuals,
            // for example hover on a state that defines only Normal.
            if (!mStates[mCurrentState].TryGetValue(mButtonState, out currentVisuals) || currentVisuals == null)
            {
                currentVisuals = mStates[mCurrentState][BUTTON_STATE_NORMAL];
            }

            DebugUtils.Assert(currentVisuals != null, "Visuals are null for button state: ", mButtonState);

            // Set all the visual elements.
            Int32 nVisualCount = currentVisuals.Length;
            for (Int32 i = 0; i < nVisualCount; ++i)
            {
                // Sanity checking.
                if (currentVisuals[i].SpriteObject == null || String.IsNullOrEmpty(currentVisuals[i].SpriteName))
                {
                    // A broken entry is logged and skipped, and the remaining visuals are still
                    // applied.
                    log.Error("Missing Sprite Object On '", StringUtil.EmptyStringBuilder.AppendHierarchy(gameObject, '/').ToString(), "'.  SpriteName is '", currentVisuals[i].SpriteName, "'");
                    continue;
                }
                // The reserved name BLANK, in any case, hides the sprite instead of changing it;
                // any other name re-enables the sprite.
                if (currentVisuals[i].SpriteName.Equals("BLANK", StringComparison.OrdinalIgnoreCase))
                {
                    currentVisuals[i].SpriteObject.enabled = false;
                }
                else
                {
                    currentVisuals[i].SpriteObject.enabled = true;
                    currentVisuals[i].SpriteObject.spriteName = currentVisuals[i].SpriteName;
                }
            }
        }

        // For now, we only allow for changing the sprite of a visual element.
        public void ChangeSpriteStates(String state, String buttonState, UISprite sprite, String newSprite)
        {
            // Edits the struct inside the array held by mStates, so the change persists and shows
            // on the next UpdateVisualState or Refresh; both keys must exist or the dictionary
            // indexer throws, and the state must be lowercase.
            MultiStateVisual[] states = mStates[state][buttonState];
            Int32 nVisualCount = states.Length;
            for (Int32 i = 0; i < nVisualCount; ++i)
            {
                // Only the first visual bound to the given sprite is changed.
                if (states[i].SpriteObject == sprite)
                {
                    states[i].SpriteName = newSprite;
                    break;
                }
            }
        }

        public void Refresh()
        {
            // Use after ChangeSpriteStates to show the new sprite name without waiting for a state
            // change.
            UpdateVisualState();
        }
    }
}
