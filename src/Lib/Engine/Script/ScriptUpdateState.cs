/*
 * Lists script update states: none, running, and three resume variants that differ by payload.
 */
namespace Lib.Engine.Script
{
	public enum ScriptUpdateState
	{
		None,
		Running,

		Resume,
		ResumeWithData,
		ResumeWithString,
	}
}
