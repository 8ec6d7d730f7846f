/*
 * Defines a list of fire arc styles. Each arc has a name, cap and fill items, and an overall width
 * of 150 by default. Each item holds a URL, a width of 1 and a white color by default.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Game.Params.UI;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Engine.Params;

namespace Game.Params {
	public class ModuleFireArcsParams : ParamsBase {

		// _____________________________________________________________________

		public ModuleFireArcsParams() {
		}

		// _____________________________________________________________________

		public List<ModuleFireArcParams> FireArcs;
	}

	// ________________________________

	
	[Serializable]
	public class ModuleFireArcParams : StreamedParams<ModuleFireArcsParams> {

		// _____________________________________________________________________

		[Serializable]
		public class Item : SyviTia {

			public string		Url;
			public float		Width						= 1f;
			public Color32		Color						= Color32Utils.White;
		}

		// _____________________________________________________________________

		public string Name;

		public Item Cap;
		public Item Fill;

		public float Width						= 150f;

	}
}
