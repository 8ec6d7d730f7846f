/*
 * Shows one filter tab, either as a text label or as an icon depending on mTabType, and reports
 * clicks through a static event that carries the tab itself. Setting Filter updates the label or
 * the sprite. Select toggles the selected image. DefaultTabColour derives the button's hover and
 * pressed tints from one colour.
 */
using System;
using UnityEngine;
using Lib.Core.Components;

namespace Game.UIControllers.TBar.Components
{
    public class CategoryFilterTab : TaldevexBehaviour
    {
        public delegate void TabClicked(CategoryFilterTab tab);
        public enum CategoryTabType
        {
            Label,
            Icon
        }

        /// <summary>
        /// Chooses whether setting Filter writes mLabel or mSprite. The other field may stay
        /// unassigned.
        /// </summary>
        public CategoryTabType mTabType;
        public UIButton mButton;
        public UIEventTrigger mTrigger;
        public UILabel mLabel;
        public UISprite mSprite;
        public GameObject mSelectedImage;
        private TBarHelper.CATEGORY_FILTERS mFilter;
        private EventDelegate mOnButtonClick;
        private Color mDefaultTabColour;
        private Color mHover;
        private Color mPressed;
        /// <summary>
        /// Set in the inspector and applied as the button's disabled colour when DefaultTabColour
        /// is assigned.
        /// </summary>
        public Color mDisabled;
        private bool mSelected = false;

        /// <summary>
        /// Static: a single subscriber receives clicks from all tabs and tells them apart by the
        /// tab argument.
        /// </summary>
        public static event TabClicked onTabClicked;

        // Use this for initialization
        void Start()
        {
            // Attaches to mButton when present, else to mTrigger. Destroy follows the same order,
            // so it removes the delegate from the same source.
            mOnButtonClick = new EventDelegate(this, "OnTabSelect");
            if (mButton != null)
            {
                mButton.onClick.Add(mOnButtonClick);
            }
            else if (mTrigger != null)
            {
                mTrigger.onClick.Add(mOnButtonClick);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if (mButton != null)
            {
                mButton.onClick.Remove(mOnButtonClick);
            }
            else if (mTrigger != null)
            {
                mTrigger.onClick.Remove(mOnButtonClick);
            }
            base.OnTaldevexDestroy();
        }

        public bool Select
        {
            get { return mSelected; }
            set
            {
                mSelected = value;
                // mSelectedImage must be assigned before this setter is used.
                mSelectedImage.SetActive(mSelected);
            }
        }

        public TBarHelper.CATEGORY_FILTERS Filter
        {
            get { return mFilter; }
            set
            {
                mFilter = value;
                if (mTabType == CategoryTabType.Label)
                {
                    // Shows the enum name with underscores turned into spaces, e.g. Base_Weapon
                    // shows as Base Weapon.
                    mLabel.text = mFilter.ToString().Replace('_', ' ');
                }
                else
                {
                    SetIcon(mFilter);
                }
            }
        }

        public void SetIcon(TBarHelper.CATEGORY_FILTERS Filter)
        {
            // Ship and base variants share one icon with their general filter. Filters not listed
            // here leave the current sprite unchanged.
            switch (Filter)
            {
                case TBarHelper.CATEGORY_FILTERS.Weapons:
                case TBarHelper.CATEGORY_FILTERS.Base_Weapon:
                case TBarHelper.CATEGORY_FILTERS.Ship_Weapon:
                    mSprite.spriteName = "ui_icons_stat_dps";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Hanger:
                    mSprite.spriteName = "ui_icons_stat_hangar";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Armor:
                case TBarHelper.CATEGORY_FILTERS.Ship_Armor:
                case TBarHelper.CATEGORY_FILTERS.Base_Armor:
                    mSprite.spriteName = "ui_icons_stat_health";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Shields:
                case TBarHelper.CATEGORY_FILTERS.Ship_Shield:
                case TBarHelper.CATEGORY_FILTERS.Base_Shield:
                    mSprite.spriteName = "ui_icons_stat_shield";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Special:
                case TBarHelper.CATEGORY_FILTERS.Ship_Special:
                case TBarHelper.CATEGORY_FILTERS.Base_Special:
                    mSprite.spriteName = "ui_icons_stat_special";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Resistance:
                    mSprite.spriteName = "ui_icons_stat_resistance";
                    break;
                case TBarHelper.CATEGORY_FILTERS.Mega:
                    mSprite.spriteName = "ui_icons_stat_ops";
                    break;
            }
        }

        public Color DefaultTabColour
        {
            set
            {
                mDefaultTabColour = value;
                // Keeps the RGB and changes only the alpha: a colour (1, 0.5, 0, 1) gives hover
                // (1, 0.5, 0, 0.78) and pressed (1, 0.5, 0, 0.25).
                mHover = new Color(value.r, value.g, value.b, 0.78f);
                mPressed = new Color(value.r, value.g, value.b, 0.25f);
                // Tabs wired through mTrigger only store the colours, and nothing is applied to a
                // widget.
                if (mButton != null)
                {
                    mButton.defaultColor = mDefaultTabColour;
                    mButton.hover = mHover;
                    mButton.pressed = mPressed;
                    mButton.disabledColor = mDisabled;
                    mButton.UpdateColor(true, true);
                }
            }
        }

    #region Event Handlers
    public void OnTabSelect()
    {
        // Raised from both button clicks and trigger clicks.
        if (onTabClicked != null)
        {
            onTabClicked(this);
        }
    }
    #endregion
    }
}
