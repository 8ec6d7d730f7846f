/*
 * Positions and owns the on-screen HUD notification widgets for a HUDNotificationManager, which
 * must be assigned through Manager before Visible or OnShow is used. The manager asks for a
 * notification at a slot index. CreateNotificationAtIndex records that slot and starts an
 * asynchronous prefab load, and OnNotificationLoaded then instantiates the prefab, places it at
 * the slot's height and adds it to mItems. IndexToPos maps slot indices to vertical positions, and
 * ShiftToIndex slides a live widget or retargets one still loading. PurgeItemsNotIn and
 * DisposeItem remove widgets the manager no longer tracks.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Utils;
using Game.Data;
using Game.UIControllers.PlayerFeed;
using UnityEngine;
using com.belvora.net.proto;

namespace Game.UIControllers {
	public class NotificationDisplayController : DialogController {
		/// <summary>
		/// Layout constants used by IndexToPos: a top offset per device type, a buffer, and a row
		/// height to which 8 units of spacing are added per slot.
		/// </summary>
		const int POS_VERTICAL_BUFFER = 8;
		const int POS_INDENT = 0;
		const int POS_HEIGHT = 50;
		const float OFFSET = 130f;
		const float OFFSET_TABLET = 100f;

		[SerializeField]
		UIWidget m_DepthProvider;

		HUDNotificationManager mHUDNotificationManager;

		bool mVisible = false;
		static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(HUDNotificationManager));

		/// <summary>
		/// mItems holds loaded widgets, mPendingIds holds IDs whose prefab load is in flight, and
		/// mPendingSlots maps an ID to the slot it should take once loaded.
		/// </summary>
		List<NotificationItem> mItems = new List<NotificationItem>();
		List<string> mPendingIds = new List<string>();
		Dictionary<string, int> mPendingSlots = new Dictionary<string, int>();

		public void Init() {
		}

		public HUDNotificationManager Manager {
			set { 
				mHUDNotificationManager = value;
			}
		}

		public void DisposeItem(string id) {
			bool idFound = false;

			// Walks backwards so RemoveAt does not shift entries not yet visited; null entries met
			// on the way are pruned, and the walk stops after the first match.
			for (int itemIndex=mItems.Count-1; !idFound && itemIndex >= 0; itemIndex-- ) {
				NotificationItem item = mItems[itemIndex];
				if (item == null) {
					mItems.RemoveAt(itemIndex);
					continue;
				}

				if (item.Item.ID == id) {
					log.Info ("Disposing notication. ID: ", id, ", NoteType: ", item.Item.NoteType,
					                      ", Message: ", item.Item.Message, ", MessageTarget: ", item.Item.MessageTarget);
					idFound = true;

					mItems.RemoveAt(itemIndex);

					if (item != null && item.gameObject != null) {
						UnityEngine.Object.Destroy(item.gameObject);
					}
				}
			}
		}

		public bool Visible {
			get { return mVisible; }
			set {
				mVisible = value;
				mHUDNotificationManager.HUDReady = mVisible;
			}
		}

		public int GetIndexOfNotification(HUDNotificationItem item) {
			for (int index = 0; index < mItems.Count; index ++) {
				if (mItems[index].Item == item) {
					// A sliding item reports the slot it is moving to, not the one it is leaving;
					// -1 below means the item is unknown.
					if (mItems[index].TargetIndex >= 0){
						return mItems[index].TargetIndex;
					}
					else {
						return mItems[index].CurrentIndex;
					}
				}
			}
			
			return -1;
		}

		public bool NotifItemExists(HUDNotificationItem item) {
			for (int index=0; index < mItems.Count; ++index)  {
				if (mItems[index].Item == item) {
					return true;
				}
			}
			return false;
		}
		public void ShiftToIndex(HUDNotificationItem item, int index) {

			for (int i = 0; i < mItems.Count; i++) {
				if (mItems[i].Item == item) {
					mItems[i].SlideToIndex(index, IndexToPos(index));
					return;
				}
			}

			log.Warn("ITEM NOT FOUND");

			// An item still loading has no widget yet, so its pending slot is overwritten and
			// OnNotificationLoaded will place it there instead.
			for (int i = 0; i < mPendingIds.Count; i++) {
				if (mPendingIds[i] == item.ID) {
					mPendingSlots[item.ID] = index;
					return;
				}
			}
		}

		public void PurgeItemsNotIn(List<HUDNotificationItem> currentItems) {
			List<NotificationItem> itemsToDelete = new List<NotificationItem>();

			for (int itemsIndex = 0; itemsIndex < mItems.Count; itemsIndex++) {
				if (!currentItems.Contains(mItems[itemsIndex].Item)) {
					itemsToDelete.Add(mItems[itemsIndex]);
				}
			}

			for (int itemsToDeleteIndex = itemsToDelete.Count - 1; itemsToDeleteIndex >= 0;itemsToDeleteIndex --) {
				NotificationItem item = itemsToDelete[itemsToDeleteIndex];
				if (item != null) {
					mItems.Remove(item);
					NGUITools.Destroy(item.gameObject);
					NGUITools.Destroy(item);
				}
			}

			itemsToDelete.Clear();
			itemsToDelete = null;

			// Clearing the pending tables also cancels loads in flight, because
			// OnNotificationLoaded discards any result whose ID has no slot.
			if (mPendingIds.Count > 0) {
				mPendingSlots.Clear();
				mPendingIds.Clear();
			
			}
		}

		public void CreateNotificationAtIndex(HUDNotificationItem item, int index) {

			// The latest requested slot wins; an ID that is already loading keeps its single load
			// and only gets the new slot.
			if (mPendingSlots.ContainsKey(item.ID)) {
				mPendingSlots.Remove(item.ID);
			}

			mPendingSlots.Add(item.ID, index);

			if (mPendingIds.Contains(item.ID)) {
				return;
			}

			Singleton<DataManager>.Inst.Load<HUDNotificationItem>(item.PrefabPath, OnNotificationLoaded, item);
			mPendingIds.Add(item.ID);

			mHUDNotificationManager.DEBUGSnapshot("Create notification: " + item.ID + " at index " + index);

		}

		void OnNotificationLoaded(System.Object obj, HUDNotificationItem item) {
			// A load whose slot was cleared in the meantime, for example by PurgeItemsNotIn, is
			// dropped without creating a widget.
			if (!mPendingSlots.ContainsKey(item.ID)) {
				obj = null;
				return;
			}

			if (obj is GameObject) {
				int index = mPendingSlots[item.ID];

				GameObject prefab = obj as GameObject;
				GameObject go = NGUITools.AddChild(gameObject, prefab);
				NGUITools.AdjustDepth(go, m_DepthProvider.depth);
				NotificationItem itemGO = go.GetComponent<NotificationItem>();

				itemGO.Init(item, item.DisplayDuration, index);

				Vector3 itemLocalPos = new Vector3(itemGO.XPos(), IndexToPos(index), 0);
				itemGO.transform.localPosition = itemLocalPos;
				mItems.Add(itemGO);
			}

			// The pending entries are removed whether or not the loaded object was a GameObject.
			mPendingIds.Remove(item.ID);
			mPendingSlots.Remove(item.ID);
			mHUDNotificationManager.DEBUGSnapshot("Notification loaded: " + item.ID);
		}

		float IndexToPos(int index) {
			var offset = Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == DeviceTypes.tablet ? OFFSET_TABLET : OFFSET;
			// On a non-tablet device slot 2 gives -(130 + 8 + 58 * 2) = -254; on a tablet slot 0
			// gives -108. Higher slots sit lower.
			return -1 * (offset + POS_VERTICAL_BUFFER + (POS_HEIGHT + 8) * index);
		}

		protected override void OnShow() {

			// Restarting each item's activation timer gives auto-dismissing notifications their
			// full time again whenever the display is shown.
			for (int i = 0; i < mItems.Count; i++) {
				mItems[i].ResetActivationTime();
			}

			mHUDNotificationManager.DisplayAppropriateNotifications();

			base.OnShow();
		}

		public void DEBUGSnapshot() {
			log.Info ("------ mController->mPendingIds");
			log.Info ("------");
			for (int i = 0; i < mPendingIds.Count; i++) {
				int index = -1;
				mPendingSlots.TryGetValue(mPendingIds[i], out index);
				log.Info("------ index: ", i, " - id: ", mPendingIds[i], " target id: ", index);
			
			}
			log.Info ("------");
			log.Info ("------ mController-> mItems");
			log.Info ("------");
			for (var m = 0; m < mItems.Count; m++) {
				log.Info("------ index: ", m, " - id: ", mItems[m].ToDEBUGString());
			}
			log.Info ("------");
		}
	}
}
