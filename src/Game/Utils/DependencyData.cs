using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Worker;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.Utils
{
	/// <summary>
	/// Contains all the data relevant to an individual "tag search" like you'd use in a
	/// requirements table.
	/// </summary>
	public struct DependencyData
	{
		/// <summary>
		/// i.e. "PROD_1"
		/// </summary>
		public string Tag;
		
		/// <summary>
		/// Contains data for each field i.e.
		///   "PARENT_STATE:null, STATE:researchable, CONTEXT:playerObject.context.test_production.tier2.production_1, DETAILS:__You must research PRODUCTION_III__"
		/// </summary>
		public List<RequirementData> RequirementsData;
		
		/// <summary>
		/// i.e. <c>DependencyObjectState.researchable</c>
		/// </summary>
		public DependencyObjectState State;
		
		/// <summary>
		/// i.e. <c>false</c>
		/// </summary>
		public bool CanBuild;
		
		/// <summary>
		/// In some cases, we need to know which requirement is considered to be the "primary
		/// requirement". In anatomy terms, we will say it is the "trunk" requirement. Let's
		/// say we had the following tree..
		/// 
		/// progress_2 <-[level=2]- progress1 <-[level=1]- structure
		/// 
		/// progress_1 ( state:upgrading )
		/// structure ( state:not_upgrading )
		/// progress_2 ( state:locked )
		/// 
		/// This variable would contain..
		/// 
		/// PlayerObject.context.starting_ship_factory.progress1
		/// </summary>
		public string PrimaryRequirementContextString;
	}
}
