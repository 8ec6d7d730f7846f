using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// A prefab component holding effect groups that other visuals list as external groups.
	/// </summary>
	public class FxGroupsBehaviourParams : MonoBehaviour
	{
		public FxGroupsParams FxGroups;
	}
}
