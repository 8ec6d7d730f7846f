/*
 * Holds display names for context menu button types. Init runs each serialized DisplayName through
 * Context.Root.Process into a dictionary keyed by button type, where a later entry for the same
 * type replaces an earlier one. It then releases the serialized array, so Init runs once and must
 * come before GetButtonName.
 */
namespace Game.UIControllers.ContextMenu.Components
{
    using System;
    using System.Collections.Generic;
    using Lib.Core.Components;
    using Lib.Engine.GameData;
    using UnityEngine;

    /// <summary>
    /// Maps context menu buttons to their display names.
    /// </summary>
    public sealed class ContextMenuButtonSetup : TaldevexBehaviour
    {
        [SerializeField]
        private ButtonStateName[] IconLabelMap;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextMenuButtonSetup"/> class.
        /// </summary>
        public ContextMenuButtonSetup()
        {
        }

        private Dictionary<ContextMenuController.ContextButton, string> ButtonNames;

        public void Init()
        {
            this.ButtonNames = new Dictionary<ContextMenuController.ContextButton, string>();

            foreach (var buttonMap in this.IconLabelMap)
            {
                var value
                    = Context.Root.Process(
                        buttonMap.DisplayName
                        );

                this.ButtonNames[buttonMap.ButtonType] = value;
            }

            this.IconLabelMap = null;
        }

        public string GetButtonName(ContextMenuController.ContextButton buttonType)
        {
            // A type without a configured name falls back to its enum name.
            if (this.ButtonNames.ContainsKey(buttonType))
            {
                return this.ButtonNames[buttonType];
            }

            return buttonType.ToString();
        }

        /// <summary>
        /// One inspector row pairing a button type with the unprocessed text of its name.
        /// </summary>
        [Serializable]
        private struct ButtonStateName
        {
            public string DisplayName;
            public ContextMenuController.ContextButton ButtonType;
        }
    }
}
