/*
 * Table row for one VIP reward: it unboxes its VIPRewardData, shows either the new or the improved
 * sprite pair, and points its path component at the reward's context path.
 */
namespace Game.UIControllers.Toasts.VIPLevelToast
{
    using Lib.Engine.Components.GUI;
    using UnityEngine;

    internal class VIPLevelUpToastItem : DynamicTaldevexTableItem
    {
        [SerializeField]
        UISprite m_RewardItemImprovedSprite;
        [SerializeField]
        UISprite m_RewardItemNewSprite;
        [SerializeField]
        UISprite m_RewardItemImprovedBGSprite;
        [SerializeField]
        UISprite m_RewardItemNewBGSprite;

        protected override void OnCreate()
        {
            // The cast unboxes Data and throws InvalidCastException if the table was filled with
            // anything other than VIPRewardData.
            VIPLevelUpToast.VIPRewardData rewardData = (VIPLevelUpToast.VIPRewardData)Data;

            // The sprites are toggled only when all four are assigned; otherwise they keep their
            // prefab state.
            if (m_RewardItemNewSprite != null && m_RewardItemImprovedSprite != null &&
                m_RewardItemNewBGSprite != null && m_RewardItemImprovedBGSprite != null)
            {                
                m_RewardItemNewSprite.enabled = rewardData.NewReward;
                m_RewardItemImprovedSprite.enabled = !rewardData.NewReward;
                m_RewardItemNewBGSprite.enabled = rewardData.NewReward;
                m_RewardItemImprovedBGSprite.enabled = !rewardData.NewReward;
            }

            mPathComponent.Path = rewardData.ContextPath;

            base.OnCreate();
        }
    }
}
