/*
 * Binds to a context whose keys are damage type names with numeric values, and rebuilds a dynamic
 * table from them on each update. Only types whose damageTypeVersion is between 0 and the enabled
 * damage_type_version are listed, sorted by value in descending order and then by sortOrder.
 */
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Context = Lib.Engine.GameData.Context;

using Game.Entity;
using Lib.Engine.Components;

namespace UIControllers.Common.DamageTypeResistance
{
	internal class DynamicDamageTypeResistanceDisplayController : ContextBindComponent
	{	
		#region Serialized Fields
		[SerializeField]
		private DynamicTaldevexTableComponent m_DynamicTaldevexTable;
		#endregion
		
		#region Properties
		public DynamicTaldevexTableComponent DynamicTaldevexTable
		{
			get
			{
				return m_DynamicTaldevexTable;
			}
		}
		#endregion
	
		#region Members
		private string mBindString;
		#endregion

		#region ContextBindComponent Overrides
		/// <summary>
		/// Builds one bracketed token per key of the bound context; for example, keys kinetic and
		/// thermal give [kinetic][thermal]. The result is cached once it is non-empty, so keys
		/// added later are not included. While the context is missing, the empty result is rebuilt
		/// on each call.
		/// </summary>
		public override string GetBindString()
		{
			if (string.IsNullOrEmpty(mBindString))
			{
				var barBindPathBuilder = StringUtil.EmptyStringBuilder;
				var context = Context.Root.Exists(FullContextPath) as Context;

				if(context != null)
				{
					// Grab the existing bind strings, we want to know when these elements update
					foreach(var key in context.Keys)
					{
						barBindPathBuilder.Append('[').Append(key).Append(']');
					}
				}
				
				mBindString = barBindPathBuilder.ToString();
			}
			
			return mBindString;
		}
		
		protected override void UpdateValue(Context context)
		{
			if(m_DynamicTaldevexTable != null)
			{
				// Populate
				var dataNameList = new List<string>();
				foreach(var dataName in context.Keys)
				{
					// Only show damage types whose version is enabled
					int version = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("/damageTypes.").Append(dataName).Append(".damageTypeVersion").ToString(), -1);
					// A missing version reads as -1, so that type is excluded.
					if(version >= 0 && version <= RootView.Inst.GameFeatures.GetVersion("damage_type_version"))
					{
						dataNameList.Add(dataName);
					}
				}

				// Sort by value
				dataNameList.Sort((string a, string b) => {
					var aValue = context.GetValueOrElse(a, 0.0f);
					var bValue = context.GetValueOrElse(b, 0.0f);
					
					if(aValue == bValue)
					{
						int aSortOrder = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("/damageTypes.").Append(a).Append(".sortOrder").ToString(), -1);
						int bSortOrder = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("/damageTypes.").Append(b).Append(".sortOrder").ToString(), -1);
						return aSortOrder.CompareTo(bSortOrder);
					}
					
					return bValue.CompareTo(aValue);
				});
				
				// Table
				m_DynamicTaldevexTable.Clear(true);
				m_DynamicTaldevexTable.AddItems(dataNameList);
				m_DynamicTaldevexTable.OnDataUpdated();
			}
		}
		#endregion
	}
}
