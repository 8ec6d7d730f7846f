/*
 * Holds the state of a player base on the planet map and copies it into its context for display.
 * Constant attributes set position, owner and home sector, and register the base when the local
 * player owns it. Variable attributes set level, protection, name and VIP rank, while "hl" and
 * "aa" messages update health, with an optional repair timer, and the alliance. WriteNameContext
 * rebuilds the shown name whenever the name or alliance changes, and GetCurrentContextMenuState
 * picks the menu state from battle, protection and level difference.
 */
using UnityEngine;
using System.Text;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core.Process;
using Game.Controllers.Alliance;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Utils;

namespace Game.Controllers.Meta.Planet
{
	public class PlanetBaseController : MetaObjectController
	{
		public static string CONTEXT_NAME_STR = "name";
		public static string CONTEXT_VIPRANK_STR = "vipRank";
		public static string CONTEXT_LEVEL_STR = "level";
		public static string CONTEXT_PROTECTION_STR = "protection";
		public static string CONTEXT_PLAYER_BASE_STR = "playerBase";
		public static string CONTEXT_HEALTH_CURRENT_STR = "health.cur";
		public static string CONTEXT_RESOURCES = "resources";
		public static string CONTEXT_ALLIANCE_ID_STR = "allianceId";
		public static string CONTEXT_ALLIANCE_TAG_STR = "allianceTag";

		private string mName = string.Empty;
		private string mVIPRank = string.Empty;
		/// <summary>
		/// Only a protection value of exactly 1 counts as protected.
		/// </summary>
		public bool IsProtected { get { return mProtection == 1; } }
		public override string PlayerName { get { return mName; } }
		public int PlayerVIPRank { get { return Singleton<RootView>.Inst.BaseControl.VIPIncentives.GetVIPLevelRank(mVIPRank); } }
		public string PlayerVIPRankString { get { return mVIPRank; } }
		private int mProtection;

		private int mHomeSector = -1;
		public int HomeSector { get { return mHomeSector; } }

		public override void Init(MetaController controller, string contextStr)
		{
			base.Init(controller, contextStr);

			var context = CurrentContext;
			context[CONTEXT_NAME_STR] = string.Empty;
			context[CONTEXT_VIPRANK_STR] = ">!/static.defaultVIPRank";
			context[CONTEXT_LEVEL_STR] = 0;
			context[CONTEXT_PROTECTION_STR] = 0;
			context[CONTEXT_PLAYER_BASE_STR] = 0;
			context[CONTEXT_HEALTH_CURRENT_STR] = Health;
			context[CONTEXT_ALLIANCE_ID_STR] = "0";
			context[CONTEXT_ALLIANCE_TAG_STR] = "0";
			context["resources.Amber"] = 0;
			context["resources.Zyn"] = 0;
			context["resources.Rads"] = 0;
			context["resources.Ore"] = 0;
			context["resources.Void"] = 0;
		}

		// Dispatch ------------------
		public override bool Dispatch(string[] tokens)
		{
			switch (tokens[0])
			{
				case "hl":
					// "hl" carries health in tokens[2] and a repair time in milliseconds in
					// tokens[3]; "aa" carries "allianceId:allianceTag" in tokens[2].
					ResponseOnInstanceHealth (float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
					return true;
				case "aa":
					var split = tokens[2].Split(':');
					ResponseOnAlliance(split[0], split[1]);
					return true;
				default:
					return base.Dispatch (tokens);
			}
		}

		private void ResponseOnInstanceHealth(float health, float repairTime)
		{			
			Health = health;
			CurrentContext[CONTEXT_HEALTH_CURRENT_STR] = health;
			// A positive repair time starts a "health" timer in seconds (30000 becomes 30);
			// otherwise a zero-length "timer" is set.
			if(repairTime > 0)
			{
				SetTimer(repairTime * 0.001f, Health, "health", 20);
			}
			else
			{
				SetTimer(0f, Health, "timer", 0);
			}
		}

		private void ResponseOnAlliance(string allianceId, string allianceTag)
		{
			AllianceId = allianceId;
			AllianceTag = allianceTag;

			var context = CurrentContext;
			context[CONTEXT_ALLIANCE_ID_STR] = allianceId;
			context[CONTEXT_ALLIANCE_TAG_STR] = allianceTag;

			// The name is rewritten so the new tag prefix shows; the relation changes only when a
			// relation for this alliance is found.
			WriteNameContext(context);

			var relationConnector = Singleton<RootView>.Inst.AllianceControl.FindAllianceRelation(AllianceId);

			if (relationConnector != null)
			{
				SetRelation(relationConnector.Stance);
			}
		}

		protected override void ResponseOnConstAttr(string[] tokens)
		{
			Pos = new Vector2(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture));
			PlayerId = tokens[4];
			if(IsOwnedByLocalPlayer)
			{
				CurrentContext[CONTEXT_PLAYER_BASE_STR] = 1;
				if(Controller != null)
				{
					Controller.PlayerBaseController = this;
				}
			}

			// Only the part of tokens[1] before the first ':' is used, mapped through
			// MetaUtils.GetSectorMap.
			var levelSplit = tokens[1].Split(':');
			mHomeSector = MetaUtils.GetSectorMap(int.Parse(levelSplit[0]));
		}
		
		protected override void ResponseOnVarAttr (string[] tokens)
		{
			Level = int.Parse(tokens[2]);
			mProtection = int.Parse(tokens[3]);
			mName = tokens[4];
			mVIPRank = tokens[5];

			var context = CurrentContext;
			// Runs after mName is set, so the context gets the new name.
			WriteNameContext (context);

			context[CONTEXT_PROTECTION_STR] = mProtection;
			context[CONTEXT_VIPRANK_STR] = VIPIncentivesController.GetVIPLevelPath(mVIPRank, true);

			DebugUtils.Assert(Singleton<RootView>.Inst.ContextMenu != null, "Context menu is null");
			// Level-difference and valid-target states are recomputed only while the context menu
			// targets this base and a fleet is selected; the menu refresh happens even without a
			// fleet.
			if(Singleton<RootView>.Inst.ContextMenu != null
			   && Singleton<RootView>.Inst.ContextMenu.CurrentContextTarget() == this)
			{
				if(Singleton<FleetManager>.Inst.CurrentSelectedFleet != null)
				{
					Controller.UpdateLevelDiffContextState(Singleton<FleetManager>.Inst.CurrentSelectedFleet, this);
					Controller.UpdateValidTargetContextState(Singleton<FleetManager>.Inst.CurrentSelectedFleet, this);
				}
				TriggerContextMenuStateChange();
			}
		}

		// Query Task -------------------
		public void OnScanResourceResponse(object jsonData)
		{
			// Iterate over the data and write it to the resource context.
			Dictionary<string, object> data = jsonData as Dictionary<string, object>;
			foreach(KeyValuePair<string, object> entry in data)
			{
				var key = entry.Key;
				object value;
				int val;
				// Only values whose string form parses as a whole number are stored: {"Ore": 250}
				// writes resources.Ore = 250, while "12.5" is skipped.
				if(data.TryGetValue(key, out value) && int.TryParse(value.ToString(), out val))
				{
					CurrentContext[StringUtil.EmptyStringBuilder.Append(CONTEXT_RESOURCES).Append('.').Append(key).ToString()] = val;
				}
			}
		}
		
		// Misc -------------------
		protected void WriteNameContext(Context context)
		{
			StringBuilder sb = StringUtil.EmptyStringBuilder;
			// A tag of "0", the default set in Init, counts as no alliance. With tag "ABC" the
			// name becomes "&#91;ABC&#93; " followed by the player name, those being the HTML
			// entities for square brackets.
			if(AllianceTag.Length > 0 && AllianceTag != "0")
			{
				sb.Append("&#91;").Append(AllianceTag).Append("&#93; ");
			}

			context[CONTEXT_NAME_STR] = sb.Append(PlayerName).ToString();
		}

		public override string GetContextMenuTag ()
		{
			return IsOwnedByLocalPlayer ? "PlayerBase" : "EnemyBase";
		}

		public override string GetCurrentContextMenuState ()
		{
			// The order sets priority: battle beats protection, which beats the level gate. The
			// gate applies only to bases the local player does not own, and only when the shared
			// diff state is "toohigh" or "toolow".
			if(ActivityState == ACTIVITY_BATTLE)
			{
				return ACTIVITY_BATTLE;
			}
			else if(IsProtected)
			{
				return "protected";
			}

			string diffState = string.Empty;
			if(!IsOwnedByLocalPlayer && Context.Root.TryGetValue(@"meta.contextMenu.levelDiffState", out diffState))
			{
				if(diffState == "toohigh" || diffState == "toolow")
				{
					return "levelgate";
				}
			}

			return base.GetCurrentContextMenuState ();
		}
	}
}
