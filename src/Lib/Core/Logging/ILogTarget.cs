/*
 * A log sink that takes leveled messages and keyed remote messages, each passed with a temporary
 * StringBuilder.
 */
using System.Text;
using UnityEngine;

namespace Lib.Core.Logging
{
    public interface ILogTarget
    {
        void LogMessage(Log.LogLevels level, string levelStr, string message, StringBuilder tempStringBuilder);
		void LogRemote(string key, string message, StringBuilder tempStringBuilder);
	}
}
