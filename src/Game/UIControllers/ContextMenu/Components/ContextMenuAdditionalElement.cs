/*
 * Abstract base for extra context-menu elements, each initialised from untyped data.
 */
using Lib.Core.Components;

namespace Game.UIControllers.ContextMenu.Components
{
    public abstract class ContextMenuAdditionalElement : TaldevexBehaviour
    {
        public abstract void Init(object data);
    }
}
