/*
 * Serializable pairing of a context-menu button type with an integer position.
 */
using System;
using Lib.Core;
using UnityEngine;

namespace Game.UIControllers.ContextMenu.Components
{
    [Serializable]
    public class ContextButtonSlot: SyviTia
    {
        public ContextMenuController.ContextButton ButtonType;
        public int Position;

        public ContextButtonSlot()
        {
        }
    }
}
