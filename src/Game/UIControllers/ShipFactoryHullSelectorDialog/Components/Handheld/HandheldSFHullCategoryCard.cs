/*
 * Fills one hull category card in the handheld hull selector with its title, unlocked count and
 * description. The card's context path doubles as the category key: it is built into the localized
 * string paths and passed to the parent dialog to count unlocked hulls. A card whose count is zero
 * has its image dimmed.
 */
using Game.UIControllers.Common.ScrollingCardDialog;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ShipFactoryHullSelectorDialog.Components.Handheld
{
    public class HandheldSFHullCategoryCard : ScrollingCardController
    {
        [SerializeField] private UILabel mTitle;
        [SerializeField] private UILabel mDescription;
        [SerializeField] private UIWidget mImageContainer;
        [SerializeField] private UILabel mNumberUnlocked;
        [SerializeField] private float mUnavailableAlpha;
        [SerializeField] private ContextPathComponent mCategoryPath;

        public ContextPathComponent CategoryPath { get { return mCategoryPath; } }
        public override void Init(int index, string contextPath)
        {
            base.Init(index, contextPath);

            // The context path also serves as this card's id.
            mCardId = contextPath;
            var dialog = mParentDialogController as HandheldSFHullSelectorDialogController;

            Context objectCtxt = Context.Root.Get("objects");
            if (mTitle != null)
            {
                mTitle.text = objectCtxt.Process(StringUtil.EmptyStringBuilder.Append("[/s.hull_category_").Append(contextPath).Append("]").ToString());
            }

            // The count needs the parent to be the handheld hull selector dialog; under any other
            // parent the label and the image alpha stay untouched.
            if (mNumberUnlocked != null && dialog != null)
            {
                int unlocked = dialog.GetNumberUnlocked(contextPath);
                if (unlocked == 0)
                {
                    mImageContainer.alpha = mUnavailableAlpha;
                }

                // The count goes through the shared "s0" scratch slot, where the localized
                // template picks it up.
                Context.Scratch["s0"] = unlocked.ToString();
                mNumberUnlocked.text = Context.Scratch.Process("[/s.unity_mobile_hull_category_unlocked_count]");
            }

            if (mDescription != null)
            {
                // The first character of the path is upper-cased, so the path must be non-empty.
                // For example, "frigate" gives "HullFrigate_Common", and the description reads
                // "[/dialog.stats.HullFrigate_Common.row1]".
                string statContext = StringUtil.EmptyStringBuilder.Append("Hull").Append(char.ToUpper(contextPath[0])).Append(contextPath.Substring(1)).Append("_Common").ToString();
                mDescription.text = objectCtxt.Process(StringUtil.EmptyStringBuilder.Append("[/dialog.stats.").Append(statContext).Append(".row1]").ToString());
            }
        }
    }
}
