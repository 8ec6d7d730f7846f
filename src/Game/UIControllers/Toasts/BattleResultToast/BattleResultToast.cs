/*
 * Shows a toast summarising a battle result. Init writes the result into the shared
 * dialog.battleResultToast context, binds the toast to it, plays a win, loss or draw animation and
 * sets up the cargo or target area. It then adds medal and resource-bonus rewards and registers to
 * close when the current view is disposed; in a combat view it closes right after setup.
 * StartToastAnimation later reveals the earned stars with staggered sounds and tweens and restarts
 * the cargo bar. All toasts of this type share one context node.
 */
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Controllers.Base;
using Game.Descriptor;
using Game.Entity;
using UnityEngine;

namespace Game.UIControllers.Toasts.BattleResultToast
{
    public class BattleResultToast : RewardToastController
    {
        /// <summary>
        /// Chooses which area shows under the result: the cargo bar or the victory panel bound to
        /// the AI template.
        /// </summary>
        private enum ResultMode
        {
            CargoMode,
            TargetMode,
        }

        private const string BATTLE_TOAST_CONTEXT = "dialog.battleResultToast";

        [SerializeField]
        private ContextMultiResourceBar CargoBar;

        [SerializeField]
        private ContextPathComponent m_TemplateVictoryPath;
        
        [SerializeField]
        private GameObject StarContainer;

        [SerializeField]
        private UIPlayTween[] StarTweens;

        [SerializeField]
        private UILabel m_ResultLabel;

        private BattleResultDescr mBattleResult;

        private ToastController mBattleResultToast;
        private Context mCurrentContext;

        /// <summary>
        /// Star count read from the toast context; StartToastAnimation uses it as the count of
        /// entries taken from the sound, delay and tween arrays.
        /// </summary>
        int stars = 0;

        private ResultMode mResultMode;
        private string mBattleId;

        private SoundInitParams[] mSoundInitParams_Stars = new SoundInitParams[3];
        /// <summary>
        /// One delay increase per star, rising in order, so star sounds are staggered one after
        /// another.
        /// </summary>
        private int[] mSoundStarDelays = new int[] { 1000, 1500, 2000 };

        public string BattleId
        {
            get { return mBattleId; }
            set { mBattleId = value; }
        }     

        public void Init(BattleResultDescr br, BattleResultController controller = null)
        {
            mBattleResult = br;            
            // The result is written before the toast binds to the context, so the bound widgets
            // and the reads below see the new values.
            mBattleResult.WriteToToastContext(Context.Root.Get(BATTLE_TOAST_CONTEXT));
            mBattleId = mBattleResult.BattleID;
            this.gameObject.SetContext(BATTLE_TOAST_CONTEXT);
            Context toastContext = Context.Root.Get(BATTLE_TOAST_CONTEXT);
            StarContainer.SetActive(false);

            // Defaults to 0, which leaves the star container hidden.
            stars = toastContext.GetValueOrElse("stars", 0);

            // With no current view, the label, animation and cargo area are skipped, but rewards
            // are still added.
            if(Singleton<RootView>.Inst.CurrentView != null)
            {
                BattleResultOutcomeDisplay outcomeDisplay = br.GetBattleResultOutcomeDisplay();
                // The outcome text is processed against the toast context before display.
                m_ResultLabel.text = toastContext.Process(outcomeDisplay.DisplayString);

                switch(outcomeDisplay.Outcome)
                {
                    case BattleResultOutcome.Win:
                        {
                            PlayToast("UIAssets/Prefabs/Toasts/ToastAnimations/VictoryToast", new Vector3(0, 150, 0));
                            break;
                        }
                    case BattleResultOutcome.Loss:
                        {
                            PlayToast("UIAssets/Prefabs/Toasts/ToastAnimations/DefeatToast", new Vector3(0, 200, 0));
                            break;
                        }
                    default:
                        {
                            PlayToast("UIAssets/Prefabs/Toasts/ToastAnimations/DrawToast", new Vector3(0, 150, 0));
                            break;
                        }
                }

                HandleCargoArea(outcomeDisplay.Outcome);

                // In a combat view the toast closes right after its display is set up, so no
                // rewards are added and no view events are registered.
                if(Singleton<RootView>.Inst.CurrentView is CombatView)
                {
                    Close();
                    return;
                }
            }

            Context reward = toastContext.Get("rewards");
            int medals;
            // Medals are added only when the rewards node has a medals value.
            if(reward.TryGetValue("medals",out medals))
            {
                AddMedalsReward(medals);
            }

            // Calculate Res Scoop
            ResourceScoopBonus();

            RegisterEvents();
        }

        protected override void OnTaldevexDestroy()
        {
            UnregisterEvents();

            base.OnTaldevexDestroy();
        }

        private void RegisterEvents()
        {
            // Unregistering first avoids a double subscription.
            UnregisterEvents();

            if (Singleton<RootView>.Inst.CurrentView != null)
            {
                Singleton<RootView>.Inst.CurrentView.OnViewDisposed += ResponseOnViewDisposed;
            }
        }

        private void UnregisterEvents()
        {
            if (Singleton<RootView>.Inst.CurrentView != null)
            {
                Singleton<RootView>.Inst.CurrentView.OnViewDisposed -= ResponseOnViewDisposed;
            }
        }

        private void ResponseOnViewDisposed()
        {
            Close();
        }

        /// <summary>
        /// On a win against a template with a non-empty victoryMessage, that message, processed and
        /// upper-cased in the configured culture, replaces the result label. mResultMode then
        /// chooses between the cargo bar and a victory panel bound to /objects.&lt;template&gt;.
        /// </summary>
        private void HandleCargoArea(BattleResultOutcome outcome)
        {
            string mTemplateName = string.Empty;

            //Setting up the Victory Area of the toast
            if (outcome == BattleResultOutcome.Win)
            {
                mTemplateName = mBattleResult.GetAITemplate;

                if (!string.IsNullOrEmpty(mTemplateName))
                {
                    Context victoryTemplate = Context.Root.Exists("objects." + mTemplateName) as Context;

                    if (victoryTemplate != null)
                    {
                        string victoryMessage;
                        if (victoryTemplate.TryGetValue("victoryMessage", out victoryMessage))
                        {
                            if (!string.IsNullOrEmpty(victoryMessage))
                            {
                                m_ResultLabel.text = victoryTemplate.Process(victoryMessage).ToUpper(Singleton<Config>.Inst.CURRENT_CULTURE);
                            }
                        }
                    }
                }
            }

            switch (mResultMode)
            {
                case ResultMode.CargoMode:
                    {
                        // Removing before adding keeps a single subscription to the cargo bar.
                        CargoBar.OnFinished -= OnCargoAnimationFinished;
                        CargoBar.OnFinished += OnCargoAnimationFinished;
                        
                        m_TemplateVictoryPath.gameObject.SetActive(false);
                        CargoBar.gameObject.SetActive(true);
                        break;
                    }
                case ResultMode.TargetMode:
                    {
                        m_TemplateVictoryPath.Path = "/objects." + mTemplateName;
                        m_TemplateVictoryPath.gameObject.SetActive(true);

                        CargoBar.gameObject.SetActive(false);
                        break;
                    }
            }
        }

        public override void StartToastAnimation()
        {
            if(this == null)
            {
                return;
            }
            
            // Example: with 2 stars, two sounds play with the first two delays and the first two
            // tweens run.
            if(stars > 0)
            {
                StarContainer.SetActive(true);

                for (int i = 0; i < stars; i++)
                {
                    mSoundInitParams_Stars[i] = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattleresultstar", null);

                    if (mSoundInitParams_Stars[i] != null)
                    {
                        mSoundInitParams_Stars[i].DelayIncrease = mSoundStarDelays[i];
                        Singleton<AudioEngine>.Inst.Play(mSoundInitParams_Stars[i]);
                    }

                    StarTweens[i].Play(true);
                }
            }

            // The cargo bar animation is restarted only in cargo mode, where the bar is shown.
            if (mResultMode == ResultMode.CargoMode)
            {
                CargoBar.ResetAnimation();
            }

            // Marked ready before the base animation starts.
            AnimationReady = true;

            base.StartToastAnimation();
        }

        private void OnToastDisposed(ToastController tc)
        {
            if(mBattleResultToast.Finished)
            {
            }

            if (CargoBar != null)
            {
                CargoBar.OnFinished -= OnCargoAnimationFinished;
            }

            mBattleResultToast.OnDispose -= OnToastDisposed;
            mBattleResultToast = null;
        }

        private void OnCargoAnimationFinished()
        {
            
        }

        [ContextMenu("Test Res Scoop")]
        private void ResourceScoopBonus()
        {
            // Only resources with a positive bonus become rewards. Each uses the processed name,
            // icon file and root path from objects.<resType>, with an empty rarity.
            BattleResultDescr.ResourceResult[] res = mBattleResult.GetLocalPlayerResult().res;

            for (int i = 0; i < res.Length; i++)
            {
                int bonus = res[i].bonus;

                if (bonus > 0)
                {
                    string resType = res[i].resType;

                    Context resContext = Context.Root.Get("objects." + resType);
                    string instanceTitle = resContext.Process(resContext.GetValueOrElse("name", string.Empty));
                    string instanceIconFile = resContext.GetValueOrElse("invCategoryData.instanceIconFile", string.Empty);
                    string rootPath = resContext.GetValueOrElse("rootPath", string.Empty);
                    string rarity = string.Empty;

                    AddGenericReward("+", bonus, instanceTitle, instanceIconFile, rootPath, rarity);
                }
            }
        }
    }
}
