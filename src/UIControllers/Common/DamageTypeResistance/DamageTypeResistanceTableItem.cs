/*
 * Table item whose data is a damage type dataName string. On creation it scans the root
 * damageTypes map and stops at the first entry whose dataName matches. Both its own path component
 * and the required resistance component are then pointed at /damageTypes. followed by that entry's
 * key, before the base creation runs. With no match, both paths are left empty.
 */
using UnityEngine;

using Lib.Core;
using Lib.Core.Data;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Context = Lib.Engine.GameData.Context;
using ContextMap = Lib.Engine.GameData.ContextMap;

namespace UIControllers.Common.DamageTypeResistance
{
	[RequireComponent(typeof(ContextDamageTypeResistanceComponent))]
	internal class DamageTypeResistanceTableItem : DynamicTaldevexTableItem
	{
		protected override void OnCreate()
		{
			var dataName = (string)Data;
			var damageTypeContextPath = string.Empty;
			var damageTypeMap = Context.Root.Get("damageTypes") as ContextMap;
			
			foreach(var damageTypeKey in damageTypeMap.Keys)
			{
				var damageType = damageTypeMap.GetValueOrElse(damageTypeKey + ".dataName", string.Empty);
				
				if(dataName == damageType)
				{		
					damageTypeContextPath = "/damageTypes." + damageTypeKey;
					break;
				}
			}
			
			mPathComponent.Path = damageTypeContextPath;
			
			GetComponent<ContextDamageTypeResistanceComponent>().DamageTypeContextPath = damageTypeContextPath;
			
			base.OnCreate();
		}
	}
}
