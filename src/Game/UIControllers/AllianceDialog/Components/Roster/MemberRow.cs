namespace Game.UIControllers.AllianceDialog.Components.Roster
{
	/// <summary>
	/// A member's row of the alliance roster; a member's "vote" in the vote on an inactive leader
	/// holds one of these values (-1 before voting), as the vote is sent to the server.
	/// </summary>
	public class MemberRow
	{
		public enum InactiveLeaderVote
		{
			STAY = 0,
			KICK = 1
		}
	}
}
