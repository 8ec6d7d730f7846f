using System;
using Lib.Core;
using Lib.Core.Process;

namespace Game.UIControllers
{
	/// <summary>
	/// One HUD notification as the manager keeps it: its texts, behaviour flags, the views it shows
	/// in, its importance (lower shows first) and the call run when the player clicks it. The
	/// on-screen NotificationItem reads it and reports clicks and time-outs back to it.
	/// </summary>
	public class HUDNotificationItem : SyviTia
	{
		private HUDNotificationManager mManager;
		private Call mOnClick;

		public event Action<HUDNotificationItem> OnClose;

		public HUDNotificationItem(HUDNotificationManager manager, string id, string noteType, string scriptId,
		                           string message, string messageTarget, bool autoDismiss, bool flipInX,
		                           bool swipeToDismiss, bool dismissAfterInteraction, float timeStamp,
		                           string uiLocations, int importance, Call onClick, string prefabPath,
		                           string contextPath, string frameworkResponseData, bool unique)
		{
			mManager = manager;
			ID = id;
			NoteType = noteType ?? string.Empty;
			ScriptID = string.IsNullOrEmpty(scriptId) ? NoteType : scriptId;
			Message = message ?? string.Empty;
			MessageTarget = messageTarget ?? string.Empty;
			AutoDismiss = autoDismiss;
			FlipInX = flipInX;
			SwipeToDismiss = swipeToDismiss;
			DismissAfterInteraction = dismissAfterInteraction;
			TimeStamp = timeStamp;
			UILocations = (uiLocations ?? string.Empty).Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < UILocations.Length; i++)
			{
				UILocations[i] = UILocations[i].Trim();
			}
			Importance = importance;
			mOnClick = onClick;
			PrefabPath = prefabPath;
			ContextPath = contextPath ?? string.Empty;
			FrameworkResponseData = frameworkResponseData ?? string.Empty;
			Unique = unique;
			DisplayDuration = HUDNotificationManager.DEFAULT_DISPLAY_DURATION;
		}

		public string ID { get; private set; }
		public string NoteType { get; private set; }
		public string ScriptID { get; private set; }
		public string Message { get; private set; }
		public string MessageTarget { get; private set; }
		public bool AutoDismiss { get; private set; }
		public bool FlipInX { get; private set; }
		public bool SwipeToDismiss { get; private set; }
		public bool DismissAfterInteraction { get; private set; }
		public float TimeStamp { get; private set; }
		public string[] UILocations { get; private set; }
		public int Importance { get; private set; }
		public string PrefabPath { get; private set; }
		public string ContextPath { get; private set; }
		public string FrameworkResponseData { get; private set; }

		/// <summary>
		/// A unique item replaces a live one of the same type and script id.
		/// </summary>
		public bool Unique { get; private set; }

		public float DisplayDuration { get; set; }
		public bool HasBeenRead { get; set; }
		public bool IsMinimised { get; set; }
		public bool IsClosed { get; private set; }

		public bool ShowsIn(string viewName)
		{
			return Array.IndexOf(UILocations, viewName) >= 0;
		}

		/// <summary>
		/// The player clicked the item: its call runs, and an item that goes away on interaction
		/// is closed.
		/// </summary>
		public void OnClickClose()
		{
			if (IsClosed)
			{
				return;
			}

			if (mOnClick != null)
			{
				mOnClick.Process();
			}

			if (DismissAfterInteraction && mManager != null)
			{
				mManager.CloseItem(this);
			}
		}

		/// <summary>
		/// The item timed out, or was swiped away, on screen.
		/// </summary>
		public void OnAutoClose()
		{
			if (IsClosed)
			{
				return;
			}

			if (mManager != null)
			{
				mManager.CloseItem(this);
			}
		}

		/// <summary>
		/// Called once by the manager when the item leaves its list.
		/// </summary>
		internal void MarkClosed()
		{
			if (IsClosed)
			{
				return;
			}

			IsClosed = true;
			if (OnClose != null)
			{
				OnClose(this);
			}
			OnClose = null;
			mOnClick = null;
			mManager = null;
		}
	}
}
