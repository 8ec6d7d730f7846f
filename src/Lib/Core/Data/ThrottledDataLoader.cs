using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Lib.Core.Data
{
	/// <summary>
	/// One queued load of ThrottledDataLoader. Hand it back to CancelRequest to drop it; a
	/// cancelled request never calls back.
	/// </summary>
	public sealed class ThrottledRequest : SyviTia
	{
		internal readonly string Path;
		internal Delegate<object, string> OnLoad;

		internal ThrottledRequest(string path, Delegate<object, string> onLoad)
		{
			Path = path;
			OnLoad = onLoad;
		}

		internal bool IsCancelled
		{
			get { return OnLoad == null; }
		}
	}

	/// <summary>
	/// Spreads loads (such as images for lists) over frames: requests wait in a queue, and each
	/// Update starts a few of them through DataManager, keeping at most MAX_IN_FLIGHT loading at
	/// once. The callback gets the loaded object and the requested path.
	/// </summary>
	public class ThrottledDataLoader : Singleton<ThrottledDataLoader>
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ThrottledDataLoader));

		private const int MAX_STARTS_PER_UPDATE = 2;
		private const int MAX_IN_FLIGHT = 4;

		private LinkedList<ThrottledRequest> mQueue = new LinkedList<ThrottledRequest>();
		private int mInFlight = 0;

		public ThrottledRequest AddToLoadQueue(string path, Delegate<object, string> onLoad)
		{
			var request = new ThrottledRequest(path, onLoad);
			mQueue.AddLast(request);
			return request;
		}

		/// <summary>
		/// A waiting request leaves the queue; one already loading is let finish but not reported.
		/// </summary>
		public void CancelRequest(ThrottledRequest request)
		{
			if (request == null)
			{
				return;
			}
			request.OnLoad = null;
			mQueue.Remove(request);
		}

		public void Update()
		{
			if (IsDisposed)
			{
				return;
			}
			int started = 0;
			while (mQueue.Count > 0 && started < MAX_STARTS_PER_UPDATE && mInFlight < MAX_IN_FLIGHT)
			{
				ThrottledRequest request = mQueue.First.Value;
				mQueue.RemoveFirst();
				++started;
				++mInFlight;
				Singleton<DataManager>.Inst.Load(request.Path, Call<object>.Make(OnLoaded, request), Call<object>.Make(OnLoadFailed, request));
			}
		}

		public override void Dispose()
		{
			foreach (var request in mQueue)
			{
				request.OnLoad = null;
			}
			mQueue.Clear();
			base.Dispose();
		}

		private void OnLoaded(object obj, ThrottledRequest request)
		{
			--mInFlight;
			if (!request.IsCancelled)
			{
				var onLoad = request.OnLoad;
				request.OnLoad = null;
				onLoad(obj, request.Path);
			}
		}

		private void OnLoadFailed(object obj, ThrottledRequest request)
		{
			--mInFlight;
			log.Warn("Failed to load: ", request.Path);
			request.OnLoad = null;
		}
	}
}
