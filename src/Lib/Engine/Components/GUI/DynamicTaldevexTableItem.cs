/*
 * Base for pooled table rows. A table hands a row its data through SetData, which stores the data
 * and id and then runs the OnCreate hook. ReturnToPool runs OnReturn and then wipes the data, so
 * subclass hooks still see the data while they run. GetDataType reports "default" unless
 * overridden, and the multi-type table compares it with each data type to choose prefabs and reuse
 * pooled rows.
 */
namespace Lib.Engine.Components.GUI
{
	using Core.Components;
	using Core.Utils;
	using UnityEngine;

	public abstract class DynamicTaldevexTableItem : TaldevexBehaviour
	{
		[SerializeField]
		protected ContextPathComponent mPathComponent;

		public static string DEFAULT_TYPE = "default";

		/// <summary>
		/// -1 marks a row that holds no data.
		/// </summary>
		private int mId = -1;
		private object mData;
		protected DynamicTaldevexTableComponent mTable;
		protected bool mActive;

		public object Data
		{
			get { return mData; }
		}

		protected int Id
		{
			get { return mId; }
		}

		public DynamicTaldevexTableComponent Table
		{
			get { return mTable; }
			set
			{
				mTable = value;
			}
		}

		public ContextPathComponent PathComponent
		{
			get
			{
				// The component is looked up lazily on first access, so an unassigned serialized
				// field still resolves from the same GameObject.
				if (mPathComponent == null)
				{
					mPathComponent = GetComponent<ContextPathComponent>();
				}

				return mPathComponent;
			}
		}

		public void SetData(int id, object obj)
		{
			mData = obj;
			mId = id;

			OnCreate();
		}

		public void ReturnToPool()
		{
			OnReturn();

			mData = null;
			mId = -1;
		}

		public virtual void Select()
		{
		}

		public virtual void Deselect()
		{
		}

		protected virtual void OnCreate()
		{
			mActive = true;
		}

		protected virtual void OnReturn()
		{
			mActive = false;
		}

		public virtual string GetTypePath()
		{
			return string.Empty;
		}

		public virtual void FlagItem()
		{
		}

		public virtual string GetDataType()
		{
			return DEFAULT_TYPE;
		}

    }
}
