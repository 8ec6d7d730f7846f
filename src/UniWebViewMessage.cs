using System;
using System.Collections.Generic;

public struct UniWebViewMessage {
	public UniWebViewMessage(string rawMessage) : this() {
		this.rawMessage = rawMessage;
		string[] splittedString = rawMessage.Split(new string[] { "://" }, StringSplitOptions.None);
		if (splittedString.Length >= 2)
		{
			this.scheme = splittedString[0];
			string content =  string.Empty;
			for (int i=1; i<splittedString.Length; i++)
			{
				// The pieces after the first are joined with no separator, so any later "://" is
				// dropped from the content.
				content += splittedString[i];
			}
			string[] splittedContent = content.Split('?');
			this.path = splittedContent[0].TrimEnd('/'); ;
			this.args = new Dictionary<string, string>();
			if (splittedContent.Length > 1)
			{
				string[] splittedArgs = splittedContent[1].Split('&');
				foreach (string varPair in splittedArgs)
				{
					string[] splittedVar = varPair.Split('=');
					// A pair with no "=" is skipped. If a key repeats, the last value wins, and
					// values are URL-unescaped.
					if (splittedVar.Length > 1)
					{
						this.args[splittedVar[0]] = UnityEngine.WWW.UnEscapeURL(splittedVar[1]);
					}
				}
			}
		}
		else
		{
			UnityEngine.Debug.LogError("Bad url scheme. Can not be parsed to UniWebViewMessage: " + rawMessage);
		}
	}
	public string rawMessage { get; private set; }
	public string scheme { get; private set; }
	public string path { get; private set; }
	public Dictionary<string, string> args { get; private set; }
}
