using System.Collections.Generic;
using Lib.Core.Components;
using UnityEngine;

namespace Lib.Engine.Components
{
	/// <summary>
	/// Sizes a set of labels together: once the labels are added, InitLabels gives each the width
	/// of the widest, so the rows built from them line up. The labels then keep that width and
	/// grow in height only.
	/// </summary>
	public class ResizeLabelsComponent : TaldevexBehaviour
	{
		private readonly List<UILabel> mLabels = new List<UILabel>();

		public void AddLabel(UILabel label)
		{
			if (label != null && !mLabels.Contains(label))
			{
				mLabels.Add(label);
			}
		}

		public void ClearLabelList()
		{
			mLabels.Clear();
		}

		public void InitLabels()
		{
			mLabels.RemoveAll(label => label == null);
			int width = 0;
			for (int i = 0; i < mLabels.Count; ++i)
			{
				mLabels[i].ProcessText();
				width = Mathf.Max(width, mLabels[i].width);
			}
			for (int i = 0; i < mLabels.Count; ++i)
			{
				mLabels[i].overflowMethod = UILabel.Overflow.ResizeHeight;
				mLabels[i].width = width;
			}
		}

		protected override void OnTaldevexDestroy()
		{
			mLabels.Clear();
			base.OnTaldevexDestroy();
		}
	}
}
