/*
 * Sizes a bar widget as a fraction of a base widget's width. The current and maximum values are
 * either literal numbers or bracketed context paths. Start subscribes to the bar's change event,
 * records its visible alpha and builds the bind string, then calls the base Start. UpdateValue
 * clamps and normalises the current value and sets the bar width. It then moves an optional
 * neighbour widget to the bar's end on the chosen side.
 */
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
    [RequireComponent(typeof(UIWidget))]
    public class ContextConditionalWidth : ContextBindComponent
    {
        /// <summary>
        /// SetupOptionalBindFloat rewrites this field in Start and stores its parsed fallback in
        /// mCurrentValue. The max field below is handled the same way with mMaxValue.
        /// </summary>
        [UnityEngine.SerializeField]
        private string m_CurValueContext = "[cur]";
        [UnityEngine.SerializeField]
        private string m_MaxValueContext = "1";

        [UnityEngine.SerializeField]
        private UIWidget m_BaseWidget;
        [UnityEngine.SerializeField]
        private UIWidget m_BarWidget;
        [UnityEngine.SerializeField]
        private UIWidget m_NeighbourWidget;

        public enum Direction
        {
            Left = 0,
            Right = 1,
        }
        [UnityEngine.SerializeField]
        private Direction m_Direction = Direction.Right;

        private string mBindString;
        private float mCurrentValue;
        private float mMaxValue;
        private int mWidth;

        /// <summary>
        /// The alpha restored when the bar is wide enough to show. Start copies it from the bar
        /// only if the bar's alpha is above zero, otherwise it stays 1.
        /// </summary>
        float mVisibleAlpha = 1;

        protected override void Start()
        {
            DebugUtils.Assert(m_BaseWidget != null, "Base Widget is Null!");
            DebugUtils.Assert(m_BarWidget != null, "Bar Widget is Null!");

            // Removing the handler before adding it keeps a single registration even if Start runs
            // more than once.
            m_BarWidget.onChange -= OnWidgetChanged;
            m_BarWidget.onChange += OnWidgetChanged;

            if (m_BarWidget.alpha > 0)
            {
                mVisibleAlpha = m_BarWidget.alpha;
            }

            var builder = StringUtil.SharedStringBuilder;
            builder.Length = 0;

            SetupOptionalBindFloat(builder, m_CurValueContext, out m_CurValueContext, out mCurrentValue, 0);
            SetupOptionalBindFloat(builder, m_MaxValueContext, out m_MaxValueContext, out mMaxValue, 1);
            mBindString = builder.ToString();

            base.Start();
        }

        protected override void OnTaldevexDestroy()
        {
            m_BarWidget.onChange -= OnWidgetChanged;
            base.OnTaldevexDestroy();
        }

        private void OnWidgetChanged()
        {            
            UpdateNeighborPosition();
        }

        public override string GetBindString()
        {
            return mBindString;
        }

        protected override void UpdateValue(Context context)
        {
            float curValue = GetOptionalBindFloat(context, m_CurValueContext, mCurrentValue);
            float maxValue = GetOptionalBindFloat(context, m_MaxValueContext, mMaxValue);

            // Example: cur 150 with max 100 clamps to 100 and normalises to 1. Cur 25 with max 100
            // gives 0.25, so a base width of 200 yields a bar width of 50.
            curValue = Mathf.Clamp(curValue, 0, maxValue);

            curValue /= maxValue;

            SetWidth((int)(m_BaseWidget.width * curValue));

            UpdateNeighborPosition();
        }

        private void UpdateNeighborPosition()
        {
            if (m_NeighbourWidget != null)
            {
                Vector3 pos = m_NeighbourWidget.transform.localPosition;
                // The neighbour's x starts from this object's x and is offset by the visible bar
                // width to the right or left. It is then rounded to a whole pixel, while its y and
                // z are kept.
                pos.x = transform.localPosition.x;
                if (m_Direction == Direction.Right)
                {
                    pos.x += GetWidth();
                }
                else
                {
                    pos.x -= GetWidth();
                }

                pos.x = Mathf.Round(pos.x);
                m_NeighbourWidget.transform.localPosition = pos;
            }
        }

        public void SetWidth(int width)
        {
            mWidth = width;
            m_BarWidget.width = Mathf.CeilToInt(mWidth);
            // if the width is less than min width set transparent to hide
            m_BarWidget.alpha = (mWidth < m_BarWidget.minWidth) ? 0 : mVisibleAlpha;
        }

        public int GetWidth()
        {
            // Returns zero while the bar is hidden below its minimum width, so the neighbour sits
            // at this object's x.
            return (mWidth < m_BarWidget.minWidth) ? 0 : m_BarWidget.width;
        }
    }
}
