using System;
using System.IO;
using Lib.Core.Worker;

namespace Lib.Engine.Comms
{
	/// <summary>
	/// Connection data event handler.
	/// </summary>
	public delegate void ConnectionDataEventHandler(IConnection sender, MemoryStream data);

	/// <summary>
	/// Connection event handler.
	/// </summary>
	public delegate void ConnectionEventHandler(IConnection sender);

	/// <summary>
	/// Based on initial interface to DotNet.Socket
	/// </summary>
	public interface IConnection
	{
		event ConnectionEventHandler Connected;
		event ConnectionEventHandler ConnectFailed;
		event ConnectionEventHandler Disconnected;
		event Action<Exception> Errored;
		event ConnectionDataEventHandler DataReceived;
		event ConnectionEventHandler DataSent;

		bool IsConnected { get; }
		bool HasTimedOut { get; }	// return based on open /closed and connect timeout
		bool ClosedRemotely { get; set; }	// 'Used to check if session was killed remotely'

		// 'connect' states
		void Connect(string hostName, string hostIP, int port, int connectTimeoutMillis);
		// 'dispose' states
		void SilentDispose();
		/// <summary>
		/// IConnection does not extend IDisposable, so a using block cannot dispose it. Call
		/// Dispose or SilentDispose explicitly.
		/// </summary>
		void Dispose();

		/// <summary>
		/// Clears all repeating messages. 
		/// </summary>
		/// WARNING: may not be working right in all situations. Called when closing a battle view.
		void ClearAllRepeating();
		/// <summary>
		/// Clears repeating messages for a given handle. 
		/// </summary>
		/// <param name="handle">Handle.</param>
		void ClearRepeating(RepeatingSendHandle handle);

		/// <summary>
		/// Sends a slice of the buffer. For example, start 4 and count 10 sends buffer[4] through
		/// buffer[13].
		/// </summary>
		int Send(byte[] buffer, int start, int count); // sends data to the connection (if any)
		/// <summary>
		/// Keep the returned handle to stop this one repeat with ClearRepeating. ClearAllRepeating
		/// stops every repeat.
		/// </summary>
		RepeatingSendHandle SendRepeating(byte[] data, float interval);  // returns a handle that can be used to clear repeating send

		string ConnectionDetails { get; }
		string SocketIdentifier { get; }
	}

	public interface IPollingConnection{
		void Update();
		void Dispose();
	}

}
