namespace Game.Comms.Messages
{
	/// <summary>
	/// The text of one alliance command as AllianceMessage builds it; it converts to and from that
	/// string, which BaseGatewayConnection.SendAllianceCommand sends.
	/// </summary>
	public struct AllianceCommandMessage
	{
		private readonly string mText;

		private AllianceCommandMessage(string text)
		{
			mText = text;
		}

		public static implicit operator AllianceCommandMessage(string text)
		{
			return new AllianceCommandMessage(text);
		}

		public static implicit operator string(AllianceCommandMessage message)
		{
			return message.mText;
		}

		public override string ToString()
		{
			return mText;
		}
	}
}
