namespace Lib.Engine.ClientSettings {

	/// <summary>
	/// Client settings comms.
	/// </summary>
	public interface IClientSettingsComms {
		/// <summary>
		/// Key and value are both strings, so a typed setting must be turned into text before it is
		/// sent.
		/// </summary>
		void ChangeClientSetting(string key, string value);
	}
}
