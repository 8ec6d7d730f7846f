/*
 * Right-hand panel for crafting inventory items that turns table data into a context path, toggles
 * a mark-level popup for hulls and routes button presses to dialogs or map locations. A general
 * item press is dispatched by reflection to a public method named after the item's tag, so the
 * OnInventoryItemPressed_ methods are reached through their names rather than through direct
 * calls.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.Workers.Meta;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using System.Reflection;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Crafting.Common
{
    public class CraftingInventoryRightPanel : RightHandPanelComponent
    {
        [SerializeField] private GameObject m_MarkLevel;

        /// <summary>
        /// Full paths containing "objects" are used as they are. Other data is treated as a recipe
        /// lookup and gets ".type" appended, so "a.b" becomes "a.b.type".
        /// </summary>
        protected override string GetPathFromData(object data)
        {
            string dataString = data.ToString();
            if (dataString.Contains("objects"))
            {
                return dataString;
            }

            return dataString + ".type";
        }

        protected override void OnPathSet(string path)
        {
            Context context = Context.Root.Get(path);

            //Set visibility for mark level popup
            if (m_MarkLevel != null)
            {
                m_MarkLevel.SetActive(!string.IsNullOrEmpty(path) && context.GetValueOrElse("finalItemType.filter", string.Empty) == "Hull");
            }

            base.OnPathSet(path);
        }

        #region Tag specific right panel
        public void OnInfoButtonPress()
        {
            //Right now, this is only the mystery box info button.
            Context context = Context.Root.Get(Path);

            // Only mystery boxes that carry a type value open the info dialog; other tags do
            // nothing.
            string tag = context.GetValueOrElse("tag", string.Empty);
            string typeStr;
            if (tag == "MysteryBox" && context.TryGetValue("type", out typeStr))
            {
                Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(typeStr, string.Empty, RootView.LAYER_PRIMARY_SUB_DIALOGS, 0);
            }
        }
        #endregion

        #region button inventory item pressed
        public void OnButtonPress()
        {
            if (Singleton<RootView>.Inst.BaseControl == null)
            {
                return;
            }

            // A tag of Consumable calls OnInventoryItemPressed_Consumable, while an empty or
            // unknown tag finds no method and nothing happens. GetMethod(string) searches only
            // public members and Invoke passes no arguments, so targets must stay public and
            // parameterless.
            string tag = Context.Root.GetValueOrElse(Path + ".tag", string.Empty);
            string typeStr = "OnInventoryItemPressed_" + tag;
            MethodInfo method = GetType().GetMethod(typeStr);

            if (method != null)
            {
                method.Invoke(this, null);
            }
        }

        public void OnInventoryItemPressed_MysteryBox()
        {
            if (Table != null)
            {
                // The item comes from the table's current selection rather than from Path; a
                // missing Id is looked up as "-1".
                string dataPath = CurrentSelectedData as string;
                if (dataPath != null)
                {
                    Context context = Context.Root.Get(dataPath);
                    MysteryBoxController mysteryBoxController = Singleton<RootView>.Inst.BaseControl.FindObj<MysteryBoxController>(context.GetValueOrElse("Id", -1).ToString());
                    if (mysteryBoxController != null)
                    {
                        Singleton<GameEventManager>.Inst.SpawnMysteryUnboxingPopup(mysteryBoxController, "workshop");
                    }
                }
            }
        }

        public void OnEquipTokenButtonPressed()
        {
            string hullPath;
            //Figure out hull type for equip token
            if (Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform())
            {
                hullPath = StringUtil.EmptyStringBuilder.Append(Path).Append(".part1Type").ToString();
            }
            else
            {
                hullPath = StringUtil.EmptyStringBuilder.Append(Path).Append(".productType").Append(".part1Type").ToString();
            }
            string hullType = Context.Root.Get(hullPath).GetValueOrElse("type", string.Empty);

            Singleton<GameEventManager>.Inst.SpawnHullTokenEquipHullDialog(hullType);
        }

        public void OnFindPersistentComponentPressed()
        {
            string type = Context.Root.Get(Path).GetValueOrElse("type", string.Empty);
            Singleton<GameEventManager>.Inst.SpawnFindPersistentComponentDialog(type);
        }

        public void OnInventoryItemPressed_Consumable()
        {
            // A positive inPeakPlayCount takes precedence, and the first ship in inPeakPlayList is
            // located. Otherwise a non-empty fleetShowType locates a mission fleet keyed by
            // "CRAFT:" plus the item type. Both branches close all open UI before moving the view,
            // and neither does anything when its value is empty.
            Context context = Context.Root.Get(Path);
            //Check for the various inPeak variables
            if (context.GetValueOrElse("inPeakPlayCount", 0) > 0)
            {
                //Get id of ship in peak play
                string peakPlayShipId = context.GetValueOrElse("inPeakPlayList.0", string.Empty);
                if (!string.IsNullOrEmpty(peakPlayShipId))
                {
                    Singleton<Lib.Engine.UIManagement.UIManager>.Inst.CloseAll(false);
                    Singleton<RootView>.Inst.LocatePeakFleet(peakPlayShipId);
                }
            }
            else
            {
                string fleetShowType = context.GetValueOrElse("fleetShowType", string.Empty);
                if (!string.IsNullOrEmpty(fleetShowType))
                {
                    Singleton<Lib.Engine.UIManagement.UIManager>.Inst.CloseAll(false);
                    Singleton<RootView>.Inst.LocateMissionFleet(0, fleetShowType, "CRAFT:" + context.GetValueOrElse("type", string.Empty), FindFleetTargetWorker.FleetLocationType.MissionKey);
                }
            }
        }

        public void OnOpenAllBoxesPressed()
        {
            Singleton<GameEventManager>.Inst.SpawnOpenAllBoxesPopup();          
        }
        #endregion
    }
}
