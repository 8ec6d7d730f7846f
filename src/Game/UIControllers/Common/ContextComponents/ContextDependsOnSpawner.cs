/*
 * Spawns one row of UI per dependency ID that the bound context expression yields, stacked
 * downward under a target object. Each rebind destroys the rows it made before, resolves every ID
 * to a root-context path and looks up that object's "tag". The tag chooses the prefab, and a
 * PrerequisiteItem receives the path, or else the row is bound to it. Rows kept in
 * mGeneratedChildren are positioned by their index in that list.
 */
using Game.UIControllers.ShipFactory.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Attributes;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
	public class ContextDependsOnSpawner : ContextBindComponent
	{
		public string BindString
		{
			get
			{
				return this.m_BindString;
			}
			set
			{
				// Only a changed value forces a full rebind; setting the same string again does
				// nothing.
				if (this.m_BindString == value)
				{
					return;
				}
				this.m_BindString = value;
				this.ForceFullRebind();
			}
		}

		protected override void Awake()
		{
			// Every row is spaced by this height, taken from the regular prefab's UIWidget,
			// blueprint rows included; m_Prefab must be assigned and carry a UIWidget by the time
			// Awake runs.
			this.mItemHeight = this.m_Prefab.GetComponent<UIWidget>().height;
			base.Awake();
		}

		public override string GetBindString()
		{
			return this.BindString;
		}

		private void RemoveAllChildren()
		{
			foreach (GameObject go in this.mGeneratedChildren)
			{
				UnityEngine.Object.Destroy(go);
			}
			this.mGeneratedChildren.Clear();
		}

		protected override void UpdateValue(Context context)
		{
			// The old rows are cleared first, so the guards and early returns below leave the
			// target with no rows rather than stale ones.
			this.RemoveAllChildren();
			DebugUtils.Assert(this.m_Prefab != null, "Prefab is null");
			DebugUtils.Assert(this.m_BlueprintPrefab != null, "Blueprint prefab is null");
			DebugUtils.Assert(this.m_TargetPosition != null, "Target is null");
			DebugUtils.Assert(this.m_DepthProvider != null, "Depth provider is null");
			if (this.m_Prefab == null || this.m_BlueprintPrefab == null || this.m_TargetPosition == null || this.m_DepthProvider == null)
			{
				return;
			}
			string boundIds = context.Process(this.BindString);
			if (string.IsNullOrEmpty(boundIds))
			{
				return;
			}
			StringBuilder stringBuilder = StringUtil.EmptyStringBuilder;
			// Each character of m_SplitCharacter acts as a separator and empty pieces are dropped,
			// so "12,,15" gives two IDs, which become "/objects.12" and "/objects.15" with the
			// default prefix.
			string[] ids = boundIds.Split(this.m_SplitCharacter.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < ids.Length; i++)
			{
				string path = stringBuilder.Empty().Append(this.m_Prefix).Append(ids[i]).ToString();
				Context itemContext = Context.Root.Exists(path) as Context;
				string tag;
				if (itemContext != null && itemContext.TryGetValue("tag", out tag))
				{
					GameObject child;
					if (tag == "Blueprint")
					{
						child = NGUITools.AddChild(this.m_TargetPosition, this.m_BlueprintPrefab);
					}
					else
					{
						child = NGUITools.AddChild(this.m_TargetPosition, this.m_Prefab);
					}
					NGUITools.AdjustDepth(child, this.m_DepthProvider.depth);
					PrerequisiteItem component = child.GetComponent<PrerequisiteItem>();
					if (component != null)
					{
						string itemType = string.Empty;
						// Only "Tech" items get a type string; every other tag passes an empty
						// one.
						if (tag == "Tech")
						{
							itemType = "researchItem";
						}
						component.Init(path, itemType);
					}
					else
					{
						child.SetContext(path);
					}
					// The offset counts only rows actually created, so unresolved IDs leave no
					// gaps; with a height of 40 the third row sits at y = -80.
					child.transform.localPosition = new Vector3(0f, -this.mItemHeight * this.mGeneratedChildren.Count, 0f);
					this.mGeneratedChildren.Add(child);
				}
				else
				{
					ContextDependsOnSpawner.log.Error("Unable to find dependency: ", new object[]
					{
						path
					});
				}
			}
		}

		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ContextDependsOnSpawner));

		[SerializeField]
		private GameObject m_Prefab;

		[SerializeField]
		private GameObject m_BlueprintPrefab;

		[SerializeField]
		private GameObject m_TargetPosition;

		[SerializeField]
		private UIWidget m_DepthProvider;

		[SerializeField]
		private string m_BindString = string.Empty;

		[SerializeField]
		private string m_SplitCharacter = ",";

		[SerializeField]
		private string m_Prefix = "/objects.";

		private float mItemHeight;

		private List<GameObject> mGeneratedChildren = new List<GameObject>();
	}
}
