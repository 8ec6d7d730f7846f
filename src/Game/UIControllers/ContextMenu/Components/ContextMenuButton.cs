/*
 * Represents one context menu button whose sound, script id and visibility follow its type and a
 * list of update states. Setting ButtonType picks a click sound bank and a script id.
 * SetUpdateStates resets the button to shown and enabled, stores the states and builds a bind
 * string from the bracketed tokens in their causes. Each bind update then runs HandleOnBindUpdate:
 * the first state whose expression is true hides, disables or marks the button and posts its
 * reason to the root context menu, and when none match the button is restored. Show calls carry an
 * Owner so one source cannot undo another's hide.
 */
namespace Game.UIControllers.ContextMenu.Components
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using global::Game.Entity;
    using global::Game.Params.UI;
    using Lib.Core.Components;
    using Lib.Core.Utils;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;
    using Lib.Engine.Script;
    using UnityEngine;

    [RequireComponent(typeof(UIButton), typeof(UIButtonMessage))]
    public sealed class ContextMenuButton : TaldevexBehaviour
    {
        /// <summary>
        /// Both bank buttons share the script id contextMenu.Bank_All, and every other type uses
        /// its own enum name.
        /// </summary>
        private static readonly Dictionary<
            ContextMenuController.ContextButton, string
        > ScriptIDOverrides = new Dictionary<ContextMenuController.ContextButton, string>
        {
            { ContextMenuController.ContextButton.Bank_Helium3, "Bank_All" },
            { ContextMenuController.ContextButton.Bank_Ore, "Bank_All" }
        };

        [SerializeField]
        private ContextBindDispatchComponent BindDispatchComponent;

        [SerializeField]
        private GameObject ScriptTriggerBreadcrumb;

        [SerializeField] private ContextPathComponent m_PeakSpendPath;

        /// <summary>
        /// The label component of the button
        /// </summary>
        public UILabel mButtonLabel;

        public Common.MultiStateButton.MultiStateButton mButton;

        private UISoundScript mSoundScript;
        private ScriptIDComponent mScriptId;

        /// <summary>
        /// Records which owner last toggled visibility; only None or that same owner may toggle it
        /// next.
        /// </summary>
        private Owner mPreviousOwner = Owner.None;

        private MobileContextMenuParams.UpdateStates[] mCurrentButtonStates;
        private ContextMenuController.ContextButton mButtonType;

        /// <summary>
        /// The type of this button
        /// </summary>
        public ContextMenuController.ContextButton ButtonType
        {
            get
            {
                return this.mButtonType;
            }

            // Changing the type refreshes the click sound and the script id at once.
            set
            {
                this.mButtonType = value;
                this.UpdateButtonSound(value);
                this.UpdateScriptID();
            }
        }

        /// <summary>
        /// The label of the button
        /// </summary>
        public string Label
        {
            get
            {
                return this.mButtonLabel.text;
            }

            set
            {
                this.mButtonLabel.text = value;
            }
        }

        public bool IsEnabled
        {
            get { return this.mButton.ButtonEnabled; }
        }

        /// <summary>
        /// None always applies and clears the recorded owner. Button or Menu applies only when no
        /// owner is recorded or the owner matches, so after Menu hides the button, a Button call
        /// cannot show it until a None call resets the record.
        /// </summary>
        public void ShowButton(bool value, Owner buttonOwner)
        {
            if(buttonOwner == Owner.None)
            {
                this.gameObject.SetActive(value);
                mPreviousOwner = buttonOwner;
            }
            else if(mPreviousOwner == Owner.None || mPreviousOwner == buttonOwner)
            {
                this.gameObject.SetActive(value);
                mPreviousOwner = buttonOwner;
            }
        }

        /// <summary>
        /// A disabled button is drawn at 0.2 alpha and its click sound script is switched off;
        /// enabling restores alpha 1 and the sound.
        /// </summary>
        public void EnableButton(bool value)
        {
            this.mButton.ButtonEnabled = value;

            if (this.mSoundScript == null)
            {
                this.mSoundScript = this.GetComponent<UISoundScript>();
            }

            if (value == true)
            {
                this.GetComponent<UIWidget>().alpha = 1.0f;
                if (this.mSoundScript != null)
                {
                    this.mSoundScript.enabled = true;
                }
            }
            else
            {
                this.GetComponent<UIWidget>().alpha = 0.2f;
                if (this.mSoundScript != null)
                {
                    this.mSoundScript.enabled = false;
                }
            }
        }

        public void EnableBreadcrumb(bool enabled)
        {
            if (this.ScriptTriggerBreadcrumb == null)
            {
                return;
            }

            this.ScriptTriggerBreadcrumb.SetActive(enabled);
        }

        /// <summary>
        /// Reuses or adds a ScriptIDComponent, then writes contextMenu. followed by the override or
        /// the enum name. Bank_Ore gives contextMenu.Bank_All, and Construct gives
        /// contextMenu.Construct.
        /// </summary>
        private void UpdateScriptID()
        {
            if (this.mScriptId == null)
            {
                this.mScriptId = this.GetComponent<ScriptIDComponent>();
                if (this.mScriptId == null)
                {
                    this.mScriptId = this.gameObject.AddComponent<ScriptIDComponent>();
                }
            }

            string scriptId;

            if (!ScriptIDOverrides.TryGetValue(this.mButtonType, out scriptId) || string.IsNullOrEmpty(scriptId))
            {
                scriptId = this.mButtonType.ToString();
            }

            this.mScriptId.ScriptID = StringUtil.EmptyStringBuilder
                .Append("contextMenu.")
                .Append(scriptId)
                .ToString();
        }

        /// <summary>
        /// Subscribes once to bind updates and starts with the peak spend path hidden until a
        /// matching state shows it.
        /// </summary>
        private void Awake()
        {
            if (this.BindDispatchComponent != null)
            {
                this.BindDispatchComponent.OnBindUpdate -= this.HandleOnBindUpdate;
                this.BindDispatchComponent.OnBindUpdate += this.HandleOnBindUpdate;
            }

            if (this.m_PeakSpendPath != null)
            {
                this.m_PeakSpendPath.gameObject.SetActive(value: false);
            }
        }

        /// <summary>
        /// Without a UISoundScript nothing changes, and the sips are regenerated only when the bank
        /// name actually differs.
        /// </summary>
        private void UpdateButtonSound(ContextMenuController.ContextButton type)
        {
            if (this.mSoundScript == null)
            {
                this.mSoundScript = this.gameObject.GetComponent<UISoundScript>();
                if (this.mSoundScript == null)
                {
                    return;
                }
            }

            string name = this.GetSoundBankName(type);
            if (name != this.mSoundScript.ClickBankName)
            {
                this.mSoundScript.ClickBankName = name;
                this.mSoundScript.GenerateSips();
            }
        }

        /// <summary>
        /// The research variants share one bank and both fleet manage types share another; any type
        /// not listed falls back to uiselect.
        /// </summary>
        public string GetSoundBankName(ContextMenuController.ContextButton type)
        {
            switch (type)
            {
                case ContextMenuController.ContextButton.Construct:
                    return "uibuttonbuild";
                case ContextMenuController.ContextButton.Build:
                    return "uibuttonshipyard";
                case ContextMenuController.ContextButton.Research:
                    return "uibuttonresearch";
                case ContextMenuController.ContextButton.Upgrade:
                    return "uibuttonupgrade";
                case ContextMenuController.ContextButton.Manage:
                    return "uibuttonmodule";
                case ContextMenuController.ContextButton.Manage_Fleet:
                case ContextMenuController.ContextButton.Manage_Docked_Fleet:
                    return "uibuttonbasefleet";
                case ContextMenuController.ContextButton.View:
                    return "uibattlejoin";
                case ContextMenuController.ContextButton.Craft:
                    return "uibuttoncraft";
                case ContextMenuController.ContextButton.Research_Tech:
                    return "uibuttonresearch";
                case ContextMenuController.ContextButton.Research_Weapon:
                    return "uibuttonresearch";
                case ContextMenuController.ContextButton.Research_Ship:
                    return "uibuttonresearch";
                default:
                    return "uiselect";
            }
        }

        /// <summary>
        /// Each call starts from a clean state: the bind string is empty, the peak spend path is
        /// hidden, the button is shown with ownership reset to None, and it is enabled.
        /// </summary>
        public void SetUpdateStates(MobileContextMenuParams.UpdateStates[] states)
        {
            // When no dispatch component was serialized, this uses one on the same object and
            // subscribes the handler here, because Awake skipped it.
            if (this.BindDispatchComponent == null)
            {
                this.BindDispatchComponent = this.gameObject.GetComponent<ContextBindDispatchComponent>();
                this.BindDispatchComponent.OnBindUpdate += this.HandleOnBindUpdate;
            }

            this.BindDispatchComponent.SetBindString(string.Empty);

            if (this.m_PeakSpendPath != null)
            {
                this.m_PeakSpendPath.gameObject.SetActive(false);
            }

            this.ShowButton(true, Owner.None);
            this.EnableButton(true);

            // Null states leave the bind string empty, so HandleOnBindUpdate returns before
            // touching the null array.
            if (states == null)
            {
                this.mCurrentButtonStates = null;
                return;
            }

            this.mCurrentButtonStates = states;

            var bindStrings = new List<string>();

            for (var i = 0; i < this.mCurrentButtonStates.Length; ++i)
            {
                // Tokens come from each state's Cause through the controller's BindExpression and
                // are deduplicated in first-seen order before being joined.
                var matches = ContextMenuController.BindExpression.Matches(this.mCurrentButtonStates[i].Cause);
                foreach (Match match in matches)
                {
                    if (!bindStrings.Contains(match.Value))
                    {
                        bindStrings.Add(match.Value);
                    }
                }
            }

            var result = StringUtil.EmptyStringBuilder;

            for (var i = 0; i < bindStrings.Count; ++i)
            {
                result.Append(bindStrings[i]);
            }

            this.BindDispatchComponent.SetBindString(result.ToString());
        }

        private void HandleOnBindUpdate(Context context)
        {
            // An empty bind string leaves nothing to react to, which also covers states whose
            // causes held no bracketed tokens.
            if (this.BindDispatchComponent.GetBindString() == string.Empty)
            {
                return;
            }

            // States are tried in order and only the first true one acts. Its effect is not undone
            // here; only the no-match path below shows and enables the button again.
            foreach (var currentButtonState in this.mCurrentButtonStates)
            {
                if (currentButtonState.Expression.Invoke(context))
                {
                    if (currentButtonState.Action == "hide")
                    {
                        this.ShowButton(false, Owner.Button);
                    }
                    else if (currentButtonState.Action == "disable")
                    {
                        this.EnableButton(false);
                    }
                    else if (currentButtonState.Action == "peakspend" && this.m_PeakSpendPath != null)
                    {
                        if (Context.Root.GetValueOrElse(currentButtonState.Reason + ".modType", string.Empty) == "PeakSpend")
                        {
                            this.m_PeakSpendPath.gameObject.SetActive(true);
                            this.m_PeakSpendPath.Path = currentButtonState.Reason;
                        }
                    }

                    // Any action, including an unrecognized one, posts a non-empty Reason as label
                    // text on the root context menu.
                    if (!string.IsNullOrEmpty(currentButtonState.Reason))
                    {
                        Singleton<RootView>.Inst.ContextMenu.AddLabelText(currentButtonState.Reason, false, string.Empty, true);
                    }

                    return;
                }
            }

            if (this.m_PeakSpendPath != null)
            {
                this.m_PeakSpendPath.gameObject.SetActive(false);
            }

            // Restoring under the Button owner is ignored if another owner, such as Menu, hid the
            // button last.
            this.ShowButton(true, Owner.Button);
            this.EnableButton(true);
        }

        /// <summary>
        /// Tags who requested a visibility change; None is the neutral owner that always applies
        /// and resets the record.
        /// </summary>
        public enum Owner
        {
            Button,
            Menu,
            None
        }
    }
}
