using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Game.Entity;
using Lib.Core.Process;

namespace Game.UIControllers
{
	/// <summary>
	/// Keeps the HUD notifications and decides which of them the NotificationDisplayController
	/// shows: those meant for the current view, of no disabled type, most important (lowest
	/// importance number) first and then newest first, at most MAX_DISPLAYED at a time.
	/// </summary>
	public class HUDNotificationManager : Disposable
	{
		public const int MAX_DISPLAYED = 3;
		public const float DEFAULT_DISPLAY_DURATION = 5f;
		public const string DEFAULT_PREFAB_PATH = "GameAssets/UI/Prefabs/Shared/Notifications/NotificationItem.prefab";

		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(HUDNotificationManager));

		private readonly List<HUDNotificationItem> mItems = new List<HUDNotificationItem>();
		private readonly List<HUDNotificationItem> mDisplayed = new List<HUDNotificationItem>();
		private readonly HashSet<string> mDisabledTypes = new HashSet<string>();
		private NotificationDisplayController mController;
		private RootView.ViewType mGameMode = RootView.ViewType.None;
		private bool mHUDReady;
		private int mNextId;

		public NotificationDisplayController Controller
		{
			get { return mController; }
			set { mController = value; }
		}

		/// <summary>
		/// Nothing is shown until the HUD is ready; becoming ready shows what is waiting.
		/// </summary>
		public bool HUDReady
		{
			get { return mHUDReady; }
			set
			{
				mHUDReady = value;
				if (mHUDReady)
				{
					DisplayAppropriateNotifications();
				}
			}
		}

		public void SetGameMode(RootView.ViewType mode)
		{
			mGameMode = mode;
			DisplayAppropriateNotifications();
		}

		/// <summary>
		/// Adds a notification for the listed views (types, comma separated). An item that ends on
		/// tap closes when clicked, one removed after seen can be swiped away, and one that is not
		/// persistent fades out after its display time. A unique item replaces a live one of the
		/// same type and id.
		/// </summary>
		public HUDNotificationItem AddNotification(string noteType, string scriptId, string message, string messageTarget,
		                                           bool endOnTap, bool doFlipInX, bool removeAfterSeen, bool persistent,
		                                           float showAtTime, string types, int priority, Call call = null,
		                                           string prefabPath = null, string contextPath = "",
		                                           string frameworkResponseData = "", bool unique = false)
		{
			if (IsDisposed)
			{
				return null;
			}

			if (unique)
			{
				foreach (HUDNotificationItem old in mItems.ToArray())
				{
					if (old.NoteType == noteType && old.ScriptID == (string.IsNullOrEmpty(scriptId) ? noteType : scriptId))
					{
						RemoveItem(old);
					}
				}
			}

			string id = StringBuilderFor(noteType).Append('#').Append(++mNextId).ToString();
			HUDNotificationItem item = new HUDNotificationItem(this, id, noteType, scriptId, message, messageTarget,
			                                                   !persistent, doFlipInX, removeAfterSeen, endOnTap,
			                                                   showAtTime, types, priority, call,
			                                                   string.IsNullOrEmpty(prefabPath) ? DEFAULT_PREFAB_PATH : prefabPath,
			                                                   contextPath, frameworkResponseData, unique);
			mItems.Add(item);
			log.Info("AddNotification ", id, " | ", message, " | ", messageTarget);

			DisplayAppropriateNotifications();
			return item;
		}

		private static StringBuilder StringBuilderFor(string noteType)
		{
			return new StringBuilder(string.IsNullOrEmpty(noteType) ? "notification" : noteType);
		}

		/// <summary>
		/// The first displayed item of this type (item ids begin with their type), or null.
		/// </summary>
		public HUDNotificationItem FindItemWithIdInDisplayList(string id)
		{
			foreach (HUDNotificationItem item in mDisplayed)
			{
				if (item.ID == id || item.NoteType == id)
				{
					return item;
				}
			}
			return null;
		}

		public bool IsCurrentDisplayFull()
		{
			return mDisplayed.Count >= MAX_DISPLAYED;
		}

		public void CloseItem(HUDNotificationItem item)
		{
			ForceCloseItem(item);
		}

		/// <summary>
		/// Takes the item off the list and the screen at once and tells its listeners.
		/// </summary>
		public void ForceCloseItem(HUDNotificationItem item)
		{
			if (item == null)
			{
				return;
			}

			RemoveItem(item);
			DisplayAppropriateNotifications();
		}

		public void RemoveAllNotificationsByType(string noteType)
		{
			foreach (HUDNotificationItem item in mItems.ToArray())
			{
				if (item.NoteType == noteType)
				{
					RemoveItem(item);
				}
			}
			DisplayAppropriateNotifications();
		}

		/// <summary>
		/// Items of a disabled type stay in the list but are not shown until the type is enabled.
		/// </summary>
		public void DisableNoticationType(string noteType)
		{
			mDisabledTypes.Add(noteType);
			DisplayAppropriateNotifications();
		}

		public void ReEnableNotificationType(string noteType)
		{
			mDisabledTypes.Remove(noteType);
			DisplayAppropriateNotifications();
		}

		private void RemoveItem(HUDNotificationItem item)
		{
			mItems.Remove(item);
			if (mDisplayed.Remove(item) && mController != null)
			{
				mController.DisposeItem(item.ID);
			}
			item.MarkClosed();
		}

		/// <summary>
		/// Brings the screen in line with the list: items no longer chosen go, the chosen ones are
		/// created or slid to their slot.
		/// </summary>
		public void DisplayAppropriateNotifications()
		{
			mDisplayed.Clear();
			if (mGameMode != RootView.ViewType.None)
			{
				string mode = mGameMode.ToString();
				List<HUDNotificationItem> candidates = new List<HUDNotificationItem>();
				foreach (HUDNotificationItem item in mItems)
				{
					if (item.ShowsIn(mode) && !mDisabledTypes.Contains(item.NoteType))
					{
						candidates.Add(item);
					}
				}

				// OrderBy is stable: items equal in importance and time keep the order they were added.
				List<HUDNotificationItem> sorted = candidates.OrderBy(item => item.Importance)
				                                             .ThenByDescending(item => item.TimeStamp).ToList();

				for (int i = 0; i < sorted.Count && i < MAX_DISPLAYED; i++)
				{
					mDisplayed.Add(sorted[i]);
				}
			}

			if (mController == null || !mHUDReady)
			{
				return;
			}

			mController.PurgeItemsNotIn(mDisplayed);
			for (int index = 0; index < mDisplayed.Count; index++)
			{
				if (mController.NotifItemExists(mDisplayed[index]))
				{
					mController.ShiftToIndex(mDisplayed[index], index);
				}
				else
				{
					mController.CreateNotificationAtIndex(mDisplayed[index], index);
				}
			}
		}

		public void DEBUGSnapshot(string reason)
		{
			log.Info("------ HUDNotificationManager: ", reason, " | mode: ", mGameMode, " | ready: ", mHUDReady);
			for (int i = 0; i < mItems.Count; i++)
			{
				log.Info("------ item ", i, " - id: ", mItems[i].ID, " importance: ", mItems[i].Importance,
				         " displayed: ", mDisplayed.Contains(mItems[i]));
			}
			if (mController != null)
			{
				mController.DEBUGSnapshot();
			}
		}

		public override void Dispose()
		{
			if (IsDisposed)
			{
				return;
			}

			foreach (HUDNotificationItem item in mItems.ToArray())
			{
				item.MarkClosed();
			}
			mItems.Clear();
			mDisplayed.Clear();
			mController = null;
			base.Dispose();
		}
	}
}
