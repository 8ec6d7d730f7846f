/*
 * Fills one input-help row from an InputLineData: title and info text, up to two input sprites
 * joined by an "or" label, and buttons that run a script trigger. The trigger buttons are enabled
 * only while the trigger system reports the row's trigger as pending completion. A click asks for
 * confirmation in a popup and fires the trigger on a "yes". After the sprites are chosen, the
 * title and info labels are re-anchored so their right edge meets the visible sprite, or the row's
 * own right side when no sprite is shown.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using System;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings.InputHelpLineControllers
{
    public class InputLineController : TaldevexBehaviour
    {
        [SerializeField] private UILabel m_TitleLabel;
        [SerializeField] private UILabel m_InfoLabel;

        [SerializeField] private GameObject m_ScriptTriggerButton;
        [SerializeField] private MultiStateButton m_ScriptTriggerButtonFullRow;

        [SerializeField] private UISprite m_FirstSprite;
        [SerializeField] private UISprite m_SecondSprite;
        [SerializeField] private UILabel m_OrLabel;

        /// <summary>
        /// Kept so OnStartScriptResponse can fire this row's trigger after the popup is answered.
        /// </summary>
        private InputLineData mData;

        public void Init(InputLineData data)
        {
            mData = data;

            if (m_TitleLabel!=null)
            {
                // An empty title or info gives an empty label instead of being passed through
                // Context.Root.Process.
                m_TitleLabel.text = string.IsNullOrEmpty(data.Title) ? string.Empty : Context.Root.Process(data.Title);
            }

            if (m_InfoLabel!=null)
            {
                m_InfoLabel.text = string.IsNullOrEmpty(data.Info) ? string.Empty : Context.Root.Process(data.Info);
            }

            // If either sprite or the "or" label is missing, Init stops here, which leaves the
            // trigger buttons and label anchors as the prefab set them.
            if (m_FirstSprite == null || m_SecondSprite == null || m_OrLabel == null)
            {
                return;
            }
            
            // A lone sprite is moved into FirstSprite, so the code below only handles none, one
            // and two. Example: FirstSprite "" with SecondSprite "keyA" becomes "keyA" and null.
            // The change is written into data.
            if (string.IsNullOrEmpty(data.FirstSprite) && !string.IsNullOrEmpty(data.SecondSprite))
            {
                data.FirstSprite = data.SecondSprite;
                data.SecondSprite = null;
            }

            // A single sprite is drawn in the m_SecondSprite slot, and the first slot and "or"
            // label are hidden. With no sprite all three are hidden. With two sprites the first
            // slot, the "or" label and the second slot are all shown.
            if (string.IsNullOrEmpty(data.SecondSprite))
            {
                m_FirstSprite.gameObject.SetActive(false);
                m_OrLabel.gameObject.SetActive(false);

                if (string.IsNullOrEmpty(data.FirstSprite))
                {
                    m_SecondSprite.gameObject.SetActive(false);
                }
                else
                {
                    m_SecondSprite.gameObject.SetActive(true);
                    m_SecondSprite.spriteName = data.FirstSprite;
                }
            }
            else
            {
                m_FirstSprite.gameObject.SetActive(true);
                m_SecondSprite.gameObject.SetActive(true);
                m_OrLabel.gameObject.SetActive(true);

                m_FirstSprite.spriteName = data.FirstSprite;
                m_SecondSprite.spriteName = data.SecondSprite;
            }

            // Stays false unless the row names a trigger, the base controller and its trigger
            // system exist, and the system reports the trigger as pending completion.
            bool shouldShowScriptTriggerButton = false;
            if (!String.IsNullOrEmpty(data.ScriptTrigger) && Singleton<RootView>.Inst.BaseControl != null && Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem!=null)
            {
                shouldShowScriptTriggerButton = Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem.IsTriggerPendingCompletion(data.ScriptTrigger);
            }

            if (m_ScriptTriggerButton != null)
            {
                if (string.IsNullOrEmpty(data.ScriptTrigger) || Singleton<RootView>.Inst.BaseControl==null || Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem==null)
                {
                    m_ScriptTriggerButton.SetActive(shouldShowScriptTriggerButton);
                }
                else
                {
                    m_ScriptTriggerButton.SetActive(shouldShowScriptTriggerButton);
                }
                
            }

            if (m_ScriptTriggerButtonFullRow != null)
            {
                m_ScriptTriggerButtonFullRow.ButtonEnabled = shouldShowScriptTriggerButton;
            }
            
            // In NGUI, an anchor with relative 0 ties the labels' right edge to the left side of
            // the target, and relative 1 ties it to the target's right side. The first slot is
            // checked first because it is active only when two sprites are shown. Otherwise the
            // single-sprite slot is used, and otherwise the row itself.
            if (m_FirstSprite!=null && m_FirstSprite.gameObject.activeInHierarchy)
            {
                m_InfoLabel.rightAnchor.relative = m_TitleLabel.rightAnchor.relative = 0f;
                m_InfoLabel.rightAnchor.target = m_TitleLabel.rightAnchor.target = m_FirstSprite.transform;
            }
            else
            {
                if (m_SecondSprite != null && m_SecondSprite.gameObject.activeInHierarchy)
                {
                    m_InfoLabel.rightAnchor.relative = m_TitleLabel.rightAnchor.relative = 0f;
                    m_InfoLabel.rightAnchor.target = m_TitleLabel.rightAnchor.target = m_SecondSprite.transform;
                }
                else
                {
                    m_InfoLabel.rightAnchor.relative = m_TitleLabel.rightAnchor.relative = 1f;
                    m_InfoLabel.rightAnchor.target = m_TitleLabel.rightAnchor.target = transform;
                }
            }

            // Refreshes the anchors at once so the new targets and relative values take effect on
            // this layout pass.
            m_TitleLabel.UpdateAnchors();
            m_InfoLabel.UpdateAnchors();
        }

        /// <summary>
        /// Gives the full-row button and the MultiStateButton found under the small trigger button
        /// the same enabled state.
        /// </summary>
        private void EnableButtons(bool enabled)
        {
            if (m_ScriptTriggerButtonFullRow != null)
            {
                m_ScriptTriggerButtonFullRow.ButtonEnabled = enabled;
            }
            if (m_ScriptTriggerButton != null)
            {
                MultiStateButton scriptTriggerMultiStateButton = m_ScriptTriggerButton.GetComponentInChildren<MultiStateButton>();
                if (scriptTriggerMultiStateButton != null)
                {
                    scriptTriggerMultiStateButton.ButtonEnabled = enabled;
                }
            }
        }
        /// <summary>
        /// The buttons are disabled before the popup is queued, so the row takes no further trigger
        /// clicks while the confirmation is open. They are enabled again only when the answer is
        /// not "yes".
        /// </summary>
        public void OnTriggerScriptClick()
        {
            EnableButtons(false);
            
            Singleton<GameEventManager>.Inst.AddPopupDialog("runCombatTut", "/dialog.messagebox.runCombatTut", Call<GameObject>.Make(OnStartScriptResponse),
            string.Empty,
            string.Empty);
        }

        /// <summary>
        /// The popup reports the chosen button through the name of the object it passes in. On
        /// "yes" the buttons stay disabled, and the trigger fires only if the base controller and
        /// its trigger system exist. Any other answer enables the buttons again.
        /// </summary>
        private void OnStartScriptResponse(GameObject obj)
        {
            if (obj.name == "yes")
            {
                BaseController probablyABaseController = Singleton<RootView>.Inst.BaseControl;
                ScriptTriggerController ScriptTriggerSystem = probablyABaseController == null ? null : probablyABaseController.ScriptTriggerSystem;

                if (ScriptTriggerSystem!=null)
                {
                    ScriptTriggerSystem.Trigger(mData.ScriptTrigger);
                }
            }
            else
            {
                EnableButtons(true);
            }
        }
    }
}
