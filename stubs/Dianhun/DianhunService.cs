// Stands in for Dianhun's customer-service SDK: it builds the address of the customer-service page
// for a player. The address is ServiceUrl with the player's details and a signature (MD5 of the
// details and the secret key, which itself is not sent).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dianhun
{
	/// <summary>Who asks for customer service, and the game's key.</summary>
	public class DianhunServiceData
	{
		public string AreaID;
		public int GameID;
		public int Level;
		public string NickName;
		public string UserID;
		public string SecretKey;
	}

	public static class DianhunService
	{
		/// <summary>The customer-service page the addresses lead to.</summary>
		public static string ServiceUrl = "https://service.example/customer-service";

		public static string GetWebViewContentUrl(DianhunServiceData data)
		{
			long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			string details = data.GameID + "|" + data.AreaID + "|" + data.UserID + "|" + data.Level + "|" + time;
			string sign;
			using (MD5 md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(details + "|" + data.SecretKey));
				sign = Convert.ToHexString(hash).ToLowerInvariant();
			}
			return ServiceUrl
				+ "?gameid=" + data.GameID
				+ "&areaid=" + Uri.EscapeDataString(data.AreaID ?? string.Empty)
				+ "&userid=" + Uri.EscapeDataString(data.UserID ?? string.Empty)
				+ "&nickname=" + Uri.EscapeDataString(data.NickName ?? string.Empty)
				+ "&level=" + data.Level
				+ "&time=" + time
				+ "&sign=" + sign;
		}
	}
}
