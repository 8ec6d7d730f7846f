/*
 * Collects the string tags that name dialogs, with int subpriority or priority constants next to a
 * few of them. Every member is const, so its value is copied into each compiled caller, and
 * changing one means rebuilding the code that uses it. A tag's value often differs from its
 * constant's name, some values contain spaces or a hyphen, and a few end in an underscore, so code
 * should refer to these constants rather than retype the strings.
 */
namespace Game.UIControllers
{
	public static class DialogTags
	{
		public const string PLAYER_SETTINGS_DIALOG = "PlayerSettings";
		/// <summary>
		/// Subpriorities are plain ints whose ordering is decided by the code that reads them, and
		/// equal values are allowed: alliance and leaderboard both use 7.
		/// </summary>
		public const int PLAYER_SETTINGS_SUBPRIORITY = 10;
		
		/// <summary>
		/// The value contains spaces, like several other tags here, so a match has to include them.
		/// </summary>
		public const string NEW_PLAYER_INCENTIVE_DIALOG = "New Player Incentives";
		public const int NEW_PLAYER_INCENTIVE_SUBPRIORITY = 1;
		
		public const string RATEGAME_DIALOG = "RateGame";
		public const string GAMEREVIEW_DIALOG = "GameReview";
		public const string BOOKMARKS_DIALOG = "Bookmarks";
		
		public const string RELOCATION_MAIN_DIALOG = "Relocation";
		public const string RELOCATION_FRIEND_SELECTOR = "RelocationFriends";
		public const string RELOCATION_BLOCKER = "RelocationBlocker";
		public const string RELOCATION_VID = "RelocationVid";
		public const string RELOCATION_SUCCESS = "RelocationSuccess";
		public const string FLEET_IN_COMBAT = "FleetInCombat";
		
		public const string ALLIANCE_DIALOG = "Alliance";
		public const int ALLIANCE_SUBPRIORITY = 7;
		
		public const string LEADERBOARD_DIALOG = "Leaderboard";
		/// <summary>
		/// Same subpriority as the alliance dialog, so this value does not separate the two.
		/// </summary>
		public const int LEADERBOARD_SUBPRIORITY = 7;
		
		public const string STORE_DIALOG = "Store";
		
		public const string WHATS_NEW_DIALOG = "WhatsNew";
		public const string MISSIONS_DIALOG = "Missions";
		public const string FIRST_WEEK_RETENTION = "FWRet";
		public const string BLUEPRINTS_DIALOG = "Blueprints";
		public const string SHIP_PACK_POPUP = "ShipPackPopup";
		
		public const string REPAIR_YARD_DIALOG = "Repair Yard";
		public const int REPAIR_YARD_SUBPRIORITY = 8;
		
		public const string RESEARCH_LAB_DIALOG = "Research Lab";
		public const int RESEARCH_LAB_SUBPRIORITY = 9;
		
		/// <summary>
		/// Ends in an underscore, unlike most tags; GENERIC_POPUP and ERROR_POPUP share that form.
		/// </summary>
		public const string MYSTERY_UNBOX = "MysteryUnbox_";
		public const string MYSTERY_BOX_INFO = "MysteryBoxInfo";

		public const string EVENT_DIALOG = "EventDialog";
		public const string EVENT_FACTION_SELECTOR = "EventSelectFaction";
		public const string EVENT_NPC_ATTACK_BASE_HUD = "EventNPCAttackBaseHUD";
		public const string META_ESCALATION_HUD = "MetaEscalationHUD";
		public const string BASE_ENCOUNTER_HUD = "BaseEncounterHUD";
		public const string EVENT_INFO_POPUP = "EventInfoPopup";

		public const string QUEUE_CTA_ICON = "QueueCTAIcon";
		public const string STORE_SELECTOR = "StoreSelector";

		public const string CRAFTING_DIALOG = "Crafting";

		public const string CHARACTER_BIO = "Character Bio";
		public const string DYNAMIC_OFFER_INFO_DIALOG = "DynamicOfferInfo";

		public const string WEBVIEW_BACKGROUND_DIALOG = "WebViewBackgroundDialog";
		/// <summary>
		/// Named as a priority rather than a subpriority, unlike the other int constants here.
		/// </summary>
		public const int WEBVIEW_BACKGROUND_DIALOG_PRIORITY = 1;

		public const string CORE_EXTRACTION = "CoreExtraction";
		public const string LOOT_DIALOG = "Loot";

		public const string COMBAT_TEST_DIALOG = "CombatTestDialog";
		public const string WAR_PRIZE_DIALOG = "WarPrize";

		public const string PEAKPLAY_EVENT_DIALOG = "PeakPlay-Event";
		/// <summary>
		/// The constant's name and its value differ, and the value is a prefix of
		/// PEAKPLAY_EVENT_DIALOG's value.
		/// </summary>
		public const string SECTOR_ACTIVITY_DIALOG = "PeakPlay";

		public const string MARKET_ITEM_DIALOG = "MarketItem";
		public const string MARKET_ITEM_CONSUMABLE_COST = "ItemConsCost";
		public const string MARKET_ITEM_CONFIRMATION_POPUP = "ItemMarketConfirm";
		public const string MESSAGING_DIALOG = "Messaging";
		public const string PLAYER_INFO = "PlayerInfo";
		public const string SOCIAL_INVITE = "SocialInvite";
		
		public const string ENGAGEMENT_POPUP = "EngagementPopup";

		public const string ITEM_MARKET_MULTI_OFFER_POPUP = "ItemMarketMultiPopup";

		public const string GENERIC_POPUP = "GenericPopup_";
		public const string ERROR_POPUP = "ErrorPopup_";
		public const string SPEND_CONFIRMATION_DIALOG = "SpendConfirmation";

		public const string BATTLE_REPORT = "BattleReport";
		public const string SHIP_FACTORY = "Ship Factory";
		
		public const string GENERIC_INPUT_STRING_POPUP = "GenericInputStringPopup";
		
		public const string LOGIN_USERNAME_PASSWORD = "LoginUsernamePassword";

		public const string SOCIAL_FRIENDS_DIALOG = "SocialFriends";
		public const string STORE_MENU_DIALOG = "StoreMenu";

		public const string PROTECTION_DIALOG = "Protection";
		public const string RESOURCES_DIALOG = "Resources";

		/// <summary>
		/// The value contains a space and differs from the constant's name.
		/// </summary>
		public const string COIN_STORE_DIALOG = "Buy Coins";

		public const string FLEET_BONUSES_DIALOG 		= "FleetBonuses";
		public const string FLEET_BONUS_INFO_DIALOG = "FleetBonusInfo";
	}
}
