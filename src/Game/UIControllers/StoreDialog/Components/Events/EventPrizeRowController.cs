/*
 * One prize row of an event. Init shows the group's first prize. Clicking the background queues
 * the ChooseReward popup, which is initialised with the same controller and prize group once its
 * prefab loads.
 */
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;

namespace Game.UIControllers.StoreDialog.Components.Events
{
    public class EventPrizeRowController : TaldevexBehaviour
    {
        [UnityEngine.SerializeField]
        private ContextPathComponent Path;

        private DestroyCargoEventController mController;
        private DestroyCargoEventController.PrizeGroup mPrizeGroup;

        public void Init(DestroyCargoEventController controller, DestroyCargoEventController.PrizeGroup group)
        {
            mController = controller;
            mPrizeGroup = group;
            // Reads the first prize, so the group must hold at least one.
            Path.Path = mPrizeGroup.Prizes[0].PrizeId;
        }

        public void OnClickBackground()
        {
            Singleton<UIManager>.Inst.QueueDialog("ChooseReward", "UIAssets/Prefabs/UI/Popups/EventChooseReward.prefab", Call<UnityEngine.GameObject>.Make(new Delegate<UnityEngine.GameObject>(OnChooseRewardDialogLoad)));
        }

        private void OnChooseRewardDialogLoad(UnityEngine.GameObject obj)
        {
            var comp = obj.GetComponent<EventChooseRewardPopup>();
            // Hands the row's controller and group to the popup, which builds its prize slots from
            // them.
            comp.Init(mController, mPrizeGroup);
        }
    }
}
