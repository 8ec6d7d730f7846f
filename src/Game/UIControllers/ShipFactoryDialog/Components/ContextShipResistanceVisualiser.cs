/*
 * Tints a widget when any value in a context map is above zero. GetBindString emits one token per
 * key of the map at the path component, so keys a and b under path P give "[/P.a],[/P.b],". A
 * change to any of those entries then calls UpdateValue, which sets m_TargetColor if any entry
 * exceeds 0.0 and m_DefaultColor otherwise.
 */
using System.Text;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ShipFactoryDialog.Components
{
	[AddComponentMenu("Context/Context Ship Resistance Visualiser")]
	[RequireComponent(typeof(UIWidget))]
	public class ContextShipResistanceVisualiser : Lib.Engine.Components.ContextBindComponent
	{ 
		[SerializeField]
		private Lib.Engine.Components.ContextPathComponent m_PathComponent;
		[SerializeField]
		private Color m_DefaultColor;
		[SerializeField]
		private Color m_TargetColor;

		private UIWidget mWidgit;

		public override string GetBindString()
		{
			StringBuilder curStrBuilder = StringUtil.EmptyStringBuilder;
			// If the path does not hold a ContextMap, the bind string is empty.
			ContextMap curMap = Context.Root.Exists (m_PathComponent.FullContextPath) as ContextMap;
			if (curMap != null)
			{
				foreach (string key in curMap.Keys)
				{
					curStrBuilder.Append("[/").Append(m_PathComponent.FullContextPath).Append(".").Append(key).Append("],");
				}
			}
			return curStrBuilder.ToString();
		}

		protected override void UpdateValue(Context context)
		{
			// The widget is looked up on the first update and cached after that.
			if (mWidgit == null)
			{
				mWidgit = GetComponent<UIWidget>();
				DebugUtils.Assert(mWidgit != null, "Unable to find UIWidget");
			}

			bool highlight = false;
			
			ContextMap curMap = Context.Root.Exists (m_PathComponent.FullContextPath) as ContextMap;
			if (curMap != null)
			{
				foreach (string key in curMap.Keys)
				{
					// A key missing a numeric value counts as 0.0, so it never triggers the
					// highlight.
					if (curMap.GetValueOrElse(key, 0.0f) > 0.0f)
					{
						highlight = true;
					}
				}
			}

			if (highlight)
			{
				mWidgit.color = m_TargetColor;
			}
			else
			{
				mWidgit.color = m_DefaultColor;
			}
		}
	}
}
