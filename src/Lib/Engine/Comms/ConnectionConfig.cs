/*
 * Holds timeout constants and a thread-safe counter that hands out connection ids.
 */
namespace Lib.Engine.Comms {
	public static class ConnectionConfig {
		public const int SOCKET_TIMEOUT_MS		= 5000;
		public const int SOCKET_TIMEOUT_INCREASE_AMOUNT = 2000;
		public const int MAX_TIMEOUT_VALUE = 12000;
		
		public const long UNSTABLE_NETWORK_TIMEOUT = 6000;
		public const long RESPONSE_TIMEOUT_WARNING = 5000;
		public const long PING_TIMEOUT = 5 * 1000;

		private static int mConnectionCounter = 0;
		private static object mCounterThreadLock = new object();
		
		public static int GetNextConnectionID() {
			int counter = 0;
            lock (mCounterThreadLock) {
                // Post-increment, so the first id is 0 and the ids go 0, 1, 2; the lock keeps ids
                // distinct when several threads ask at once.
                counter = mConnectionCounter++;
            }

            return counter;
		}		
	}	
}
