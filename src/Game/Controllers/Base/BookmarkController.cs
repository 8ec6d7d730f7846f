/*
 * Holds a map bookmark's map id, position and client position as they arrive as properties, and
 * raises events so views can follow changes. When the "end" event arrives, it tells the parent
 * controller about the new bookmark.
 */
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core;
using Lib.Engine.ClientSettings;
using Game.Entity;
using System;
using UnityEngine;
using Game.Controllers;
using Lib.Engine;
namespace Game.Controllers.Base
{
	public class BookmarkController : BaseBookmarkController
	{
		private int mMapId = -1;
		private bool mHasBeenTriggered;
		private Vector2 mPos = Vector2.zero;
		private string mClientPos = string.Empty;

		public event Action<int> OnMapId;
		public event Action<Vector2> OnPosChanged;

		public int MapId
		{
			get
			{
				return mMapId;
			}
			protected set
			{
				// Raises OnMapId only when the id actually changes.
				if (mMapId != value)
				{
					mMapId = value;
					if (OnMapId != null)
					{
						OnMapId(mMapId);
					}
				}
			}
		}

		public Vector2 Pos
		{
			get
			{
				return mPos;
			}
			set
			{
				mPos = value;
			}
		}

		public string ClientPos
		{
			get
			{
				return mClientPos;
			}
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);
			switch (name)
			{
			case "meta":
				MapId = (int)value;
				break;
			// x and y arrive separately and each raises OnPosChanged, so listeners can see one
			// coordinate updated before the other.
			case "x":
				mPos.x = (int)value;
				if (OnPosChanged != null)
				{
					OnPosChanged(mPos);
				}
				break;
			case "y":
				mPos.y = (int)value;
				if (OnPosChanged != null)
				{
					OnPosChanged(mPos);
				}
				break;
			case "clientPos":
			{
				// Underscores become commas, so "10_20" is stored as "10,20".
				string clientPos = value.ToString().Replace("_", ",");
				CurrentContext["clientPos"] = clientPos;
				mClientPos = clientPos;
				break;
			}
			}
		}

		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
			case "end":
				// The new-bookmark event fires at most once per instance, and the event still goes
				// on to the base class.
				if (!mHasBeenTriggered)
				{
					Controller.TriggerNewBookmarkEvent(this);
					mHasBeenTriggered = true;
				}
				break;
			}
			return base.DispatchEvent(tokens);
		}
	}
}
