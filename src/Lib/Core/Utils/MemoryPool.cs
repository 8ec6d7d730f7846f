/*
 * Recycles instances of T: Alloc pops a previously freed instance or, when none is pooled,
 * constructs a new one and counts it; Free pushes an instance back for later reuse.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Components;

namespace Lib.Core.Utils
{
    public class MemoryPool<T> : SyviTia where T : new()
    {
        public int TotalAllocatedObjects;
        public int TotalActiveObjects
        {
            // Example: 5 constructed and 2 pooled gives 3 active; Clear empties the pool without
            // lowering TotalAllocatedObjects.
            get { return TotalAllocatedObjects - Count; }
        }

        private Stack<T> mItems = new Stack<T>();

        public T Alloc()
        {
            if( 0 == mItems.Count )
            {
                TotalAllocatedObjects++;
                return new T();
            }
            return mItems.Pop();
        }

        public void Free( T item )
        {
            mItems.Push( item );
        }

        public void Clear()
        {
            mItems = new Stack<T>();
        }

        public int Count
        {
            get { return mItems.Count;  }
        }
    }
}
