using System;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Entity
{
	/// <summary>
	/// How deep below the entity FindAllInArea searches: ships sit right under their layer, region
	/// objects may be nested in containers.
	/// </summary>
	public enum HitDetectionSetting
	{
		SHIPS = 3,
		REGION = 6,
	}

	/// <summary>
	/// A node of the entity tree that the EntityManager's root holds. Each entity has a position
	/// relative to its parent, an area around its hot spot, options, a depth, and optionally the
	/// path of the context it shows. The tree is hit tested from the front (the first child) to the
	/// back, and updated once a frame from the layers that Gfx holds.
	///
	/// @see Root, Layer, Visual
	/// </summary>
	public class Entity : Disposable, IEvent, IAudioPropertyProvider
	{
		[Flags]
		public enum Option
		{
			None = 0,
			/// <summary>Takes no input: hit tests and focus pass through it.</summary>
			NoEvents = 1,
			Selected = 2,
			Hidden = 4,
			ToolTip = 8,
		}

		protected Entity mParent;
		protected List<Entity> mChildren = new List<Entity>();
		protected Vector2 mPos;
		protected Rect mArea;
		protected Vector2 mHotSpot;
		protected float mDepth;
		protected Option mOptions;
		protected EntityParams mParams;
		protected string mContextStr;
		private Context mContext;

		/// <summary>
		/// The point of the last hit found by FindThisAt, relative to the entity's area.
		/// </summary>
		public Vector2 FindAtLocalPosition;

		public event OnEntityEventDelegate OnEntityEvent;
		public event System.Action OnSelect;
		public event System.Action OnDeselect;

		public string Id { get; set; }

		public Entity Parent
		{
			get { return mParent; }
		}

		public EntityParams Params
		{
			get { return mParams; }
		}

		public virtual EntityManager Owner
		{
			get { return mParent != null ? mParent.Owner : null; }
		}

		/// <summary>
		/// The position relative to the parent.
		/// </summary>
		public Vector2 Pos
		{
			get { return mPos; }
			set { mPos = value; }
		}

		public Vector2 AbsPos
		{
			get { return mParent != null ? mParent.AbsPos + mPos : mPos; }
		}

		/// <summary>
		/// Width and height are the entity's size; x and y hold the position it was last rendered at.
		/// </summary>
		public Rect Area
		{
			get { return mArea; }
			set { mArea = value; }
		}

		/// <summary>
		/// The area in absolute coordinates, placed so that the hot spot lies on AbsPos.
		/// </summary>
		public Rect AbsArea
		{
			get
			{
				Vector2 abs = AbsPos;
				return new Rect(abs.x - mHotSpot.x, abs.y - mHotSpot.y, mArea.width, mArea.height);
			}
		}

		public Vector2 HotSpot
		{
			get { return mHotSpot; }
			set { mHotSpot = value; }
		}

		public virtual float Depth
		{
			get { return mDepth; }
			set { mDepth = value; }
		}

		/// <summary>
		/// The absolute path of the context this entity shows.
		/// </summary>
		public string ContextStr
		{
			get { return mContextStr; }
			set
			{
				mContextStr = value;
				mContext = null;
			}
		}

		public string FullContextStr
		{
			get { return mContextStr; }
		}

		/// <summary>
		/// The context at ContextStr, created when missing; null while there is no path.
		/// </summary>
		public Context CurrentContext
		{
			get
			{
				if (mContext == null && !string.IsNullOrEmpty(mContextStr))
				{
					mContext = Context.Root.Get(mContextStr);
				}
				return mContext;
			}
		}

		public bool IsSelected
		{
			get { return (mOptions & Option.Selected) != 0; }
		}

		public bool HasEvents
		{
			get { return (mOptions & Option.NoEvents) == 0; }
		}

		public bool IsHidden
		{
			get { return (mOptions & Option.Hidden) != 0; }
		}

		public bool IsToolTip
		{
			get { return (mOptions & Option.ToolTip) != 0; }
		}

		public void SetOption(Option option)
		{
			mOptions |= option;
		}

		public void ClearOption(Option option)
		{
			mOptions &= ~option;
		}

		/// <summary>
		/// Takes the params the entity is built from; an entity made blank gets null.
		/// </summary>
		public virtual void Construct(EntityParams p)
		{
			mParams = p;
		}

		/// <summary>
		/// Called once the entity is set up and in the tree.
		/// </summary>
		public virtual void Init()
		{
		}

		public override void Dispose()
		{
			if (IsDisposed)
			{
				return;
			}
			RemoveAllChildren();
			Unlink();
			OnEntityEvent = null;
			OnSelect = null;
			OnDeselect = null;
			mContext = null;
			base.Dispose();
		}

		#region Tree

		public void AddChild(Entity child)
		{
			AddChildAt(child, mChildren.Count);
		}

		public void AddChildAt(Entity child, int index)
		{
			child.Unlink();
			child.mParent = this;
			mChildren.Insert(Mathf.Clamp(index, 0, mChildren.Count), child);
		}

		/// <summary>
		/// Inserts the child after every child that does not sort after it, so equal children keep
		/// the order they were added in.
		/// </summary>
		public void InsertChild(Entity child, Comparison<Entity> comparison)
		{
			child.Unlink();
			int index = 0;
			while (index < mChildren.Count && comparison(mChildren[index], child) <= 0)
			{
				++index;
			}
			AddChildAt(child, index);
		}

		/// <summary>
		/// Moves the child to the place the comparison gives it now.
		/// </summary>
		public void ReInsertChild(Entity child, Comparison<Entity> comparison)
		{
			InsertChild(child, comparison);
		}

		/// <summary>
		/// Takes the child out of the tree without disposing it.
		/// </summary>
		public void RemoveChild(Entity child)
		{
			if (child != null && child.mParent == this)
			{
				mChildren.Remove(child);
				child.mParent = null;
			}
		}

		/// <summary>
		/// Disposes every child.
		/// </summary>
		public void RemoveAllChildren()
		{
			while (mChildren.Count > 0)
			{
				Entity child = mChildren[mChildren.Count - 1];
				RemoveChild(child);
				child.Dispose();
			}
		}

		public void Unlink()
		{
			if (mParent != null)
			{
				mParent.RemoveChild(this);
			}
		}

		/// <summary>
		/// Finds the entity with this id among the descendants, depth first.
		/// </summary>
		public Entity FindChild(string id)
		{
			for (int i = 0; i < mChildren.Count; ++i)
			{
				if (mChildren[i].Id == id)
				{
					return mChildren[i];
				}
				Entity found = mChildren[i].FindChild(id);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// This entity first, then each parent up to the root.
		/// </summary>
		public List<Entity> GetSelfAndParents()
		{
			List<Entity> list = new List<Entity>();
			for (Entity e = this; e != null; e = e.mParent)
			{
				list.Add(e);
			}
			return list;
		}

		/// <summary>
		/// The nearest layer at or above this entity.
		/// </summary>
		public Layer GetLayer()
		{
			for (Entity e = this; e != null; e = e.mParent)
			{
				Layer layer = e as Layer;
				if (layer != null)
				{
					return layer;
				}
			}
			return null;
		}

		#endregion

		#region Hit testing

		/// <summary>
		/// The front-most entity at the point: children are tested from the first (the front-most,
		/// where a script's input lock is put) to the last, then this entity itself. Hidden entities
		/// and those without events are passed over.
		/// </summary>
		public virtual Entity FindAt(float x, float y)
		{
			if (IsHidden)
			{
				return null;
			}
			for (int i = 0; i < mChildren.Count; ++i)
			{
				Entity found = mChildren[i].FindAt(x, y);
				if (found != null)
				{
					return found;
				}
			}
			return HasEvents ? FindThisAt(new Vector2(x, y)) : null;
		}

		/// <summary>
		/// This entity when the point lies in its absolute area.
		/// </summary>
		public virtual Entity FindThisAt(Vector2 pos)
		{
			Rect area = AbsArea;
			if (area.width > 0f && area.height > 0f && area.Contains(pos))
			{
				FindAtLocalPosition.Set(pos.x - area.x, pos.y - area.y);
				return this;
			}
			return null;
		}

		/// <summary>
		/// Every descendant of the type, down to maxDepth levels, whose absolute position lies within
		/// the radius of the point.
		/// </summary>
		public List<Entity> FindAllInArea(Vector2 pos, float radius, Type type, int maxDepth)
		{
			List<Entity> found = new List<Entity>();
			FindAllInArea(pos, radius * radius, type, maxDepth, found);
			return found;
		}

		private void FindAllInArea(Vector2 pos, float radiusSqr, Type type, int depth, List<Entity> found)
		{
			if (depth <= 0)
			{
				return;
			}
			for (int i = 0; i < mChildren.Count; ++i)
			{
				Entity child = mChildren[i];
				if (child.IsHidden)
				{
					continue;
				}
				if (child.HasEvents && type.IsInstanceOfType(child) && (child.AbsPos - pos).sqrMagnitude <= radiusSqr)
				{
					found.Add(child);
				}
				child.FindAllInArea(pos, radiusSqr, type, depth - 1, found);
			}
		}

		#endregion

		#region Update

		/// <summary>
		/// Called each frame with the parent's absolute position; passes this entity's absolute
		/// position on to the children.
		/// </summary>
		public virtual void GfxUpdate(float posX, float posY)
		{
			float absX = posX + mPos.x;
			float absY = posY + mPos.y;
			for (int i = 0; i < mChildren.Count; ++i)
			{
				mChildren[i].GfxUpdate(absX, absY);
			}
		}

		/// <summary>
		/// Refreshes what the entity shows from its context; the children follow.
		/// </summary>
		public virtual void UpdateBindsAndDisplay()
		{
			mContext = null;
			for (int i = 0; i < mChildren.Count; ++i)
			{
				mChildren[i].UpdateBindsAndDisplay();
			}
		}

		#endregion

		#region Selection and events

		public virtual void Select()
		{
			SetOption(Option.Selected);
			if (OnSelect != null)
			{
				OnSelect();
			}
		}

		public virtual void Deselect()
		{
			ClearOption(Option.Selected);
			if (OnDeselect != null)
			{
				OnDeselect();
			}
		}

		public void SendEntityEvent(string msg, object data)
		{
			if (OnEntityEvent != null)
			{
				OnEntityEvent(msg, data);
			}
		}

		public virtual bool HasAudioProperty(string key, string value)
		{
			string current;
			return CurrentContext != null && CurrentContext.TryGetValue(key, out current) && current == value;
		}

		#endregion

		#region IEvent

		/// <summary>
		/// Passed down the tree; true when any entity handled it.
		/// </summary>
		public virtual bool OnResize()
		{
			bool handled = false;
			for (int i = 0; i < mChildren.Count; ++i)
			{
				handled |= mChildren[i].OnResize();
			}
			return handled;
		}

		public virtual bool OnDelay()
		{
			return false;
		}

		public virtual bool OnEnter()
		{
			return false;
		}

		public virtual bool OnLeave()
		{
			return false;
		}

		public virtual void OnLockedUpdate()
		{
		}

		/// <summary>
		/// True when the entity consumed the action; the base takes none.
		/// </summary>
		public virtual bool OnInputChanged(int action)
		{
			return false;
		}

		public virtual bool OnLockRemoved()
		{
			return true;
		}

		public virtual void OnDown()
		{
		}

		public virtual void OnMove()
		{
		}

		public virtual void OnUp()
		{
		}

		public virtual void OnNGUIPress(Collider collider)
		{
		}

		public virtual void OnNGUIEnd()
		{
		}

		public virtual bool OnKeyDown(KeyboardEvent k)
		{
			return false;
		}

		public virtual bool OnKeyUp(KeyboardEvent k)
		{
			return false;
		}

		#endregion
	}
}
