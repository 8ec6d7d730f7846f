/*
 * Builds a table row with one prefab child per object id, binds each child to that object's
 * context path, and then lays out the whole table.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Components.GUI
{
    public class RowContextObjectsComponent : TaldevexTableComponent
    {
        [SerializeField]
        private GameObject m_ObjectPrefab;

		public virtual void Init(List<string> objIds)
		{
			foreach (string id in objIds)
			{
		        GameObject child = NGUITools.AddChild(this.gameObject, m_ObjectPrefab);
		        ContextPathComponent ctx = child.GetComponent<ContextPathComponent>();
				if (ctx != null)
				{
					// For id "sword" the path becomes "/objects.sword"; a child without a
					// ContextPathComponent is still added but stays unbound.
					ctx.Path = StringUtil.EmptyStringBuilder.Append("/objects.").Append(id).ToString();
				}
			}
			FullReposition();
		}
    }
}
