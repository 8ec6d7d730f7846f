/*
 * Declares script calls: skipping a tutorial, resuming or returning data by id, and sending a
 * version.
 */
namespace Lib.Engine.Script
{
	public interface IScriptComms
	{
		void SkipTutorial();

		void ResumeScript(string id, string responseId);

		void ReturnScriptVariable(string id, string responseId, string data);

		void SendClientScriptVersion(string id, int version);
	}
}
