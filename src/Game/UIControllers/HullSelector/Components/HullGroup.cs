using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Game.Controllers.Base;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.HullSelector.Components
{
	/// <summary>
	/// A category of hulls - this is a single row in the HullSelector.
	/// </summary>
	public class HullGroup : SwitchGroup
	{
		/// <summary>
		/// The a ship details.
		/// </summary>
		public ShipDetailsPanel mShipDetails;

		/// <summary>
		/// Sets up switch.
		/// </summary>
		/// <returns>The up switch.</returns>
		/// <param name="s">S.</param>
		/// <param name="controller">Controller.</param>
		protected override ContextSwitch SetUpSwitch(ContextSwitch s, BaseObjectController controller)
		{
			(s as Hull).mShipDetails = mShipDetails;
			// A group with no owning category gives its switches an empty category id.
			if (mCategory != null) {
				s.Init(controller, mDetailsPanelPath, mCategory.CategoryId);
			} else {
				s.Init(controller, mDetailsPanelPath, string.Empty);
			}
			s.Scroller.scrollView = mScrollView;
			return s;
		}

		/// <summary>
		/// Adds the switch.
		/// </summary>
		/// <returns>The switch.</returns>
		/// <param name="controllers">Controllers.</param>
		public override ContextSwitch AddSwitch(BaseObjectController controllers)
		{
			ContextSwitch s = base.AddSwitch(controllers);
			if (s != null) {
				UIWidget widget = s.GetComponent<UIWidget>();
				if (widget != null) {
					// Each switch is offset by half its widget size, so its centre sits where the
					// table expects a corner, e.g. a 200x100 widget goes to (100, -50). The
					// division is integer division.
					s.gameObject.transform.localPosition = new Vector3(
						widget.width / 2,
						-(widget.height / 2),
						0f);
				}
			}
			if (mLayoutTable != null) {
				mLayoutTable.repositionNow = true;
			}
			return s;
		}

		/// <summary>
		/// Alls the switches added.
		/// </summary>
		public override void AllSwitchesAdded()
		{
			base.AllSwitchesAdded();
		}

		/// <summary>
		/// Raises the sort complete event.
		/// </summary>
		protected override void OnSortComplete()
		{
			base.OnSortComplete();
			if (mSwitches != null && mSwitches.Count > 0) {
				List<Transform> existingCategories = mLayoutTable.children;
				foreach (ContextSwitch entry in mSwitches) {
					Hull hull = entry as Hull;
					if (hull != null && hull.Selected != null) {
						int index = existingCategories.IndexOf(hull.transform);
						if (index >= 0) {
							hull.Selected.gameObject.SetScriptId(index.ToString());
						}
					}
				}
			}
		}

		/// <summary>
		/// Shows the in fleet.
		/// </summary>
		/// <returns><c>true</c>, if in fleet was shown, <c>false</c> otherwise.</returns>
		/// <param name="show">If set to <c>true</c> show.</param>
		/// <param name="refitScrapConfirm">If set to <c>true</c> refit scrap confirm.</param>
		public bool ShowInFleet(bool show, bool refitScrapConfirm)
		{
			int numToHide = 0;
			int visibleShips = 0;
			if (mSwitches != null && mSwitches.Count > 0) {
				for (int i = 0; i < mSwitches.Count; ++i) {
					Hull s = mSwitches[i] as Hull;
					// Unavailable hulls are always hidden and are not counted in either total.
					if (!s.HullAvailiable(refitScrapConfirm)) {
						if (s.gameObject.activeSelf) {
							s.gameObject.SetActive(false);
						}
					}
					else if (s.Infleet() && !s.Refitting && !s.Constructing) {
						s.gameObject.SetActive(show);
						numToHide++;
						if (show) {
							visibleShips++;
						}
					} else {
						// Turning the object off and then on forces its enable callbacks to run
						// again, which refreshes its visuals.
						s.gameObject.SetActive(false);
						s.gameObject.SetActive(true);
						visibleShips++;
					}
				}
			}
			if (mLayoutTable != null) {
				mLayoutTable.repositionNow = true;
			}
			// The category is hidden if every switch in it was an idle fleet hull and fleet hulls
			// are hidden, or if no switch ended up visible.
			if (!show && mSwitches.Count == numToHide) {
				return false;
			}
			if (visibleShips == 0) {
				return false;
			}
			return true;
		}
	}
}
