
namespace Game.Controllers
{
	/// <summary>
	/// Reports which reset id, map and connection type the disposed handle belonged to.
	/// </summary>
	public delegate void MetaConnectionHandleDisposedDelegate(int resetId, int mapId, MetaConnectionType type);
	
	public enum MetaConnectionType
	{
		Fleet,
		FleetExtended,
		Spectator,
	}
	/// <summary>
	/// One holder's claim on a meta map connection. The connection stays open while any handle
	/// for the map is alive; disposing the handle reports its reset id, map and type once.
	/// </summary>
	public sealed class MetaConnectionHandle : Lib.Core.Process.Disposable
	{
		private readonly int mResetId;
		private readonly int mMapId;
		private readonly MetaConnectionType mConnectionType;
		private MetaController mController;
		private MetaConnectionHandleDisposedDelegate mOnDisposed;
		private string mDisposedInfo;

		public MetaConnectionHandle(int resetId, int mapId, MetaConnectionType connectionType, MetaController controller, MetaConnectionHandleDisposedDelegate onDisposed)
		{
			mResetId = resetId;
			mMapId = mapId;
			mConnectionType = connectionType;
			mController = controller;
			mOnDisposed = onDisposed;
		}

		/// <summary>
		/// The map's controller; null once the handle is disposed.
		/// </summary>
		public MetaController Controller
		{
			get { return mController; }
		}

		public override void Dispose()
		{
			if (IsDisposed)
			{
				return;
			}
			mDisposedInfo = System.DateTime.Now.ToString("HH:mm:ss.fff") + " " + System.Environment.StackTrace;
			MetaConnectionHandleDisposedDelegate onDisposed = mOnDisposed;
			mOnDisposed = null;
			mController = null;
			base.Dispose();
			if (onDisposed != null)
			{
				onDisposed(mResetId, mMapId, mConnectionType);
			}
		}

		/// <summary>
		/// Describes when and from where the handle was disposed, appended to sb when one is given.
		/// </summary>
		public string GetDisposedLogInfo(System.Text.StringBuilder sb)
		{
			if (sb == null)
			{
				sb = new System.Text.StringBuilder();
			}
			sb.Append("map ").Append(mMapId).Append(", type ").Append(mConnectionType).Append(", reset ").Append(mResetId);
			sb.Append(mDisposedInfo == null ? ", not disposed" : ", disposed at " + mDisposedInfo);
			return sb.ToString();
		}
	}
}
