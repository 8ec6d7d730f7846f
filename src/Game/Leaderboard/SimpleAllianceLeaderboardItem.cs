namespace Game.Leaderboard
{
	public class SimpleAllianceLeaderboardItem : SimpleLeaderboardItem
	{
		public SimpleAllianceLeaderboardItem() { }

		/// <summary>
		/// The name field is "id:tag:name". With only two parts, data[2] is out of range.
		/// </summary>
		protected override void ProcessName(string name)
		{
			var mAllianceId = "0";
			var mAllianceTag = "0";

			var data = name.Split(new[] { ':' });
			if (data.Length >= 2)
			{
				mAllianceId = data[0];
				mAllianceTag = data[1];
				mName = mAllianceTag != "0" ? "&#91;" + mAllianceTag + "&#93;" + data[2] : data[2];
			}

			// With fewer than two parts the Id becomes "0".
			Id = mAllianceId;
		}
	}
}
