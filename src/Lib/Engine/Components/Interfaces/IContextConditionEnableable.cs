/*
 * Receives whether a context condition enabled or disabled the object.
 */
using Lib.Engine.Components;

namespace Lib.Engine.Components.Interfaces
{
	public interface IContextConditionEnableable
	{
		void OnContextConditionEnabled( bool enabled );
	}
}
