/*
 * Blueprint card for the handheld list that binds two context-path components to the item's token
 * data. It then either rebinds itself to the live blueprint controller's context or falls back to
 * the base card setup. The equip button raises OnEquipEvent with this card. The token info button
 * queues a stats popup, which is pointed at the card's context path with "completedItem" as its
 * content path once loaded.
 */
using System;
using Game.UIControllers.Common.ResearchPopupDialog;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.Common.ResearchPopupDialog.Handheld;
using Game.UIControllers.ManageModuleDialog;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.UIManagement;
using UnityEngine;
using GameData = Lib.Engine.GameData;

namespace Game.UIControllers.Blueprints.Components.Handheld {
    public class HandheldBlueprintItemCardSelfManage : HandheldBlueprintItemCard {
        [SerializeField] private ContextPathComponent m_TokenTypePath;
        [SerializeField] private ContextPathComponent m_TokenVersionTypePath;

        public event Action<ScrollingCardController> OnEquipEvent;

        public override void Init(int index, string contextPath) {
            // Strips every "objects." substring, so "objects.bp_x" gives the id "bp_x" used for
            // the controller lookup.
            mCardId = contextPath.Replace("objects.", string.Empty);

            // setup the typepath component
            var finalItemTypeCheck = GameData.Context.Root.Get(contextPath + ".finalItemType");

            // Both paths get the same value: a path starting with "/" is used unchanged, otherwise
            // "objects.bp_x" becomes "/objects.bp_x.completedItem".
            if (PersistentComponentController.IsPersistentComponent(finalItemTypeCheck)) {
                m_TokenTypePath.Path = m_TokenVersionTypePath.Path =
                    contextPath.StartsWith("/") ? contextPath : "/" + contextPath + ".completedItem";
            }
            else {
                // The version path is the rooted item path, such as "/objects.bp_x", and the type
                // path appends ".completedItem" to it.
                m_TokenVersionTypePath.Path = contextPath.StartsWith("/") ? contextPath : "/" + contextPath;
                m_TokenTypePath.Path = m_TokenVersionTypePath.Path + ".completedItem";
            }

            // fix for finalItemType being null and potentially causing
            // certain blueprint contexts not to be updated until
            // they're already complete
            var foundCtrl = Singleton<RootView>.Inst.BaseControl.GetBlueprint(mCardId);
            if (foundCtrl != null) {
                // A missing display count reads as 0 and also takes this branch.
                if (foundCtrl.CurrentContext
                        .GetValueOrElse("type.completedItem.consumableContext.displayCount", 0) == 0) {
                    // context hasn't been updated from null
                    // swap in the blueprint controller context string
                    mContextPath = foundCtrl.FullContextStr;
                    // Only the version path moves to the controller's ".type" context; the type
                    // path keeps the value set above.
                    m_TokenVersionTypePath.Path = StringUtil.EmptyStringBuilder
                        .Append("/").Append(foundCtrl.FullContextStr).Append(".type").ToString();
                    gameObject.SetContext(mContextPath);
                    RegisterControllerEvents();
                    mBlueprint.Init(foundCtrl);

                    // Returning here skips base.Init, so this branch does the context, event,
                    // blueprint and script id setup itself.
                    SetupScriptId(index);
                    return;
                }
            }

            base.Init(index, contextPath);
        }

        public void OnEquipButtonPressed() {
            if (OnEquipEvent != null) {
                OnEquipEvent(this);
            }
        }

        public void OnTokenInfoButtonPressed() {
            Singleton<UIManager>.Inst.QueueDialog("StatsPopup",
                "UIAssets/Prefabs/Platforms/HandheldDevice/Common/Handheld-StatsPopupDialog.prefab",
                Call<GameObject>.Make(OnStatsPopupLoaded), (int)DialogID.ConsumableStatDeltaPopupDialogController);
        }

        /// <summary>
        /// Nothing happens if the loaded object lacks the popup component. After the swap in Init,
        /// mContextPath is the blueprint controller's context.
        /// </summary>
        private void OnStatsPopupLoaded(GameObject obj) {
            var dcBlueprintPopup = obj.GetComponent<HandheldStatsPopupDialog>();
            if (dcBlueprintPopup != null) {
                dcBlueprintPopup.SetContentPath("completedItem");
                dcBlueprintPopup.Init(mContextPath, null);
            }
        }
    }
}
