/*
 * Extends FollowEntityDialog so that a resize to the target also retunes the size tweens. Each
 * configured tweener gets from and to values equal to the new size plus its offsets, never below
 * its widget's minimum. For example, width 100 with offsets -10 and 20 and minWidth 64 gives from
 * 90 and to 120.
 */
using UnityEngine;

namespace Game.UIControllers.Script
{
    public class ResizableSizeTweenedFollowEntityDialog : FollowEntityDialog
    {
        [SerializeField]
        private TweenWidth WidthTweener;

        [SerializeField]
        private int FromWidthOffset;

        [SerializeField]
        private int ToWidthOffset;

        [SerializeField]
        private TweenHeight HeightTweener;

        [SerializeField]
        private int FromHeightOffset;

        [SerializeField]
        private int ToHeightOffset;

        protected override void OnSizeChanged(int height, int width)
        {   
            base.OnSizeChanged(height, width);

            if (WidthTweener != null)
            {
                UIWidget widget = WidthTweener.cachedWidget;
                WidthTweener.from = Mathf.Max(width + FromWidthOffset, widget.minWidth);
                WidthTweener.to = Mathf.Max(width + ToWidthOffset, widget.minWidth);
            }

            if (HeightTweener != null)
            {
                UIWidget widget = HeightTweener.cachedWidget;
                HeightTweener.from = Mathf.Max(height + FromHeightOffset, widget.minHeight);
                HeightTweener.to = Mathf.Max(height + ToHeightOffset, widget.minHeight);
            }
        }
    }
}
