/*
 * Declares a receiver of script message strings that returns a bool result.
 */
namespace Lib.Engine.Script
{
	public interface IScriptMessageReciever
	{
		bool OnScriptMessage(string message);
	}
}
