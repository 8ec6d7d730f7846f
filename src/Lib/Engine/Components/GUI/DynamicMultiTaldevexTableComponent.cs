using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Components.GUI
{
	/// <summary>
	/// Table that picks a row prefab from the data type of each index and keeps pooled rows for
	/// reuse.
	/// </summary>
	public class DynamicMultiTaldevexTableComponent : DynamicTaldevexTableComponent
	{
		[SerializeField] List<GameObject> m_TableItemTypePrefab;
		
		private List<DynamicTaldevexTableItem> mPoolStack = new List<DynamicTaldevexTableItem>();

		private GameObject GetVisualGameObject(string type)
		{
			if (m_TableItemTypePrefab != null &&
				m_TableItemTypePrefab.Count > 0)
			{
				foreach(var tableItemPrefab in m_TableItemTypePrefab)
				{
					var tableItem = tableItemPrefab.GetComponent<DynamicTaldevexTableItem>();
					
					// The assert fires before the null dereference on the next line, so a prefab
					// without a row component fails there.
					DebugUtils.Assert(tableItem != null, "DynamicMiltTaldevexTables Table Item Type Prefab must be populated by DynamicTaldevexTableItems");
					
					if(tableItem.GetDataType() == type)
					{
						return tableItemPrefab;
					}
				}
			}
			
			// Falls back to the default prefab when no typed prefab matches.
			return m_TableItemPrefab;
		}

		/// <summary>
		/// Takes the first pooled row that matches the type or has the default type. A default row
		/// is only reused for typed data when no typed prefab exists for that type.
		/// </summary>
		private DynamicTaldevexTableItem FindTableItemInPoolStack(string type)
		{
			DynamicTaldevexTableItem tableItem = null;
			bool usesDefaultPrefab = GetVisualGameObject(type) == m_TableItemPrefab;
			// Find tableItem in our pool to return
			for (var i = 0; i < mPoolStack.Count; i++)
			{
				// The list is left as soon as a row is removed, so the shifted indices are never
				// read.
				if (mPoolStack[i].GetDataType() == type ||
				    (usesDefaultPrefab && mPoolStack[i].GetDataType() == DynamicTaldevexTableItem.DEFAULT_TYPE))
				{
					tableItem = mPoolStack[i];
					mPoolStack.RemoveAt(i);
					break;
				}
			}
			
			return tableItem;
		}

		protected override DynamicTaldevexTableItem CreateVisualItemFromPool(int pos)
		{
			// Check the pool for an object with the proper data type
			string type = Data.GetType(pos);

			// Reused rows keep the size, depth and parent from when they were made, and the layout
			// below is not applied again.
			if (mPoolStack.Count > 0)
			{
				DynamicTaldevexTableItem tableItem = FindTableItemInPoolStack(type);

				if (tableItem != null)
				{
					return tableItem;
				}
			}

			GameObject visualObject = GetVisualGameObject(type);
			
			GameObject obj = NGUITools.AddChild(gameObject, visualObject);
			DynamicTaldevexTableItem tableItemComponent = obj.GetComponent<DynamicTaldevexTableItem>();
			tableItemComponent.Table = this;

			// This assert comes after Table has already been set on the component, so a missing
			// component throws before the assert can report it.
			DebugUtils.Assert(tableItemComponent != null, "DynamicMultiTaldevexTables must be populated by DynamicTaldevexTableItems");

			// Updates mItemDimensions so the new widget can be stretched across the cross axis of
			// the table.
			GetItemDimensions(false);
			
			UIWidget widget = obj.GetComponent<UIWidget>();
			if (widget != null)
			{
				if (m_Direction == TaldevexTableComponent.Direction.Vertical)
				{
					widget.width = (int)mItemDimensions.x;
				}
				else if (m_Direction == TaldevexTableComponent.Direction.Horizontal)
				{
					widget.height = (int)mItemDimensions.y;
				}
				
				// Places the row above the background hit widget so that the row, not the
				// background, receives touches.
				NGUITools.AdjustDepth(widget.gameObject, mBackgroundHitWidget.depth + 1);
			}
			
            obj.SetActive(false);
			
			return tableItemComponent;
		}
		
		protected override void ReturnVisualToPool(DynamicTaldevexTableItem obj)
		{
			// The row is hidden and reset before it joins the pool, so a pooled row never shows
			// stale data.
			obj.gameObject.SetActive(false);
			
			obj.ReturnToPool();
			
			mPoolStack.Add(obj);
		}
	}
}
