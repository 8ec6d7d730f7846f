/*
 * Holds a list of beams, and Init starts each loading without waiting for any to finish.
 */
using System.Collections.Generic;

namespace Lib.Engine.Params
{
	public class BeamWeaponsParams : ParamsBase
	{
		public List<BeamWeaponParams> Beams = new List<BeamWeaponParams>();

		/// <summary>
		/// Starts loading every beam.
		/// </summary>
		public void Init()
		{
			foreach (BeamWeaponParams beam in Beams)
			{
				beam.Init();
			}
		}
	}
}
