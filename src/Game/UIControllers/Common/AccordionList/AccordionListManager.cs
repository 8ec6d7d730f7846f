using UnityEngine;
using System.Collections.Generic;

using Lib.Core.Components;

namespace Game.UIControllers.Common.AccordionList
{
	/// <summary>
	/// Keeps a keyed set of expandable items under one table, opening and closing them from a
	/// shared static click event and optionally filtering them by type. Item names are dictionary
	/// keys, so two items with the same name cannot coexist.
	/// </summary>
	public class AccordionListManager : TaldevexBehaviour
	{
		// Prefab for the list item, containing an AccordionListItem and ButtonTweenController as a minimum
		public GameObject mListItemPrefab;
		// Table containing all the list items
		public UITable mListItemTable;
		// The scroll view of the accordion list element
		public UIScrollView mListScroller;
		// Should this list allow filtering of items?
		public bool mFilteringRequired = false;
		// If the list allows multiple items to be open, this should be set to false
		public bool mSingleSelection = true;
		// Scroll to item component, to move the scroll view to the selected list item
		public ScrollToPosition mScrollToPos;
		// Object to be used for centreing on selected item via ScrollToPosition component
		public GameObject mScrollCentreOn;

		/// <summary>
		/// Keyed by item name, which is the last dot-separated segment of the context path, so
		/// "a.b.ship" and "c.ship" collide.
		/// </summary>
		protected Dictionary<string, AccordionListItem> mListItems;
		/// <summary>
		/// Only created when multiple selection is allowed; it stays null in single-selection mode.
		/// </summary>
		protected List<string> mSelectedItems;

		private string mSelectedItemKey;
		protected bool mInitialised = false;
		private bool mFiltered = false;
		/// <summary>
		/// -1 means no depth has been given, so Init works one out from the existing widgets under
		/// this object.
		/// </summary>
		private int mNextDepth = -1;

		// Default item to be selected when the list is shown
		private string mDefaultKey;
		protected bool mSelectDefault = false;
		private int mSelectCounter;

		/// <summary>
		/// Must be set before Init runs, otherwise the calculated depth is kept.
		/// </summary>
		public int NetDepth { set { mNextDepth = value; } }
		public string DefaultKey { get { return mDefaultKey; } set { mDefaultKey = value; } }
		public bool SelectDefault { get { return mSelectDefault; } set { mSelectDefault = value; } }

		private void Start ()
		{
			if (!mInitialised) {
				Init ();
			}
		}

		private void Update()
		{
			if (mSelectDefault)
			{
				// The counter is only reset by CloseCurrentSelected, so later default selections
				// fire as soon as the flag is set again.
				if (mSelectCounter >= 2) //works for handheld
				{
					// Select default after the list has been initialised and a few frames have passed
					mSelectDefault = false;
					SelectDefaultItem();
				}
				else
				{
					++mSelectCounter;
				}
			}
		}

		protected override void OnTaldevexDestroy ()
		{
			base.OnTaldevexDestroy();

			if (mFilteringRequired)
			{
				// The handler is only removed when filtering is on, matching the subscription in
				// Init, so the flag must not change after Init.
				FilterListButton.OnFilterItemsClicked -= FilterByType;
			}

			// The click event is static, so this handler must be removed or the destroyed manager
			// keeps receiving clicks.
			AccordionListItem.OnAccordionItemClicked -= SelectItem;
		}

		// Setup the list, including all the events we need to know about
		public void Init ()
		{
			// Every manager receives clicks from every AccordionListItem, so an item name that
			// appears in two lists toggles both.
			AccordionListItem.OnAccordionItemClicked += SelectItem;

			if (mFilteringRequired)
			{
				FilterListButton.OnFilterItemsClicked += FilterByType;
			}

			mListItems = new Dictionary<string, AccordionListItem> ();

			if (!mSingleSelection) {
				mSelectedItems = new List<string> ();
			}

			if (mNextDepth == -1) {
				mNextDepth = NGUITools.CalculateNextDepth (gameObject);
			}

			if (mScrollToPos != null && mScrollCentreOn != null) {
				mScrollToPos.CentreOnObjectTransform = mScrollCentreOn.transform;
			}

			mInitialised = true;
		}

		// Add an item to the list, using the list item prefab defined at the manager level
		public virtual AccordionListItem AddListItem (string context, string name)
		{
			return AddListItem (mListItemPrefab, context, name);
		}

		// Add an item to the list, using the prefab passed to this function
		// This ensures standardised depth calculations for all list items
		public virtual AccordionListItem AddListItem (GameObject prefab, string context, string name)
		{
			if (!mInitialised) {
				Init ();
			}

			GameObject newItem = NGUITools.AddChild (mListItemTable.gameObject, prefab);
			// All items share one depth base, so rows render at the same layer whatever prefab
			// they came from.
			NGUITools.AdjustDepth (newItem, mNextDepth);

			newItem.name = name;
	
			AccordionListItem listItem = newItem.GetComponent<AccordionListItem>();
			if (listItem != null) {
				listItem.RawName = name;
				listItem.SetScrollViewTarget (mListScroller);
				if (listItem.mContextPath != null) {
					listItem.mContextPath.Path = context;
				}
				// Add throws on a duplicate name, leaving the new GameObject already parented
				// under the table.
				mListItems.Add (name, listItem);
			}

			mListItemTable.repositionNow = true;

			return listItem;
		}

		// Init the list from an array of contexts, which are the items you want to add - used for list data then passed as an array
		public virtual void InitListFromData (string[] contexts)
		{
			if (!mInitialised) {
				Init ();
			}

			for (int i = 0; i < contexts.Length; i++) {
				// A context with no dot gives a single segment, so the whole string becomes the
				// key.
				string[] bits = contexts [i].Split ('.');
				AccordionListItem item = AddListItem (contexts [i], bits [bits.Length - 1]);
				if (item != null) {
					SetUpTab (item, contexts [i]);
				}
			}

			SortList ();
		}

		// Reload the list from an array of contexts
		// So we can add/remove items at runtime, instead of just pre-loading
		public virtual void ReloadList (string[] contexts)
		{
			// First remove all the items that are no longer in the context array
			List<string> toRemove = new List<string> ();
			foreach (KeyValuePair<string, AccordionListItem> item in mListItems) {
				bool mustRemove = true;
				for (int i = 0; i < contexts.Length; i++) {
					string[] bits = contexts [i].Split ('.');
					string key = bits [bits.Length - 1];
					if (item.Key == key) {
						mustRemove = false;
					}
				}
				if (mustRemove) {
					toRemove.Add (item.Key);
				}
			}

			// Deletion is deferred to this second pass because a dictionary cannot be modified
			// while it is being enumerated.
			for (int i= toRemove.Count-1; i >=0; i--) {
				AccordionListItem listItem = mListItems[ toRemove[i]];
				mListItems.Remove (toRemove [i]);
				if (mSelectedItems != null) {
					mSelectedItems.Remove (toRemove [i]);
				}
				NGUITools.Destroy (listItem.gameObject);
			}

			// Add any items that don't already exist
			for (int i = 0; i < contexts.Length; i++) {
				string[] bits = contexts [i].Split ('.');
				string key = bits[bits.Length - 1];

				if (!mListItems.ContainsKey( key)) {
					AccordionListItem item = AddListItem (contexts [i], key);
					if (item != null) {
						SetUpTab (item, contexts [i]);
					}
				}
			}

			SortList ();
		}

		// Override this for managers that sort their list differently, e.g. into tabs
		protected virtual void SetUpTab (AccordionListItem listItem, string contextPath)
		{
		}

		// Find a list item by its name (which is set when added)
		public AccordionListItem GetItemByName (string name)
		{
			if (mListItems.ContainsKey( name)) {
				return mListItems[ name];
			}
			return null;
		}

		public AccordionListItem GetSelectedItem ()
		{
			// In multi-selection mode the first item opened that is still selected is returned,
			// and null is returned when nothing is selected.
			if (mSingleSelection) {
				if (!string.IsNullOrEmpty (mSelectedItemKey) && mListItems.ContainsKey( mSelectedItemKey))
				{
					return mListItems[ mSelectedItemKey];
				}
			} else if (mSelectedItems.Count > 0) {
				return mListItems[ mSelectedItems[0]];
			}
			return null;
		}

		// Override this for managers that sort their list items
		public virtual void SortList ()
		{
		}

		// Function that handles what to do when an item is clicked
		public virtual void SelectItem (string name)
		{
			GameObject selectedListItem = null;

			if (mSingleSelection) {
				// Close the current item
				if (!string.IsNullOrEmpty(mSelectedItemKey) && mListItems.ContainsKey(mSelectedItemKey))
				{
					// OpenDetails toggles the item, so this closes the currently open item. When
					// the same name is clicked again, the item stays closed and the key is cleared
					// below.
					mListItems[ mSelectedItemKey].OpenDetails();
				}

				// Open the new item
				if (mSelectedItemKey != name && mListItems.ContainsKey(name))
				{			
					mListItems[name].OpenDetails ();
					mSelectedItemKey = name;
					selectedListItem = mListItems[ name].gameObject;
				}
				else if (!string.IsNullOrEmpty(mSelectedItemKey) && mListItems.ContainsKey(mSelectedItemKey) && !mListItems[ mSelectedItemKey].IsOpen)
				{
					mSelectedItemKey = string.Empty;
				}
			}
			else if (mListItems.ContainsKey(name)) {
				mListItems[name].OpenDetails ();

				// IsOpen is read after the toggle to decide whether this click selected or
				// deselected the item.
				if (mListItems[name].IsOpen) {
					mSelectedItems.Add (name);
					selectedListItem = mListItems[name].gameObject;
				} else if (mSelectedItems.Contains (name)) {
					mSelectedItems.Remove (name);
				}
			}

			if (mScrollToPos != null && selectedListItem != null) {
				// Scroll the list item so it is centred on mScrollCentreOn
				mScrollToPos.CentreOnItem( selectedListItem);
			}
		}

		public virtual void FilterByType (string type)
		{
			// A second filter click clears the filter, whatever type it carries. For example,
			// clicking "A" then "B" shows everything again rather than switching to B.
			if (mFiltered == true) {
				mFiltered = false;
				type = string.Empty;
			} else {
				mFiltered = true;
			}

			foreach (KeyValuePair<string, AccordionListItem> item in mListItems) {
				// Items with no filter type are never hidden or shown here, so they keep whatever
				// active state they had.
				if (!string.IsNullOrEmpty(item.Value.mFilterType) && !string.IsNullOrEmpty(type)) {
					if (item.Value.mFilterType == type) {
						item.Value.gameObject.SetActive (true);
					} else {
						item.Value.gameObject.SetActive (false);
					}
				} else if (!string.IsNullOrEmpty(item.Value.mFilterType) && string.IsNullOrEmpty(type)) {
					item.Value.gameObject.SetActive (true);
				}
			}

			mListItemTable.repositionNow = true;
		}

		// Select the default item in the list, if there is one specified
		protected virtual void SelectDefaultItem ()
		{
			if (!string.IsNullOrEmpty(mDefaultKey) && mListItems != null && mListItems.ContainsKey (mDefaultKey)) {
				if (mListItems [mDefaultKey].mInteractable) {
					mListItems [mDefaultKey].OnListItemClicked();
				} else {
					// Not clickable, so scroll to show it
					mScrollToPos.CentreOnItem (mListItems[mDefaultKey].gameObject);
				}
			}
		}

		// Function to simply close whatever list item is curremtly open
		protected void CloseCurrentSelected ()
		{
			if (mSingleSelection) {
				// Checks the key is still present, as SelectItem does, since ReloadList may have
				// removed it.
				if (!string.IsNullOrEmpty (mSelectedItemKey) && mListItems.ContainsKey (mSelectedItemKey) && mListItems[mSelectedItemKey].IsOpen) {
					mListItems[mSelectedItemKey].OpenDetails();
					mSelectedItemKey = string.Empty;
				}
			} else if (mSelectedItems.Count > 0) {
				// Close in reverse order as we're removing items from the list
				for (int i = mSelectedItems.Count - 1; i >= 0; i--) {
					string item = mSelectedItems[i];
					
					if (mListItems[item].IsOpen) {
						mListItems[item].OpenDetails();
					}
					mSelectedItems.Remove (item);
				}
			}
			// Resetting the counter means the next default selection again waits two frames.
			mSelectCounter = 0;
		}

	}
}
