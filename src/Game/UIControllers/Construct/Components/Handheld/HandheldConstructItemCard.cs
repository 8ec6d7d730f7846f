/*
 * Scrolling card for a constructible module. After the base card initialises with its index and
 * context path, it passes the parent dialog to its module-details component.
 */
using UnityEngine;
using Game.UIControllers.Common.ScrollingCardDialog;

namespace Game.UIControllers.Construct.Components.Handheld
{
    public class HandheldConstructItemCard : ScrollingCardController
    {
        [SerializeField]
        private HandheldConstructModuleDetails mConstructDetails;

        public override void Init(int index, string contextPath)
        {
            base.Init(index, contextPath);
            mConstructDetails.Init(mParentDialogController);
        }
    }
}
