using System;

using Lib.Core.Data;
using Game.Data.GameState;
using Game.Data;
using Game.Data.GameState;
using Lib.Core.Worker;
using Lib.Core.Data;
using Lib.Engine.Event;

namespace Lib.Engine.Analytics
{
	/// <summary>
	/// The interface for sending a generic log event
	/// </summary>
	public interface ILogGenericEventComms
	{
		/// <summary>
		/// This event is sent when the server tells us we can actually enable a GenericEvent.  
		/// </summary>
		event Action OnEnableGenericEventLog;

		/// <summary>
		/// Gets a value indicating if we can log events.  We typically cannot log events
		/// until we know the server is able to handle them.  
		/// </summary>
		/// <value><c>true</c> if we can log generic event; otherwise, <c>false</c>.</value>
		bool CanLogGenericEvent { get; }

		/// <summary>
		/// Actually log a GenericEvent
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="jsonBlob">Json blob.</param>
		void LogGenericEvent( string tag, string jsonBlob );
	}
}
