using Lib.Engine.GameData;

namespace Game.UIControllers.HullSelector.Components {
	/// <summary>
	/// Filter to hide ships already in a fleet.
	/// </summary>
	public class ShowInFleetFilter : ITableFilter {
		/// <summary>
		/// The SHOWINFLEE t_ FILTE r_ IDENTIFIER.
		/// </summary>
		public const string SHOWINFLEET_FILTER_IDENTIFIER = "SIFleet";
		/// <summary>
		/// The m selected.
		/// </summary>
		private bool mSelected;
		/// <summary>
		/// Gets the identifier.
		/// </summary>
		/// <value>The identifier.</value>
		public string Identifier {
			get {
				return SHOWINFLEET_FILTER_IDENTIFIER;
			}
		}

		/// <summary>
		/// Gets the display name.
		/// </summary>
		/// <value>The display name.</value>
		public string DisplayName {
			get {
				return "[/s.fleet_manager_sort_hide_fleet]";
			}
		}

		/// <summary>
		/// Gets the filter image.
		/// </summary>
		/// <value>The filter image.</value>
		public string FilterImage {
			get {
				return "ui_icons_hud_fleetmgr_mono";
			}
		}

		/// <summary>
		/// Gets the default state of the selected.
		/// </summary>
		/// <value>The default state of the selected.</value>
		public bool DefaultSelectedState {
			get {
				return true;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="Game.UIControllers.HullSelector.Components.ShowInFleetFilter"/>
		/// show custom filter.
		/// </summary>
		/// <value><c>true</c> if show custom filter; otherwise, <c>false</c>.</value>
		public bool ShowCustomFilter {
			get {
				return false;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether <see cref="Game.UIControllers.HullSelector.Components.ShowInFleetFilter"/> is
		/// selected.
		/// </summary>
		/// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
		public bool Selected {
			get {
				return mSelected;
			}
			set {
				mSelected = value;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="Game.UIControllers.HullSelector.Components.ShowInFleetFilter"/>
		/// custom check.
		/// </summary>
		/// <value><c>true</c> if custom check; otherwise, <c>false</c>.</value>
		public bool CustomCheck {
			get {
				return false;
			}
		}

		/// <summary>
		/// Filter the specified itemContext.
		/// </summary>
		/// <param name="itemContext">Item context.</param>
		public bool Filter(Context itemContext) {
			// A ship counts as in a fleet when its "Fleet.Id" is 0 or more. A missing value is
			// taken as -1, meaning not in a fleet.
			return itemContext.GetValueOrElse("Fleet.Id", -1) >= 0;
		}
	}
}
