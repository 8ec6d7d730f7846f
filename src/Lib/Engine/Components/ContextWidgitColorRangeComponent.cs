/*
 * Colours the UIWidget on the same object with the colour the base range component picks for the
 * current context. DefaultColor is supplied as the default range result.
 */
using System;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
    /// <summary>
    /// Ranged component that checks bounds of the values and applies the specified colour
    /// </summary>
    [AddComponentMenu("Context/Context Colour From Range")]
    [RequireComponent(typeof(UIWidget))]
    public class ContextWidgitColorRangeComponent : Lib.Engine.Components.ContextRangeComponent<Color, RangeColor>
    {
        #region Unity References

        [SerializeField]
        private Color DefaultColor = Color.white;

        #endregion

        #region Private Variable

        UIWidget mWidgit;
        #endregion

        #region Private Methods
        /// <summary>
        /// The widget is fetched before base.Start runs, so mWidgit is already set for anything
        /// base.Start triggers.
        /// </summary>
        protected override void Start()
        {
            mWidgit = GetComponent<UIWidget>();
            base.Start();
        }
        #endregion

        #region Override Methods
        protected override Color GetDefaultRangeResult()
        {
            return DefaultColor;
        }

        protected override void SetRangeResult(Context context, Color value)
        {
            mWidgit.color = value;
        }
        #endregion
    }
}
