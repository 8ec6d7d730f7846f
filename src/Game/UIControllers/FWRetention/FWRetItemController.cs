/*
 * One entry in the FWR reward table. FWRetController creates it from a prefab, calls Init with the
 * reward's context and its index string as id, and may call SetTimer to run a countdown written
 * into the item's "timer" context. Clicks are forwarded to the dialog with that id, and the dialog
 * calls SetSelected and CanClaim back. Init copies display fields from a nested "reward" context
 * into "ship" and top-level keys so UI bindings can read them. The countdown process is registered
 * with the scheduler and disposed when it completes, when a new timer starts and on destroy.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.FWRetention
{
    public class FWRetItemController : TaldevexBehaviour
    {
        /// <summary>
        /// Set by Init to the item's index string, for example "3".
        /// </summary>
        private string mItemId = string.Empty;

        [SerializeField]
        private MultiStateButton mBackground;

        private Context mItemContext;
        private FWRetController mDialogController;
        private ProgressProcess mTimer;

        /// <summary>
        /// Parses the id string as a number, so "3" gives 3f; the dialog uses it to find the lowest
        /// and highest claimable rewards.
        /// </summary>
        public float ID { get { return float.Parse(mItemId); } }
        public string ItemId { get { return mItemId; } }

        /// <summary>
        /// True only when the context exists, has a "state" value and that value is
        /// REWARD_STATE_WAITING_FOR_COLLECTION (2); a missing context or key gives false.
        /// </summary>
        public bool CanClaim()
        {
            int state = -1;
            if (mItemContext != null && mItemContext.TryGetValue("state", out state))
            {
                return state == FWRetController.REWARD_STATE_WAITING_FOR_COLLECTION;
            }
            return false;
        }

        public void Init(FWRetController baseController, Context itemContext, string id)
        {
            mDialogController = baseController;
            mItemId = id;
            mItemContext = itemContext;

            // The "as" cast yields null when the node is absent or not a Context, and then no
            // fields are copied.
            Context reward = mItemContext.Exists("reward") as Context;

            if(reward != null)
            {
                Context ship = mItemContext.Get("ship");
                ship["name"] = reward.GetValueOrElse("name", string.Empty);
                ship["iconAtlas"] = reward.GetValueOrElse("iconAtlas", string.Empty);
                ship["iconSprite"] = reward.GetValueOrElse("iconSprite", string.Empty);
                ship["rootPath"] = reward.GetValueOrElse("rootPath", string.Empty);

                mItemContext["tag"] = reward.GetValueOrElse("tag", string.Empty);

                string invCategory = reward.GetValueOrElse("invCategory", string.Empty);
                // Stored as 1 or 0 for bindings: "Coins" gives 0, while any other category,
                // including an empty one, gives 1.
                mItemContext["showInfo"] = ShouldShowInfoDialog(invCategory) ? 1 : 0;
            }
            
            // Forces bindings on this object to re-read the values just written.
            gameObject.ForceUpdateContext();
        }

        public void OnCollectClick()
        {
            mDialogController.OnCollectClick(mItemId);
        }
        public void OnClick()
        {
            mDialogController.OnSelect(mItemId);
        }

        /// <summary>
        /// False for exactly seven inventory categories, which get no info dialog.
        /// </summary>
        private static bool ShouldShowInfoDialog(string invCategory)
        {
            return invCategory != "Part" && invCategory != "Core" && invCategory != "Scrap" && 
                invCategory != "Pattern" && invCategory != "Coins" && invCategory != "Amber" &&
                invCategory != "ShipTemplateDef";
        }

        public void OnInfoButtonPress()
        {
            Context reward = mItemContext.Exists("reward") as Context;
            
            string rewardType;
            // The type names the object, so type "x" opens the popup for "/objects.x" unless the
            // tag is "MysteryBox".
            if (reward.TryGetValue("type", out rewardType))
            {
                string type = reward.GetValueOrElse("type", string.Empty);
                string tag = reward.GetValueOrElse("tag", string.Empty);
                string category = reward.GetValueOrElse("invCategory", string.Empty);

                if (ShouldShowInfoDialog(category))
                {
                    if (tag == "MysteryBox")
                    {
                        Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(type, string.Empty, 1, 0);
                    }
                    else
                    {
                        Singleton<GameEventManager>.Inst.SpawnEventItemInfoPopup("/objects." + rewardType, 1, 0);
                    }
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            // Disposing here stops the scheduler holding a process that still points at this
            // item's context.
            DisposeTimer();
            mItemContext = null;
            mDialogController = null;
        }

        /// <summary> Set the timer to countdown for the appropriate time</summary>
        /// <param name="time">Time in seconds</param>
        public void SetTimer(float time)
        {
            Context timerContext = mItemContext.Get("timer");
            // The timer values are zeroed before the new process starts counting.
            timerContext["cur"] = 0.0F;
            timerContext["rem"] = 0.0F;
            timerContext["elapsed"] = 0.0F;

            // Any earlier timer is disposed first, so repeated SetTimer calls leave only one
            // process registered.
            DisposeTimer();

            mTimer = new ProgressProcess();
            // Runs for the given number of seconds, writes its progress into timerContext and
            // calls OnCompleteTimer at the end.
            mTimer.Init(Call.Make(OnCompleteTimer), time, 0.0F, timerContext);
            Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(mTimer);
        }

        /// <summary> Event set when the timer has completed counting down </summary>
        private void OnCompleteTimer()
        {
            DisposeTimer();
        }

        /// <summary> Cleans up the timer memory</summary>
        private void DisposeTimer()
        {
            Singleton<Lib.Engine.Event.Scheduler>.Inst.SafeUnregisterAndDispose(ref mTimer);
        }

        /// <summary> Pass selected status to MultiStateButton on this item</summary>
        public void SetSelected(bool selected)
        {
            mBackground.Selected = selected;
        }
    }
}
