/*
 * Holds one player-feed entry as read-only data set once in the constructor: a type, a message, a
 * timestamp, an id kept both as an int and as its string form, a context string and an optional
 * click callback. OnItemClick runs that callback through its Process method, and does nothing when
 * no callback was given.
 */
using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;

using Game.Entity;

namespace Game.UIControllers.PlayerFeed
{
	public class FeedItemPackage : SyviTia
	{
		string mFeedType = string.Empty;
		string mMessage = string.Empty;
		long mTimeStamp = 0;

		string mId = string.Empty;
		int mIdInt = -1;
		
		Lib.Core.Process.Call mOnClick = null;
		string mContextString = string.Empty;
		
		public FeedItemPackage( int nextId, string feedType, string message, long timeStamp, Lib.Core.Process.Call onClick, string contextString )
        {
			mFeedType = feedType;
			mMessage = message;
			mTimeStamp = timeStamp;
			mIdInt = nextId;
			// Id and IdInt always carry the same number, for example 7 and "7".
			mId = nextId.ToString();
			mOnClick = onClick;

			mContextString = contextString;
		}
	
		public long TimeStamp
		{
			get { return mTimeStamp; }
		}

		public string Message
		{
			get { return mMessage; }
		}

		public string FeedType
		{
			get { return mFeedType; }
		}

		public void OnItemClick()
		{
			if (mOnClick != null)
			{
				mOnClick.Process();
			}
		}

		public string Id
		{
			get { return mId; }
		}

		public int IdInt
		{
			get { return mIdInt; }
		}

        public string ContextString
        {
            get { return mContextString; }
        }

	}

	
}
