/*
 * Holds one spectator's id and name for an avatar and loads its profile picture on Init. On hover
 * it fills the tooltip with the id and name on separate lines, and clears it when the pointer
 * leaves.
 */
using UnityEngine;
using Game.UIControllers.Tooltip;

public class Spectator : Lib.Core.Components.TaldevexBehaviour
{
    #region Inspector Variables
    public PlayerProfilePicture ProfilePicture;
    public string Name = string.Empty;
    public ContextTooltip ToolTip;
    #endregion

    #region Fields
    public int Id;
    #endregion

    public void Init(int userId, string name)
    {
        Id = userId;
        Name = name;

        ProfilePicture.Init(userId, false);
    }

    void OnHover(bool isOver)
    {
        if (isOver)
        {
            ToolTip.OverrideTooltipText(GetTooltipString());
        }
        else
        {
            ToolTip.OverrideTooltipText(string.Empty);
        }
    }

    public string GetTooltipString()
    {
        return Id.ToString() + "\n" + Name;
    }
}
