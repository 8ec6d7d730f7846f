/*
 * A selectable card for a handheld item: Init reads the item's context and fills in the title,
 * range icon, range stat, quick-equip buttons and description. It then registers token-count
 * paths. Title, stat and quick-equip text compare this card's item with the one found by
 * GetHighestLevelItem, which scans tiers 5 down to 1 of the same category. CategoryName is derived
 * from mCardId, so Init sets mCardId before anything reads the category. Template arguments travel
 * through the shared Context.Scratch keys s0 to s3, which each block overwrites just before it
 * processes its own string.
 */
using Game.UIControllers.Common;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.Common.InstancedItems;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Controllers.Base;
using Game.Utils;
using System;
using UnityEngine;

namespace Game.UIControllers.ItemSelector.Components
{
    public class HandheldItemSelectCard : ScrollingCardController
    {
        /// <summary>
        /// Tier ids are built as "_0" plus the tier number, so tiers 1 to 5 give "_01" to "_05".
        /// </summary>
        private const int MAX_NUM_ITEMS = 5;

        [SerializeField] private UILabel mDescription;
        [SerializeField] private StatsList mStatList;

        [SerializeField] private UILabel mTitleLabel;
        [SerializeField] private UISprite mItemRangeIcon;
        [SerializeField] private ContextStringSplitComponent mItemRangeStat;

        [SerializeField] private SimpleButton m_QuickEquipButton;
        [SerializeField] private SimpleButton m_TokenQuickEquipButton;
        [SerializeField] private GameObject m_QuickEquipContainer;
        [SerializeField] private TokenCounter m_TokenCounter;

        /// <summary>
        /// Raised by OnQuickEquip, with this card as the argument.
        /// </summary>
        public event Action<ScrollingCardController> OnQuickEquipEvent;

        /// <summary>
        /// The cached result of CategoryName; it stays empty until the getter first runs.
        /// </summary>
        private string mCategoryName = string.Empty;
        public string CategoryName
        {
            get
            {
                // Computed once and then reused. For example, "objects.rifle_03" loses its prefix
                // to give "rifle_03", and dropping the last three characters gives "rifle". If
                // fewer than three characters are left after the replace, Substring throws.
                if (string.IsNullOrEmpty(mCategoryName))
                {
                    mCategoryName = mCardId.Replace("objects.", string.Empty);
                    mCategoryName = mCategoryName.Substring(0, mCategoryName.Length - 3);
                }
                return mCategoryName;
            }
        }

        private string mType;

        /// <summary>
        /// Set in Init from the commonStats row type and read later by HandleOnStatListInitted,
        /// once the stat list reports that it is ready.
        /// </summary>
        private bool mHasDescription = false;
        protected override void OnTaldevexDestroy()
        {
            // Detaches the stat-list callback so the list no longer calls into this card after it
            // is destroyed.
            mStatList.OnStatsListInitted -= HandleOnStatListInitted;
            base.OnTaldevexDestroy();
        }

        public override void Init(int index, string contextPath)
        {
            base.Init(index, contextPath);
            // CategoryName and GetHighestLevelItem both depend on mCardId, so it must be set
            // before the blocks below run.
            mCardId = contextPath;

            Context item = Context.Root.Get(contextPath);
            Context root = Context.Root.Get("objects");

            if (mTitleLabel != null)
            {
                int level = Context.Root.Get(mCardId).GetValueOrElse("level", 0);
                int highestLevel = Context.Root.Get(GetHighestLevelItem()).GetValueOrElse("level", 0);

                // The coloured template is used only when a higher entry with a positive level
                // exists and differs from this card's level. For example, level 2 against highest
                // 4 uses the coloured template with s0 name, s1 rarity colour, s2 "2" and s3 "4".
                // Level 4 against 4 uses the plain name-and-level string.
                if (highestLevel > 0 && level != highestLevel)
                {
                    Context.Scratch["s0"] = item.GetValueOrElse("name", string.Empty);
                    Context.Scratch["s1"] = item.GetValueOrElse("rarityType.color", string.Empty);
                    Context.Scratch["s2"] = level.ToString();
                    Context.Scratch["s3"] = highestLevel.ToString();
                    mTitleLabel.text = Context.Scratch.Process("[/s.item_selector_level_colour]");
                }
                else
                {
                    mTitleLabel.text = item.Process("[/s.nameandlevel]");
                }
            }

            if (mItemRangeIcon != null)
            {
                string slotTypeSpriteName = GetSpriteNameFromSlotPath(contextPath);
                if (!string.IsNullOrEmpty(slotTypeSpriteName))
                {
                    // Produces "ui_icons_stat_health", "ui_icons_stat_shield" or
                    // "ui_icons_stat_dps". When the slot maps to no sprite, the icon keeps its
                    // current sprite.
                    mItemRangeIcon.spriteName = StringUtil.EmptyStringBuilder.Append("ui_icons_stat_").Append(slotTypeSpriteName).ToString();
                }
            }

            if (mItemRangeStat != null)
            {
                string key = GetKeyFromSlotPath(contextPath);
                // Slots with no stat key (SP, EX, MG or no restriction) hide the range stat
                // entirely. HandleOnStatListInitted later checks this hidden state.
                if (string.IsNullOrEmpty(key))
                {
                    NGUITools.SetActive(mItemRangeStat.gameObject, false);
                }
                else
                {
                    int value = Context.Root.Get(mCardId).GetValueOrElse(key, 0);
                    int highestValue = Context.Root.Get(GetHighestLevelItem()).GetValueOrElse(key, 0);
                    string text;
                    // With a differing positive highest value, the "item_selector_<key>" template
                    // shows this item's value (s0) next to the highest (s1). Otherwise
                    // "item_selector_oneitem_<key>" shows s0 alone.
                    if (highestValue > 0 && value != highestValue)
                    {
                        Context.Scratch["s0"] = item.GetValueOrElse(key, string.Empty);
                        Context.Scratch["s1"] = highestValue.ToString();
                        text = StringUtil.EmptyStringBuilder.Append("[/s.item_selector_").Append(key).Append("]").ToString();
                    }
                    else
                    {
                        Context.Scratch["s0"] = item.GetValueOrElse(key, string.Empty);
                        text = StringUtil.EmptyStringBuilder.Append("[/s.item_selector_oneitem_").Append(key).Append("]").ToString();
                    }

                    mItemRangeStat.SetText(Context.Scratch.Process((text)));
                }
            }

            // The token button is tested through Unity's object-to-bool conversion rather than an
            // explicit null comparison.
            if (m_QuickEquipButton != null && m_TokenQuickEquipButton)
            {
                // Passing true restricts the search to tiers that can actually be equipped. A
                // level of 0 means no such tier exists, so the quick-equip container is hidden.
                string itemId = GetHighestLevelItem(true);
                int level = Context.Root.Get(itemId).GetValueOrElse("level", 0);
                if (level > 0)
                {
                    ShowQuickEquip(true);
                    Context.Scratch["s0"] = level.ToString();
                    Context itemDetails = Context.Root.Get(itemId);
                    // For persistent components, the token button replaces the plain one only when
                    // an unused component remains. If none remains, neither button's active state
                    // is changed here.
                    if (PersistentComponentController.IsPersistentComponent(itemDetails))
                    {
                        if (PersistentComponentController.HasUnusedComponent(itemDetails))
                        {
                            m_TokenQuickEquipButton.Button.SetText(Context.Scratch.Process("[/s.item_selector_quick_equip:U]"));
                            m_TokenQuickEquipButton.gameObject.SetActive(true);

                            m_QuickEquipButton.gameObject.SetActive(false);
                        }
                    }
                    else
                    {
                        // A non-zero displayCount means the item is consumed from a counted stock,
                        // so the token variant of the button is shown instead of the plain one.
                        bool displayTokenCount = Context.Root.GetValueOrElse(itemId + ".consumableContext.displayCount", 0) != 0;
                        if (displayTokenCount)
                        {
                            m_TokenQuickEquipButton.Button.SetText(Context.Scratch.Process("[/s.item_selector_quick_equip:U]"));
                            m_TokenQuickEquipButton.gameObject.SetActive(true);

                            m_QuickEquipButton.gameObject.SetActive(false);
                        }
                        else
                        {
                            m_QuickEquipButton.Button.SetText(Context.Scratch.Process("[/s.item_selector_quick_equip:U]"));
                            m_QuickEquipButton.gameObject.SetActive(true);

                            m_TokenQuickEquipButton.gameObject.SetActive(false);
                        }
                    }
                }
                else
                {
                    ShowQuickEquip(false);
                }
            }

            if (mDescription != null && mStatList != null)
            {
                string statKey;

                // Items without commonStats leave mHasDescription and the description's active
                // state as they were.
                if (item.TryGetValue("commonStats", out statKey))
                {
                    // For example, commonStats "rifle" becomes the key "rifle.row1", which is
                    // resolved as "[/dialog.stats.rifle.row1]" against the "objects" context.
                    statKey = StringUtil.EmptyStringBuilder.Append(statKey).Append(".row1").ToString();

                    mDescription.text = root.Process(StringUtil.EmptyStringBuilder.Append("[/dialog.stats.").Append(statKey).Append("]").ToString());

                    string rowType;
                    Context dialogStats = Context.Root.Get("dialog.stats");
                    if (dialogStats.TryGetValue(statKey, out rowType))
                    {
                        // The description is shown only when the row type contains "description",
                        // compared in lower case.
                        mHasDescription = rowType.ToLower().Contains("description");
                        NGUITools.SetActive(mDescription.gameObject, mHasDescription);
                    }
                    else
                    {
                        mHasDescription = false;
                        NGUITools.SetActive(mDescription.gameObject, false);
                    }
                }
                
                // Removing before adding keeps exactly one subscription when Init runs again on a
                // reused card.
                mStatList.OnStatsListInitted -= HandleOnStatListInitted;
                mStatList.OnStatsListInitted += HandleOnStatListInitted;
            }

            // Runs last because it reads CategoryName, which needs mCardId.
            InitTokenCount();
        }

        public void ShowQuickEquip(bool visible)
        {
            if (m_QuickEquipContainer != null)
            {
                NGUITools.SetActive(m_QuickEquipContainer, visible);
            }
        }

        /// <summary>
        /// Raises OnQuickEquipEvent only when it has subscribers.
        /// </summary>
        public void OnQuickEquip()
        {
            if (OnQuickEquipEvent != null)
            {
                OnQuickEquipEvent(this);
            }
        }

        private void HandleOnStatListInitted()
        {
            // When a description is shown, the stat rows are cleared so the description takes
            // their place.
            if (mHasDescription)
            {
                mStatList.ClearItems();
                // With the range stat hidden, the description's top edge is anchored at relative 1
                // with no offset, moving it up into the freed space.
                if (!mItemRangeStat.gameObject.activeSelf)
                {
                    mDescription.topAnchor.Set(1, 0f);
                    mDescription.UpdateAnchors();
                }
            }
        }

        /// <summary>
        /// Maps the slot restriction to the stat key used for context lookups and string names: AM
        /// gives armor_health, HI gives shield_health, and every other non-empty code except SP, EX
        /// and MG gives dps.
        /// </summary>
        private string GetKeyFromSlotPath(string path)
        {
            Context item = Context.Root.Get(path);
            string type = item.GetValueOrElse("equipSlotRestriction", string.Empty);

            if (type == "SP" || type == "EX" || type == "MG" || type == string.Empty)
            {
                return string.Empty;
            }
            else if (type == "AM")
            {
                return "armor_health";
            }
            else if (type == "HI")
            {
                return "shield_health";
            }
            else
            {
                return "dps";
            }
        }

        /// <summary>
        /// Same mapping as GetKeyFromSlotPath except that EX and MG fall through to "dps". Those
        /// slots therefore get an icon while their range stat stays hidden.
        /// </summary>
        private string GetSpriteNameFromSlotPath(string path)
        {
            Context item = Context.Root.Get(path);
            string type = item.GetValueOrElse("equipSlotRestriction", string.Empty);

            if (type == "SP" || type == string.Empty)
            {
                return string.Empty;
            }
            else if (type == "AM")
            {
                return "health";
            }
            else if (type == "HI")
            {
                return "shield";
            }
            else
            {
                return "dps";
            }
        }

        private void InitTokenCount()
        {
            // For each tier from 5 down to 1, registers two paths, the tier's displayCount and its
            // numFree, so the counter follows every tier in the category.
            for (int i = MAX_NUM_ITEMS; i > 0; i--)
            {
                m_TokenCounter.AddContextPath(StringUtil.EmptyStringBuilder.Append("objects.").Append(CategoryName).Append("_0").Append(i.ToString()).Append(".consumableContext.displayCount").ToString());
                m_TokenCounter.AddContextPath(StringUtil.EmptyStringBuilder.Append("objects.").Append(CategoryName).Append("_0").Append(i.ToString()).Append(".numFree").ToString());
            }
        }

        /// <summary>
        /// Returns "objects.&lt;category&gt;_0&lt;i&gt;" for the first tier, counting down from 5,
        /// that passes its check, which is the highest qualifying tier. A tier that exists as a
        /// persistent component qualifies only with an unused component. Otherwise, blueprint cards
        /// check the BLU_ entry and other cards check the RES_ entry.
        /// </summary>
        private string GetHighestLevelItem(bool availableToEquip = false)
        {
            for (int i = MAX_NUM_ITEMS; i > 0; i--)
            {
                string itemId = StringUtil.EmptyStringBuilder.Append("objects.").Append(CategoryName).Append("_0").Append(i.ToString()).ToString();
                // Exists returns the entry only if it is present, so a missing tier leaves
                // itemDetails null and moves on to the blueprint or research checks.
                Context itemDetails = Context.Root.Exists(itemId) as Context;
                if (itemDetails != null && PersistentComponentController.IsPersistentComponent(itemDetails))
                {
                    if (PersistentComponentController.HasUnusedComponent(itemDetails))
                    {
                        return StringUtil.EmptyStringBuilder.Append("objects.").Append(CategoryName).Append("_0").Append(i.ToString()).ToString();
                    }
                }
                else if (BlueprintHelper.IsBlueprintOrCreatedByBlueprint(mCardId))
                {
                    itemId = StringUtil.EmptyStringBuilder.Append("objects.BLU_").Append(CategoryName).Append("_0").Append(i.ToString()).ToString();
                    itemDetails = Context.Root.Get(itemId);
                    if (itemDetails != null)
                    {
                        // if blueprinted, but not visible yet, we didn't reach level unlocking it here yet
                        // but we might have unlocked this tier through research, and still have a blueprint unlocked, check both
                        int unlocked = itemDetails.GetValueOrElse("cur", 0);
                        int researchUnlocked = itemDetails.GetValueOrElse("completedItem.cb", 0);
                        bool displayTokenCount = itemDetails.GetValueOrElse("completedItem.consumableContext.displayCount", 0) != 0;

                        // Because && binds tighter than ||, the condition reads as (dialog present
                        // and not availableToEquip and blueprint exists) or (availableToEquip with
                        // cur and completedItem.cb both 1) or displayTokenCount. The last two
                        // clauses apply even without a dialog.
                        HandheldItemSelectorDialog dialogController = mParentDialogController as HandheldItemSelectorDialog;
                        if (dialogController != null 
                            && (!availableToEquip && dialogController.BlueprintExists(StringUtil.EmptyStringBuilder.Append("BLU_").Append(CategoryName).Append("_0").Append(i.ToString()).ToString()))
                            || ((availableToEquip && unlocked == 1 && researchUnlocked == 1) || displayTokenCount))
                        {
                            return StringUtil.EmptyStringBuilder.Append("objects.").Append(CategoryName).Append("_0").Append(i.ToString()).ToString();
                        }
                    }
                }
                else
                {
                    itemId = StringUtil.EmptyStringBuilder.Append("objects.RES_").Append(CategoryName).Append("_0").Append(i.ToString()).ToString();
                    itemDetails = Context.Root.Get(itemId);
                    if (itemDetails != null)
                    {
                        int available = itemDetails.GetValueOrElse("cb", 0);
                        int unlocked = itemDetails.GetValueOrElse("cur", 0);
                        bool displayTokenCount = itemDetails.GetValueOrElse("researchItem.consumableContext.displayCount", 0) != 0;

                        // This groups as (availableToEquip and cur 1) or (not availableToEquip and
                        // either cb or cur 1) or displayTokenCount. For example, with
                        // availableToEquip false, cb 1 and cur 0, the tier is returned.
                        if ((availableToEquip && unlocked == 1) || (!availableToEquip && (available == 1 || unlocked == 1) || displayTokenCount))
                        {
                            return StringUtil.EmptyStringBuilder.Append("objects.").Append(CategoryName).Append("_0").Append(i.ToString()).ToString();
                        }
                    }
                }
            }
            // No tier qualified, so callers look up the empty id and read their "level" or stat
            // fallback of 0.
            return string.Empty;
        }
    }
}
