namespace Game.Leaderboard
{
	public class SimpleAllianceLeaderboardItem : SimpleLeaderboardItem
	{
		public SimpleAllianceLeaderboardItem() { }

		/// <summary>
		/// The name field is "id:tag:name". With only two parts, the name is empty.
		/// </summary>
		protected override void ProcessName(string name)
		{
			var allianceId = "0";
			var allianceTag = "0";

			var data = name.Split(new[] { ':' });
			if (data.Length >= 2)
			{
				allianceId = data[0];
				allianceTag = data[1];
				var allianceName = data.Length > 2 ? data[2] : string.Empty;
				mName = allianceTag != "0" ? "&#91;" + allianceTag + "&#93;" + allianceName : allianceName;
			}

			// With fewer than two parts the Id becomes "0".
			Id = allianceId;
		}
	}
}
