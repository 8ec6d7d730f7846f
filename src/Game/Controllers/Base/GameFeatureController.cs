/*
 * Reads server-set feature flags held as integers in this controller's context, and reacts when
 * one of them changes. IsEnabled, GetState and GetVersion all read a flag and treat a missing or
 * unreadable value as 0. OnBasePropertySet runs on each property write. It first lets the base
 * class handle the write. For a few flags it then closes dialogs, hides alliance UI, refreshes the
 * store, or pushes new limits into singletons such as the ping sampler and profanity filter. Last,
 * it raises OnFlagChanged for the property.
 */
using System;
using Game.Event;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.StoreDialog;
using Game.Utils;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.Controllers.Base
{
    public class GameFeatureController : BaseObjectController
    {
        /// <summary>
        /// Shared by all instances; used here only to log cost discount changes.
        /// </summary>
        private static Logger log = Log.GetLoggerForClass(typeof(GameFeatureController));

        /// <summary>
        /// Raised at the end of OnBasePropertySet with the property name and raw value, after the
        /// built-in reactions below have run.
        /// </summary>
        public event Action<string, object> OnFlagChanged;

        #region COnstants

        public const string FLAG_RELOCATE = "relocation";
        public const string FLAG_EVENTS = "events";
        public const string FLAG_ALLIANCES = "alliances";
        public const string FLAG_LOOT = "loot";
        public const string FLAG_TECH = "tech";
        public const string FLAG_BLUEPRINT_VERSION = "blueprint_version";
        public const string FLAG_MODULE_VERSION = "module_version";
        public const string FLAG_COST_AMOUNT_DISCOUNT = "cost_discount";
        public const string FLAG_MISSIONS = "missions";
        public const string FLAG_BLOOD_AMBER_COMET = "blood_amber_comet";
        public const string FLAG_CHAT_TRANSLATION = "chat_translation";
        public const string FLAG_COMBAT_PING_INTERVAL = "combat_ping_interval";
        public const string FLAG_COMBAT_PING_PERCENT = "combat_ping_percent";
        public const string FLAG_LEVEL_UP_REWARD = "level_up_rewards";
        public const string FLAG_IGNORE_REPAIRYARD_DAMAGE = "ignore_ry_damage";
        public const string FLAG_UDP_MODE = "udp_mode";
        public const string FLAG_CRAFTING = "crafting";
        public const string FLAG_CORE_EXTRACTION = "core_extraction";
        public const string FLAG_RATE_GAME_FEEDBACK = "rate_game_feedback";
        public const string FLAG_HIDE_COMMERCE_MODULE = "goldmine_hidden";
        // This key will tell the client how to display certain unpurchasable state labels (see StoreItem)
        public const string FLAG_COMMERCE_MODULE_UNPURCHASABLE_STATE = "goldmine_unpurchasable_state";
        public const string FLAG_COIN_SPEND_CONFIRMATION = "enable_spend_warning";
        public const string FLAG_NEW_FLAGSHIP_ESCORT_GATING_RULES = "new_flagship_escort_gating_rules";
        public const string FLAG_MAX_NAME_CHAR = "max_name_char";
        public const string FLAG_MIN_NAME_CHAR = "min_name_char";
        public const string FLAG_VIP = "vip";
        public const string FLAG_VIP_MARK_DISPLAY = "vip_mark_display";
        public const string FLAG_ATTACK_PROTECTION_WARNING = "attack_protection_warning";
        public const string FLAG_FRIENDS = "friends";
        public const string FLAG_SOCIAL_FRIENDS = "social_friends";
        public const string FLAG_DAMAGE_TYPE_VERSION = "damage_type_version";
        public const string FLAG_ENABLE_GALLERY_AVATAR = "enable_gallery_avatar";
        #endregion Constants

        /// <summary>
        /// True only when the flag exists, reads as an int and is non-zero: a stored 2 gives true,
        /// while a missing key or 0 gives false.
        /// </summary>
        public bool IsEnabled(string featureFlag)
        {
            int value = 0;
            return CurrentContext.TryGetValue(featureFlag, out value) && value != 0;
        }

        /// <summary>
        /// Returns 0 both for an absent flag and for an explicit 0, so callers cannot tell the two
        /// apart.
        /// </summary>
        public int GetState(string featureFlag)
        {
            int value = 0;
            return CurrentContext.TryGetValue(featureFlag, out value) ? value : 0;
        }

        /// <summary>
        /// Versions are stored like any other flag, so an unset version reads as 0.
        /// </summary>
        public int GetVersion(string featureFlag)
        {
            return GetState(featureFlag);
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            // Cases that cast with (int)value need a boxed int; unboxing any other type throws
            // InvalidCastException.
            switch (name)
            {
                case FLAG_RELOCATE:
                    // Turning relocation off closes all three relocation-related dialogs that may
                    // be open.
                    if ((int)value == 0)
                    {
                        Singleton<UIManager>.Inst.CloseDialogWithTag("Relocation");
                        Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationFriends");
                        Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");
                    }
                    break;
                case FLAG_EVENTS:
                    if ((int)value == 0)
                        Singleton<UIManager>.Inst.CloseDialogWithTag("EventDialog");
                    break;
                case FLAG_ALLIANCES:
                    // Disabling alliances hides alliance UI in chat, in an open leaderboard dialog
                    // and in the context menu. Each lookup is null-checked, so views that are not
                    // present are skipped.
                    if ((int)value == 0)
                    {
                        Singleton<UIManager>.Inst.CloseDialogWithTag("Alliance");

                        ChatUIController chatController = Singleton<global::Game.Entity.RootView>.Inst.ChatController;
                        if (chatController != null)
                            chatController.HideAlliances();

                        var leaderboardPackage = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Leaderboard");
                        if (leaderboardPackage != null && leaderboardPackage.Dialog != null)
                        {
                            var leaderboardController = leaderboardPackage.Dialog.GetComponent<LeaderboardController>();
                            if (leaderboardController != null)
                                leaderboardController.HideAlliances();
                        }

                        ContextMenuController contextController = Singleton<global::Game.Entity.RootView>.Inst.ContextMenu;
                        if (contextController != null)
                            contextController.HideAlliances();
                    }
                    break;
                // Any change to the loot flag, on or off, makes an open store dialog rebuild its
                // blueprints.
                case FLAG_LOOT:
                    {
                        var package = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Store");
                        if (package != null && package.Dialog != null)
                        {
                            var storeController = package.Dialog.GetComponent<StoreDialogController>();
                            if (storeController != null)
                                storeController.RefreshBlueprints();
                        }
                    }
                    break;
                case FLAG_TECH:
                    break;
                case FLAG_COST_AMOUNT_DISCOUNT:
                    log.Info("Updating cost discount enabled: ", value);
                    // Any non-zero value enables the cost discount.
                    Game.Inst.SetCostDiscountEnabled(((int)value) != 0);
                    break;
                case FLAG_COMBAT_PING_INTERVAL:
                    int pingInterval;
                    // The value is parsed from its text, so it may be a boxed int or a numeric
                    // string. If it does not parse, nothing happens and the sampler keeps its
                    // previous setup.
                    if (Int32.TryParse(value.ToString(), out pingInterval))
                        Singleton<PingSampler>.Inst.Init(pingInterval, Call.Make(Game.Inst.OnPingSamplerTriggered));
                    break;
                case FLAG_COMBAT_PING_PERCENT:
                    int pingPercent;
                    // Uses the same text parsing as the interval; an unparsable percentage leaves
                    // the current one in place.
                    if (Int32.TryParse(value.ToString(), out pingPercent))
                        Singleton<PingSampler>.Inst.CombatSamplerPercentage = pingPercent;
                    break;
                case FLAG_MODULE_VERSION:
                    // Only the first outpost controller found is told to recompute its maximum
                    // level.
                    var outpostController = Controller.FindFirstObj<OutpostController>();
                    if (outpostController != null)
                        outpostController.UpdateMaxLevel();
                    break;
                case FLAG_MAX_NAME_CHAR:
                    // Name length limits go straight to the profanity filter and require a boxed
                    // int.
                    Singleton<ProfanityFilter>.Inst.MaxNameChar = ((int)value);
                    break;
                case FLAG_MIN_NAME_CHAR:
                    Singleton<ProfanityFilter>.Inst.MinNameChar = ((int)value);
                    break;
            }


            // Fires for every property name, including names the switch does not handle.
            if (OnFlagChanged != null)
                OnFlagChanged(name, value);
        }
    }
}
