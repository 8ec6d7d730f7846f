/*
 * Serializable pair of a compiled condition string and a path string.
 */
using System;
using Game.Data.GameState;
using Lib.Core.Logging;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common
{
	[Serializable]
	public struct ConditionAndPath
	{
		public string CompiledCondition;
		public string Path;
	}
}
