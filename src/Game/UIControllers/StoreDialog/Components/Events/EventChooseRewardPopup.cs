/*
 * A reward choice popup for a DestroyCargoEventController prize group. ComponentSetup holds one
 * layout per prize count. Init turns on the layout whose slot count equals the number of prizes,
 * hides the others, and gives each slot its prize path and its claim, brag and info actions. The
 * card prefabs load on their own and report back through the On...PrefabLoaded methods, which
 * attach each card to its slot. Each slot's PrizeComponents then forwards the card's clicks to the
 * stored actions. Info button visibility is kept in the slot, so it reaches the card whether the
 * card loads before or after Init.
 */
using System;
using Game.Utils;
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Logging;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Event.Utils;

namespace Game.UIControllers.StoreDialog.Components.Events
{
    public sealed class EventChooseRewardPopup : DialogController
    {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(EventChooseRewardPopup));

        /// <summary>
        /// One prize slot: a context path plus the loaded card, whose click events it forwards to
        /// the actions set by Init.
        /// </summary>
        [System.Serializable]
        public class PrizeComponents : Disposable
        {
            [SerializeField]
            private ContextPathComponent m_ContextPath;
            [SerializeField]
            private EventChooseRewardCardProperties m_LoadedProperties;

            private Action mOnClaimEvent;
            private Action mOnInfoEvent;
            private Action mOnBragEvent;

            /// <summary>
            /// Visibility starts true and is kept here, so RegisterLoadedProperties can apply it to
            /// a card that arrives later.
            /// </summary>
            private bool mInfoButtonVisible = true;

            public string ContextPath { get { return m_ContextPath.Path; } set { m_ContextPath.Path = value; } }
            public bool ShowInfoButton
            {
                get { return mInfoButtonVisible; }
                set
                {
                    mInfoButtonVisible = value;
                    if (m_LoadedProperties != null)
                    {
                        m_LoadedProperties.SetInfoButtonActive(mInfoButtonVisible);
                    }
                }
            }
            /// <summary>
            /// Write-only. An action left unset makes the matching click do nothing.
            /// </summary>
            public Action OnClaimEvent { set { mOnClaimEvent = value; } }
            public Action OnInfoEvent { set { mOnInfoEvent = value; } }
            public Action OnBragEvent { set { mOnBragEvent = value; } }

            /// <summary>
            /// Detaches from the card so its clicks no longer reach this slot.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();
                if (m_LoadedProperties != null)
                {
                    UnregisterFromLoadedPropertiesEvents();
                    m_LoadedProperties = null;
                }
            }

            /// <summary>
            /// The previous card is detached before the new one is hooked up, so only the latest
            /// card drives this slot. Passing null just detaches.
            /// </summary>
            public void RegisterLoadedProperties(EventChooseRewardCardProperties props)
            {
                UnregisterFromLoadedPropertiesEvents();
                m_LoadedProperties = props;
                RegisterToLoadedPropertiesEvents();

                if (m_LoadedProperties != null)
                {
                    m_LoadedProperties.SetInfoButtonActive(mInfoButtonVisible);
                }
            }

            private void RegisterToLoadedPropertiesEvents()
            {
                if (m_LoadedProperties == null)
                {
                    return;
                }

                // Removing before adding keeps each handler attached once if the same card is
                // registered again.
                UnregisterFromLoadedPropertiesEvents();

                m_LoadedProperties.OnInfoButtonClick += OnLoadedProperties_OnInfoButtonClick;
                m_LoadedProperties.OnClaimButtonClick += OnLoadedProperties_OnClaimButtonClick;
                m_LoadedProperties.OnBragButtonClick += OnLoadedProperties_OnBragButtonClick;
            }

            private void UnregisterFromLoadedPropertiesEvents()
            {
                if (m_LoadedProperties == null)
                {
                    return;
                }

                m_LoadedProperties.OnInfoButtonClick -= OnLoadedProperties_OnInfoButtonClick;
                m_LoadedProperties.OnClaimButtonClick -= OnLoadedProperties_OnClaimButtonClick;
                m_LoadedProperties.OnBragButtonClick -= OnLoadedProperties_OnBragButtonClick;
            }

            /// <summary>
            /// The card argument is ignored, because the forwarded action already captures its
            /// prize.
            /// </summary>
            private void OnLoadedProperties_OnInfoButtonClick(EventChooseRewardCardProperties prop)
            {
                if (mOnInfoEvent != null)
                {
                    mOnInfoEvent();
                }
            }

            private void OnLoadedProperties_OnClaimButtonClick(EventChooseRewardCardProperties prop)
            {
                if (mOnClaimEvent != null)
                {
                    mOnClaimEvent();
                }
            }

            private void OnLoadedProperties_OnBragButtonClick(EventChooseRewardCardProperties prop)
            {
                if (mOnBragEvent != null)
                {
                    mOnBragEvent();
                }
            }
        }

        /// <summary>
        /// One layout: the root object to show or hide, and its prize slots in prize order.
        /// </summary>
        [System.Serializable]
        public class PrizeUISetup : Disposable
        {
            public GameObject RootObject;
            public PrizeComponents[] Items;

            /// <summary>
            /// Disposes each slot that is not already disposed, then drops the references.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();

                RootObject = null;

                if (Items != null)
                {
                    foreach (var item in Items)
                    {
                        if (!IsNullOrDisposed(item))
                        {
                            item.Dispose();
                        }
                    }
                    Items = null;
                }
            }
        }

        /// <summary>
        /// The prefab callbacks below treat index 0 as the single-card layout and index 1 as the
        /// layout with left and right cards.
        /// </summary>
        [SerializeField]
        private PrizeUISetup[] ComponentSetup;

        [SerializeField]
        private ContextPathComponent m_Path;

        private DestroyCargoEventController mController;
        private DestroyCargoEventController.PrizeGroup mPrizeGroup;

        public void Init(DestroyCargoEventController controller, DestroyCargoEventController.PrizeGroup prizeGroup)
        {
            mController = controller;
            mPrizeGroup = prizeGroup;

            if (m_Path != null)
            {
                m_Path.Path = mController.FullContextStr;
            }

            // With two prizes, a layout with two slots is shown and a one-slot layout is hidden.
            // If no layout matches, all stay hidden, and every matching layout is filled.
            int numPrizes = mPrizeGroup.Prizes.Count;
            foreach (var uiSetup in ComponentSetup)
            {
                if (numPrizes == uiSetup.Items.Length)
                {
                    uiSetup.RootObject.SetActive(true);
                    for (int ii = 0; ii < numPrizes; ++ii)
                    {
                        // prizeData is declared inside the loop, so each lambda below captures its
                        // own prize.
                        var prizeData = mPrizeGroup.Prizes[ii];
                        var ctrl = uiSetup.Items[ii];
                        ctrl.ContextPath = prizeData.PrizeId;

                        // Bragging uses the reward context, or its completedItem child when one
                        // exists.
                        ctrl.OnBragEvent = () =>
                        {
                            Context c = prizeData.ContextVal.Get("reward");
                            var fullContext = c.Exists("completedItem") as Context;
                            if (fullContext != null)
                            {
                                c = fullContext;
                            }

                            EventUIUtils.GenerateEventPrizeBragMessage(gameObject, c);
                        };
                        var actualType = prizeData.ContextVal.GetValueOrElse("reward.type", string.Empty);
                        // Built once per prize, before the lambdas: a reward type X gives
                        // objects.X, the path the item info popup opens.
                        var itemContext = StringUtil.EmptyStringBuilder.Append("objects.").Append(actualType).ToString();

                        // Claiming sends the group and prize ids to the controller and then closes
                        // the popup.
                        ctrl.OnClaimEvent = () =>
                        {
                            log.Info("Claim reward: ", prizeData.PrizeId);
                            mController.TryClaimPrize(mPrizeGroup.GroupId, prizeData.PrizeId);
                            Close();
                        };
                        var category = prizeData.ContextVal.GetValueOrElse("reward.invCategory", string.Empty);
                        // Scrap, Part and Core rewards get neither an info button nor an info
                        // action.
                        if (category == "Scrap" || category == "Part" || category == "Core")
                        {
                            ctrl.ShowInfoButton = false;
                        }
                        else
                        {
                            ctrl.ShowInfoButton = true;
                            // A MysteryBox opens the box info for its reward type. Any other
                            // reward opens the item info popup for its objects path.
                            if (prizeData.ContextVal.GetValueOrElse("reward.tag", string.Empty) == "MysteryBox")
                            {
                                var mysteryBoxType = prizeData.ContextVal.GetValueOrElse("reward.type", string.Empty);
                                ctrl.OnInfoEvent = () =>
                                {
                                    GameEventManager.Inst.LoadMysteryBoxInfo(mysteryBoxType);
                                };
                            }
                            else
                            {
                                ctrl.OnInfoEvent = () =>
                                {
                                    GameEventManager.Inst.SpawnEventItemInfoPopup(itemContext);
                                };
                            }
                        }
                    }
                }
                else
                {
                    uiSetup.RootObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Disposes each layout, which disposes its slots and detaches them from their cards.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if (ComponentSetup != null)
            {
                foreach (var component in ComponentSetup)
                {
                    if (!Disposable.IsNullOrDisposed(component))
                    {
                        component.Dispose();
                    }
                }

                ComponentSetup = null;
            }
        }

        /// <summary>
        /// The left card of the two-prize layout fills slot 0 of ComponentSetup[1].
        /// </summary>
        public void OnDoubleLeftPrefabLoaded(GameObject obj)
        {
            var props = obj.GetComponent<EventChooseRewardCardProperties>();

            var components = ComponentSetup[1];
            components.Items[0].RegisterLoadedProperties(props);
        }

        /// <summary>
        /// The right card fills slot 1 of the same two-prize layout.
        /// </summary>
        public void OnDoubleRightPrefabLoaded(GameObject obj)
        {
            var props = obj.GetComponent<EventChooseRewardCardProperties>();

            var components = ComponentSetup[1];
            components.Items[1].RegisterLoadedProperties(props);
        }

        /// <summary>
        /// The single card fills slot 0 of ComponentSetup[0].
        /// </summary>
        public void OnSinglePrefabLoaded(GameObject obj)
        {
            var props = obj.GetComponent<EventChooseRewardCardProperties>();

            var components = ComponentSetup[0];
            components.Items[0].RegisterLoadedProperties(props);
        }
    }
}
