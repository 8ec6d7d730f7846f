using System.Collections;
using System.Collections.Generic;

namespace Lib.Core.Data
{
	/// <summary>
	/// Keeps the last bufferSize items added. Once full, each Add overwrites the oldest item.
	/// Enumeration runs from the newest item to the oldest.
	/// </summary>
	public class CircularBuffer<T> : IEnumerable<T>
	{
		public readonly int bufferSize;

		private T[] mItems;
		/// <summary>
		/// Slot the next Add writes to.
		/// </summary>
		private int mNext;
		private int mCount;

		public CircularBuffer(int size)
		{
			bufferSize = size;
			mItems = new T[size];
		}

		public int Count
		{
			get { return mCount; }
		}

		public void Add(T item)
		{
			if (bufferSize == 0)
			{
				return;
			}
			mItems[mNext] = item;
			mNext = (mNext + 1) % bufferSize;
			if (mCount < bufferSize)
			{
				++mCount;
			}
		}

		public void Clear()
		{
			System.Array.Clear(mItems, 0, mItems.Length);
			mNext = 0;
			mCount = 0;
		}

		public IEnumerator<T> GetEnumerator()
		{
			for (int i = 1; i <= mCount; ++i)
			{
				yield return mItems[(mNext - i + bufferSize) % bufferSize];
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
