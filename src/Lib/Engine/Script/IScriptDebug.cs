/*
 * Declares a sink that accepts a debug command given as a string.
 */
namespace Lib.Engine.Script
{
	public interface IScriptDebug
	{
		void DebugCommand(string debugMsg);
	}
}
