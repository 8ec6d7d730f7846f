/*
 * Plain holder pairing a diplomacy row's title text with the relation controller that row shows.
 */
#region Using Directives

using Game.Controllers.Alliance;
using UnityEngine;

#endregion

namespace Game.UIControllers.AllianceDialog.Components.Diplomacy
{
    /// <summary>
    /// Diplomacy data
    /// </summary>
	public sealed class DiplomacyRowData
	{
		#region FIELDS

		public string TitleRowTitle;
		public AllianceRelationsController Controller;
		#endregion
	}
}
