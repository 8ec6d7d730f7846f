/*
 * A collapsible category of hull switches that remembers its collapsed state for the session and
 * counts consumable tokens for the ship types added to it. Init turns the id into a settings key.
 * Collapse stores the new state under that key, and DataLoadComplete restores it, or collapses a
 * start-closed category when no scripted trigger is running. Adding a switch also gives the token
 * counter a display-count path for the ship type. Ship details and fleet filtering are passed to
 * the switch group as a HullGroup.
 */
using Game.Controllers.Base;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.Common.InstancedItems;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System;
using System.Linq;
using UnityEngine;

namespace Game.UIControllers.HullSelector.Components
{
    public class HullCategory : SwitchCategory
    {
        [SerializeField]
        private bool mStartClosed;

        [SerializeField]
        private TokenCounter m_TokenCounter;

        private string mConfigid;

        public override void Init(string id, string label, ContextPathComponent details)
        {
            base.Init(id, label, details);
            // The id becomes the session key, so "Heavy Ships" gives "heavy_ships".
            mConfigid = id.ToLower().Replace(' ', '_');
        }

        public void SetConfigState(bool state) { Singleton<ClientSettingsManager>.Inst.SetSessionValue<bool>(mConfigid, state); }

        public void InitConfigState()
        {
            bool value;
            if (Singleton<ClientSettingsManager>.Inst.TryGetSessionValue<bool>(mConfigid, out value))
            {
                // A stored value can only collapse the category: true while expanded calls
                // Collapse, and false leaves the category as it is.
                if (value && value != mCollapsed) { Collapse(); }
            }
            else if (mStartClosed && !Singleton<Entity.RootView>.Inst.BaseControl.ScriptTriggerSystem.IsTriggerRunning) { Collapse(); }
        }

        /// <summary>
        /// The switch group must be a HullGroup for this cast to reach mShipDetails.
        /// </summary>
        public ShipDetailsPanel ShipDetails { set { (mSwitchGroup as HullGroup).mShipDetails = value; } }

        public bool ShowInFleet(bool show, bool refitScrapConfirm)
        {
            var ret = (mSwitchGroup as HullGroup).ShowInFleet(show, refitScrapConfirm);
            // For collapsible categories, the background stretch is switched on again after the
            // group filters its hulls.
            if (mCollapseable && mSwitchGroup.BackgroundWidgetStretch != null)
            {
                mSwitchGroup.BackgroundWidgetStretch.enabled = true;
            }
            return ret;
        }

        public void InitTweenHeight()
        {
            if (mCollapseable)
            {
                // The group is finalised and its background resized before SetTweenData, so the
                // tween data is taken after that layout update.
                mSwitchGroup.AllSwitchesAdded();
                mSwitchGroup.BackgroundWidgetStretch.UpdateNow();
                SetTweenData();
            }
        }

        public override void Collapse()
        {
            base.Collapse();
            // Whatever mCollapsed is after the base collapse is stored in the session under the
            // category key.
            SetConfigState(mCollapsed);
        }

        public override void DataLoadComplete()
        {
            base.DataLoadComplete();
            InitConfigState();
        }

        public override void AddSwitch(string controller)
        {
            base.AddSwitch(controller);
            AddTokenCount(controller);
        }

        public override void AddSwitch(BaseObjectController controller)
        {
            base.AddSwitch(controller);
            AddTokenCount(controller.FullContextStr);
        }

        private void AddTokenCount(string instancePath)
        {
            // A ship with no "type.type" value adds no path. A type "frigate" adds
            // "/objects.frigate.consumableContext.displayCount".
            string typeInstance = Context.Root.GetValueOrElse(instancePath + ".type.type", string.Empty);
            if (!string.IsNullOrEmpty(typeInstance))
            {
                m_TokenCounter.AddContextPath(StringUtil.EmptyStringBuilder
                    .Append("/objects.")
                    .Append(typeInstance)
                    .Append(".consumableContext.displayCount")
                    .ToString());
            }
        }
    }
}
