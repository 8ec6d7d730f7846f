// Used to change the colour of a UIWidget based on the current value of a 
// UISlider component. 
using System;
using UnityEngine;

namespace Game.UIControllers.Common
{
    public class ColorFromSliderComponent : Lib.Core.Components.TaldevexBehaviour
    {
        /// <summary>
        /// One stop on the colour ramp: the slider value at which m_Colour applies. Keys are
        /// ordered and compared only by m_Value.
        /// </summary>
        [System.Serializable]
        private struct ColorKey
        {
            public float m_Value;
            public Color m_Colour;
        }

        [SerializeField]
        private UIWidget m_TargetWidget;

        [SerializeField]
        private UISlider m_Slider;

        [SerializeField]
        private ColorKey[] m_Keyframes;

        /// <summary>
        /// When true, the colour is blended between the two surrounding keys; when false, the lower
        /// key's colour holds until the next key is reached.
        /// </summary>
        [SerializeField]
        private bool m_TweenColours = true;

        /// <summary>
        /// Subscribes to the slider first, then sorts the keys so the lookup can scan them in
        /// ascending order, then applies a colour once so the widget matches the slider's starting
        /// value.
        /// </summary>
        private void Awake()
        {
            if (m_Slider != null)
            {
                m_Slider.onChange.Add(new EventDelegate(OnSliderValueChanged));
            }
            SortColourArray();
            OnSliderValueChanged();
        }

        [ContextMenu("Sort Array")]
        private void SortColourArray()
        {
            Array.Sort(m_Keyframes, delegate(ColorKey a, ColorKey b) { return a.m_Value.CompareTo(b.m_Value); });
        }

        [ContextMenu("Force Update")]
        private void OnSliderValueChanged()
        {
            if (m_Slider != null && m_TargetWidget != null && m_Keyframes.Length > 0)
            {
                float value = m_Slider.value;
                if (value < m_Keyframes[0].m_Value)
                {
                    m_TargetWidget.color = m_Keyframes[0].m_Colour;
                    return;
                }

                // Finds the first key above the slider value. The earlier checks leave key i-1 at
                // or below it, so the span is positive and t lies in [0,1). For example, keys red
                // at 0 and green at 1 with a value of 0.25 give t = 0.25, a quarter of the way
                // from red to green.
                for (int i = 1; i < m_Keyframes.Length; ++i)
                {
                    if (value < m_Keyframes[i].m_Value)
                    {
                        if (m_TweenColours)
                        {
                            ColorKey key1 = m_Keyframes[i - 1];
                            ColorKey key2 = m_Keyframes[i];
                            float t = (value - key1.m_Value) / (key2.m_Value - key1.m_Value);
                            m_TargetWidget.color = new Color(Mathf.Lerp(key1.m_Colour.r, key2.m_Colour.r, t),
                                                             Mathf.Lerp(key1.m_Colour.g, key2.m_Colour.g, t),
                                                             Mathf.Lerp(key1.m_Colour.b, key2.m_Colour.b, t),
                                                             Mathf.Lerp(key1.m_Colour.a, key2.m_Colour.a, t));
                        }
                        else
                        {
                            m_TargetWidget.color = m_Keyframes[i - 1].m_Colour;
                        }
                        return;
                    }
                }
                // Values at or above the last key clamp to its colour.
                m_TargetWidget.color = m_Keyframes[m_Keyframes.Length - 1].m_Colour;
            }
        }
    }
}
