/*
 * Shows the details of one bonus item inside a store card. Init points the ContextPathComponent at
 * the item's path and sizes the root widget: Blueprint-tagged or crafting-material items get
 * m_BlueprintItemHeight and all others get m_DefaultHeight. OnInfoClick reads the item's "type"
 * context and opens either the mystery box info or the generic item info popup for
 * "/objects.<type>".
 */
using System;

using UnityEngine;

using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

using Game.Controllers.Managers;
using Game.Controllers.Base;
using Game.Entity;

namespace Game.UIControllers.DynamicStore
{
    class DynamicStoreItemDetailsController : TaldevexBehaviour
    {
        [SerializeField]
        private ContextPathComponent mContextPath;

        [SerializeField]
        private UIWidget m_RootWidget;
        [SerializeField]
        private int m_DefaultHeight;
        [SerializeField]
        private int m_BlueprintItemHeight;

        public void Init(string contextPath)
        {
            mContextPath.Path = contextPath;
            // Uses Exists, so a missing item or a missing "type" context leaves the widget height
            // unchanged.
            Context item = Context.Root.Exists(mContextPath.FullContextPath) as Context;
            if (item != null && m_RootWidget != null)
            {
                Context type = item.Exists("type") as Context;
                if (type != null)
                {
                    string infoType = type.GetValueOrElse("tag", string.Empty);
                    string category = type.GetValueOrElse("invCategory", string.Empty);
                    // A Blueprint tag or a crafting-material inventory category, checked through
                    // ConsumableController, selects the taller height.
                    if (infoType == "Blueprint" || ConsumableController.IsCraftingMaterial(category))
                    {
                        m_RootWidget.height = m_BlueprintItemHeight;
                    }
                    else
                    {
                        m_RootWidget.height = m_DefaultHeight;
                    }
                }
            }
        }

        public void OnInfoClick()
        {
            if(mContextPath != null)
            {
                // Resolves FullContextPath, as Init does.
                Context current = Context.Root.Get(mContextPath.FullContextPath);
                // Unlike Init, this uses Get and does no null checks, so the item and its "type"
                // context are expected to exist.
                Context type = current.Get("type");
                string itemType = type.GetValueOrElse("type", string.Empty);
                string infoType = type.GetValueOrElse("tag", string.Empty);
                // Only the exact tag "MysteryBox" takes the dedicated loader; every other tag
                // opens the generic info popup.
                if (infoType == "MysteryBox")
                {
                    //  Use the item Type, set in the gamedata's item.type
                    Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(itemType, string.Empty, RootView.LAYER_PRIORITY_WARNING_SUB_DIALOGS, 4);
                }
                else
                {
                    //  Use the item Type, set in the gamedata's item.type
                    Singleton<GameEventManager>.Inst.SpawnItemInfoPopup(StringUtil.EmptyStringBuilder.Append("/objects.").Append(itemType).ToString(), RootView.LAYER_PRIORITY_WARNING_SUB_DIALOGS, 4);
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
        }
    }
}
