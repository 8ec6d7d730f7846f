/*
 * Builds the set of named boolean conditions that the ExpressionManager singleton evaluates
 * against data contexts. RegisterExpressions registers one predicate per expression text, and most
 * go through SafeRegister. Predicates read values through typed SafeGet overloads, which cast the
 * IContext to Context and look the key up, falling back to a default. SafeGet and the register
 * wrappers share the static sSafeGetSuccess flag. The wrapper sets it to true, runs the predicate
 * and ANDs the flag into the result, and a SafeGet that cannot find its value clears it, so a
 * missing value makes the whole condition false whatever the default was.
 */
using System;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game {
	/// <summary>
	/// Static holder with no instances; its only state is the three static fields below, and the
	/// predicates are mostly lambdas or static methods declared here.
	/// </summary>
	public static class ExpressionRegistration {
		/// <summary>
		/// Per-class logger, created once when the type initializes.
		/// </summary>
		static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ExpressionRegistration));
		/// <summary>
		/// Success flag for the predicate being evaluated. The two wrappers set it to true before
		/// calling a predicate and AND it into the result, and SafeGet with failConditionalOnError
		/// true clears it when the context is not a Context or the key has no value. Because it is
		/// a single static, its value means something only between one wrapper's reset and that
		/// wrapper's read.
		/// </summary>
		static bool sSafeGetSuccess = true;
		/// <summary>
		/// Set to true only while a predicate registered through SafeRegisterAndDebug is running,
		/// and reset to false after that call and at the start of each SafeRegister evaluation.
		/// </summary>
		static bool sIsDebugCommand = false;
		/// <summary>
		/// Registers every condition with the ExpressionManager singleton under its expression
		/// text. The empty-string entry uses plain Register, so it is not wrapped and yields true
		/// for any context. All the others are wrapped, so a missing key read in the default
		/// failing mode turns the result false. For example, "[health]&lt;=['0.1']" on a context
		/// without health returns false, even though the 0f default would pass the comparison.
		/// </summary>
		public static void RegisterExpressions ()
		{

			// Basic Stuff

			Register(string.Empty, c => true);

			// Fleet escort state
			SafeRegister("[escort.state]==['3']&[escort.isTarget]==['0']&[battle.state]==['none']", IsEscortFleet);
			// The registered method passes only for escort.state equal to 1, escort.isTarget 0 and
			// battle.state "none"; see IsEscortFleetPending.
			SafeRegister("[escort.state]!=['0']&[escort.state]!=['3']&[escort.isTarget]==['0']&[battle.state]==['none']", IsEscortFleetPending);

			// Check to see if we can always move ourselves around
			SafeRegister("[playerId]<['1000']&[battle.state]==['none']&[health.cur]>[0]", IsVegaFleet);
			// Matches a playerId below 1000 in any battle state other than "none". A context
			// missing either key clears the flag, so it fails rather than matching.
			SafeRegister("[playerId]<['1000']&[battle.state]!=['none']", IsVegaFleetBattle);

			// Alliance Stuff
			SafeRegister("[playerId]!=[instances.base.PlayerInfo.playerId]&[allianceId]!=['0']&[allianceId]==[/instances.base.BaseAlliance.allianceId]&[health.cur]<=[0]", c => SafeGet(c, "playerId", String.Empty) != Singleton<Config>.Inst.USER_ID
				&& SafeGet(c, "allianceId", String.Empty) != "0"
				&& SafeGet(c, "allianceId", String.Empty) == SafeGet(Context.Root, "instances.base.BaseAlliance.allianceId", String.Empty)
				&& SafeGet(c, "health.cur", 0f) <= 0f);
			// The same alliance test as the entry above, without the health check. The other
			// player's id is compared with Config USER_ID rather than with a context key. The
			// alliance id to match is read from Context.Root, so a root without that path also
			// fails the entry.
			SafeRegister("[playerId]!=[instances.base.PlayerInfo.playerId]&[allianceId]!=['0']&[allianceId]==[/instances.base.BaseAlliance.allianceId]", c => SafeGet(c, "playerId", String.Empty) != Singleton<Config>.Inst.USER_ID
				&& SafeGet(c, "allianceId", String.Empty) != "0"
				&& SafeGet(c, "allianceId", String.Empty) == SafeGet(Context.Root, "instances.base.BaseAlliance.allianceId", String.Empty));
			// Adds battle.state other than "none" to the alliance-member test. Because &&
			// short-circuits, battle.state is read only when the first three checks pass, so its
			// absence can fail only contexts that already match as alliance members.
			SafeRegister("[playerId]!=[instances.base.PlayerInfo.playerId]&[allianceId]!=['0']&[allianceId]==[/instances.base.BaseAlliance.allianceId]&[battle.state]!=['none']", c => SafeGet(c, "playerId", String.Empty) != Singleton<Config>.Inst.USER_ID
				&& SafeGet(c, "allianceId", String.Empty) != "0"
				&& SafeGet(c, "allianceId", String.Empty) == SafeGet(Context.Root, "instances.base.BaseAlliance.allianceId", String.Empty)
				&& SafeGet(c, "battle.state", String.Empty) != "none");

			// NPC and Antares Fleet Stuff
			SafeRegister("[playerId]<['1000']&[health.cur]>[0]&[fleetTemplate.missionKey]=['npcFlt']", c => ( SafeGet ( c, "playerId", 0 ) < 1000 )
				&& ( SafeGet (c, "health.cur", 0f ) > 0f )
				&& ( SafeGet (c, "fleetTemplate.missionKey", String.Empty ) == "npcFlt" ) );
			// Here playerId goes through the int overload and is compared numerically with 1000.
			// The alliance entries above read playerId as a string.
			SafeRegister("[playerId]<['1000']&[health.cur]>[0]&[fleetTemplate.missionKey]=['antFlt']", c => ( SafeGet ( c, "playerId", 0 ) < 1000 )
				&& ( SafeGet (c, "health.cur", 0f ) > 0f )
				&& ( SafeGet (c, "fleetTemplate.missionKey", String.Empty ) == "antFlt" ) );

			// Black Market NPC Fleet IFFs!!!!
			SafeRegister("[playerId]<['1000']&[health.cur]>[0]", c => ( SafeGet ( c, "playerId", 0 ) < 1000 )
				&& ( SafeGet (c, "health.cur", 0f ) > 0f ));

			// The broadest playerId test. Only the id is read, so a missing health or mission key
			// cannot affect it.
			SafeRegister("[playerId]<['1000']", c => ( SafeGet ( c, "playerId", 0 ) < 1000 ) );

			// Fleet Movement States
			SafeRegister("[visstate]==['moving']", c => ( SafeGet ( c, "visstate", String.Empty ) == "moving" ) );
			// health is read only after visstate equals "repairing", so a missing health fails
			// this entry only for repairing contexts.
			SafeRegister("[visstate]==['repairing']&[health]<=['0.5']", c => ( SafeGet ( c, "visstate", String.Empty ) == "repairing" )
				&& ( SafeGet ( c, "health", 0f ) <= 0.5f ) );
			SafeRegister("[visstate]==['repairing']", c => ( SafeGet ( c, "visstate", String.Empty ) == "repairing" ) );
			// powered is read as an int and must be exactly 0; the health bound is checked last.
			SafeRegister("[visstate]==['repairing']&[powered]==['0']&[health]<=['0.5']", c => ( SafeGet ( c, "visstate", String.Empty ) == "repairing" ) && ( SafeGet ( c, "powered", 0 ) == 0 )
				&& ( SafeGet ( c, "health", 0f ) <= 0.5f ) );
			SafeRegister("[visstate]==['repairing']&[powered]==['0']", c => ( SafeGet ( c, "visstate", String.Empty ) == "repairing" ) && ( SafeGet ( c, "powered", 0 ) == 0 ) );
			SafeRegister("[visstate]==['building']", c => ( SafeGet ( c, "visstate", String.Empty ) == "building" ) );
			SafeRegister("[visstate]==['active']", c => ( SafeGet ( c, "visstate", String.Empty ) == "active" ) );
			// The registered lambda tests visstate "active", hasBonusNode 0 and health of at most
			// 0.5, in that order.
			SafeRegister("[visstate]==['repairing']&[hasBonusNode]==['0']&[health]<=['0.5']", c => ( SafeGet ( c, "visstate", String.Empty ) == "active" ) && ( SafeGet ( c, "hasBonusNode", 0 ) == 0 )
				&& ( SafeGet ( c, "health", 0f ) <= 0.5f ) );
			// The lambda tests visstate "active" and hasBonusNode 0, with no health bound.
			SafeRegister("[visstate]==['repairing']&[hasBonusNode]==['0']", c => ( SafeGet ( c, "visstate", String.Empty ) == "active" ) && ( SafeGet ( c, "hasBonusNode", 0 ) == 0 ) );
			SafeRegister("[visstate]==['prodfull']", c => ( SafeGet ( c, "visstate", String.Empty ) == "prodfull" ) );

			// Base HP Flags
			SafeRegister("[hasBonusNode]==['0']", c => ( SafeGet ( c, "hasBonusNode", 0 ) == 0 ) );
			// Delegates with a bound of 0. A context without a module sub-context yields false
			// without clearing the flag.
			SafeRegister ("[module.health]<=['0']", c => IsModuleHealthLessThanOrEqual ( c, 0.0f ));
			// Three spellings of the zero-health check share IsHealthZero, which compares against
			// Mathf.Epsilon instead of exact zero.
			SafeRegister ("[health]<=['0']", IsHealthZero);
			SafeRegister ("[health]<=[0]", IsHealthZero);
			SafeRegister ("[health]<=['0.0']", IsHealthZero);
			// Each entry in this ladder is an inclusive upper bound on health. A health of 0.25
			// satisfies the 0.25 entry and every higher one up to 0.99, but not 0.1 or 0.15.
			SafeRegister ("[health]<=['0.1']", c => SafeGet (c, "health", 0f) <= 0.1f);
			SafeRegister ("[health]<=['0.15']", c => SafeGet (c, "health", 0f) <= 0.15f);
			SafeRegister ("[health]<=['0.25']", c => SafeGet (c, "health", 0f) <= 0.25f);
			SafeRegister ("[health]<=['0.33']", c => SafeGet (c, "health", 0f) <= 0.33f);
			SafeRegister ("[health]<=['0.5']", c => SafeGet (c, "health", 0f) <= 0.5f);
			SafeRegister ("[health]<=['0.65']", c => SafeGet (c, "health", 0f) <= 0.65f);
			SafeRegister ("[health]<=['0.75']", c => SafeGet (c, "health", 0f) <= 0.75f);
			SafeRegister ("[health]<=['0.95']", c => SafeGet (c, "health", 0f) <= 0.95f);
			SafeRegister ("[health]<=['0.99']", c => SafeGet (c, "health", 0f) <= 0.99f);
			// Exact float equality, so a health of 0.9999 does not match.
			SafeRegister ("[health]==['1']", c => SafeGet (c, "health", 0f) == 1f);
			// health.cur is a different key from health; these two entries read only health.cur.
			SafeRegister("[health.cur]<=['0.0']", c => SafeGet(c, "health.cur", 0f) <= 0f);
			SafeRegister ("[health.cur]<=['0.5']", c => SafeGet (c, "health.cur", 0f) <= 0.5f);
			SafeRegister("[powered]==['0']", c => SafeGet(c, "powered", 0) == 0);
			SafeRegister("[powered]==['0']&[health]<=['0.5']", c => ( SafeGet(c, "powered", 0) == 0 ) && ( SafeGet(c, "health", 0f) <= 0.5f ));

			// [charging] Flags
			SafeRegister("[charging]==['2']&[health]<=['0.5']", c =>( SafeGet(c, "charging", 0) == 2 ) && ( SafeGet(c, "health", 0f) <= 0.5f ));
			// Each charging value from 2 to 5 has a plain entry and one paired with health at most
			// 0.5. The paired entry reads health only after charging matches.
			SafeRegister("[charging]==['2']", c => SafeGet(c, "charging", 0) == 2);
			SafeRegister("[charging]==['3']&[health]<=['0.5']", c => ( SafeGet(c, "charging", 0) == 3 ) && ( SafeGet(c, "health", 0f) <= 0.5f ));
			SafeRegister("[charging]==['3']", c => SafeGet(c, "charging", 0) == 3);
			SafeRegister("[charging]==['4']&[health]<=['0.5']", c =>( SafeGet(c, "charging", 0) == 4 ) && ( SafeGet(c, "health", 0f) <= 0.5f ));
			SafeRegister("[charging]==['4']", c => SafeGet(c, "charging", 0) == 4);
			SafeRegister("[charging]==['5']&[health]<=['0.5']", c => ( SafeGet(c, "charging", 0) == 5 ) && ( SafeGet(c, "health", 0f) <= 0.5f ));
			SafeRegister("[charging]==['5']", c => SafeGet(c, "charging", 0) == 5);

			// Cur Flags
			SafeRegister("[cur]>=['0.75']", c => SafeGet(c, "cur", 0f) >= 0.75f);
			// cur is read as a float here, while "[cur]<[max]-10" further down reads it as an int.
			SafeRegister("[cur]>=['0.5']", c => SafeGet(c, "cur", 0f) >= 0.5f);
			SafeRegister("[depleted]==['1']", c => SafeGet(c, "depleted", 0) == 1);

			// Timer Remaining
			SafeRegister("[timer.rem]<['0']", c => SafeGet(c, "timer.rem", 0f) < 0f);
			// Plain timer entries are inclusive upper bounds, and the paired ones use InRange to
			// exclude the lower edge. So 30 seconds matches the <=30 entry but not the 30 to 60
			// band.
			SafeRegister("[timer.rem]<=['30']", c => SafeGet(c, "timer.rem", 0f) <= 30f);
			// InRange(v, 30, 60) holds for 30 < v <= 60: v = 45 passes, v = 30 fails and v = 60
			// passes.
			SafeRegister("[timer.rem]<=['60']&[timer.rem]>['30']", c => InRange(SafeGet(c, "timer.rem", 0f), 30f, 60f));
			SafeRegister("[timer.rem]<=['60']", c => SafeGet(c, "timer.rem", 0f) <= 60f);
			SafeRegister("[timer.rem]<=['90']&[timer.rem]>['60']", c => InRange(SafeGet(c, "timer.rem", 0f), 60f, 90f));
			SafeRegister("[timer.rem]<=['90']", c => SafeGet(c, "timer.rem", 0f) <= 90f);

			// Battle Buttons (Flee, rotate left, rotate right)
			SafeRegister("[activity.type]==['battle']", c => SafeGet(c, "activity.type", String.Empty) == "battle");
			// Each battle-button entry pairs a health.cur bound with either activity.type "battle"
			// or hasfocus 1. The second key is read only when the health bound holds.
			SafeRegister("[health.cur]<=['0.0']&[activity.type]==['battle']", c => SafeGet(c, "health.cur", 0f) <= 0f
				&& SafeGet(c, "activity.type", String.Empty) == "battle");
			SafeRegister("[health.cur]<=['0.0']&[hasfocus]==['1']", c => SafeGet(c, "health.cur", 0f) <= 0f
				&& SafeGet(c, "hasfocus", 0) == 1);
			SafeRegister("[health.cur]<=['0.5']&[activity.type]==['battle']", c => SafeGet(c, "health.cur", 0f) <= 0.5f
				&& SafeGet(c, "activity.type", String.Empty) == "battle");
			SafeRegister("[health.cur]<=['0.5']&[hasfocus]==['1']", c => SafeGet(c, "health.cur", 0f) <= 0.5f
				&& SafeGet(c, "hasfocus", 0) == 1);
			SafeRegister("[hasfocus]==['1']", c => SafeGet(c, "hasfocus", 0) == 1);

			// Map IFF Flags
			SafeRegister("[sectorindex]==['0']", c => SafeGet(c, "sectorindex", 0) == 0);
			// Each sectorindex from 0 to 5 has its own entry. A missing sectorindex makes every
			// one of them false, including the 0 entry, even though the int default is 0.
			SafeRegister("[sectorindex]==['1']", c => SafeGet(c, "sectorindex", 0) == 1);
			SafeRegister("[sectorindex]==['2']", c => SafeGet(c, "sectorindex", 0) == 2);
			SafeRegister("[sectorindex]==['3']", c => SafeGet(c, "sectorindex", 0) == 3);
			SafeRegister("[sectorindex]==['4']", c => SafeGet(c, "sectorindex", 0) == 4);
			SafeRegister("[sectorindex]==['5']", c => SafeGet(c, "sectorindex", 0) == 5);
			// flag is read as a signed int, so -1 is matched exactly.
			SafeRegister("[flag]==['-1']", c => SafeGet(c, "flag", 0) == -1);
			SafeRegister("[flag]==['2']", c => SafeGet(c, "flag", 0) == 2);
			SafeRegister("[flag]==['3']", c => SafeGet(c, "flag", 0) == 3);
			SafeRegister("[flag]==['4']", c => SafeGet(c, "flag", 0) == 4);
			SafeRegister("[flag]==['5']", c => SafeGet(c, "flag", 0) == 5);
			SafeRegister("[protection]==['1']", c => SafeGet(c, "protection", 0) == 1);
			SafeRegister("[playerBase]==['1']", c => SafeGet(c, "playerBase", 0) == 1);
			SafeRegister("[playerBase]==['1']&[hasfocus]==['1']", c => ( SafeGet(c, "playerBase", 0) == 1 ) && SafeGet(c, "hasfocus", 0) == 1);
			SafeRegister("[minestate]==['1']", c => SafeGet(c, "minestate", 0) == 1);
			SafeRegister("[minestate]==['2']", c => SafeGet(c, "minestate", 0) == 2);
			SafeRegister("[minestate]==['3']", c => SafeGet(c, "minestate", 0) == 3);
			// IsEmptyMapId reads mapId without SafeGet. An absent mapId therefore counts as empty
			// and returns true instead of failing.
			SafeRegister("[mapId]==['']", IsEmptyMapId);

			// Map IFF Taken By Alliance Flag
			SafeRegister("[blackMarketDock]!=[0]", c => SafeGet(c, "blackMarketDock", 0) != 0 );

			// Diplomatic Status Flags
			SafeRegister("[allianceStance]==[2]", c => SafeGet(c, "allianceStance", 0) == 2);
			// Stance 2 paired with focus. The plain stance entries match regardless of hasfocus.
			SafeRegister("[allianceStance]==[2]&[hasfocus]==['1']", c => ( SafeGet(c, "allianceStance", 0) == 2 ) && ( SafeGet(c, "hasfocus", 0) == 1 ) );
			SafeRegister("[allianceStance]==[1]", c => SafeGet(c, "allianceStance", 0) == 1);
			SafeRegister("[allianceStance]==[1]&[hasfocus]==['1']", c => ( SafeGet(c, "allianceStance", 0) == 1 ) && ( SafeGet(c, "hasfocus", 0) == 1 ) );

			// Adjacnt Pieces
			SafeRegister("[hasAdjacent]==['0']", c => SafeGet(c, "hasAdjacent", 0) == 0);
			// The slash-prefixed path is passed unchanged to the same SafeGet lookup that relative
			// keys use.
			SafeRegister("[/instances.base.Workshop.hasAdjacent]==['0']", c => SafeGet(c, "/instances.base.Workshop.hasAdjacent", 0) == 0);
			SafeRegister("[type.type]==['BlackMarket']", c => SafeGet(c, "type.type", String.Empty) == "BlackMarket");

			// Instant Boost Flags
			SafeRegister("[activeProcess.instCost]==0", c => SafeGet(c, "activeProcess.instCost", 0) == 0);
			// instCost is read as an int here and as a float in HideContextInstant. visstate is
			// read only when instCost is 0.
			SafeRegister("[activeProcess.instCost]==0&&[visstate]==repairing", c => ( SafeGet(c, "activeProcess.instCost", 0) == 0 )
				&& ( SafeGet(c, "visstate", String.Empty) == "repairing" ));

			// Building State
			SafeRegister("[stateTag]=='build'", c => SafeGet(c, "stateTag", String.Empty) == "build");
			SafeRegister("[stateTag]=='upgrade'", c => SafeGet(c, "stateTag", String.Empty) == "upgrade");
			SafeRegister("[stateTag]=='repairfleet'", c => SafeGet(c, "stateTag", String.Empty) == "repairfleet");
			SafeRegister("[stateTag]=='conship'", c => SafeGet(c, "stateTag", String.Empty) == "conship");
			SafeRegister("[stateTag]=='concomp'", c => SafeGet(c, "stateTag", String.Empty) == "concomp");
			SafeRegister("[stateTag]=='craft'", c => SafeGet(c, "stateTag", String.Empty) == "craft");
			SafeRegister("[stateTag]=='craft'&[activeProcess.paused]==1", c => ( SafeGet(c, "stateTag", String.Empty) == "craft" )
				&& ( SafeGet(c, "activeProcess.paused", 0) == 1 ) );
			// techType is read only after stateTag equals "research"; the three research entries
			// differ only in the techType string.
			SafeRegister("[stateTag]=='research'&&[type.techType]=='WEL'", c => ( SafeGet(c, "stateTag", String.Empty) == "research")
				&& ( SafeGet(c, "type.techType", String.Empty) == "WEL"));
			SafeRegister("[stateTag]=='research'&&[type.techType]=='NAL'", c => ( SafeGet(c, "stateTag", String.Empty) == "research")
				&& ( SafeGet(c, "type.techType", String.Empty) == "NAL"));
			SafeRegister("[stateTag]=='research'&&[type.techType]=='TAL'", c => ( SafeGet(c, "stateTag", String.Empty) == "research")
				&& ( SafeGet(c, "type.techType", String.Empty) == "TAL"));

			// Tech Unlocks
			SafeRegister("[type.techType]=='WEL'", c => SafeGet(c, "type.techType", String.Empty) == "WEL");
			SafeRegister("[type.techType]=='NAL'", c => SafeGet(c, "type.techType", String.Empty) == "NAL");
			SafeRegister("[type.techType]=='TAL'", c => SafeGet(c, "type.techType", String.Empty) == "TAL");

			// Alliance Stuff
			SafeRegister("[/instances.base.BaseAlliance.allianceId]!='0'", c => SafeGet(c, "/instances.base.BaseAlliance.allianceId", "0") != "0");

			// Process Stuff
			SafeRegister("[activeProcess.paused]==1", c => SafeGet(c, "activeProcess.paused", 0) == 1);
			SafeRegister("[isSpawning]==0", c => SafeGet(c, "isSpawning", 0) == 0);
			SafeRegister("[isSpawning]==1", c => SafeGet(c, "isSpawning", 0) == 1);

			// NPC nonsense
			SafeRegister("[aggressionState]==2", c => SafeGet(c, "aggressionState", 0) == 2);
			// The health.cur bound is checked only when isLocalPlayer is 1.
			SafeRegister("[isLocalPlayer]==['1']&[health.cur]>[0]", c => SafeGet(c, "isLocalPlayer", 0) == 1 && SafeGet(c, "health.cur", 0f) > 0f);
			SafeRegister("[isLocalPlayer]==['1']", c => SafeGet(c, "isLocalPlayer", 0) == 1);
			SafeRegister("[isInHomeSector]==['1']", c => SafeGet(c, "isInHomeSector", 0) == 1);
			// A != 1 test still fails when isInHomeSector is missing, because the flag is cleared.
			// This entry and the one above can therefore both be false for the same context.
			SafeRegister("[isInHomeSector]!=['1']", c => SafeGet(c, "isInHomeSector", 0) != 1);
			// HasSlots returns true only when all four slot counts on the type sub-context are
			// zero or below.
			SafeRegister("[type.turretslots]<=[0]&[type.armorslots]<=[0]&[type.shieldslots]<=[0]&[type.specialslots]<=[0]", HasSlots);
			SafeRegister("[escort.state]==3&[escort.isTarget]==1&[escortGroup.escortPinned]==1", IsFleetEscortInBattle);
			SafeRegister("[warpcooldown.rem]>[0]", c => SafeGet(c, "warpcooldown.rem", 0f) > 0f);
			SafeRegister("[jumpcooldown.rem]>0", c => SafeGet(c, "jumpcooldown.rem", 0f) > 0f );
			SafeRegister("[activity.type]==['warp']", c => SafeGet(c, "activity.type", String.Empty) == "warp");
			SafeRegister("[activity.type]==['move']", c => SafeGet(c, "activity.type", String.Empty) == "move");

			// Map Context Menu
			SafeRegister("[/meta.contextMenu.levelDiffState]==['toohigh']", c => SafeGet(c, "/meta.contextMenu.levelDiffState", String.Empty) == "toohigh");
			SafeRegister("[/meta.contextMenu.levelDiffState]==['toolow']", c => SafeGet(c, "/meta.contextMenu.levelDiffState", String.Empty) == "toolow");
			// meta is read as an int and matches when it is zero or negative.
			SafeRegister("[meta]<=[0]", c => SafeGet(c, "meta", 0) <= 0);

			// Repair Bay

			SafeRegister("[state]==['empty']", c => SafeGet(c, "state", String.Empty) == "empty");
			SafeRegister("[launch]==['0']", c => SafeGet(c, "launch", 0) == 0);
			SafeRegister("[state]==['repairing']", c => SafeGet(c, "state", String.Empty) == "repairing");
			// A missing key already forces false through the flag, and the int.MinValue default
			// also keeps the comparison itself false.
			SafeRegister("[/instances.base.RepairYard.powered]==[0]", c => SafeGet(c, "/instances.base.RepairYard.powered", int.MinValue) == 0);

			// float.MaxValue as the default keeps the < 1 comparison false when the value is
			// absent, matching the flag outcome.
			SafeRegister("[/instances.base.RepairYard.health]<[1]", c => SafeGet(c, "/instances.base.RepairYard.health", float.MaxValue) < 1f);

			// Allow player to get ry_damage boost with pirates in repair yard
			SafeRegister("[/instances.base.RepairYard.health]<[1]&[/instances.base.GameFeatures.ignore_ry_damage]!=1",
			 c => SafeGet(c, "/instances.base.RepairYard.health", float.MaxValue) < 1f
			   && SafeGet(c, "/instances.base.GameFeatures.ignore_ry_damage", 0, false) != 1);

			// Two ways to evaluate busy, repairs, or state.busy. Keep this one since its the only one with UI tied to it
			SafeRegister("[/instances.base.RepairYard.repairs]!=['']", IsRepairYardBusy);
			
			// Fleet launched state
			SafeRegister("[launch]==['-3']", c => SafeGet(c, "launch", 0) == -3);
			// Each negative launch value from -3 to -9 has its own exact-match entry.
			SafeRegister("[launch]==['-4']", c => SafeGet(c, "launch", 0) == -4);
			SafeRegister("[launch]==['-5']", c => SafeGet(c, "launch", 0) == -5);
			SafeRegister("[launch]==['-6']", c => SafeGet(c, "launch", 0) == -6);
			SafeRegister("[launch]==['-7']", c => SafeGet(c, "launch", 0) == -7);
			SafeRegister("[launch]==['-8']", c => SafeGet(c, "launch", 0) == -8);
			SafeRegister("[launch]==['-9']", c => SafeGet(c, "launch", 0) == -9);
			
			// Costs more than your max
			SafeRegister("[repair.cost.Rads.cost]>[/instances.base.Rads.max]", c => SafeGet(c, "repair.cost.Rads.cost", 0) > SafeGet(c, "/instances.base.Rads.max", 0));
			// Both sides are read through the same context. A missing cost or a missing base
			// maximum fails the entry instead of comparing against 0.
			SafeRegister("[repair.cost.Ore.cost]>[/instances.base.Ore.max]", c => SafeGet(c, "repair.cost.Ore.cost", 0) > SafeGet(c, "/instances.base.Ore.max", 0));
			SafeRegister("[repair.cost.Zyn.cost]>[/instances.base.Zyn.max]", c => SafeGet(c, "repair.cost.Zyn.cost", 0) > SafeGet(c, "/instances.base.Zyn.max", 0));
			SafeRegister("[repair.cost.Void.cost]>[/instances.base.Void.max]", c => SafeGet(c, "repair.cost.Void.cost", 0) > SafeGet(c, "/instances.base.Void.max", 0));

			// Costs more than your current store
			SafeRegister("[repair.cost.Rads.cost]>[/instances.base.Rads.cur]", c => SafeGet(c, "repair.cost.Rads.cost", 0) > SafeGet(c, "/instances.base.Rads.cur", 0));
			SafeRegister("[repair.cost.Ore.cost]>[/instances.base.Ore.cur]", c => SafeGet(c, "repair.cost.Ore.cost", 0) > SafeGet(c, "/instances.base.Ore.cur", 0));
			SafeRegister("[repair.cost.Zyn.cost]>[/instances.base.Zyn.cur]", c => SafeGet(c, "repair.cost.Zyn.cost", 0) > SafeGet(c, "/instances.base.Zyn.cur", 0));
			SafeRegister("[repair.cost.Void.cost]>[/instances.base.Void.cur]", c => SafeGet(c, "repair.cost.Void.cost", 0) > SafeGet(c, "/instances.base.Void.cur", 0));

			// Cargo
			SafeRegister("[cargo]==[cargo_capacity]", c => SafeGet(c, "cargo", 0) == SafeGet(c, "cargo_capacity", 1));

			// Black Market
			// Has no blackMarket Buff
			// Marketable Item Flags
			SafeRegister("[blackMarketDock]==['0']", c => SafeGet(c, "blackMarketDock", 0) == 0);
			// The type strings are compared only when blackMarketDock is non-zero, so a
			// docked-zero context never reads them.
			SafeRegister("[blackMarketDock]!=['0']&[blackMarketType]!=[/contextMenu.target.type.type]", c => SafeGet(c, "blackMarketDock", 0) != 0
				&& SafeGet(c, "blackMarketType", String.Empty) != SafeGet(c, "/contextMenu.target.type.type", String.Empty));
			SafeRegister("[blackMarketDock]==['0']&[/contextMenu.target.type.tag]=='BlackMarket'", c => SafeGet(c, "blackMarketDock", 0) == 0
				&& SafeGet(c, "/contextMenu.target.type.tag", String.Empty) == "BlackMarket");

			// Fleet loot and battle state
			SafeRegister("[fleetTemplate.loot]==''&&[fleetTemplate.generalLoot]==''", FleetHasNoLoot);
			// IsBattleNotStartedOrStarting also matches "none" and any other state string.
			SafeRegister("[battle.state]!=['started']&&[battle.state]!=['starting']", IsBattleNotStartedOrStarting);
			SafeRegister("[/meta.contextMenu.mapType]!=['planet']", c => SafeGet(c, "/meta.contextMenu.mapType", String.Empty) != "planet");
			// Uses int.MinValue as the default, so only a present value of 1 makes the != test
			// false.
			SafeRegister("[/meta.contextMenu.selectedFleetOnMap]!=[1]", c => SafeGet(c, "/meta.contextMenu.selectedFleetOnMap", int.MinValue) != 1);
			SafeRegister("[prod.amount]<[1]", c => SafeGet(c, "prod.amount", 0) < 1);
			SafeRegister("[fleetTemplate.rank]==0", c => SafeGet(c, "fleetTemplate.rank", 0) == 0);
			SafeRegister("[/hud.hasPendingEscort]==1", c => SafeGet(c, "/hud.hasPendingEscort", 0) == 1);

			// Alliance help and instant finish
			SafeRegister("[/instances.base.BaseAlliance.allianceId]!=['0']&&[/instances.base.BaseAlliance.current.2.members]>[1]&&[activeProcess.helped]==[-1]&&[activeProcess.instCost]!=[0]", HideContextInstant);
			// The repair-yard variant adds an empty repairs string in front of the four
			// HideContextInstant checks.
			SafeRegister("[repairs]==['']&&[/instances.base.BaseAlliance.allianceId]!=['0']&&[/instances.base.BaseAlliance.current.2.members]>[1]&&[activeProcess.helped]==[-1]&&[activeProcess.instCost]!=[0]", HideContextInstantRepairYard);
			SafeRegister("[/instances.base.BaseAlliance.allianceId]==['0']||[/instances.base.BaseAlliance.current.2.members]==[1]||[activeProcess.helped]!=[-1]||[activeProcess.instCost]==[0]", HideContextHelp);
			SafeRegister("[repairs]!=['']||[/instances.base.BaseAlliance.allianceId]==['0']||[/instances.base.BaseAlliance.current.2.members]==[1]||[activeProcess.helped]!=[-1]||[activeProcess.instCost]==[0]", HideContextHelpRepairYard);

			// Production Flags
			SafeRegister("[prod.cur]>=['0.25']", c => SafeGet(c, "prod.cur", 0f) >= 0.25f);
			SafeRegister("[prod.cur]>=['0.5']", c => SafeGet(c, "prod.cur", 0f) >= 0.5f);
			SafeRegister("[prod.cur]>=['0.75']", c => SafeGet(c, "prod.cur", 0f) >= 0.75f);
			SafeRegister("[prod.cur]==['1']", c => SafeGet(c, "prod.cur", 0f) == 1f);
			// Integer comparison with a margin of 10: cur 85 with max 100 gives 85 < 90, true,
			// while cur 95 gives false.
			SafeRegister("[cur]<[max]-10", c => SafeGet(c, "cur", 0) < SafeGet(c, "max", 0) - 10);
			// True when adding quantity would overshoot: cur 8, quantity 3 and max 10 give 11 >
			// 10.
			SafeRegister("[completedItem.cur]+[quantity]>[completedItem.max]", c => SafeGet(c, "completedItem.cur", 0) + SafeGet(c, "quantity", 0) > SafeGet(c, "completedItem.max", 0));

			// Blackmarket flags for stock and restocks
			SafeRegister("BMNoStockNoTimer([stock][available][restocks])", c =>
						 (SafeGet(c, "stock", 0) > 0)
					  && (SafeGet(c, "available", 0) <= 0)
					  && (SafeGet(c, "restocks", 0) != 1)
						);
			// Differs from the previous entry only in restocks == 1 versus != 1. For a stocked but
			// unavailable item with restocks present, exactly one of the pair is true.
			SafeRegister("BMNoStockTimer([stock][available][restocks])", c =>
						 (SafeGet(c, "stock", 0) > 0)
					  && (SafeGet(c, "available", 0) <= 0)
					  && (SafeGet(c, "restocks", 0) == 1)
						 );

			// BMItemAtMax chooses which keys to compare from type.tag, so the keys listed in the
			// text are not all read for every context.
			SafeRegister("BMMaxLimit([type.tag][type.consumableInstance.count][type.softCap][quantity][completedItem.cur][completedItem.max])", BMItemAtMax);
			SafeRegister("BMBlueprintItemAtMax([type.instance.curPieces][type.pieces])", BMBlueprintItemAtMax);

			// Blackmarket Items Banned by reputation
			SafeRegister ("BMInvalidFleetLevel([dockedMin][market.docked])", c => SafeGet (c, "dockedMin", 0) >= 0 && SafeGet (c, "dockedMin", 0) > SafeGet (c, "market.docked", 0));

			// Passive boost stats
			SafeRegister("HasPassiveBoostStat([passiveBoostStats.0])", HasPassiveBoostStat);
			// Negates HasPassiveBoostStat, which never touches the flag, so a context without
			// passiveBoostStats.0 yields true here.
			SafeRegister("DoesNotHavePassiveBoostStat([passiveBoostStats.0])", c => !HasPassiveBoostStat(c));

			// CraftBoard Flags
			SafeRegisterAndDebug("CraftMAX([productType.tag][productType.consumableInstance.displayCount][productType.softCap][productNum][productType.cur][productType.max])", CraftMax);

			// ShipFactory is busy 
			SafeRegister("[/instances.base.ShipFactory.activeProcess.tag]==['craft']", c => SafeGet(c, "/instances.base.ShipFactory.activeProcess.tag", string.Empty) == "craft");

			// ... that combined with the above BM flags
			SafeRegister("[type.tag]=='Workshop'&[/instances.base.ShipFactory.activeProcess.tag]=='craft'", c => ( SafeGet(c, "type.tag", String.Empty) == "Workshop" )
				&& ( SafeGet(c, "/instances.base.ShipFactory.activeProcess.tag", String.Empty) == "craft" ) );

			// Crafting Artifact Flags
			SafeRegister("[shared]=='0'", c => SafeGet(c, "shared", 0) == 0);
			SafeRegister("[shared]=='1'", c => SafeGet(c, "shared", 0) == 1);
			SafeRegister("[thief]=='1'", c => SafeGet(c, "thief", 0) == 1);
			// stoleFromPlayerId is read as a string and compared with Config USER_ID, not with a
			// context key.
			SafeRegister("[thief]=='1'&[stoleFromPlayerId]!=[/instances.base.PlayerInfo.playerId]", c => ( SafeGet(c, "thief", 0) == 1 )
				&& ( SafeGet(c, "stoleFromPlayerId", String.Empty) != Singleton<Config>.Inst.USER_ID ) );
			SafeRegister("[thief]=='1'&[stoleFromPlayerId]==[/instances.base.PlayerInfo.playerId]", c => ( SafeGet(c, "thief", 0) == 1 )
				&& ( SafeGet(c, "stoleFromPlayerId", String.Empty) == Singleton<Config>.Inst.USER_ID ) );

			// Artifact Thief
			SafeRegister("[fleetDestroyer.allianceId]!='0'", c => SafeGet(c, "fleetDestroyer.allianceId", "0") != "0");

			// Cargo Thief Buff
			SafeRegister("[/instances.base.GameFeatures.cargo_thief]=='1'", c => SafeGet(c, "/instances.base.GameFeatures.cargo_thief", 0) == 1);
			// This is the complement of the previous entry only when cargo_thief is present. If it
			// is missing, both are false.
			SafeRegister("[/instances.base.GameFeatures.cargo_thief]!='1'", c => SafeGet(c, "/instances.base.GameFeatures.cargo_thief", 0) != 1);
			SafeRegister("[/instances.base.GameFeatures.cargo_thief]=='1'&[fleetDestroyer.isLocalPlayer]=='0'", c => SafeGet(c, "/instances.base.GameFeatures.cargo_thief", 0) == 1
				&& SafeGet(c, "fleetDestroyer.isLocalPlayer", 0) == 0);
			// All five checks must hold. They are read in order, and reading stops at the first
			// one that fails, so later missing keys matter only once the earlier ones pass.
			SafeRegister("[playerId]<'1000'&[shared]='0'&[fleetDestroyer.isLocalPlayer]=='1'&[/instances.base.GameFeatures.cargo_thief]=='1'&[/instances.base.BaseAlliance.allianceId]!='0'", c => ( SafeGet(c, "playerId", 0) < 1000 )
				&& ( SafeGet(c, "shared", 0) == 0 )
				&& ( SafeGet(c, "fleetDestroyer.isLocalPlayer", 0) == 1 )
				&& ( SafeGet(c, "/instances.base.GameFeatures.cargo_thief", 0) == 1 )
				&& ( SafeGet(c, "/instances.base.BaseAlliance.allianceId", "0") != "0" ));
			SafeRegister("[playerId]<'1000'&[shared]='0'&[fleetDestroyer.isLocalPlayer]=='0'&[/instances.base.GameFeatures.cargo_thief]=='1'&[fleetDestroyer.allianceId]!='0'&[/instances.base.BaseAlliance.allianceId]==[fleetDestroyer.allianceId]", c => SafeGet(c, "playerId", 0) < 1000
				&& SafeGet(c, "shared", 0) == 0
				&& SafeGet(c, "fleetDestroyer.isLocalPlayer", 0) == 0
				&& SafeGet(c, "/instances.base.GameFeatures.cargo_thief", 0) == 1
				&& SafeGet(c, "fleetDestroyer.allianceId", "0") != "0"
				&& SafeGet(c, "/instances.base.BaseAlliance.allianceId", "0") == SafeGet(c, "fleetDestroyer.allianceId", "0"));
			// The same fleet checks as the two alliance-aware entries around it, without any
			// alliance id test; the next entry differs only in fleetDestroyer.isLocalPlayer being
			// 1.
			SafeRegister("[playerId]<'1000'&[shared]='0'&[fleetDestroyer.isLocalPlayer]=='0'&[/instances.base.GameFeatures.cargo_thief]=='1'", c => SafeGet(c, "playerId", 0) < 1000
				&& SafeGet(c, "shared", 0) == 0
				&& SafeGet(c, "fleetDestroyer.isLocalPlayer", 0) == 0
				&& SafeGet(c, "/instances.base.GameFeatures.cargo_thief", 0) == 1);
			SafeRegister("[playerId]<'1000'&[shared]='0'&[fleetDestroyer.isLocalPlayer]=='1'&[/instances.base.GameFeatures.cargo_thief]=='1'", c => SafeGet(c, "playerId", 0) < 1000
				&& SafeGet(c, "shared", 0) == 0
				&& SafeGet(c, "fleetDestroyer.isLocalPlayer", 0) == 1
				&& SafeGet(c, "/instances.base.GameFeatures.cargo_thief", 0) == 1);
			SafeRegister("[/instances.base.GameFeatures.cargo_thief]=='1'&[/instances.base.BaseAlliance.allianceId]!='0'", c => SafeGet(c, "/instances.base.GameFeatures.cargo_thief", 0) == 1
				&& SafeGet(c, "/instances.base.BaseAlliance.allianceId", "0") != "0");
			SafeRegister("[/instances.combat.setup.isBaseDef]==0", c => SafeGet(c, "/instances.combat.setup.isBaseDef", 0) == 0);
			SafeRegister("[/instances.combat.setup.isBaseDef]==1", c => SafeGet(c, "/instances.combat.setup.isBaseDef", 0) == 1);
			SafeRegister("HasShipUpgrade([hasUpgrade][hasUpgradeResearch][upgradeResearchType.techVersion][/instances.base.GameFeatures.tech])", HasShipUpgrade);
			SafeRegister("HasDiscoveredRecipe([hasUpgrade][hasUpgradeRecipe][recipeType.cb])", HasDiscoveredUpgradeRecipe);
			SafeRegister("HasDiscoveredResearch([hasUpgrade[hasUpgradeResearch][upgradeResearchType.techVersion][upgradeResearchType.cur][/instances.base.GameFeatures.tech])", HasDiscoveredRecipeResearch);

			// Crafting Completed Window
			SafeRegister("[completedItem.filter].Contains('Upgrade')", c => SafeGet(c, "completedItem.filter", String.Empty).Contains("Upgrade"));

			// Reads invCategory with failConditionalOnError false. A missing category becomes the
			// empty string, passes every exclusion in ShouldShowItemInfoButton and yields true.
			SafeRegister("ShouldShowItemInfoButton([type.invCategory])", c => ShouldShowItemInfoButton(SafeGet(c, "type.invCategory", String.Empty, false)));
			SafeRegister("ShouldShowItemInfoButton([invCategory])", c => ShouldShowItemInfoButton(SafeGet(c, "invCategory", String.Empty, false)));
			// InvCategoryHasStats likewise treats a missing category as "" and returns true.
			SafeRegister ("InvCategoryHasStats([invCategory])", c => InvCategoryHasStats ( SafeGet ( c, "invCategory", String.Empty, false ) ));
			SafeRegister ("InvCategoryHasStats([reward.invCategory])", c => InvCategoryHasStats ( SafeGet ( c, "reward.invCategory", String.Empty, false ) ));

			
			// Buffs
			SafeRegister("[/modifiers.repairfleet.NONE.value.modType]!='1'", c => SafeGet(c, "/modifiers.repairfleet.NONE.value.modType", "0") != "1");
			// Each modifier entry needs its modType path to exist. When the path is missing, the
			// flag is cleared, so the entry is false even though the "0" default differs from "1".
			SafeRegister("[/modifiers.conship.NONE.value.modType]!='1'", c => SafeGet(c, "/modifiers.conship.NONE.value.modType", "0") != "1");
			SafeRegister("[/modifiers.researchWEL.NONE.value.modType]!='1'", c => SafeGet(c, "/modifiers.researchWEL.NONE.value.modType", "0") != "1");
			SafeRegister("[/modifiers.researchTAL.NONE.value.modType]!='1'", c => SafeGet(c, "/modifiers.researchTAL.NONE.value.modType", "0") != "1");
			SafeRegister("[/modifiers.researchNAL.NONE.value.modType]!='1'", c => SafeGet(c, "/modifiers.researchNAL.NONE.value.modType", "0") != "1");
			SafeRegister("[/modifiers.build.NONE.value.modType]!='1'", c => SafeGet(c, "/modifiers.build.NONE.value.modType", "0") != "1");
			SafeRegister("[/modifiers.crafting.NONE.value.modType]!='1'", c => SafeGet(c, "/modifiers.crafting.NONE.value.modType", "0") != "1");

			// Missing pieces
			SafeRegister("[flagshipTypeRedirect.isAllianceFlagship]==1", c => SafeGet(c, "flagshipTypeRedirect.isAllianceFlagship", 0) == 1);
			// ShouldHideJump reads all three keys before deciding, so any one of them missing
			// fails the entry.
			SafeRegister("ShouldHideJump([/meta.contextMenu.mapType][/hud.selectedFleetAbilities.jumpBoost.hasAbility][/meta.contextMenu.selectedFleetOnMap])", ShouldHideJump);
			// Both the selected-fleet flag and the alliance-flagship flag must equal 1.
			SafeRegister("ShouldHideGuard([/meta.contextMenu.selectedFleetOnMap][/hud.currentSelectedFleet.hasAllianceFlagship])", c => SafeGet(c, "/meta.contextMenu.selectedFleetOnMap", 0)==1 && SafeGet(c, "/hud.currentSelectedFleet.hasAllianceFlagship", 0) == 1);
			SafeRegister("[/meta.contextMenu.canJump]==0", c => SafeGet(c, "/meta.contextMenu.canJump", 0) == 0);
			SafeRegister("[/meta.contextMenu.validTargetState]==-1", c => SafeGet(c, "/meta.contextMenu.validTargetState", 0) == -1);
			SafeRegister("[/meta.contextMenu.validTargetState]==-2", c => SafeGet(c, "/meta.contextMenu.validTargetState", 0) == -2);
			
			SafeRegister("[forcedRecall]==['1']", c => SafeGet(c, "forcedRecall", 0) == 1);

			// Persistant
			SafeRegister("IsPersistentComponent([tag])", global::Game.Controllers.Base.PersistentComponentController.IsPersistentComponent);

			// Pirates
			SafeRegister("ShowBuyGoldmineInCoinStore([tag][/instances.base.GameFeatures.goldmine_purchasable][/instances.base.GameFeatures.goldmine_unpurchasable_state])", ShowBuyGoldmineInCoinStore);
			SafeRegister("LockGoldMineForVIP([tag][/instances.base.GameFeatures.goldmine_purchasable][/instances.base.GameFeatures.goldmine_unpurchasable_state])", LockGoldMineForVIP);

			// Player is hosting pirate battle
			SafeRegister("[/contextMenu.target.battle.battleInstance.playerFleet.playerId]==[instances.base.PlayerInfo.playerId]", c => SafeGet(c, "/contextMenu.target.battle.battleInstance.playerFleet.playerId", String.Empty) == Singleton<Config>.Inst.USER_ID);

			// Pirate Battle Entry window group is full
			SafeRegister("[/contextMenu.target.battle.battleInstance.numParticipants]>=[/contextMenu.target.battle.battleInstance.totalSlotsAvailable]", c => ( SafeGet(c, "/contextMenu.target.battle.battleInstance.numParticipants", 0) >= SafeGet(c, "/contextMenu.target.battle.battleInstance.totalSlotsAvailable", 0) ));

			// Player unable to launch pirate battle attack base
			SafeRegister("CoopAttackThresholdFailed[/instances.base.GameFeatures.coop_pve_threshold][_inherits.level]", CoopAttackThresholdFailed);

			// Pirate Battle Entry window allow to join
			SafeRegister("CoopFreeSlots([battle.state][battle.battleInstance.totalSlotsAvailable][battle.battleInstance.numParticipants]",CoopFreeSlots);

			// Base Attack Targets
			SafeRegister("[playerId]<['1000']&[battle.state]==['none']&[health.cur]==[1]", IsBaseTarget);
			// Together with IsBaseTarget and IsBaseTargetDestroyed, this splits health.cur into
			// exactly 1, strictly between 0 and 1, and exactly 0. Values outside that range match
			// none of the three.
			SafeRegister("[playerId]<['1000']&[battle.state]==['none']&[health.cur]>[0]&[health.cur]<[1]", IsBaseTargetDamaged);
			SafeRegister("[playerId]<['1000']&[battle.state]==['none']&[health.cur]==[0]", IsBaseTargetDestroyed);

			// Both sector checks use integer division and modulo over the global vars; see
			// IsSectorAlien for a worked value.
			SafeRegister("IsSectorAlien([meta][/global.vars.planetsPerSector][/global.vars.sectorsPerCluster][/global.vars.playerSectorCount])", IsSectorAlien);
			SafeRegister("IsContextMenuSectorAlien([/meta.contextMenu.mapId][/global.vars.planetsPerSector][/global.vars.sectorsPerCluster][/global.vars.playerSectorCount])", IsContextMenuSectorAlien);
			// The two entries below share inputs and differ only in whether the selected map
			// equals the current one.
			SafeRegister("CannotMoveToSector([meta][/meta.contextMenu.mapId][/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem])", CannotMoveToSector);
			SafeRegister("CannotAttackInAlienSector([meta][/meta.contextMenu.mapId][/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem])", CannotAttackInAlienSector);

			SafeRegister("[fleetTemplate.encounterType]=='Base'", c => SafeGet(c, "fleetTemplate.encounterType", String.Empty)=="Base");
		}

		/// <summary>
		/// Returns false for the five listed categories and true for anything else, including the
		/// empty string.
		/// </summary>
		static bool InvCategoryHasStats(string invCategory) {
			return invCategory != "Part"
				&& invCategory != "Core"
				&& invCategory != "Scrap"
				&& invCategory != "Pattern"
				&& invCategory != "MysteryBox";
		}
		
		/// <summary>
		/// Excludes nine categories. Unlike InvCategoryHasStats it also excludes the currency and
		/// resource names but not MysteryBox, so "MysteryBox" shows the info button while having no
		/// stats.
		/// </summary>
		static bool ShouldShowItemInfoButton(string invCategory) {
			return invCategory != "Part"
				&& invCategory != "Core"
				&& invCategory != "Scrap"
				&& invCategory != "Pattern"
				&& invCategory != "Coins"
				&& invCategory != "Void"
				&& invCategory != "Rads"
				&& invCategory != "Ore"
				&& invCategory != "Amber";
		}

		/// <summary>
		/// True when the level is below the threshold: required 20 with level 15 gives true, and
		/// level 20 gives false. Both values are read in failing mode, so a missing key makes the
		/// wrapped result false.
		/// </summary>
		static bool CoopAttackThresholdFailed(IContext context) {

			// Requirement
			int required = SafeGet ( context, "/instances.base.GameFeatures.coop_pve_threshold", 0 );

			// Player Level
			int level = SafeGet ( context, "_inherits.level", 0 );

			// Not failed
			if (level >= required) {
				return false;
			}

			// Failed
			return true;

		}

		/// <summary>
		/// Returns false when battle.state is "none". Otherwise it is true when numParticipants is
		/// below totalSlotsAvailable: 3 of 4 gives true and 4 of 4 gives false. The "none" default
		/// matters only in that a missing key also clears the flag.
		/// </summary>
		static bool CoopFreeSlots(IContext context) {

			// No battle to join
			string battleState = SafeGet (context, "battle.state", "none" );
			if ( battleState == "none" ) {
				return false;
			}

			// Get the limits
			int totalParticipants = SafeGet ( context, "battle.battleInstance.totalSlotsAvailable", 1 );
			// This local holds numParticipants and is compared strictly below the slot total.
			int totalParticipantsRemaining = SafeGet ( context, "battle.battleInstance.numParticipants", 1 );


			// Check for free slots
			return totalParticipantsRemaining < totalParticipants;
		}

		/// <summary>
		/// Requires hasUpgrade and hasUpgradeRecipe to both be 1, then recipeType.cb to be 1.
		/// recipeType.cb is not read otherwise, so its absence cannot fail the entry in that case.
		/// </summary>
		static bool HasDiscoveredUpgradeRecipe(IContext context) {

			// Has a valid upgrade
			int hasUpgrade = SafeGet ( context, "hasUpgrade", 0 );

			// Recipe Discovered
			int hasUpgradeRecipe = SafeGet ( context, "hasUpgradeRecipe", 0 );


			if ( hasUpgrade == 1 && hasUpgradeRecipe == 1 ) {
				return SafeGet ( context, "recipeType.cb", 0 ) == 1;
			}

			return false;

		}

		/// <summary>
		/// True only when both flags are 1, the research techVersion is not above GameFeatures.tech
		/// and upgradeResearchType.cur is 0.
		/// </summary>
		static bool HasDiscoveredRecipeResearch(IContext context) {

			// Has a valid upgrade
			int hasUpgrade = SafeGet ( context, "hasUpgrade", 0 );

			// Research Discovered
			int hasUpgradeResearch = SafeGet ( context, "hasUpgradeResearch", 0 );


			if ( hasUpgrade == 1 && hasUpgradeResearch == 1 ) {

				// The recipe the player has discovered uses a newer version of ships
				int techVersionRecipe = SafeGet ( context, "upgradeResearchType.techVersion", 0 );
				int techVersionShip = SafeGet ( context, "/instances.base.GameFeatures.tech", 0 );

				// With techVersion 3 and tech 2, this skips the cur read and falls through to
				// false.
				if ( techVersionRecipe <= techVersionShip ) {
					return SafeGet ( context , "upgradeResearchType.cur", 0 ) == 0;
				}
			}

			return false;

		}

		/// <summary>
		/// True only for a GoldMine tag with goldmine_purchasable 0 and
		/// goldmine_unpurchasable_state 0. Other tags return false before the feature keys are
		/// read.
		/// </summary>
		static bool ShowBuyGoldmineInCoinStore(IContext context) {
			string tag = SafeGet(context, "tag", string.Empty);
			if(tag == "GoldMine") {
				int goldmine_purchasable = SafeGet(context, "/instances.base.GameFeatures.goldmine_purchasable", 1);
				int goldmine_unpurchasable_state = SafeGet(context, "/instances.base.GameFeatures.goldmine_unpurchasable_state", 3);
				if(goldmine_purchasable == 0 && goldmine_unpurchasable_state == 0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Makes the same reads as ShowBuyGoldmineInCoinStore but matches state 2, so the two
		/// cannot both be true for one context.
		/// </summary>
		static bool LockGoldMineForVIP(IContext context) {
			string tag = SafeGet(context, "tag", string.Empty);
			if(tag == "GoldMine") {
				int goldmine_purchasable = SafeGet(context, "/instances.base.GameFeatures.goldmine_purchasable", 1);
				int goldmine_unpurchasable_state = SafeGet(context, "/instances.base.GameFeatures.goldmine_unpurchasable_state", 3);
				if(goldmine_purchasable == 0 && goldmine_unpurchasable_state == 2) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// True once collected pieces reach or exceed the total, for example 5 of 5 or 6 of 5.
		/// </summary>
		static bool BMBlueprintItemAtMax(IContext context) {
			int curPieces = SafeGet(context, "type.instance.curPieces", 0);
			int totalPieces = SafeGet(context, "type.pieces", 0);
			return (curPieces >= totalPieces);
		}

		/// <summary>
		/// Chooses the pair to compare from type.tag. Consumables compare the owned count with
		/// softCap, and anything else compares completedItem.cur plus quantity with
		/// completedItem.max. Only the chosen branch's keys are read, so quantity may be absent for
		/// consumables.
		/// </summary>
		static bool BMItemAtMax(IContext context) {
			// Cur amount in inventory and the max allowed

			string tag = SafeGet(context, "type.tag", string.Empty);
			int first;
			int secound;

			if (tag == "Consumable") {
				first = SafeGet(context, "type.consumableInstance.count", 0);
				secound = SafeGet(context, "type.softCap", 0);
			} else {
				int quantity = SafeGet(context, "quantity", 0);
				first = SafeGet(context, "completedItem.cur", 0) + quantity;
				secound = SafeGet(context, "completedItem.max", 0);
			}

			// MaxCheck applies >= for consumables and > otherwise.
			return MaxCheck(tag, first, secound);
		}

		/// <summary>
		/// Mirrors BMItemAtMax over productType keys, using displayCount for consumables and
		/// productNum as the added amount. It is registered through SafeRegisterAndDebug, so
		/// sIsDebugCommand is true while it runs.
		/// </summary>
		static bool CraftMax(IContext context) {
			// Cur amount in inventory and the max allowed

			string tag = SafeGet(context, "productType.tag", string.Empty);
			int first;
			int secound;

			if (tag == "Consumable") {
				first = SafeGet(context, "productType.consumableInstance.displayCount", 0);
				secound = SafeGet(context, "productType.softCap", 0);
			} else {
				int productNum = SafeGet(context, "productNum", 0);
				first = SafeGet(context, "productType.cur", 0) +  productNum;
				secound = SafeGet(context, "productType.max", 0);
			}

			return MaxCheck(tag, first, secound);
		}

		/// <summary>
		/// Consumables reach the limit once cur equals max, other items only once cur exceeds it.
		/// With cur 10 and max 10, a consumable returns true and any other tag returns false.
		/// </summary>
		private static bool MaxCheck(string tag, int cur, int max)
		{
			if (tag == "Consumable") {
				return cur >= max;// if the cur + num is greater than or equal, then we can't buy this
			}

			// If the cur + num is greater than the max, then we can't buy/craft this.
			return cur>max;
		}

		/// <summary>
		/// When both flags are 1, returns whether the research techVersion is within
		/// GameFeatures.tech. When either flag differs, it returns hasUpgrade == 1 alone, so
		/// hasUpgrade 1 with hasUpgradeResearch 0 gives true.
		/// </summary>
		static bool HasShipUpgrade(IContext context) {

			// Has a valid upgrade
			int hasUpgrade = SafeGet ( context, "hasUpgrade", 0 );

			// Upgrade Discovered
			int hasUpgradeResearch = SafeGet ( context, "hasUpgradeResearch", 0 );


			if ( hasUpgrade == 1 && hasUpgradeResearch == 1 ) {

				// The upgraded ship uses a newer version of ships
				int techVersionRecipe = SafeGet ( context, "upgradeResearchType.techVersion", 0 );
				int techVersionShip = SafeGet ( context, "/instances.base.GameFeatures.tech", 0 );

				// Need at least the required ship version to upgrade
				return techVersionRecipe <= techVersionShip;
			}

			// Reached when either flag is not 1; the tech versions are not read on this path.
			return hasUpgrade == 1;

		}

		/// <summary>
		/// Any one of the three conditions hides the jump. All three keys are read before the test,
		/// so a missing key fails the wrapped entry even when another condition alone would hide
		/// it.
		/// </summary>
		static bool ShouldHideJump(IContext context) {
			// jumpBoost
			string mapType = SafeGet(context, "/meta.contextMenu.mapType", string.Empty);
			int jumpBoostHasAbility = SafeGet(context, "/hud.selectedFleetAbilities.jumpBoost.hasAbility", 0);
			int contextSelectedFleetOnMap = SafeGet(context, "/meta.contextMenu.selectedFleetOnMap", 0);

			// Hide jump if no fleet on map, on a planet map, or without the jump ability
			if ( contextSelectedFleetOnMap != 1
				|| mapType == "planet"
				|| jumpBoostHasAbility != 1 ) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns false for any context and reads nothing.
		/// </summary>
		static bool ShouldDisableWarp(IContext context) {
			return false;
		}

		/// <summary>
		/// Checks existence through Context.Exists rather than SafeGet, so it never clears the
		/// flag. A non-Context argument gives false.
		/// </summary>
		static bool HasPassiveBoostStat(IContext context) {
			Context c = context as Context;
			return c != null && c.Exists("passiveBoostStats.0") != null;
		}

		/// <summary>
		/// This form always fails the condition when the value is missing.
		/// </summary>
		static string SafeGet(IContext context, string key, string defaultVal) {
			return SafeGet (context, key, defaultVal, true);
		}
		/// <summary>
		/// Returns the stored string when the context is a Context and the key holds a non-null
		/// value. On failure it returns defaultVal and, if failConditionalOnError is true, clears
		/// sSafeGetSuccess. A non-Context argument also calls DebugUtils.Break.
		/// </summary>
		static string SafeGet(IContext context, string key, string defaultVal, bool failConditionalOnError) {
			var cxt = context as Context;
			if(cxt == null) {
				if (failConditionalOnError) {
					sSafeGetSuccess = false;
				}
				DebugUtils.Break(@"SafeGet(String) Context is not context. Type: ", context == null ? "null" : context.GetType().FullName);
				return defaultVal;
			}

			string val;
			// A key present with a null value takes the same path as a missing key.
			if ( cxt.TryGetValue ( key, out val ) && val != null ) {
				return val;
			} else {
				if (failConditionalOnError) {
					sSafeGetSuccess = false;
				}
			}

			return defaultVal;
		}

		/// <summary>
		/// This form always fails the condition when the value is missing.
		/// </summary>
		static int SafeGet(IContext context, string key, int defaultVal) {
			return SafeGet (context, key, defaultVal, true);
		}
		/// <summary>
		/// Follows the same contract as the string overload, without the null check, because the
		/// value is an int.
		/// </summary>
		static int SafeGet(IContext context, string key, int defaultVal, bool failConditionalOnError) {
			var cxt = context as Context;
			if(cxt == null) {
				if (failConditionalOnError) {
					sSafeGetSuccess = false;
				}
				DebugUtils.Break(@"SafeGet(int) Context is not context. Type: ", context == null ? "null" : context.GetType().FullName);
				return defaultVal;
			}

			int val;
			if ( cxt.TryGetValue ( key, out val ) ) {
				return val;
			}
			if (failConditionalOnError) {
				sSafeGetSuccess = false;
			}
			return defaultVal;
		}

		/// <summary>
		/// This form always fails the condition when the value is missing.
		/// </summary>
		static float SafeGet(IContext context, string key, float defaultVal) {
			return SafeGet (context, key, defaultVal, true);
		}
		/// <summary>
		/// Follows the same contract as the int overload, for float values.
		/// </summary>
		static float SafeGet(IContext context, string key, float defaultVal, bool failConditionalOnError) {
			var cxt = context as Context;
			if(cxt == null) {
				if (failConditionalOnError) {
					sSafeGetSuccess = false;
				}
				DebugUtils.Break(@"SafeGet(float) Context is not context. Type: ", context == null ? "null" : context.GetType().FullName);
				return defaultVal;
			}

			float val;
			if ( cxt.TryGetValue ( key, out val ) ) {
				return val;
			} else {
				if (failConditionalOnError) {
					sSafeGetSuccess = false;
				}
			}
			return defaultVal;
		}

		/// <summary>
		/// Returns false for a non-Context and false when mapId holds a non-empty string. It
		/// returns true when mapId is missing, null or empty.
		/// </summary>
		static bool IsEmptyMapId(IContext context) {
			var context2 = context as Context;
			if (context2 == null) {
				return false;
			}
			string mapId;
			// A failed TryGetValue skips straight to true; the flag is not involved.
			if (context2.TryGetValue("mapId", out mapId)) {
				if (!string.IsNullOrEmpty(mapId)) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Half-open interval: min is excluded and max is included.
		/// </summary>
		static bool InRange(float val, float min, float max) {
			return val <= max && val > min;
		}
		
		/// <summary>
		/// Any health at or below Mathf.Epsilon counts as zero, including negative values.
		/// </summary>
		static bool IsHealthZero(IContext context) {
			return SafeGet(context, "health", 0f) <= Mathf.Epsilon;
		}

		/// <summary>
		/// Finds the escort sub-context with Get, then reads state and isTarget relative to it and
		/// battle.state from the original context. A missing escort returns false after
		/// DebugUtils.Break, without clearing the flag. For example, state 3, isTarget 0 and
		/// battle.state "none" give true.
		/// </summary>
		static bool IsEscortFleet(IContext context) {
			var contextAsContext = context as Context;
			if(contextAsContext == null) {
				DebugUtils.Break(@"Context is not context. Type: ", context == null ? "null" : context.GetType().FullName);
				return false;
			}

			
			// Reading state through this sub-context rather than the dotted path means SafeGet
			// sees a Context whose keys are relative.
			Context escort = contextAsContext.Get("escort");
			if (escort == null) {
				DebugUtils.Break(@"Unable to find ""escort"" context");
				return false;
			}
			return
				SafeGet(escort, "state", 0) == 3 &&
				SafeGet(escort, "isTarget", 0) == 0 &&
				SafeGet(context, "battle.state", string.Empty) == "none";
		}
		/// <summary>
		/// Takes the same path as IsEscortFleet but requires escort.state to equal 1.
		/// </summary>
		static bool IsEscortFleetPending(IContext context) {
			var contextAsContext = context as Context;
			if(contextAsContext == null) {
				DebugUtils.Break(@"Context is not context. Type: ", context == null ? "null" : context.GetType().FullName);
				return false;
			}

			
			Context escort = contextAsContext.Get("escort");
			if (escort == null) {
				DebugUtils.Break(@"Unable to find ""escort"" context");
				return false;
			}
			return
				SafeGet(escort, "state", 0) == 1 &&
				SafeGet(escort, "isTarget", 0) == 0 &&
				SafeGet(context, "battle.state", string.Empty) == "none";
		}

		/// <summary>
		/// Returns true only when turret, armor, shield and special slot counts are all zero or
		/// below: 0,0,0,0 gives true and 0,1,0,0 gives false.
		/// </summary>
		static bool HasSlots(IContext context) {
			var contextAsContext = context as Context;
			if(contextAsContext == null) {
				DebugUtils.Break(@"Context is not context. Type: ", context == null ? "null" : context.GetType().FullName);
				return false;
			}

			// Exists returns an IContext, which the SafeGet calls below cast back to Context.
			IContext type = contextAsContext.Exists("type");
			if(type == null) {
				DebugUtils.Break (@"Unable to find ""type"" context");
				return false;
			} else {
				return SafeGet(type, "turretslots", 0) <= 0 &&
				SafeGet(type, "armorslots", 0) <= 0 &&
				SafeGet(type, "shieldslots", 0) <= 0 &&
				SafeGet(type, "specialslots", 0) <= 0;
			}
		}

		/// <summary>
		/// Uses dotted paths on the original context instead of resolving escort first, so a
		/// missing escort clears the flag rather than breaking.
		/// </summary>
		static bool IsFleetEscortInBattle(IContext context) {
			return SafeGet(context, "escort.state", 0) == 3 &&
			SafeGet(context, "escort.isTarget", 0) == 1 &&
			SafeGet(context, "escortGroup.escortPinned", 0) == 1;
		}

		/// <summary>
		/// Requires playerId below 1000, battle.state "none" and health.cur above 0; reading stops
		/// at the first check that fails.
		/// </summary>
		static bool IsVegaFleet(IContext context) {
			return SafeGet(context, "playerId", 0) < 1000 && SafeGet(context, "battle.state", String.Empty) == "none"
				&& SafeGet(context, "health.cur", 0f) > 0f;
		}

		static bool IsVegaFleetBattle(IContext context) {
			return SafeGet(context, "playerId", 0) < 1000 && SafeGet(context, "battle.state", String.Empty) != "none";
		}

		/// <summary>
		/// Reads health relative to the module sub-context. A missing module returns false without
		/// clearing the flag.
		/// </summary>
		static bool IsModuleHealthLessThanOrEqual(IContext context, float value){

			IContext moduleContext = context.Exists ( "module" );
			if ( moduleContext == null ) {
				return false;
			}

			return SafeGet ( moduleContext, "health", 0f ) <= value;
		}

		/// <summary>
		/// Busy whenever repairs holds a non-empty string. An absent repairs value clears the flag,
		/// so the wrapped entry is false, the same as idle.
		/// </summary>
		static bool IsRepairYardBusy(IContext context){
			return SafeGet(context, "/instances.base.RepairYard.repairs", string.Empty) != string.Empty;
		}

		/// <summary>
		/// Only a missing fleetTemplate returns false; missing loot keys count as no loot.
		/// </summary>
		static bool FleetHasNoLoot(IContext context) {
			var fleetTemplate = context.Exists("fleetTemplate") as Context;
			if(fleetTemplate == null) {
				return false;
			}

			// GetValueOrElse does not involve SafeGet, so these reads never clear the flag.
			string loot = fleetTemplate.GetValueOrElse("loot", string.Empty);
			string generalLoot = fleetTemplate.GetValueOrElse("generalLoot", string.Empty);

			return string.IsNullOrEmpty(loot) && string.IsNullOrEmpty(generalLoot);
		}

		/// <summary>
		/// A four-way AND: allianceId not "0", members in current.2 above 1, helped exactly -1 and
		/// a non-zero instCost. For example, members 3, helped -1 and instCost 50 give true when
		/// allianceId is set.
		/// </summary>
		static bool HideContextInstant(IContext context){
			return SafeGet(context, "/instances.base.BaseAlliance.allianceId", "0") != "0"
				&& SafeGet(context, "/instances.base.BaseAlliance.current.2.members", 1) > 1
				&& SafeGet(context, "activeProcess.helped", 0) == -1
				&& SafeGet(context, "activeProcess.instCost", 0f) != 0f;
		}

		static bool HideContextInstantRepairYard(IContext context){
			return SafeGet(context, "repairs", string.Empty) == string.Empty
				&& SafeGet(context, "/instances.base.BaseAlliance.allianceId", "0") != "0"
				&& SafeGet(context, "/instances.base.BaseAlliance.current.2.members", 1) > 1
				&& SafeGet(context, "activeProcess.helped", 0) == -1
				&& SafeGet(context, "activeProcess.instCost", 0f) != 0f;
		}

		/// <summary>
		/// A near complement of HideContextInstant over the same keys, joined by OR. Reading stops
		/// at the first true term, so later missing keys do not clear the flag. The members test is
		/// == 1 rather than &lt;= 1, so members 0 makes both this and HideContextInstant false.
		/// </summary>
		static bool HideContextHelp(IContext context){
			return SafeGet(context, "/instances.base.BaseAlliance.allianceId", "0") == "0"
				|| SafeGet(context, "/instances.base.BaseAlliance.current.2.members", 1) == 1
				|| SafeGet(context, "activeProcess.helped", 0) != -1
				|| SafeGet(context, "activeProcess.instCost", 0f) == 0f;
		}

		/// <summary>
		/// Same as HideContextHelp with a non-empty repairs string as the first, short-circuiting
		/// term.
		/// </summary>
		static bool HideContextHelpRepairYard(IContext context){
			return SafeGet(context, "repairs", string.Empty) != string.Empty
				|| SafeGet(context, "/instances.base.BaseAlliance.allianceId", "0") == "0"
				|| SafeGet(context, "/instances.base.BaseAlliance.current.2.members", 1) == 1
				|| SafeGet(context, "activeProcess.helped", 0) != -1
				|| SafeGet(context, "activeProcess.instCost", 0f) == 0f;
		}

		/// <summary>
		/// True for any state other than "started" and "starting", including "none". A missing
		/// battle.state fails the wrapped entry.
		/// </summary>
		static bool IsBattleNotStartedOrStarting(IContext c) {
			string battleState = SafeGet (c, "battle.state", String.Empty);
			return battleState != "started" && battleState != "starting";
		}

		/// <summary>
		/// Requires exact float equality of health.cur with 1.
		/// </summary>
		static bool IsBaseTarget(IContext context) {
			return SafeGet(context, "playerId", 0) < 1000 && SafeGet(context, "battle.state", String.Empty) == "none"
				&& SafeGet(context, "health.cur", 0f) == 1f;
		}

		static bool IsBaseTargetDamaged(IContext context) {
			return SafeGet(context, "playerId", 0) < 1000 && SafeGet(context, "battle.state", String.Empty) == "none"
				&& SafeGet(context, "health.cur", 0f) > 0f && SafeGet(context, "health.cur", 0f) < 1f;
		}

		static bool IsBaseTargetDestroyed(IContext context) {
			return SafeGet(context, "playerId", 0) < 1000 && SafeGet(context, "battle.state", String.Empty) == "none"
				&& SafeGet(context, "health.cur", 0f) == 0f;
		}

		/// <summary>
		/// Integer arithmetic: the map id divided by planetsPerSector, taken modulo
		/// sectorsPerCluster, is compared with playerSectorCount. With the defaults 100, 10 and 6,
		/// meta 750 gives 7 % 10 = 7 &gt; 6, true, while meta 1650 gives 16 % 10 = 6, false.
		/// </summary>
		static bool IsSectorAlien ( IContext context ) {

			// Global vars
			int playerSectorCount = SafeGet ( context, "/global.vars.playerSectorCount", 6 );
			int planetsPerSector = SafeGet ( context, "/global.vars.planetsPerSector", 100 );
			int sectorsPerCluster = SafeGet ( context, "/global.vars.sectorsPerCluster", 10 );

			// Current map id
			int mapId = SafeGet ( context, "meta", 0 );

			// Check for alien sector
			return ( mapId / planetsPerSector % sectorsPerCluster ) > playerSectorCount;
		}

		/// <summary>
		/// Applies the same arithmetic to the context menu map id and also requires RootView's
		/// current view type to be Sector. The keys are read before the view check, so a missing
		/// key fails the entry in any view.
		/// </summary>
		static bool IsContextMenuSectorAlien(IContext context) {

			// Global vars
			int playerSectorCount = SafeGet ( context, "/global.vars.playerSectorCount", 6 );
			int planetsPerSector = SafeGet ( context, "/global.vars.planetsPerSector", 100 );
			int sectorsPerCluster = SafeGet ( context, "/global.vars.sectorsPerCluster", 10 );

			// Selected map id
			int mapId = SafeGet ( context, "/meta.contextMenu.mapId", 0 );

			// Reads the view type from the RootView singleton, not from the context.
			var root = Lib.Core.Utils.Singleton<RootView>.Inst;
			return root.CurrentViewType == RootView.ViewType.Sector && ( mapId / planetsPerSector % sectorsPerCluster ) > playerSectorCount;
		}

		/// <summary>
		/// Returns true when the selected id is 0 or below. For a selected id that
		/// RootView.IsAlienSector accepts and that differs from meta, it returns true only when the
		/// gate counter rem is 0 or below. Every other case returns false. For example, meta 120,
		/// an accepted selected id 750 and rem 0 give true, while rem 45 gives false.
		/// </summary>
		static bool CannotMoveToSector(IContext context) {

			// Current map id
			int mapId = SafeGet ( context, "meta", 0 );

			// Selected map id
			int selectedMapId = SafeGet ( context, "/meta.contextMenu.mapId", 0 );

			// Global gate jump status
			int isGateOpen = SafeGet ( context, "/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem", 0 );

			// We are in a valid sector
			if ( selectedMapId > 0 ) {

				// Is the sector in the alien sector list
				if ( global::Game.Entity.RootView.IsAlienSector ( selectedMapId ) ) {

					// If map doesn't match current map and gate is closed
					// return true
					if ( mapId != selectedMapId ) {
						// Any positive remaining counter value allows the move.
						return isGateOpen <= 0;
					}
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Uses the same inputs as CannotMoveToSector, but the gate check applies when the selected
		/// map equals meta. A different accepted map returns false.
		/// </summary>
		static bool CannotAttackInAlienSector(IContext context) {

			// Current map id
			int mapId = SafeGet ( context, "meta", 0 );

			// Selected map id
			int selectedMapId = SafeGet ( context, "/meta.contextMenu.mapId", 0 );

			// Global gate jump status
			int isGateOpen = SafeGet ( context, "/instances.base.BaseEncounterEvent.warpGateCloseCounter.rem", 0 );

			// We are in a valid sector
			if ( selectedMapId > 0 ) {

				// Is the sector in the alien sector list
				if ( global::Game.Entity.RootView.IsAlienSector ( selectedMapId ) ) {

					// If map matches current map, we don't want to allow attacking
					if ( mapId == selectedMapId ) {

						// Gate closed, so true
						return isGateOpen <= 0;

					}

				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Registers without the flag wrapper, so the predicate's own return value is the result.
		/// </summary>
		static void Register(string expr, Func<IContext, bool> func) {
			Singleton<ExpressionManager>.Inst.Register(expr, func);
		}

		/// <summary>
		/// Works like SafeRegister, but also raises sIsDebugCommand for the duration of the call
		/// and lowers it afterwards.
		/// </summary>
		static void SafeRegisterAndDebug(string expr, Func<IContext, bool> func) {
			Singleton<ExpressionManager>.Inst.Register(expr, delegate(IContext c) {
				sIsDebugCommand = true;
				sSafeGetSuccess = true;
				bool result = func(c);
				sIsDebugCommand = false;
				// Returns false if any failing-mode SafeGet cleared the flag during the call.
				return sSafeGetSuccess && result;
			});
		}

		/// <summary>
		/// Resets sSafeGetSuccess to true, runs the predicate and returns false if any failing-mode
		/// SafeGet during that call cleared the flag. The reset must come before the call and the
		/// read right after it, because every wrapped predicate shares the flag.
		/// </summary>
		static void SafeRegister(string expr, Func<IContext, bool> func) {
			Singleton<ExpressionManager>.Inst.Register(expr, delegate(IContext c) {
				sIsDebugCommand = false;
				sSafeGetSuccess = true;
				// The flag is read right after this call returns, before any other wrapped
				// predicate can reset it.
				bool result = func(c);
				return sSafeGetSuccess && result;
			});
		}
	}
}
