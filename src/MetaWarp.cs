/*
 * Chooses the effect URL and sound banks for a fleet warping in or out. Two GetWarpType overloads
 * gather fields from a fleet controller or from a slash-delimited string, and both pass them to
 * the main overload. That overload checks game data for the jumpship component's jumpBoost
 * ability, asks GetWarpState how the fleet relates to the local player, and builds the URL from a
 * prefix plus that state. The result is a WarpDetails. When Dynamic is true it also carries start
 * and end banks around the loop bank.
 */
using UnityEngine;
using Lib.Core.Utils;
using Game;
using Game.Entity;
using Lib.Engine.Entity;
using Game.Utils;
using Lib.Core.Math;
using Game.Controllers;
using Game.Controllers.Managers;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Core;
using System;
using Lib.Core.Components;
using Game.Controllers.Meta;
using Game.Entity.Meta.MetaUI;
using Game.Controllers.Base;
using Lib.Engine.Audio;
using Game.Controllers.Alliance;

/*--------------------------------------------------------------------------*/
public class MetaWarp
{
	/// <summary>
	/// Effect URLs are one of these prefixes followed by a warp state, for example "warpin_" +
	/// "normal" gives "warpin_normal".
	/// </summary>
	public const string META_EFFECT_WARP_IN = "warpin_";
	public const string META_EFFECT_WARP_OUT = "warpout_";
    
	// Fleet based jumpgun friendly warp effects
	// Currently only generic ship warps use jumpgun components
	// These effect IDs are played at object ID = fleet ID
	public const string FLAGSHIP_JUMP_IN = "flagship_land_";
	public const string FLAGSHIP_WARP_IN = "flagship_warpin_";
	public const string FLAGSHIP_JUMP_OUT = "flagship_jump_";
	public const string FLAGSHIP_WARP_OUT = "flagship_warpout_";

	// Warp effect types
	public const string FLAGSHIP_WARP_STATE_NORMAL = "normal";
	public const string FLAGSHIP_WARP_STATE_ENEMY = "enemy";
	public const string FLAGSHIP_WARP_STATE_ALLIANCE = "alliance";
	public const string FLAGSHIP_WARP_STATE_FRIENDLY = "friendly";
	public const string FLAGSHIP_WARP_STATE_ALLIANCE_WITH_PLAYER = "alliance_player";
	public const string FLAGSHIP_WARP_STATE_ALERT = "alert";
	public const string FLAGSHIP_WARP_STATE_WAR = "war";
	public const string ALIEN = "alien";
    public const string UNINTERRUPTABLE = "uninterruptable";

	public const string STATIC_WARP_OUT_BANK = "shipwarpout";
	public const string STATIC_WARP_IN_BANK = "shipwarpin";
	public const string STATIC_ALIEN_WARP_OUT = "alienwarpout";
    
	public const string DYNAMIC_WARP_START_JUMP_BANK = "WarpVariStartJump";
	public const string DYNAMIC_WARP_LOOP_JUMP_BANK = "WarpVariLoopJump";
	public const string DYNAMIC_WARP_END_JUMP_BANK = "WarpVariEndJump";
	public const string DYNAMIC_WARP_START_LAND_BANK = "WarpVariStartLand";
	public const string DYNAMIC_WARP_LOOP_LAND_BANK = "WarpVariLoopLand";
	public const string DYNAMIC_WARP_END_LAND_BANK = "WarpVariEndLand";

	/// <summary>
	/// StartBank and EndBank are filled only when Dynamic is true. Static results leave them null.
	/// </summary>
	public struct WarpDetails
	{
		public bool Dynamic;
		public string WarpURL;
		public string WarpBank;
		public string StartBank;
		public string EndBank;
	}
	/// <summary>
	/// A static warp-in using "warpin_normal" and the static warp-in bank, with no start or end
	/// banks.
	/// </summary>
	public static readonly WarpDetails DefaultWarp = new WarpDetails() {	Dynamic = false, 
		WarpURL = META_EFFECT_WARP_IN + FLAGSHIP_WARP_STATE_NORMAL,
		WarpBank = STATIC_WARP_IN_BANK };

	public static WarpDetails GetWarpType(MetaFleetController fleetController, int metaWarpType, bool warpIn, bool warpUninterruptable)
	{
		// The ability component type falls back to "none" when the context lacks it, and the main
		// overload treats "none" as having no component.
		return GetWarpType(fleetController.PlayerId,
			fleetController.FleetId.ToString(),
			fleetController.CurrentContext.GetValueOrElse("abilityCompType", "none"),
			fleetController.AllianceId,
			warpIn,
			metaWarpType,					
			fleetController.HomeSector,
			fleetController.FleetType,
            warpUninterruptable);
	}
    
	/// <summary>
	/// Reads field 1 as the player, 2 as the fleet id, 4 as the warp type, 7 as the alliance and 9
	/// as the home sector. Field 8 is passed as the alliance information. The string needs at least
	/// ten segments, and fields 4 and 9 must parse as integers, or this throws.
	/// </summary>
	public static WarpDetails GetWarpType(string warpInformation, bool warpIn, bool warpUninterruptable)
	{
		// Break down warpInformation string
		string [] split = warpInformation.Split( new char[] {'/' } );
        
		string playerId = split[1];
		string allianceId = split[7];
		string escortStatus = split[8];
		int metaWarpType = int.Parse (split[4]);
		int homeSectorMap = int.Parse (split[9]);
		string jumpgunCompType = string.Empty;

		// The jumpgun component is the text after the first ':' in field 7. For "abc:xyz" it is
		// "xyz". It stays empty when the field is "none" or has no colon.
		if (allianceId != "none") {
			int sectorDelimiter = allianceId.IndexOf (":");
			if (sectorDelimiter != -1) {
				jumpgunCompType = allianceId.Substring (sectorDelimiter + 1);
			}
		}

		// Warp out information
		return GetWarpType(playerId, 
			split[2], 
			jumpgunCompType,
			escortStatus, 
			warpIn,
			metaWarpType,
			MetaUtils.GetSectorMap( homeSectorMap ),
            string.Empty, // No fleet type; it is only used for alien warps, which don't use this
            warpUninterruptable);
	}

	public static WarpDetails GetWarpType(string playerId, string baseFleetId, string jumpshipComponent, string allianceInformation, bool warpIn, int metaWarpType, int homeSector, string aiType, bool warpUninterruptable) 
	{
		WarpDetails returnInfo;
		returnInfo = new WarpDetails();

		// Check if jumpship has ability to warp immediately
		bool hasImmediateWarpAbility = false;

		// Game data is queried only when a component is named. The ability counts only when the
		// value is exactly 1.
		if (!string.IsNullOrEmpty(jumpshipComponent) && jumpshipComponent != "none") {
			Context compData = Context.Root.Get("/objects." + jumpshipComponent);
			if (compData.GetValueOrElse("abilities.jumpBoost.hasAbility", 0) == 1) {
				hasImmediateWarpAbility = true;
			}
		} 

		string warpState = FLAGSHIP_WARP_STATE_NORMAL;
		warpState = GetWarpState(playerId, baseFleetId, jumpshipComponent, allianceInformation, homeSector);

		if (hasImmediateWarpAbility) {
			// A negative warp type with the ability gives a dynamic warp. Warping in with state
			// "enemy" yields "flagship_land_enemy" and the jump start, loop and end banks, while
			// warping out uses "flagship_jump_" and the land banks.
			if (metaWarpType < 0) {
				returnInfo.WarpURL = warpIn ? FLAGSHIP_JUMP_IN + warpState : FLAGSHIP_JUMP_OUT + warpState;
				returnInfo.WarpBank = warpIn ? DYNAMIC_WARP_LOOP_JUMP_BANK : DYNAMIC_WARP_LOOP_LAND_BANK;
				returnInfo.StartBank = warpIn ? DYNAMIC_WARP_START_JUMP_BANK : DYNAMIC_WARP_START_LAND_BANK;
				returnInfo.EndBank = warpIn ? DYNAMIC_WARP_END_JUMP_BANK : DYNAMIC_WARP_END_LAND_BANK;
				returnInfo.Dynamic = true;
			} else {
				returnInfo.WarpURL = warpIn ? FLAGSHIP_WARP_IN + warpState : FLAGSHIP_WARP_OUT + warpState;
				if (warpIn) {
					returnInfo.WarpBank = STATIC_WARP_IN_BANK;
				} else {
					// An aiType of "AlienFleet" selects the alien warp-out bank. The string
					// overload passes an empty type, so it never gets this bank.
					returnInfo.WarpBank = aiType == "AlienFleet" ? STATIC_ALIEN_WARP_OUT : STATIC_WARP_OUT_BANK;
				}
				returnInfo.Dynamic = false;
			}
		} else {
			// Player can't have unguarded ships but for safe measure use war variant
			if (playerId.Length < 4) {
                if (warpUninterruptable)
                {
                    warpState = UNINTERRUPTABLE;
                }
                else
                {
				    warpState = aiType == "AlienFleet" ? ALIEN : FLAGSHIP_WARP_STATE_WAR;
                }
			}
			returnInfo.WarpURL = warpIn ? META_EFFECT_WARP_IN + warpState : META_EFFECT_WARP_OUT + warpState;
			if (warpIn) {
				returnInfo.WarpBank = STATIC_WARP_IN_BANK;
			} else {
				returnInfo.WarpBank = aiType == "AlienFleet" ? STATIC_ALIEN_WARP_OUT : STATIC_WARP_OUT_BANK;
			}
			returnInfo.Dynamic = false;
		}
		return returnInfo;
	}

	/// <summary>
	/// The local player's own fleets always stay "normal". Every other fleet is classified by
	/// alliance, civil war, stance and friend list.
	/// </summary>
	private static string GetWarpState(string playerId, string baseFleetId, string jumpshipComponent, string allianceInformation, int homeSector)
	{
		string warpState = FLAGSHIP_WARP_STATE_NORMAL;
		if (playerId != Config.Inst.USER_ID) {
			AllianceController allianceController = RootView.Inst.AllianceControl;
			// Fleets in the local player's alliance use the alliance variant, and escorted fleets
			// use the alliance-with-player variant.
			if (allianceController.IsInAlliance && allianceInformation == allianceController.AllianceId) {
				// Alliance variant
				if (FleetManager.Inst.EscortManager.IsPlayerEscorting(playerId, baseFleetId)) {
					warpState = FLAGSHIP_WARP_STATE_ALLIANCE_WITH_PLAYER;
				} else {
					warpState = FLAGSHIP_WARP_STATE_ALLIANCE;
				}
			} else {
				// Not alliance...
				// 2 disbenifits: Not in alliance or is enemy alliance.
				// Check civil war variant (alert, enemy alliance variant) first. If not war variant is chosen do either friendly or hostile variation based upon ownership.
				CivilWarController civilWarController = RootView.Inst.BaseControl.FindObj<CivilWarController>(c => c.IsActive && !c.EventCompleted);
				FriendsController friendController = RootView.Inst.BaseControl.FindFirstObj<FriendsController>();
                
				int localSectorInt = RootView.Inst.BaseControl.PlayerInfo.SectorId;
                
				// Civil-war enemies whose alliance relation is friendly show as friendly. The
				// others show "alert" before the event starts and "war" once it has started.
				if (civilWarController != null && civilWarController.IsCivilWarEnemy(homeSector, localSectorInt)) {
					// Civil War Event enemies. Alliance enemy?
					AllianceRelationsController allianceRelation = RootView.Inst.AllianceControl.FindAllianceRelation(allianceInformation);
					if (allianceRelation != null && allianceRelation.Stance == AllianceRelationsController.Stances.FRIENDLY) {
						warpState = FLAGSHIP_WARP_STATE_FRIENDLY;
					} else {
						// If active, at War.If not active, on alert.
						if (!civilWarController.EventStarted) {
							warpState = FLAGSHIP_WARP_STATE_ALERT;
						} else {
							warpState = FLAGSHIP_WARP_STATE_WAR;
						}
					}
				} else {
					// Not in civil war event enemies
					if (string.IsNullOrEmpty(allianceInformation)) {
						// No alliance variant. Default to enemy
						warpState = FLAGSHIP_WARP_STATE_ENEMY;
					} else {
						// In other alliance
						// Default to enemy incase no relationship is present
						warpState = FLAGSHIP_WARP_STATE_ENEMY;
						AllianceRelationsController allianceRelation = RootView.Inst.AllianceControl.FindAllianceRelation(allianceInformation);
						if (allianceRelation != null) {
							switch (allianceRelation.Stance) {
							case AllianceRelationsController.Stances.FRIENDLY:
								warpState = FLAGSHIP_WARP_STATE_FRIENDLY;
								break;
							case AllianceRelationsController.Stances.AT_WAR:
								warpState = FLAGSHIP_WARP_STATE_WAR;
								break;
                            case AllianceRelationsController.Stances.ON_ALERT:
								warpState = FLAGSHIP_WARP_STATE_ALERT;
								break;
							default:
								break;
							}
						}
					}
					// The friend and foe lists override the alliance stance, and the friend check
					// wins when both would apply. This override does not reach the civil-war
					// branch.
					if (RootView.Inst.SocialFriendsController.IsFriend(playerId)) {
						warpState = FLAGSHIP_WARP_STATE_FRIENDLY;
					} else if (friendController.IsFoelisted(playerId)) {
						warpState = FLAGSHIP_WARP_STATE_WAR;
					}
				}
			}
		}
		return warpState;
	}
}
