/*
 * Shows a list of strings as a column of reusable line prefabs with alternating backgrounds.
 * DisplayList puts the first string in an optional header label and lays the rest out as
 * PreProcessedStringLine rows. It creates rows only when the pool is too short, hides any left
 * over, and shows an or-separator when there is more than one string.
 */
using Lib.Core.Components;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Common
{
    public sealed class PreProcessedStringLine : TaldevexBehaviour
    {
        [SerializeField]
        private UILabel m_Label;

        [SerializeField]
        private GameObject m_NormalEnable;

        [SerializeField]
        private GameObject m_AltEnable;

        public void SetText(string text)
        {
            if (m_Label != null)
            {
                m_Label.text = text;
            }
        }

        public void SetIndex(int idx)
        {
            // Even rows show the alternate object and odd rows the normal one, so index 0 gets
            // alt, 1 normal and 2 alt.
            bool isEven = (idx % 2) == 0;
            if (m_NormalEnable != null)
            {
                m_NormalEnable.SetActive(!isEven);
            }
            if (m_AltEnable != null)
            {
                m_AltEnable.SetActive(isEven);
            }
        }
    }

    public sealed class PreProcessedStringList : TaldevexBehaviour
    {
        [SerializeField]
        private GameObject m_Prefab;

        [SerializeField]
        private UIWidget m_DepthProvider;

        [SerializeField]
        private GameObject m_Container;

        [SerializeField]
        private UILabel m_OptionalFirstLine;

        [SerializeField]
        private GameObject m_OrLineContainer;
        
        private List<PreProcessedStringLine> mExistingList = new List<PreProcessedStringLine>();

        public void DisplayList(IEnumerable<string> list)
        {
            int depth = m_DepthProvider.depth;
            int height = m_Prefab.GetComponent<UIWidget>().height;
            // Rows stack downward by the prefab widget's height, so with a height of 30, row 2
            // sits at y -60; a reused row keeps the position it was given when created at the same
            // index.
            Vector3 offset = new Vector3(0, -height, 0);

            int i = 0;
            int lineIdx = 0;
            foreach (var str in list)
            {
                // When a header label is set, the first string goes there and does not use a row.
                if (i == 0 && m_OptionalFirstLine != null)
                {
                    m_OptionalFirstLine.text = str;
                }
                else
                {
                    if (mExistingList.Count > lineIdx)
                    {
                        mExistingList[lineIdx].SetText(str);
                        mExistingList[lineIdx].SetIndex(lineIdx);
                    }
                    else
                    {
                        GameObject obj = NGUITools.AddChild(m_Container, m_Prefab);
                        var entry = obj.GetComponent<PreProcessedStringLine>();
                        obj.transform.localPosition = offset * lineIdx;
                        entry.SetText(str);
                        entry.SetIndex(lineIdx);
                        NGUITools.AdjustDepth(obj, depth);
                        mExistingList.Add(entry);
                    }
                    mExistingList[lineIdx].gameObject.SetActive(true);
                    ++lineIdx;
                }
                ++i;
            }

            if (m_OrLineContainer != null)
            {
                // i counts every string, header included, so two strings show the separator and
                // one string does not.
                m_OrLineContainer.SetActive(i > 1);
            }

            // Pooled rows past the last used index are hidden rather than destroyed, so the next
            // call can reuse them.
            for (; lineIdx< mExistingList.Count; ++lineIdx)
            {
                mExistingList[lineIdx].gameObject.SetActive(false);
            }
        }
    }
}
