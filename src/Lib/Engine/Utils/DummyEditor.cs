using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Script;
using Lib.Core;

namespace Lib.Engine.Utils
{
	/// <summary>
	/// Declares no members of its own; all behaviour comes from TaldevexBehaviour.
	/// </summary>
	public class DummyEditor : TaldevexBehaviour {}
}
