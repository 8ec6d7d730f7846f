/*
 * Places a bar marker horizontally inside a container rect at the fraction segment value over
 * total max, both read through a combined bind string.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.MetaEscalationHUD.Components
{
	public class MetaEscalationBarSegment : ContextBindComponent
	{
		#region Serialized Fields
		[SerializeField]
		private UIRect m_Container = null;
		#endregion

		#region Serialized Properties
		[SerializeField]
		private string m_TotalRageMaxContextPath;

		[SerializeField]
		private string m_SegmentMaxContextPath;
		#endregion

		private string mGeneratedBindString = string.Empty;

		public void SetContainer(UIRect container)
		{
			m_Container = container;
			RefreshContext();
		}

		public override string GetBindString()
		{
			// Built once and cached as "[total][segment]"; later edits to the path fields are not
			// picked up.
			if(string.IsNullOrEmpty(mGeneratedBindString))
			{
				mGeneratedBindString = StringUtil.EmptyStringBuilder
					.Append('[').Append(m_TotalRageMaxContextPath)
					.Append("][").Append(m_SegmentMaxContextPath)
					.Append(']')
					.ToString();
			}

			return mGeneratedBindString;
		}

		protected override void UpdateValue(Context context)
		{
			if(m_Container != null)
			{
				Vector3[] containerCorners = m_Container.worldCorners;

				float left = containerCorners[0].x;
				float right = containerCorners[2].x;
				float cy = containerCorners[0].y + (containerCorners[2].y - containerCorners[0].y) * 0.5f;

				float max = context.GetValueOrElse(m_TotalRageMaxContextPath, 0.0f);
				float value = context.GetValueOrElse(m_SegmentMaxContextPath, 0.0f);

				// A zero max or value leaves the marker where it is, which also avoids dividing by
				// zero.
				if(max == 0.0f || value == 0.0f)
				{
					return;
				}

				// Example: left -1, right 1, max 100, value 25 gives t 0.25 and x -0.5; Mathf.Lerp
				// clamps t, so a value above max sits at the right edge.
				transform.position = new Vector3(Mathf.Lerp(left, right, value / max), cy, containerCorners[0].z);
			}
		}
	}
}
