/*
 * Shows one social-invite prize row in a dynamic table, where the row's Data is the context path
 * of the prize. On creation it prepares the prize's completed-item context, binds its path, and
 * writes description and full-blueprint flags into the prize context for the bindings. A prize
 * click opens either mystery box info or an item info popup, but only for certain inventory
 * categories. The claim button asks the social invite controller to claim the prize by the last
 * segment of the path.
 */
namespace Game.UIControllers.StoreDialog.Components.Viral
{
    using global::Game.Controllers;
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using global::Game.UIControllers.Common;
    using global::Game.UIControllers.Common.ContextComponents;
    using Lib.Engine.Components.GUI;
    using Lib.Engine.GameData;
    using Lib.Core.Utils;
    using UnityEngine;
    using global::Game.Utils;

    public class ViralPrizeRowController : DynamicTaldevexTableItem
    {
        [SerializeField]
        private ContextCategoryBindComponent m_ContextBind;

        private DestroyCargoEventController.PrizeGroup mPrizeGroup;
        /// <summary>
        /// The last dot-separated segment of DataPath, used as the id when claiming.
        /// </summary>
        private string mPrizeId = string.Empty;
                
        /// <summary>
        /// Linear scan of the resource type list for an exact string match.
        /// </summary>
        private static bool IsResource(string res)
        {
            foreach (string name in BaseController.RESOURCE_TYPES_ALL)
            {
                if (name == res)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True for any category outside the fixed list and the resource types, including an empty
        /// string from a missing value.
        /// </summary>
        private static bool ShouldShowInfoDialog(string invCategory)
        {
            return invCategory != "Part"
                    && invCategory != "Core"
                    && invCategory != "Scrap"
                    && invCategory != "Pattern"
                    && invCategory != "Coins"
                    && invCategory != "Amber"
                    && !IsResource(invCategory);
        }

        public string DataPath
        {
            // Null when Data is not a string.
            get { return Data as string; }
        }

        protected override void OnCreate()
        {                     
            base.OnCreate();
            Context prizeContext = Context.Root.Get(DataPath);
            
            // Prepares the completedItem node before it is read a few lines below.
            GameContextUtils.SetupCompleteItmeContext(prizeContext);
            PathComponent.Path = DataPath;

            Context completeItemContext = prizeContext.Get("completedItem");
            // Writes 1 or 0 into "description", depending on whether the completed item has a
            // non-empty description.
            if (completeItemContext.GetValueOrElse("description", string.Empty) != string.Empty)
            {
                prizeContext["description"] = 1;
            }
            else
            {
                prizeContext["description"] = 0;
            }
            
            // For example, a path ending in "prizes.42" gives the prize id "42".
            string[] idArray = DataPath.Split(new char[] { '.' });
            mPrizeId = idArray[idArray.Length - 1];

            Context itemTypeContext = prizeContext.Get("type");
            int qty = prizeContext.GetValueOrElse("quantity", 0);
            string tag = itemTypeContext.GetValueOrElse("tag", string.Empty);
            // Marks a blueprint as full when its type has a completedItem and the quantity reaches
            // the piece count; with 5 pieces, a quantity of 5 or more is full, and a missing piece
            // count reads as 0.
            if (tag == "Blueprint")
            {
                if (itemTypeContext.Exists("completedItem") != null)
                {
                    if (qty >= itemTypeContext.GetValueOrElse("pieces", 0))
                    {
                        if (m_ContextBind != null)
                        {
                            m_ContextBind.SetCategory("BlueprintFull");
                            // The bind is disabled after its category is forced, so the
                            // BlueprintFull category set here stays in place.
                            m_ContextBind.enabled = false;
                        }

                        prizeContext["full"] = 1;
                    }
                }
            }
        }

        protected override void OnReturn()
        {
            base.OnReturn();

            if (m_ContextBind != null)
            {
                // Re-enables the bind that OnCreate may have disabled for a full blueprint.
                m_ContextBind.enabled = true;
            }
        }

        public override void Select()
        {
            base.Select();
        }

        public override void Deselect()
        {
            base.Deselect();
        }
                
        public void OnPrizeClick()
        {                        
            // The lookup uses the path "<DataPath>.completedItem", so the popup is bound to the
            // completed item and not to the raw prize.
            string prizePath = string.Concat(DataPath, ".", "completedItem");
            Context prizeContext = Context.Root.Get(prizePath);
            string packType = prizeContext.GetValueOrElse("type", string.Empty);
            string tag = prizeContext.GetValueOrElse("tag", string.Empty);
            string inventoryCategory = prizeContext.GetValueOrElse("invCategory", string.Empty);

            // Only categories that pass this check open anything; mystery boxes load by their type
            // value, and every other item opens a popup bound to the path.
            if (ShouldShowInfoDialog(inventoryCategory))
            {
                if (tag == "MysteryBox")
                {
                    Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(packType);
                }
                else
                {
                    Singleton<GameEventManager>.Inst.SpawnEventItemInfoPopup(prizePath);
                }
            }
        }

        public void OnRewardClaimClick()
        {
            SocialInviteSystemController socialController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<SocialInviteSystemController>();
            socialController.ClaimSocialInvitePrize(mPrizeId);
        }

        public void Init()
        {

        }

        public void OnClickBackground()
        {
        }

        void OnChooseRewardDialogLoad(GameObject obj)
        {
        }
   }
}
