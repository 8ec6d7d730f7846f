/*
 * A formation switch that draws its formation's layout on its own FormationPositionMap, using its
 * SwitchId as the formation type and the equipped flag to pick the icon style.
 */
using Game.UIControllers.Common.ContextSwitch;
using UnityEngine;

namespace Game.UIControllers.FleetFormation.Components
{
	public class FormationButton : ContextSwitch 
	{
		[SerializeField] private FormationPositionMap mFormationPositionMap = null;
		
		private void Awake()
		{
		}
		
		public void InitFormation (bool equipped = false)
		{
			if (mFormationPositionMap != null)
			{
				string state = equipped ? "equipped" : "unequipped";
				mFormationPositionMap.Init (SwitchId, state);
			}
		}
	}
}
