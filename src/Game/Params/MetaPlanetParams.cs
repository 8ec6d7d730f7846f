/*
 * Adds planet-specific data to meta object parameters: owner text, an owner VIP level string that
 * defaults to empty, and a list of per-planet render settings.
 */
using System;
using System.Collections.Generic;

using Lib.Engine.Params;

namespace Game.Params {

	internal class MetaPlanetParams : MetaObjectParams {

		public TextParamsData			OwnerText;
		public string					OwnerVIPLevel	= string.Empty;

		public List<PlanetRenderData>	PlanetData		= new List<PlanetRenderData>();

		// _____________________________________________________________________

		[Serializable]
		public class PlanetRenderData {
			public string		Name			= string.Empty;
			/// <summary>
			/// Defaults to 30 in sector view and 40 in planet view.
			/// </summary>
			public float		SizeSectorView	= 30f;
			public float		SizePlanetView	= 40f;
			public float		RotationSpeed	= 5f;
		}
	}
}
