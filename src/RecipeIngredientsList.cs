/*
 * Keeps a pooled list of ingredient rows in step with its bound context. Each update first sends
 * every previous row back to the pool. It then takes one row for each entry counted in the bound
 * context, points it at parts.i and wires its click. Finally the attached table is repositioned.
 * Clicks reach the pool with this component's full context path plus the part path.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using UnityEngine;

public class RecipeIngredientsList : ContextBindComponent
{
	[SerializeField] private string 																m_BindString;
	[SerializeField] private GenericUIPoolComponent 												m_ItemPool;
	[SerializeField] private UIWidget																m_DepthProvider;
	
	private TaldevexTableComponent																		mTable;

	private List<GameObject> 																		mItems = new List<GameObject>();
	private GenericUIPoolComponent 																	mGenericPool;

	/// <summary>
	/// A pool assigned in the inspector takes priority; a value set from code is used only when
	/// none is assigned.
	/// </summary>
	public GenericUIPoolComponent 																	GenericPool 
	{ 
		get
		{
			if(m_ItemPool != null)
			{
				return m_ItemPool;
			}

			return mGenericPool;
		}

		set
		{
			mGenericPool = value;
		}
	}

	public override string 																			GetBindString()
	{
		return StringUtil.EmptyStringBuilder.Append('[').Append(m_BindString).Append(']').ToString();
	}

	protected override void																			OnTaldevexDestroy()
	{
		if(mItems != null)
		{
			for (int i = 0; i < mItems.Count; i++)
			{
				if(mItems[i] != null)
				{
					mItems[i].GetComponent<UIEventTrigger>().onClick.Clear();
				}
			}
		}

		base.OnTaldevexDestroy();
	}

	protected override void 																		UpdateValue(Context context)
	{
		if(GenericPool == null)
		{
			return;
		}

		// Runs before the lookup, so a missing bound context leaves the list empty.
		ReturnAllToPool();

		var recipeContext = context.Exists(m_BindString) as Context;

		if(recipeContext != null)
		{
			var count = recipeContext.GetValueOrElse("count", 0);

			for(var i = 0; i < count; i++)
			{
				var item = GenericPool.GetItem(transform, m_DepthProvider);
				mItems.Add(item);

				// The third row, for instance, gets the context path "parts.2".
				var path = "parts." + i;

				item.SetContext(path);

				var trigger = item.GetComponent<UIEventTrigger>();
				
				trigger.onClick.Clear();
				trigger.onClick.Add(new EventDelegate(() =>
				{
					// Presses on rows that are no longer active are ignored.
					if(item.activeSelf)
					{
						OnItemPressed(path);
					}
				}));
			}
		}

		if(mTable == null)
		{
			mTable = GetComponent<TaldevexTableComponent>();
		}
		
		if(mTable != null)
		{
			mTable.FullReposition();
		}
	}

	/// <summary>
	/// Clears each row's click handlers before returning it, so a reused row doesn't keep this
	/// list's closure.
	/// </summary>
	public void																						ReturnAllToPool()
	{
		for (int i = 0; i < mItems.Count; i++)
		{
			mItems[i].GetComponent<UIEventTrigger>().onClick.Clear();
			GenericPool.ReturnToPool(mItems[i]);
		}
		
		mItems.Clear();
	}

	private void 																					OnItemPressed(string path)
	{
		GenericPool.TriggerItemPressed(FullContextPath + "." + path);
	}
}
