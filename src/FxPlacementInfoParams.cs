/*
 * Unity component holding a serialized list of pairs that tie a state name to an effect path; it
 * has no lookup logic of its own.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class FxPlacementInfoParams : MonoBehaviour {
	
	[Serializable]
	public struct FxStateAndPath {
		public string State;
		public string FxPath;
	}
	
	// _____________________________________________________________________
	
	public List<FxStateAndPath> FxStates;
}
