/*
 * Fills one scrolling card for a hull category, where the card's context path is the category name
 * such as "frigate". Init builds localisation tokens and sprite names from that name and resolves
 * the tokens against the "objects" context; UpdateContent later refreshes only the ship count. The
 * count and fire arc come from the parent HandheldHullSelectorDialog.
 */
namespace Game.UIControllers.HullSelector.Components.Handheld
{
    using UnityEngine;
    using Lib.Engine;
    using Lib.Core.Utils;
    using Lib.Engine.GameData;
    using Lib.Engine.Components;
    using global::Game.UIControllers.Common.ScrollingCardDialog;
    using System.Collections.Generic;

    public class HandheldHullCategoryCard : ScrollingCardController
    {
        [SerializeField]
        private UILabel mTitle;

        [SerializeField]
        private UILabel mDescription;

        [SerializeField]
        private UISprite mCategorySprite;

        [SerializeField]
        private UISprite mArcSprite;

        [SerializeField]
        private UILabel mShipsAvailable;

        [SerializeField]
        private ContextPathComponent mCategoryPath;

        public ContextPathComponent CategoryPath
        {
            get
            {
                return this.mCategoryPath;
            }
        }

        /// <summary>
        /// Only these categories use a sprite not built from the category name; every other
        /// category follows the "ship_rebel_&lt;category&gt;_iconbp" pattern.
        /// </summary>
        private Dictionary<string, string> CategoryImageOverride = new Dictionary<string, string>
        {
            {
                "frigate",
                "ship_rebel_destroyer_iconbp"
            },
            {
                "destroyer",
                "ship_rebel_artillery1_iconbp"
            }
        };

        public override void Init(int index, string contextPath)
        {
            base.Init(index, contextPath);
            // The category is kept as the card id so UpdateContent can recount without the
            // original path.
            this.mCardId = contextPath;
            HandheldHullSelectorDialog handheldHullSelectorDialog = this.mParentDialogController as HandheldHullSelectorDialog;
            Context context = Context.Root.Get("objects");
            if (this.mTitle != null)
            {
                // For "frigate" the token "[/s.hull_category_frigate]" is resolved into the title.
                this.mTitle.text = context.Process(StringUtil.EmptyStringBuilder.Append("[/s.hull_category_").Append(contextPath).Append("]").ToString());
            }
            if (this.mShipsAvailable != null && handheldHullSelectorDialog != null)
            {
                int shipCount = handheldHullSelectorDialog.ShipsAvailableCategory(contextPath);
                // A count of 3 produces "3 [/s.unity_common_ships]" before the token part is
                // resolved.
                this.mShipsAvailable.text = context.Process(StringUtil.EmptyStringBuilder.Append(shipCount.ToString()).Append(" [/s.unity_common_ships]").ToString());
            }
            if (this.mCategorySprite != null)
            {
                // "frigate" maps to "ship_rebel_destroyer_iconbp", while "carrier" would become
                // "ship_rebel_carrier_iconbp".
                if (this.CategoryImageOverride.ContainsKey(contextPath))
                {
                    this.mCategorySprite.spriteName = this.CategoryImageOverride[contextPath];
                }
                else
                {
                    this.mCategorySprite.spriteName = StringUtil.EmptyStringBuilder.Append("ship_rebel_").Append(contextPath).Append("_iconbp").ToString();
                }
            }
            if (this.mArcSprite != null)
            {
                // The arc sprite name is "ui_common_fire_arc_" followed by whatever the parent
                // dialog returns for this category.
                this.mArcSprite.spriteName = StringUtil.EmptyStringBuilder.Append("ui_common_fire_arc_").Append(handheldHullSelectorDialog.GetFireArc(contextPath)).ToString();
            }
            if (this.mDescription != null)
            {
                // The first letter is upper-cased, so "frigate" becomes "HullFrigate_Common" and
                // the description token is "[/dialog.stats.HullFrigate_Common.row1]"; the category
                // name must be non-empty for the index to exist.
                string value = StringUtil.EmptyStringBuilder.Append("Hull").Append(char.ToUpper(contextPath[0])).Append(contextPath.Substring(1)).Append("_Common").ToString();
                this.mDescription.text = context.Process(StringUtil.EmptyStringBuilder.Append("[/dialog.stats.").Append(value).Append(".row1]").ToString());
            }
        }

        public override void UpdateContent()
        {
            HandheldHullSelectorDialog handheldHullSelectorDialog = this.mParentDialogController as HandheldHullSelectorDialog;
            Context context = Context.Root.Get("objects");
            // Title, sprites and description are not rebuilt here; only the ship count can change.
            if (this.mShipsAvailable != null && handheldHullSelectorDialog != null)
            {
                int shipCount = handheldHullSelectorDialog.ShipsAvailableCategory(this.mCardId);
                this.mShipsAvailable.text = context.Process(StringUtil.EmptyStringBuilder.Append(shipCount.ToString()).Append(" [/s.unity_common_ships]").ToString());
            }
        }
    }
}
