using System;
using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.HullSelector.Components {
	/// <summary>
	/// Category manager for managing sort of hulls.
	/// </summary>
	public class HullCategoryManager : SwitchCategoryManager {
		/// <summary>
		/// The recent hull key.
		/// </summary>
		public const string RECENT_HULL_KEY = "recenthulls";
		/// <summary>
		/// The m visible categories.
		/// </summary>
		private List<string> mVisibleCategories;
		/// <summary>
		/// The m select ship.
		/// </summary>
		public GameObject mSelectShip;
		/// <summary>
		/// The m details.
		/// </summary>
		public GameObject mDetails;
		/// <summary>
		/// The m ship details.
		/// </summary>
		public ShipDetailsPanel mShipDetails;
		/// <summary>
		/// The m no avail.
		/// </summary>
		public GameObject mNoAvail;
		/// <summary>
		/// The m dialog controller.
		/// </summary>
		public HullSelectorController mDialogController;
		/// <summary>
		/// The m ship factory controller.
		/// </summary>
		private ModuleController mShipFactoryController;
		/// <summary>
		/// The m current build.
		/// </summary>
		private Hull mCurrentBuild;
		/// <summary>
		/// The m recent build.
		/// </summary>
		private Hull mRecentBuild;
		/// <summary>
		/// The m previous tag.
		/// </summary>
		private string mPreviousTag;
		/// <summary>
		/// The m constructing category.
		/// </summary>
		private string mConstructingCategory;
		/// <summary>
		/// The m registered.
		/// </summary>
		private bool mRegistered;
		/// <summary>
		/// The m emtyp hull identifier.
		/// </summary>
		private string mEmtypHullId;

		/// <summary>
		/// Gets the current build.
		/// </summary>
		/// <value>The current build.</value>
		public Hull CurrentBuild {
			get { return mCurrentBuild; }
		}

		/// <summary>
		/// Gets the recent build.
		/// </summary>
		/// <value>The recent build.</value>
		public Hull RecentBuild {
			get {
				return mRecentBuild;
			}
		}

		/// <summary>
		/// Start this instance.
		/// </summary>
		protected override void Start() {
			base.Start();
			// The id of the "EmptyHull" base object; fleet changes for that id are ignored so they
			// do not trigger a refilter.
			mEmtypHullId = RootView.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
			// Both subscriptions are undone in OnTaldevexDestroy; adding one here without removing
			// it there would leave a handler on a destroyed component.
			Hull.OnRefitStarted += ConstructionStarted;
			mSelectShip.SetActive(true);
			mDetails.SetActive(false);
			// The picker starts with the "select a ship" prompt showing and the details panel
			// hidden, until a category is selected.
			BaseFleetController.OnFleetConfigurationChanged += OnFleetConfigurationChanged;
		}

		/// <summary>
		/// Raises the taldevex destroy event.
		/// </summary>
		protected override void OnTaldevexDestroy() {
			BaseFleetController.OnFleetConfigurationChanged -= OnFleetConfigurationChanged;
			// The factory is only looked up on the first ToggleShowInFleet, so it may still be
			// null when this object is destroyed.
			if (mShipFactoryController != null) {
				mShipFactoryController.OnConstructionComplete -= ConstructionComplete;
			}
			Hull.OnRefitStarted -= ConstructionStarted;
			base.OnTaldevexDestroy();
		}

		/// <summary>
		/// Raises the categories sorted event.
		/// </summary>
		protected override void OnCategoriesSorted() {
			base.OnCategoriesSorted();
			if (mSwitchList != null && mSwitchCategories != null) {
				// Each category's RootScriptID becomes its position among the list's children
				// after sorting, so script ids follow the displayed order, not the insertion
				// order.
				List<Transform> existingCategories = mSwitchList.children;
				foreach (KeyValuePair<string, SwitchCategory> entry in mSwitchCategories) {
					HullCategory cat = entry.Value as HullCategory;
					if (cat != null) {
						int index = existingCategories.IndexOf(cat.transform);
						if (index >= 0) {
							cat.RootScriptID = index.ToString();
						}
					}
				}
			}
		}

		/// <summary>
		/// Toggles the collapse, for return to
		/// default opening state.
		/// </summary>
		public void ToggleCollapse() {
			if (mSwitchCategories != null) {
				foreach (KeyValuePair<string, SwitchCategory> entry in mSwitchCategories) {
					HullCategory category = entry.Value as HullCategory;
					// The background is re-enabled before each collapsed category is collapsed
					// again, which brings it back to its default opening state.
					category.mSwitchGroup.BackgroundWidget.gameObject.SetActive(true);
					if (category.Collapsed) {
						category.Collapse();
					}
				}
			}
		}

		/// <summary>
		/// Sets the tween data.
		/// </summary>
		public void SetTweenData() {
			if (mSwitchCategories != null) {
				foreach (KeyValuePair<string, SwitchCategory> entry in mSwitchCategories) {
					HullCategory category = entry.Value as HullCategory;
					category.InitTweenHeight();
				}
			}
		}

		/// <summary>
		/// Creates the category.
		/// </summary>
		/// <returns>The category.</returns>
		/// <param name="category">Category.</param>
		/// <param name="categoryLabel">Category label.</param>
		protected override SwitchCategory CreateCategory(string category, string categoryLabel) {
			GameObject go = NGUITools.AddChild(mSwitchList.gameObject, mCategoryPrefab);
			SwitchCategory sc = go.GetComponent<SwitchCategory>();
			// The depth is worked out once from the dialog, and every category after that reuses
			// the cached value.
			if (mNextAvailDepth == -1) {
				mNextAvailDepth = NGUITools.CalculateNextDepth(mDialogController.gameObject);
			}
			NGUITools.AdjustDepth(go, mNextAvailDepth);
			if (sc != null) {
				// The recent group is laid out in descending order, which is the reverse of every
				// other category.
				if (category == "Recent Hulls") {
					sc.mSwitchGroup.LayoutTable.sortAscending = false;
				}
				(sc as HullCategory).ShipDetails = mShipDetails;
				if (string.IsNullOrEmpty(categoryLabel)) {
					categoryLabel = category;
				}
				sc.SetWidth((int)mScrollView.panel.width);
				sc.Init(category, categoryLabel, mDetailsPanelPath);
				sc.mSwitchGroup.DialogController = mDialog;
			}
			return sc;
		}

		/// <summary>
		/// Sorts the categories.
		/// </summary>
		/// <param name="s">S.</param>
		/// <param name="cont">Cont.</param>
		/// <param name="cat">Cat.</param>
		public override void SortCategories(SwitchCategory s, BaseObjectController cont, string cat) {
			if (cat == "Recent Hulls") {
				// Names sort as strings, so the "ZZZZZ" prefix puts recent hulls after every
				// numbered category, e.g. "ZZZZZ_Recent Hulls" after "10003_Frigate".
				s.gameObject.name = StringUtil.EmptyStringBuilder.Append("ZZZZZ").Append("_").Append(cat).ToString();
			}
			else {
				Context context = Context.Root.Get("/objects." + cat);
				// The offset of 10000 keeps each prefix at five digits while objectorder stays
				// between 0 and 89999, so string order matches numeric order. A missing
				// objectorder is taken as 0.
				int objectOrder = context.GetValueOrElse("objectorder", 0);
				s.gameObject.name = StringUtil.EmptyStringBuilder.Append(objectOrder + 10000).Append("_").Append(cat).ToString();
			}
		}

		/// <summary>
		/// Selects the category.
		/// </summary>
		/// <param name="s">S.</param>
		/// <param name="selectedCategory">Selected category.</param>
		public override void SelectCategory(int s, string selectedCategory) {
			// The first selection of a held category replaces the "select a ship" prompt with the
			// details panel.
			if (mSelectShip.activeSelf && HoldsCategory(selectedCategory)) {
				mSelectShip.SetActive(false);
				mDetails.SetActive(true);
			}
			base.SelectCategory(s, selectedCategory);
		}

		/// <summary>
		/// Registers the ship factory.
		/// </summary>
		private void RegisterShipFactory() {
			mShipFactoryController = RootView.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
			mShipFactoryController.OnConstructionComplete += ConstructionComplete;
			// If the factory is already in the "conship" state, the build in progress is marked
			// now, because its start event was raised before this class subscribed.
			if (mShipFactoryController.GetCurrentStateTag() == "conship") {
				string constructionId;
				mShipFactoryController.CurrentContext.TryGetValue("constructingId", out constructionId);
				ConstructionStarted(constructionId);
			}
			mRegistered = true;
		}

		/// <summary>
		/// Constructions the complete.
		/// </summary>
		/// <param name="id">Identifier.</param>
		public void ConstructionComplete(string id) {
			ConstructionComplete(id, string.Empty);
		}

		/// <summary>
		/// Constructions the complete.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="catId">Cat identifier.</param>
		public void ConstructionComplete(string id, string catId) {
			BaseShipController controller = RootView.Inst.BaseControl.FindObj(id) as BaseShipController;
			// mCurrentBuild is set when construction starts. It is only looked up here if that
			// start was not seen.
			if (mCurrentBuild == null && controller != null) {
				string category = catId;
				if (string.IsNullOrEmpty(category)) {
					controller.CurrentContext.TryGetValue("type.name", out category);
				}
				// The category name goes through the ship's context, so the name stored in
				// "type.name" is resolved to the actual category key.
				category = controller.CurrentContext.Process(category);
				if (mSwitchCategories.ContainsKey(category)) {
					mCurrentBuild = mSwitchCategories[category].GetSwitchById(id) as Hull;
				}
			}
			if (mCurrentBuild != null) {
				ContextPathComponent contextPath = mShipDetails.GetComponent<ContextPathComponent>();
				// A hull from the recent list also has a copy in its normal category, and both
				// copies are reloaded.
				if (mRecentBuild != null || (!string.IsNullOrEmpty(catId) && catId == "Recent Hulls")) {
					Hull recentHull = GetSwitch("Recent Hulls", id) as Hull;
					if (recentHull != null) {
						ReloadSwitch(id, "Recent Hulls", controller, contextPath, recentHull);
					}
				}
				string uiCat = mCurrentBuild.Category;
				ReloadSwitch(id, uiCat, controller, contextPath, mCurrentBuild);
				// Both build references are cleared, so the next construction begins with no
				// leftover state.
				mCurrentBuild = null;
				mRecentBuild = null;
			}
		}

		/// <summary>
		/// Reloads the switch.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="catId">Cat identifier.</param>
		/// <param name="s">S.</param>
		/// <param name="c">C.</param>
		/// <param name="hull">Hull.</param>
		private void ReloadSwitch(string id, string catId, BaseShipController s, ContextPathComponent c, Hull hull) {
			hull.Init(s, c, catId);
			hull.Constructing = false;
			hull.Refitting = false;
			// If the hull is still selected, the details panel is bound again to the rebuilt
			// controller.
			if (hull.Selected.Selected) {
				mShipDetails.SetContext(s);
			}
			hull.RefreshState();
			// A hull that finished building straight into a fleet is deselected before the filter
			// runs again, because it may be hidden.
			if (s.IsInFleet && mDialogController != null) {
				if (hull.Selected.Selected) {
					DeselectAll();
				}
				mDialogController.ToggleShowInFleet();
			}
		}

		/// <summary>
		/// Raises the fleet configuration changed event.
		/// </summary>
		/// <param name="equipId">Equip identifier.</param>
		private void OnFleetConfigurationChanged(string equipId) {
			if (equipId != mEmtypHullId) {
				mDialogController.ToggleShowInFleet();
			}
		}

		/// <summary>
		/// Cancels the refit.
		/// </summary>
		public void CancelRefit() {
			if (mCurrentBuild != null && mCurrentBuild.Refitting) {
				mCurrentBuild.Refitting = false;
				mCurrentBuild.RefreshState();
				mCurrentBuild = null;
			}
			if (mRecentBuild != null && mRecentBuild.Refitting) {
				mRecentBuild.Refitting = false;
				mRecentBuild.RefreshState();
				mRecentBuild = null;
			}
			// Deselection runs even when nothing was being refitted.
			DeselectAll();
		}

		/// <summary>
		/// Constructions the started.
		/// </summary>
		/// <param name="id">Identifier.</param>
		public void ConstructionStarted(string id) {
			BaseShipController controller = RootView.Inst.BaseControl.FindObj(id) as BaseShipController;
			if (controller != null && controller.CurrentContext != null && mSwitchCategories != null) {
				string category = controller.CurrentContext.GetValueOrElse("type.uiCategory", string.Empty);
				if (!string.IsNullOrEmpty(category) && mSwitchCategories.ContainsKey(category)) {
					mCurrentBuild = mSwitchCategories[category].GetSwitchById(id) as Hull;
					// A hull that starts building or refitting is taken out of its fleet, so it
					// stays listed as unavailable.
					if (controller.IsInFleet) {
						controller.SetInFleet(BaseShipController.NO_FLEET);
					}
					if (mCurrentBuild != null) {
						// A hull that is constructing is marked Constructing. In any other case it
						// is treated as a refit.
						if (!mCurrentBuild.Constructing && controller.IsConstructing) {
							mCurrentBuild.Constructing = true;
						}
						else if (!mCurrentBuild.Refitting) {
							mCurrentBuild.Refitting = true;
						}
					}
				}
				if (mSwitchCategories.ContainsKey("Recent Hulls")) {
					mRecentBuild = mSwitchCategories["Recent Hulls"].GetSwitchById(id) as Hull;
					if (mRecentBuild != null) {
						if (!mRecentBuild.Constructing && controller.IsConstructing) {
							mRecentBuild.Constructing = true;
						}
						else if (!mRecentBuild.Refitting) {
							mRecentBuild.Refitting = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Deselects all.
		/// </summary>
		public override void DeselectAll() {
			mSelectShip.SetActive(true);
			mDetails.SetActive(false);
			base.DeselectAll();
		}

		/// <summary>
		/// Toggles the show in fleet.
		/// </summary>
		/// <param name="show">If set to <c>true</c> show.</param>
		/// <param name="confirmReitScrap">If set to <c>true</c> confirm reit scrap.</param>
		public void ToggleShowInFleet(bool show, bool confirmReitScrap) {
			// The factory is registered lazily on the first filter pass, not in Start.
			if (!mRegistered) {
				RegisterShipFactory();
			}
			if (mVisibleCategories == null) {
				mVisibleCategories = new List<string>();
			} else {
				mVisibleCategories.Clear();
			}
			if (mSwitchCategories != null) {
				int availableShips = 0;
				foreach (KeyValuePair<string, SwitchCategory> entry in mSwitchCategories) {
					HullCategory category = entry.Value as HullCategory;
					bool visible = category.ShowInFleet(show, confirmReitScrap);
					category.gameObject.SetActive(visible);
					if (visible) {
						availableShips++;
						mVisibleCategories.Add(category.gameObject.name);
					}
				}
				// availableShips counts visible categories, not ships, so the "none available"
				// notice shows only when every category is hidden.
				mNoAvail.SetActive(availableShips == 0);
				mScrollView.ResetPosition();
				ExecuteReposition();
				DataLoadComplete();
			} else {
				mNoAvail.SetActive(true);
			}
		}

		/// <summary>
		/// Datas the load complete.
		/// </summary>
		public override void DataLoadComplete() {
			base.DataLoadComplete();
		}

		/// <summary>
		/// Selects the default.
		/// </summary>
		public override void SelectDefault() {
			// The default selection is the category whose object name is greatest in string order.
			// With the naming from SortCategories, recent hulls win whenever that category exists.
			HullCategory[] hullCategories = mSwitchList.GetComponentsInChildren<HullCategory>();
			string selectName = string.Empty;
			string catName = string.Empty;
			for (int i = 0; i < hullCategories.Length; ++i) {
				string tempString = hullCategories[i].gameObject.name;
				if (string.IsNullOrEmpty(selectName)) {
					selectName = hullCategories[i].CategoryId;
					catName = tempString;
				} else if (catName.CompareTo(tempString) < 0) {
					selectName = hullCategories[i].CategoryId;
					catName = tempString;
				}
			}
			// This throws if there are no categories, because selectName stays empty.
			mSwitchCategories[selectName].SelectDefault();
		}
	}
}
