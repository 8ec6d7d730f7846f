namespace Game
{
    /// <summary>
    /// Input action ids that game code hands to an entity's input handler itself, as if the player
    /// had raised them.
    /// </summary>
    public static class StandardInputId
    {
        /// <summary>
        /// The select action (InputManager.GameInputAction.Select): on a module or bonus node it
        /// opens the node's context menu.
        /// </summary>
        public const int InputBtnContext = 6;
    }
}
