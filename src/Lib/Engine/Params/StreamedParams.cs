/*
 * Holds data that arrives later, along with the callbacks waiting for it. AddOnLoaded runs a
 * callback at once if the data is present and otherwise queues it. ProcessOnLoaded stores the
 * data, runs the queued callbacks in order and empties the queue.
 */
using Lib.Core;
using Lib.Core.Process;
using System;
using System.Collections.Generic;

namespace Lib.Engine.Params
{
    public class StreamedParams<T> : SyviTia where T : class
    {
        [NonSerialized]
        protected T StreamedData;

        [NonSerialized]
        private List<Call<T>> mOnLoadedList = new List<Call<T>>();

        public int NumPendingLoads
        {
            get { return mOnLoadedList.Count; }
        }

        public void AddOnLoaded(Call<T> onLoaded)
        {
            if (StreamedData != null)
            {
                onLoaded.Process(StreamedData);
            }
            else
            {
                mOnLoadedList.Add(onLoaded);
            }
        }

        protected void ProcessOnLoaded(T data)
        {
            StreamedData = data;
            foreach (var call in mOnLoadedList)
            {
                call.Process(StreamedData);
            }

            mOnLoadedList.Clear();
        }
    }
}
