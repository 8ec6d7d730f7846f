/*
 * Defines a per-action-state effect placement record and module visual parameters, which hold
 * placement arrays and look a placement up by action state.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine.Params;

namespace Game.Params {

	[Serializable]
	public class FxPlacementStatusParam
	{
		public string ActionState;

		public string Fx;

		[NonSerialized]
		public bool Is3D;

		/// <summary>
		/// Offset and Dimension default to zero; Is3D is not serialized.
		/// </summary>
		public Vector3 Offset = Vector3.zero;

		public Vector2 Dimension = Vector2.zero;
	}
}

public class ModuleParams : VisualParams {

	public float				VisualScale;
	public float				ShieldScale				= 1.0f;
	public float				ShieldOffsetY;

	public FxPlacementParams[]	FxPlacements;

	public List<Game.Params.FxPlacementStatusParam> StatusFxPlacements;

	
	/// <summary>
	/// Returns the first placement whose ActionState equals name; a null array or no match gives
	/// null.
	/// </summary>
	public FxPlacementParams	GetFxPlacementWithName(string name) {
		if (FxPlacements == null)
			return null;
		
		for(int i = FxPlacements.Length, j = 0; j < i; ++j) {
			if (FxPlacements[j].ActionState == name)
				return FxPlacements[j];
		}
		return null;
	}

	[UnityEngine.SerializeField]
	public GameObject ModuleStateFxParams;
}
