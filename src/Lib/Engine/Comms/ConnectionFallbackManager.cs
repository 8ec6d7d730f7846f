/*
 * Keeps a list of polling connections with no duplicates and drives them all from a single Update
 * call. DisconnectAll disposes them and then empties the list.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Lib.Engine.Comms
{
    public class ConnectionFallbackManager : Singleton<ConnectionFallbackManager>
    {
        List<IPollingConnection> mOpenConnections = new List<IPollingConnection>();

        public void AddConnection(IPollingConnection con)
        {
            if (!mOpenConnections.Contains(con))
                mOpenConnections.Add(con);
        }

        public void RemoveConnection(IPollingConnection con)
        {
            mOpenConnections.Remove(con);
        }

        public void Update()
        {
            for (int i = 0; i < mOpenConnections.Count; i++)
            {
                mOpenConnections[i].Update();
            }
        }

        public void DisconnectAll()
        {
            // Iterates over a copy because disposing a connection may call RemoveConnection, as
            // ConnectionFallback.Dispose does, which changes the list.
            IPollingConnection[] connections = mOpenConnections.ToArray();
        	for (int i = 0; i < connections.Length; i++)
            {
                connections[i].Dispose();
            }
            mOpenConnections.Clear();
        }
    }
}
