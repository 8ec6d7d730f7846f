/*
 * Fills a blueprint category card from a "lootTables" context path. The title and description come
 * from localisation keys built from the category name. The completion count and progress bar come
 * from the parent dialog, and the category texture is loaded from a folder named after the
 * category. The parent is found by casting mParentDialogController; if it is not a
 * HandheldBlueprintsDialogController, the count and progress are left untouched.
 */
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.ScrollingCardDialog;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Blueprints.Components.Handheld {
    public class HandheldBlueprintCategoryCard : ScrollingCardController {
        [SerializeField]
        private UILabel mTitle;

        [SerializeField]
        private UILabel mDescription;

        [SerializeField]
        private UILabel mNumCompleted;

        [SerializeField]
        private MultiStateButton mCardButton;

        [SerializeField]
        private UISprite mBlueprintCompletedProgress;
        
        [SerializeField]
        private UITextureComponent mBlueprintCategoryTexture;

        public MultiStateButton CardButton {
            get { return mCardButton; }
        }

        public override void Init(int index, string contextPath) {
            base.Init(index, contextPath);

            Context lootTable = Context.Root.Get("lootTables");
            // Removes every "lootTables." from the path; for example, "lootTables.hulls" becomes
            // "hulls".
            string subContextPath = StringUtil.EmptyStringBuilder.Append(contextPath).Replace("lootTables.", string.Empty).ToString();
            HandheldBlueprintsDialogController parentController = mParentDialogController as HandheldBlueprintsDialogController;

            if (mTitle != null) {
                // With sub-path "hulls", this processes "[/s.blueprints_loot_table_title_hulls]"
                // against the loot table context.
                mTitle.text = lootTable.Process(StringUtil.EmptyStringBuilder.Append("[/s.blueprints_loot_table_title_").Append(subContextPath).Append("]").ToString());
            }

            if (mDescription != null) {
                mDescription.text = lootTable.Process(StringUtil.EmptyStringBuilder.Append("[/s.blueprints_loot_table_description_").Append(subContextPath).Append("]").ToString());
            }

            if(mNumCompleted != null && parentController != null) {
                string numCompleted = parentController.GetNumberUnlockedString(contextPath);
                // The count string is put into the scratch context as "s0" so that the processed
                // format string can include it.
                Context.Scratch["s0"] = numCompleted;
                mNumCompleted.text = Context.Scratch.Process("[/s.unity_mobile_hull_category_complete_count]");
            }

            if(mBlueprintCompletedProgress != null && parentController != null) {
                // The progress bar is hidden only when the full contextPath is "event"; for any
                // other path its fill comes from the parent dialog.
                if(contextPath == "event") {
                    NGUITools.SetActive(mBlueprintCompletedProgress.gameObject, false);
                } else {
                    mBlueprintCompletedProgress.fillAmount = parentController.GetProgressBarFillAmount(contextPath);
                }
            }

            if(mBlueprintCategoryTexture != null) {
                mBlueprintCategoryTexture.SetRootPath(StringUtil.EmptyStringBuilder.Append("dialog/blueprint/").Append(subContextPath).ToString());

                // For the "event" category, the image is loaded without a context once its root
                // path is set.
                if(subContextPath == "event") {
                    mBlueprintCategoryTexture.LoadImageWithNoContext();
                }
            }
        }
    }
}
