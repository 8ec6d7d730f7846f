// Stands in for the Unity engine: Ping (a real ICMP echo in the background) and Security (the web
// player's socket policy, which a desktop player has no need of).
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace UnityEngine
{
	public sealed class Ping
	{
		private volatile bool mDone;
		private int mTime = -1;

		public Ping(string address)
		{
			ip = address;
			Task.Run(() =>
			{
				try
				{
					using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
					{
						PingReply reply = ping.Send(address, 4000);
						// An answer within a millisecond (this machine) counts as 1 ms: 0 or less reads as none.
						if (reply.Status == IPStatus.Success) mTime = (int)System.Math.Max(1L, reply.RoundtripTime);
					}
				}
				catch (System.Exception)
				{
					// No route or no permission to ping: no answer.
				}
				mDone = true;
			});
		}

		public string ip { get; private set; }

		public bool isDone { get { return mDone; } }

		/// <summary>Round trip in milliseconds, or -1 when there was no answer.</summary>
		public int time { get { return mDone ? mTime : -1; } }

		/// <summary>Frees the engine's handle; the background ping simply runs out.</summary>
		public void DestroyPing()
		{
		}
	}

	public sealed class Security
	{
		/// <summary>Only a sandboxed web player needs a socket policy; here sockets are always allowed.</summary>
		public static bool PrefetchSocketPolicy(string ip, int atPort, int timeout) { return true; }
	}
}
