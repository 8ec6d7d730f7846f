/*
 * Sets up one card in the handheld research category list. The card's data path names a category,
 * and that category's "visualType" points the card at a research object under "/objects". Title
 * and description come from the category, while the stat text, the hull fire-arc sprite and icon
 * come from the research object. Availability comes from the parent dialog's research list: the
 * card is marked available if any item in its category has a positive "cb".
 */
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.TBar.Components;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.Components.Handheld
{
    public class HandheldResearchCategoryCard : ScrollingCardController
    {
        [SerializeField]
        private ContextLabelComponent mTitle;

        [SerializeField]
        private UILabel mDescription;

        [SerializeField]
        private GameObject mStatList;

        [SerializeField]
        private UITextureComponent mCategorySprite;

        [SerializeField]
        private ContextAtlasAndSprite mCategoryContextSprite;

        [SerializeField]
        private UISprite mArcSprite;

        [SerializeField]
        private UILabel mResearchAvailable;

        [SerializeField]
        private MultiStateButton mResearchCategoryButton;



        public override void Init(int index, string contextPath)
        {
            string categoryID = contextPath; // save this off because we are going to edit it out, and we need it load context to show available research.
            Context cardContext = Context.Root.Get(contextPath);

            // For example, visualType "Hull" gives "/objects.Hull". A missing visualType gives
            // "/objects." instead.
            string researchContextPath = "/objects." + cardContext.GetValueOrElse("visualType", string.Empty);

            contextPath = researchContextPath;


            // The base card is set up on the research object path, not the category path.
            base.Init(index, contextPath);
            // Puts the category id back as the card id after base setup.
            mCardId = categoryID;
            Context context = Context.Root.Get(contextPath);

            string title;

            if (cardContext.TryGetValue("title", out title) && !string.IsNullOrEmpty(title) && mTitle != null)
            {
                mTitle.SetText(title);
            }

            string description;

            //show one stat if given
            if (cardContext.TryGetValue("description", out description) && !string.IsNullOrEmpty(description))
            {
                if (mDescription != null)
                {
                    mDescription.text = Context.Root.Process(description);
                    NGUITools.SetActive(mStatList, false);
                }
            }
            //else show the whole list, the current setup does not allow for both stat lists and descriptions
            else if (mDescription != null && mStatList != null && context.TryGetValue("researchItem.commonStats", out description))
            {
                // For example, commonStats "x" becomes "x.row1", and the label is processed from
                // "[/dialog.stats.x.row1]".
                description = description + ".row1";

                string description2;
                Context objectsContext = Context.Root.Get("objects");

                mDescription.text = objectsContext.Process("[/dialog.stats." + description + "]");

                Context statsContext = Context.Root.Get("dialog.stats");
                // Rows whose text contains "Description" show the description label. Other rows
                // show the stat list.
                if (statsContext.TryGetValue(description, out description2))
                {
                    NGUITools.SetActive(mDescription.gameObject, description2.Contains("Description"));
                    NGUITools.SetActive(mStatList, !description2.Contains("Description"));
                }
            }

            string filter;
            // Hull research that is not a recipe gets an arc sprite and the blueprint icon.
            if (context.GetValueOrElse("completedItem.tag", string.Empty) != "Recipe" && context.TryGetValue("researchItem.filter", out filter) && filter == "Hull")
            {
                string fireArc = context.GetValueOrElse("researchItem.hullCategory", string.Empty);

                if (mArcSprite != null)
                {
                    NGUITools.SetActive(mArcSprite.gameObject, true);
                    // An arc of "90+90" gives "ui_common_fire_arc_side". A null result just leaves
                    // the bare prefix.
                    mArcSprite.spriteName = "ui_common_fire_arc_" + GetFireArc(fireArc);
                }

                mCategorySprite.SetImageName("iconbp.png");
            }

            // The parent must be a HandheldResearchDialogController, or the cast throws.
            HandheldResearchDialogController controller = (HandheldResearchDialogController)mParentDialogController;

            Dictionary<string, List<string>> researchList = controller.ResearchList;

            List<string> researchItemsList;

            // Stops at the first item with a positive "cb", so one match is enough to mark the
            // category.
            if (researchList.TryGetValue(categoryID, out researchItemsList))
            {
                foreach (string result in researchItemsList)
                {
                    int cb;
                    Context resContext = Context.Root.Get(result);
                    if (resContext.TryGetValue("cb", out cb) && cb > 0)
                    {
                        mResearchAvailable.text = Context.Root.Process("[/s.unity_research_research_available]");
                        mResearchAvailable.alpha = 1;
                        if (mResearchCategoryButton != null)
                        {
                            mResearchCategoryButton.SetState("available");
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the turret arc only when the hull category stored under mContextPath equals the
        /// given one. "90+90" maps to "side", any other arc is returned as it is, and a mismatch
        /// gives null.
        /// </summary>
        public string GetFireArc(string category)
        {
            string hullCategory;
            Context researchContext = Context.Root.Get(mContextPath);
            if (researchContext.TryGetValue("researchItem.hullCategory", out hullCategory) && hullCategory == category)
            {
                string arc;
                if (researchContext.TryGetValue("researchItem.turretArc", out arc))
                {
                    if (arc == "90+90")
                    {
                        return "side";
                    }
                    return arc;
                }
            }
            return null;
        }
    }
}
