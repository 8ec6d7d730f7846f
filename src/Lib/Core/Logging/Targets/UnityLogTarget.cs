using System.Text;

namespace Lib.Core.Logging.Targets
{
    /// <summary>
    /// log target device outputs messages to the Unity device log
    /// output.
    /// </summary>
    public class UnityLogTarget : SyviTia, ILogTarget
    {
        // functions as ILogTarget
        public void LogMessage(Log.LogLevels level, string levelStr, string message, StringBuilder tempStringBuilder)
        {
            // build message string
            tempStringBuilder.Append(message);

            // then output the string based on the log level, selecting upon
            // a corresponding unity native function to use first
            switch (level)
            {
                // Error and fatal go through LogError, so the Unity console shows them as errors.
                case Log.LogLevels.ERROR:
                case Log.LogLevels.FATAL:
                    UnityEngine.Debug.LogError(tempStringBuilder.ToString());
                    break;

                case Log.LogLevels.WARN:
                    UnityEngine.Debug.LogWarning(tempStringBuilder.ToString());
                    break;

                default:
                    UnityEngine.Debug.Log(tempStringBuilder.ToString());
                    break;
            }
        }

        public void LogRemote(string key, string message, StringBuilder tempStringBuilder)
        {
            // Every remote log is reported to Unity as an error, whatever its key.
            UnityEngine.Debug.LogError(tempStringBuilder.Append("[REMOTE] [").Append(key).Append("] ").Append(message).ToString());
        }
    }
}
