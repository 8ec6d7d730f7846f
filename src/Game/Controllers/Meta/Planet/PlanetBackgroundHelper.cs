/*
 * Splits a ';'-separated visual string into five fixed-position fields: planet type, planet hex
 * colour, star distance read in invariant culture, star type and star hex colour; fewer fields
 * make indexing throw.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;

namespace Game.Controllers.Meta.Planet
{
	public class PlanetBackgroundHelper : SyviTia
	{
		public string PlanetType;
		public Vector3 PlanetColor;
		public string StarType;
		public Vector3 StarColor;
		public float StarDistance;

		public PlanetBackgroundHelper(string metaVisual)
		{
			var visualSplit = metaVisual.Split(';');

			PlanetType = visualSplit[0];
			PlanetColor = ColorUtils.HexToVec3(visualSplit[1]);
			StarDistance = float.Parse (visualSplit [2], System.Globalization.CultureInfo.InvariantCulture);
			StarType = visualSplit[3];
			StarColor = ColorUtils.HexToVec3(visualSplit[4]);
		}
	}
}
