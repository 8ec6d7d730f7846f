/*
 * Row source backed by a list of objects, with rows in insertion order. The list is created on the
 * first add or sort; before that Count is 0, GetItem returns null and Clear does nothing. GetType
 * reports each row's runtime class name for choosing a prefab.
 */
using System.Collections.Generic;
using Lib.Core.Process;

namespace Lib.Engine.Components.GUI.TaldevexTable
{
	public class RosterTaldevexTableDataView : Disposable, ITaldevexTableDataView
	{
		List<object> mItems;

		public DynamicTaldevexTableComponent Table { get; set; }

		public int Count
		{
			get
			{
				if (mItems != null)
				{
					return mItems.Count;
				}

				return 0;
			}
		}

		public object this[int key]
		{
			get { return GetItem(key); }
		}

		public object GetItem(int index)
		{
			if (mItems != null)
			{
				// The list indexer throws for an index outside 0..Count-1.
				return mItems[index];
			}

			return null;
		}

		public object GetItem(object obj)
		{
			if (mItems != null)
			{
				var index = mItems.IndexOf(obj);
				if (index >= 0)
				{
					return mItems[index];
				}
			}

			return null;
		}

		public string GetType(int index)
		{
			var row = GetItem(index);
			if (row != null)
			{
				return row.GetType().Name;
			}

			return string.Empty;
		}

		public bool Contains(object obj)
		{
			if (mItems != null)
			{
				return mItems.Contains(obj);
			}

			return false;
		}

		public void Clear()
		{
			if (mItems != null)
			{
				mItems.Clear();
			}
		}

		public void AddItem(object obj)
		{
			if (mItems == null)
			{
				mItems = new List<object>();
			}

			mItems.Add(obj);
		}

		public void SortItems()
		{
			if (mItems == null)
			{
				mItems = new List<object>();
			}
			
			// Uses the default comparer, so the rows need a natural ordering or the sort throws.
			mItems.Sort();
		}

		public void RemoveItem(object obj)
		{
			if (mItems != null)
			{
				mItems.Remove(obj);
			}
		}

		public void OnVisualsChanged()
		{
		}
	}
}
