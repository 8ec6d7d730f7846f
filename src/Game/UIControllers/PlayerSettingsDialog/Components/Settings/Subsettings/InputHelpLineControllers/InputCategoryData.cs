using System;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings.InputHelpLineControllers
{
	/// <summary>
	/// A category of input lines. Define these to construct an input help page. 
	/// </summary>
	[Serializable]
	public struct InputCategoryData
	{
		public string DebugName;
		
		/// <summary>
		/// Disabled defaults to false, so a new category is enabled unless it is set.
		/// </summary>
		public bool Disabled;
		
		public string CategoryName;

		/// <summary>
		/// IF set to a non-empty string, this category will pull from AlternateLines instead of Lines if the AlternateOnClientSetting
		/// is set to 1. Intended for A/B tests, but can be used as a general conditional help system.
		/// </summary>
		public string AlternateOnClientSetting;
		
		/// <summary>
		/// Lines and AlternateLines are separate arrays, and each must be filled on its own.
		/// </summary>
		public InputLineData[] Lines;
		public InputLineData[] AlternateLines;
	}
}
