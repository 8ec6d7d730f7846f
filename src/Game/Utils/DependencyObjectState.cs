/*
 * States a dependency object can be in, where Default has the value 0.
 */
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Worker;

namespace Game.Utils
{
	public enum DependencyObjectState
	{
		Default,
		Researchable,
		Researched,
		UnfinishedBlueprint,
		UndiscoveredBlueprint,
		CompletedBlueprint
	}
}
