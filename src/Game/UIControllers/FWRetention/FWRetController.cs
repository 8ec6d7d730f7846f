using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.FWRetention.InitData;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.FWRetention
{
    public class FWRetController : DialogController, IPropertyInitialisableDialog<FWRDialogInitData>
    {
        #region Unity Inspector Variables

        [SerializeField]
        private ContextPathComponent mPrizeContext;

        [SerializeField]
        private UITable ItemTable;

        [SerializeField]
        private GameObject ItemPrefab;

        #endregion

        /// <summary>
        /// These entries are built one per day in the order of "reward.N" contexts, so the index
        /// equals the item id.
        /// </summary>
        private FWRetItemController[] mItems;
        private FWRController mFWRController;
        private bool mIsLoaded;
        /// <summary>
        /// This is set by any Close, so it also stops a second collect request and the
        /// script-trigger reopen after the dialog is closing.
        /// </summary>
        private bool mRewardCollected = false;

        /// <summary> This is the state when the reward state is not known </summary> 
        private const int REWARD_STATE_UNKNOWN = -1;
        /// <summary> This is the state when a reward has passed us by without it being collected </summary>
        private const int REWARD_STATE_MISSED = 0;
        /// <summary> This is the state when a reward has passed us by and it was collected by us </summary>
        private const int REWARD_STATE_COLLECTED = 1;
        /// <summary> This is the state when a reward has passed us by and it is waiting to be collected by us </summary>
        public const int REWARD_STATE_WAITING_FOR_COLLECTION = 2;
        /// <summary> This is the state when a reward is the next one up </summary>
        private const int REWARD_STATE_NEXT = 3;
        /// <summary> This is the state when a reward is yet to be unlocked </summary>
        private const int REWARD_STATE_FUTURE = 4;

        private static readonly Logger log = Log.GetLoggerForClass(typeof(FWRetController));

        public void InitDialog(FWRDialogInitData data)
        {
            if (data.Controller.IsNullOrDisposed())
            {
                Close();
                return;
            }
            mFWRController = data.Controller;

            UpdateDialog();
            // This is set after the first build so the prize panel focus is only applied on the
            // initial load.
            mIsLoaded = true;
        }

        private void Update()
        {
            //if a script trigger starts while the dialog is open, close it and reopen it once the script trigger has concluded
            if (Singleton<RootView>.Inst.ScriptTriggerRunning && mFWRController != null && !mRewardCollected)
            {
                log.Info("FWR is open when a script trigger has started. Closing dialog and re-opening when tutorial has ended");
                Singleton<RootView>.Inst.CallOnScriptTriggerConcluded = Call.Make<FWRController>(Singleton<GameEventManager>.Inst.OnFWROpen, mFWRController);
                Close();
            }
        }

        /// <summary> Refresh the dialog with updated data </summary>
        private void UpdateDialog()
        {
            Context FWRContext = mFWRController.CurrentContext;
            gameObject.SetContext(mFWRController.FullContextStr);

            int numDays = -1;
            int focus = -1;
            if (!FWRContext.TryGetValue("days", out numDays))
            {
                numDays = -1;
            }
            if (!FWRContext.TryGetValue("focus", out focus))
            {
                // With no "focus" value the first day is shown in the prize panel.
                focus = 0;
            }
            float remTime = -1;
            FWRContext.TryGetValue("timer.rem", out remTime);
            bool foundNextItem = false;
            // A missing "days" leaves numDays at -1, and creating an array with a negative length
            // throws.
            mItems = new FWRetItemController[numDays];

            for (int i = 0; i < numDays; ++i)
            {
                GameObject item = NGUITools.AddChild(ItemTable.gameObject, ItemPrefab);
                NGUITools.AdjustDepth(item, NGUITools.CalculateNextDepth(ItemTable.gameObject));
                mItems[i] = item.GetComponent<FWRetItemController>();
                mItems[i].gameObject.SetContext(i.ToString());
                Context reward = FWRContext.Get("reward." + i.ToString());
                mItems[i].Init(this, reward, i.ToString());
                
                float delay = -1;
                reward.TryGetValue("delay", out delay);

                if(mIsLoaded == false && focus == i)
                {
                    mPrizeContext.gameObject.SetContext("reward." + i.ToString());
                }
                
                int state = -1;
                reward.TryGetValue("state", out state);

                // Only the first reward in the NEXT state gets the raw remaining time; earlier
                // ones get no timer.
                if(!foundNextItem)
                {
                    if(state == REWARD_STATE_NEXT)
                    {
                        foundNextItem = true;
                        mItems[i].SetTimer(remTime);
                    }
                }
                else
                {
                    // Each later reward unlocks its own delay after the previous one, so timers
                    // accumulate: with 100 s remaining and delays 60 and 60, the next two show 160
                    // s and 220 s.
                    remTime += delay;
                    mItems[i].SetTimer(remTime);
                }
            }
        }

        public override void Close()
        {
            mRewardCollected = true;
            base.Close();
        }

        protected override void OnTaldevexDestroy()
        {
            mFWRController = null;
            base.OnTaldevexDestroy();
        }

        /// <summary> Collect a reward on the server and close the dialog </summary>
        /// <param name="id">The id of the item to be collected</param>
        public void OnCollectClick(string id)
        {
            if(!mRewardCollected)
            {
                mFWRController.CollectReward(id);
            }
            Close();
        }

        /// <summary> Update what prize item is currently selected </summary>
        /// <param name="id">The id of the newly selected item</param>
        public void OnSelect(string id)
        {
            mPrizeContext.gameObject.SetContext("reward." + id);
            for(int i = 0; i < mItems.Length; i++)
            {
                mItems[i].SetSelected(id == mItems[i].ItemId);
            }
        }

        public void CollectAllRewards()
        {
            // Ids are day indices parsed as floats; starting at +infinity and 0 lets the first
            // claimable id become the lowest.
            float lowestClaimableId = float.PositiveInfinity;
            float highestClaimableId = 0.0f;
            int numClaimableRewards = 0;
            for(int i = 0; i < mItems.Length; i++)
            {
                if(mItems[i].CanClaim())
                {
                    float thisId = mItems[i].ID;
                    if(thisId < lowestClaimableId)
                    {
                        lowestClaimableId = thisId;
                    }
                    else if(thisId > highestClaimableId)
                    {
                        highestClaimableId = thisId;
                    }
                    numClaimableRewards++;
                }
            }

            if(numClaimableRewards > 0)
            {
                if(numClaimableRewards == 1)
                {
                    mFWRController.CollectReward(lowestClaimableId.ToString());
                }
                else
                {
                    // Several claimable rewards are sent as one inclusive range from lowest to
                    // highest id.
                    mFWRController.CollectRange(lowestClaimableId, highestClaimableId);
                }
            }
        }

        public override void BackButtonClose()
        {
            // Pressing back claims everything waiting before closing, so rewards are not lost by
            // dismissing the dialog.
            CollectAllRewards();
            base.BackButtonClose();
        }
    }
}
