/*
 * Callback that receives a hyperlink's id, local display text, coords string and extra arguments.
 */
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Game.Data.GameState;

namespace Game.UIControllers.ChatDialog.Components
{
	public delegate void SelectHyperlinkStringDelegate(string id, string localDisplayText, string coords, string[] args);
}
