using System;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings.InputHelpLineControllers
{
	/// <summary>
	/// An input line. Has a title, info, and the sprites that group together to create the input graphic.
	/// </summary>
	[Serializable]
	public struct InputLineData
	{
		public string DebugName;
		
		/// <summary>
		/// Disabled defaults to false, so a new line shows unless it is set.
		/// </summary>
		public bool Disabled;
		
		public string Title;
		public string Info;
		
		public string FirstSprite;
		public string SecondSprite;

		/// <summary>
		/// Script trigger to run when the input line is clicked.
		/// </summary>
		public string ScriptTrigger;
	}
}
