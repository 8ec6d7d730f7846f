/*
 * Hands the bar container rect to each newly created bar segment so it can place itself along the
 * bar.
 */
using Game.Entity;
using Game.Utils;
using Game.Controllers.Meta;
using Game.UIControllers.MetaEscalationHUD.Components;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.Components;

namespace Game.UIControllers.MetaEscalationHUD.Components
{
	public class MetaEscalationHUDRagePhaseController : TaldevexBehaviour
	{
		#region Serialized Fields
		[SerializeField]
		private UIRect m_BarContainer = null;
		#endregion

		#region Instance Methods
		public void OnBarSegmentsCreated(IEnumerable<ContextPathComponent> segments)
		{
			foreach(ContextPathComponent segment in segments)
			{
				// Every segment's GameObject must carry a MetaEscalationBarSegment; SetContainer
				// then refreshes its context so it repositions at once.
				MetaEscalationBarSegment barSegment = segment.gameObject.GetComponent<MetaEscalationBarSegment>();

				barSegment.SetContainer(m_BarContainer);
			}
		}
		#endregion
	}
}
