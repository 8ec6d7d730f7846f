/*
 * Supplies the Add*Value hooks that SetLeaf and TryUpdate call. Each value kind maps to its own
 * node type (constant redirect, redirect, string, int, float or any), which is handed to
 * AddNodeValue, still left to subclasses.
 */
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Lib.Engine.GameData
{
	public abstract class ContextContainer : Context
	{
		public ContextContainer()
			: base()
		{
		}
		
		public ContextContainer(string n)
			: base(n)
		{
		}

		protected override void AddConstantRedirValue(string key, string redir)
		{
			AddNodeValue(key, new ConstantGlobalRedirectedContextNode(key, redir));
		}

		protected override void AddRedirValue(string key, string redir)
		{
			AddNodeValue(key, new GlobalRedirectedContextNode(key, redir));
		}

		protected override void AddStringValue(string key, string value)
		{
			AddNodeValue(key, new ValueStringContextNode(key, value));
		}

		protected override void AddIntValue(string key, int value)
		{
			AddNodeValue(key, new ValueIntContextNode(key, value));
		}

		protected override void AddFloatValue(string key, float value)
		{
			AddNodeValue(key, new ValueFloatContextNode(key, value));
		}

		/// <summary>
		/// Reached for values that are not strings, ints or floats; it breaks into the debugger and
		/// warns before storing a generic node.
		/// </summary>
		protected override void AddAnyValue(string key, object value)
		{
			DebugUtils.Break("Adding any a non optimised value type for key '", key, "'");
			log.Warn("Adding any a non optimised value type for key '", key, "'");
			AddNodeValue(key, new ValueAnyContextNode(key, value));
		}
	}
}
