using System;
using System.Collections.Generic;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	/// <summary>
	/// The base's offer manager. It keeps the kind of sale notification the server wants shown
	/// ("notifType") and the active re-engagement offers, each under "engagement.&lt;id&gt;" of
	/// its context: an offer appears with its first property and ends when "claimed" is set.
	/// </summary>
	public class PurchaseManagerController : BaseObjectController
	{
		public enum NOTIF_TYPE
		{
			NONE = 0,
			CLOSABLE = 1,
			PERSISTENT = 2,
		}

		/// <summary>
		/// The notification kinds under their display names.
		/// </summary>
		public static class NotificationType
		{
			public const NOTIF_TYPE Closable = NOTIF_TYPE.CLOSABLE;
		}

		public const string PROPERTY_NOTIF_TYPE = "notifType";
		public const string ENGAGEMENT_PREFIX = "engagement.";
		public const string ENGAGEMENT_CLAIMED = "claimed";

		/// <summary>
		/// One re-engagement offer. OnDisposed reports its id when it ends.
		/// </summary>
		public class ActiveEngagement : Disposable
		{
			private readonly PurchaseManagerController mOwner;
			private readonly string mId;
			private readonly string mFullContextPath;

			public event Action<string, ActiveEngagement> OnDisposed;

			public ActiveEngagement(PurchaseManagerController owner, string id)
			{
				mOwner = owner;
				mId = id;
				mFullContextPath = owner.FullContextStr + "." + ENGAGEMENT_PREFIX + id;
			}

			public string Id
			{
				get { return mId; }
			}

			public string FullContextPath
			{
				get { return mFullContextPath; }
			}

			/// <summary>
			/// The number of rewards, listed as "contents.0" .. "contents.n-1".
			/// </summary>
			public int NumContents
			{
				get
				{
					Context context = Context.Root.Get(mFullContextPath);
					int count = 0;
					while (context.Exists("contents." + count) != null)
					{
						++count;
					}
					return count;
				}
			}

			/// <summary>
			/// Asks the server to give the offer's rewards; it answers by marking it claimed.
			/// </summary>
			public void RequestClaim()
			{
				if (!IsDisposed && Singleton<RootView>.Inst.BaseComms != null)
				{
					Singleton<RootView>.Inst.BaseComms.ClaimEngagementReward(mOwner.Id, mId);
				}
			}

			public override void Dispose()
			{
				if (IsDisposed)
				{
					return;
				}
				base.Dispose();
				Action<string, ActiveEngagement> handler = OnDisposed;
				OnDisposed = null;
				if (handler != null)
				{
					handler(mId, this);
				}
			}
		}

		private NOTIF_TYPE mCurrentNotifType = NOTIF_TYPE.NONE;
		private Dictionary<string, ActiveEngagement> mEngagements = new Dictionary<string, ActiveEngagement>();

		public NOTIF_TYPE CurrentNotifType
		{
			get { return mCurrentNotifType; }
		}

		public override void Dispose()
		{
			List<ActiveEngagement> engagements = new List<ActiveEngagement>(mEngagements.Values);
			mEngagements.Clear();
			for (int i = 0; i < engagements.Count; ++i)
			{
				engagements[i].Dispose();
			}
			base.Dispose();
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);
			if (name == PROPERTY_NOTIF_TYPE)
			{
				int type;
				int.TryParse(value.ToString(), out type);
				NOTIF_TYPE notifType = Enum.IsDefined(typeof(NOTIF_TYPE), type) ? (NOTIF_TYPE)type : NOTIF_TYPE.NONE;
				if (notifType != mCurrentNotifType)
				{
					mCurrentNotifType = notifType;
					Controller.TriggerOfferNotifTypeChanged(this);
				}
			}
			else if (name.StartsWith(ENGAGEMENT_PREFIX))
			{
				OnEngagementPropertySet(name.Substring(ENGAGEMENT_PREFIX.Length), value);
			}
		}

		private void OnEngagementPropertySet(string property, object value)
		{
			int dot = property.IndexOf('.');
			string id = dot < 0 ? property : property.Substring(0, dot);
			string key = dot < 0 ? string.Empty : property.Substring(dot + 1);
			if (string.IsNullOrEmpty(id))
			{
				return;
			}

			ActiveEngagement engagement;
			bool known = mEngagements.TryGetValue(id, out engagement);
			if (key == ENGAGEMENT_CLAIMED)
			{
				if (known && value != null && value.ToString() != "0")
				{
					mEngagements.Remove(id);
					engagement.Dispose();
				}
				return;
			}
			if (!known)
			{
				engagement = new ActiveEngagement(this, id);
				mEngagements.Add(id, engagement);
				Controller.TriggerNewEngagement(engagement);
			}
		}
	}
}
