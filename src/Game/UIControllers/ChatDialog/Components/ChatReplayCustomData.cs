using Lib.Core;

namespace Game.UIControllers.ChatDialog.Components
{
    /// <summary>
    /// Custom data attached to a chat post that refers to a battle.
    /// </summary>
	public sealed class ChatReplayCustomData : SyviTia
	{

        /// <summary>
        /// Id of the battle this post refers to.
        /// </summary>
        public string BattleId { get; set; }

        /// <summary>
        /// What the chat for this battle would originally have said (e.g. who won/lost).
        /// </summary>
        public string VersusMessage { get; set; }
	}
}
