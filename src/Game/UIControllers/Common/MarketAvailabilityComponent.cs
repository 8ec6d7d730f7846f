/*
 * Shows a single logo and label naming the market an item is offered through, or hides both. On
 * every context update, UpdateValue first tries the peak-play count and then the market count. The
 * chosen id is matched against the serialized icon list by SwitchState, which sets the sprite,
 * tint and processed label text. Hide runs on Awake and whenever no count, id or icon matches.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.Common
{
    public class MarketAvailabilityComponent : ContextBindComponent
    {
        /// <summary>
        /// One selectable look: Id is compared against the state name, and LabelText is passed
        /// through Context.Root.Process before it is shown.
        /// </summary>
        [System.Serializable]
        private struct MarketIcon
        {
            //"BlackMarket"
            public string Id;
            //"[/s.black_market_title:U]"
            public string LabelText;
            //"ui_icons_logo_larus_01"
            public string LogoSprite;
            public Color LogoTint;
        }

        [SerializeField] private UISprite m_Sprite;
        [SerializeField] private UILabel m_Label;

        /// <summary>
        /// The first and third defaults share the same logo sprite and differ only by tint and
        /// label.
        /// </summary>
        [SerializeField] private List<MarketIcon> m_MarketIcons = new List<MarketIcon>
        {
            new MarketIcon
            {
                Id = "BlackMarket",
                LogoSprite = "ui_icons_logo_larus_01",
                LogoTint = new Color(1.0f, 0.35f, 0.35f), // red for blackmarket
                LabelText = "[/s.black_market_title:U]"
            },
            new MarketIcon
            {
                Id = "GeneralStore",
                LogoSprite = "ui_icons_logo_algol_01",
                LogoTint = new Color(0.16f, 0.70f, 1.0f), // raticus blue
                LabelText = "[/s.general_store:U]"
            },
            new MarketIcon
            {
                Id = "PeakPlay",
                LogoSprite = "ui_icons_logo_larus_01",
                LogoTint = Color.yellow,
                LabelText = "[/s.find_target:U]"
            }
        };
        
        /// <summary>
        /// A change to either count triggers UpdateValue; inMarketList is read there too but is not
        /// part of this bind string.
        /// </summary>
        private const string BIND_STRING = "[inMarketCount][inPeakPlayCount]";

        protected override void Awake()
        {
            // Hiding before base.Awake keeps the sprite and label off until the first update picks
            // an icon.
            Hide();
            base.Awake();
        }

        public override string GetBindString()
        {
            return BIND_STRING;
        }

        protected override void UpdateValue(Context context)
        {
            // Check Peak Play first since an item could be in both, 
            // Peak Play should take precedence
            if (TrySelectPeakPlay(context) == false) //No peak play
            {
                if(TrySelectMarket(context) == false) //No markets
                {
                    Hide();
                }
            }
        }

        private bool TrySelectPeakPlay(Context context)
        {
            // A missing count reads as 0, so peak play is not selected and the market check runs
            // instead.
            int peakCount = context.GetValueOrElse("inPeakPlayCount", 0);
            if (peakCount == 0)
            {
                return false;
            }

            SwitchState("PeakPlay");
            return true;
        }

        private bool TrySelectMarket(Context context)
        {
            int marketCount = context.GetValueOrElse("inMarketCount", 0);
            if (marketCount == 0)
            {
                return false;
            }

            // The state name is the text before the first '.', so an id such as
            // "GeneralStore.item" selects the GeneralStore icon.
            string marketId = context.GetValueOrElse("inMarketList.0", string.Empty);
            if (!string.IsNullOrEmpty(marketId))
            {
                string sub = marketId.Substring(0, marketId.IndexOf("."));
                SwitchState(sub);
            }
            else
            {
                // Returning false here makes UpdateValue hide the icon even though the market
                // count is non-zero.
                Debug.Log("Market Count " + marketCount + ".  MarketId : empty");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Selects the first icon whose Id equals sub. An unknown id hides the icon, yet
        /// TrySelectMarket still reports success.
        /// </summary>
        private void SwitchState(string sub)
        {
            for(int i = 0; i < m_MarketIcons.Count; i++)
            {
                if (m_MarketIcons[i].Id == sub)
                {
                    if(m_Sprite != null)
                    {
                        m_Sprite.spriteName = m_MarketIcons[i].LogoSprite;
                        m_Sprite.color = m_MarketIcons[i].LogoTint;
                        m_Sprite.enabled = true;
                    }

                    if (m_Label != null)
                    {
                        m_Label.text = Context.Root.Process(m_MarketIcons[i].LabelText);
                        m_Label.enabled = true;
                    }
                    return;
                }
            }

            //Did not find the corresponding marketIcon, hide this interface piece
            Hide();
        }
        
        /// <summary>
        /// Only the sprite and label components are disabled; this component's GameObject stays
        /// active, so later updates can show them again.
        /// </summary>
        private void Hide()
        {
            if(m_Sprite != null)
            {
                m_Sprite.enabled = false;
            }

            if(m_Label != null)
            {
                m_Label.enabled = false;
            }
        }
    }
}
