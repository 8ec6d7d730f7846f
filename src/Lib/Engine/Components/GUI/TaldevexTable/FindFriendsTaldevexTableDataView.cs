/*
 * Row source backed by a list of objects. AddItem puts new entries at the front, so adding A then
 * B gives rows B, A. The list is created on the first add or sort; before that Count is 0 and
 * lookups return null.
 */
using System.Collections.Generic;
using Lib.Core.Process;

namespace Lib.Engine.Components.GUI.TaldevexTable
{
	public class FindFriendsTaldevexTableDataView : Disposable, ITaldevexTableDataView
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
				// The runtime class name of the row is used as its type for choosing a prefab.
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

			// Inserting at index 0 shows the newest entry first and shifts every existing row down
			// by one.
			mItems.Insert(0, obj);
		}

		public void SortItems()
		{
			if (mItems == null)
			{
				mItems = new List<object>();
			}
			
			// Uses the default comparer, so the rows need a natural ordering.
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
