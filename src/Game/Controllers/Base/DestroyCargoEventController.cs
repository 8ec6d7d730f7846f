/*
 * Runs a timed event's prize shop, building the shop's state from prize data held in the context
 * tree and sending claim and point-conversion requests through the comms objects. A "lpe" token in
 * DispatchEvent carries a semicolon-separated prize id list, which flows through UpdatePrizeGroups
 * into ProcessPrizeData, GroupPrizeItem, RegeneratePrizeGroups and finally RefreshActiveTiers.
 * Those methods share mGroups, which is kept sorted by descending group id, and they write
 * navigation, lock and redirect fields into each prize's context. Init must run first, because it
 * sets mEventRedirect and mPeakPlayThemeContext, which prize updates and theme property changes
 * later read. The mLoading and mPrizesInitialised flags decide when tier locks may be recomputed.
 */
using System;
using System.Collections.Generic;
using Game.Entity;
using Game.UIControllers;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using Lib.Core.Logging;
using Game.Utils;
namespace Game.Controllers.Base
{
	/// <summary>
	/// Relies on the base TimedEncounter for CurrentContext, Id, FullContextStr, ShopClosed, Comms
	/// and the default event and property handling.
	/// </summary>
	public class DestroyCargoEventController : TimedEncounter
	{
		/// <summary>
		/// One prize: ContextPath is "&lt;FullContextStr&gt;.prizes.&lt;id&gt;" and is used to
		/// build next/prev redirects, and ContextVal is the prize's instance context under
		/// "prizes".
		/// </summary>
		public struct ContextAndPath
		{
			public string ContextPath;

			public string PrizeId;

			public Context ContextVal;
		}

		/// <summary>
		/// A struct, so field changes made to a copy only stick once written back into mGroups,
		/// while the Prizes list is shared by reference and can be appended to in place.
		/// </summary>
		public struct PrizeGroup
		{
			public int GroupId;

			public int Cost;

			public List<ContextAndPath> Prizes;

			public bool IsSequentialGroup;
		}

		/// <summary>
		/// Event codes matched against tokens[2] in DispatchEvent; the switch there uses the same
		/// literal strings.
		/// </summary>
		private const string EVENT_PRIZE_REFUND = "er";

		private const string EVENT_PRIZE_STORAGE = "es";

		private const string EVENT_LIST_PRIZES = "lp";

		private const string EVENT_PRIZES_SENT = "lpe";

		private const string EVENT_MIN_PLAYER_LEVEL = "minPlayerLevel";

		public const string CONTEXT_FACTION_PROPERTY = "faction";

		public const string CONTEXT_FACTION_DATA = "factionData";

		public const string STATIC_DEFAULT_FACTION_PATH = "static.eventfactiondefault";

		/// <summary>
		/// Returned by GetDefaultFactionRedirect whenever no valid default faction is configured.
		/// </summary>
		public const string STATIC_DEFAULT_FACTION_REDIRECT = ">!/static.eventfactiondefault";

		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(DestroyCargoEventController));

		/// <summary>
		/// When true, newly listed prizes start locked, and RefreshActiveTiers runs even while
		/// mLoading is still set.
		/// </summary>
		private bool mIsSequentialPrizes;

		/// <summary>
		/// Stays true until OnEventTimesUpdated; while set, changes to ".claimed" properties do not
		/// trigger a tier refresh.
		/// </summary>
		private bool mLoading = true;

		private int mMinPlayerLevel;

		/// <summary>
		/// Set after the first UpdatePrizeGroups pass, so later prize lists do not reset per-prize
		/// defaults such as tierUnlocked.
		/// </summary>
		private bool mPrizesInitialised;

		private Context mPeakPlayThemeContext;

		/// <summary>
		/// After RegeneratePrizeGroups this is sorted by descending GroupId, so index 0 is the
		/// highest order and the last index is the lowest.
		/// </summary>
		private List<PrizeGroup> mGroups = new List<PrizeGroup>();

		private string mEventRedirect;

		public List<PrizeGroup> PrizeGroups
		{
			get
			{
				return mGroups;
			}
		}

		/// <summary>
		/// Lazily yields every prize, group by group in list order; changing mGroups while
		/// enumerating makes List's enumerator throw, so callers such as GetSortedPrizesForDisplay
		/// copy it first.
		/// </summary>
		public IEnumerable<ContextAndPath> AllPrizes
		{
			get
			{
				List<PrizeGroup>.Enumerator groupEnumerator = mGroups.GetEnumerator();
				while (groupEnumerator.MoveNext())
				{
					PrizeGroup group = groupEnumerator.Current;
					List<ContextAndPath>.Enumerator prizeEnumerator = group.Prizes.GetEnumerator();
					while (prizeEnumerator.MoveNext())
					{
						yield return prizeEnumerator.Current;
					}
				}
			}
		}

		public int MinPlayerLevel
		{
			get
			{
				// Read again on every access; a missing value is logged remotely and treated as
				// level 0.
				if (!CurrentContext.TryGetValue("minPlayerLevel", out mMinPlayerLevel))
				{
					log.Remote("ERROR.DestroyCargoEventController.Init", "Unknown min player level");
					mMinPlayerLevel = 0;
				}
				return mMinPlayerLevel;
			}
		}

		public bool NeedsSelectFaction
		{
			get
			{
				if (IsDisposed || CurrentContext == null)
				{
					log.Error("Requested 'NeedsSelectFaction' from a destroyed controller");
					return false;
				}
				// True only when no faction is set and "hasFactions" equals exactly 1.
				return string.IsNullOrEmpty(CurrentContext.GetValueOrElse("faction", string.Empty)) && CurrentContext.GetValueOrElse("hasFactions", 0) == 1;
			}
		}

		public event DestroyCargoRefundDelegate OnRefundDataSent;

		public event DestroyCargoStorageDelegate OnStorageEvent;

		public event DestroyCargoStorageDelegate OnClaim;

		public event DestroyCargoDataDelegate OnMinEventLevel;

		public event DestroyCargoFactionSelected OnFactionSelected;

		public event DestroyCargoPrizesLoaded OnPrizesLoaded;

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			// The base call must come first, because CurrentContext and FullContextStr are used
			// right after it.
			base.Init(controller, context, isPlacement);
			InitPrizes();
			// Stored as each prize's "owner" redirect in UpdatePrizeGroups.
			mEventRedirect = ">/" + base.FullContextStr;
			CurrentContext["isPrize"] = 0;
			CurrentContext["canConvert"] = 0;
			CurrentContext["points"] = 0;
			CurrentContext["canOpenStoreEarly"] = 0;
			CurrentContext["video"] = string.Empty;
			// Gives factionData a value before any "faction" property arrives through
			// OnBasePropertySet.
			CurrentContext["factionData"] = GetDefaultFactionRedirect();
			mPeakPlayThemeContext = Context.Root.Get("Event.ppthemes." + Id);
			mPeakPlayThemeContext["audioPlayOnStart"] = string.Empty;
			mPeakPlayThemeContext["audioPlayOnEnd"] = string.Empty;
			mPeakPlayThemeContext["dialogItemBackgroundColour"] = "0x231a45";
			mPeakPlayThemeContext["showNotification"] = 1;
			mPeakPlayThemeContext["notifDismissable"] = 0;
			GameContextUtils.SetupDefaultCostTree(CurrentContext.Get("refund"));
		}

		protected override void OnEventTimesUpdated()
		{
			base.OnEventTimesUpdated();
			// Event times mark the end of loading, which allows RefreshActiveTiers to do its work
			// from here on.
			mLoading = false;
			RefreshActiveTiers();
		}

		public void RequestPrizes()
		{
			// The reply arrives later as "lp"/"lpe" tokens in DispatchEvent.
			Comms.ListPrizes(Id);
		}

		private void InitPrizes()
		{
			mGroups.Clear();
		}

		private void UpdatePrizeGroups(string prizes)
		{
			// The groups are rebuilt from scratch on each list; for example, "a;b" yields the ids
			// "a" and "b".
			mGroups.Clear();
			Context prizesContext = CurrentContext.Get("prizes");
			Context prizeDataContext = CurrentContext.Get("prizeData");
			string[] prizeIds = prizes.Split(';');
			// Produces ">!/<FullContextStr>.prizeData.", to which each prize id is appended to
			// form the reward and type redirects.
			string prizeDataRedirect = StringUtil.EmptyStringBuilder.Append(">!/").Append(base.FullContextStr).Append(".prizeData.")
				.ToString();
			int i = 0;
			for (int count = prizeIds.Length; i < count; i++)
			{
				string prizeId = prizeIds[i];
				Context contextItem = prizeDataContext.Get(prizeId);
				Context instanceItem = prizesContext.Get(prizeId);
				ProcessPrizeData(contextItem, instanceItem);
				// These defaults are written only on the first pass; later lists keep the runtime
				// values in the context.
				if (!mPrizesInitialised)
				{
					instanceItem["id"] = prizeId;
					instanceItem["isPrize"] = 1;
					instanceItem["reward"] = StringUtil.EmptyStringBuilder.Append(prizeDataRedirect).Append(prizeId).Append(".instanceType")
						.ToString();
					// Only a starting value: RefreshActiveTiers overwrites it once loading is
					// over.
					instanceItem["tierUnlocked"] = ((!mIsSequentialPrizes) ? 1 : 0);
					instanceItem["hasNext"] = 0;
					instanceItem["hasPrev"] = 0;
					instanceItem["barStartValue"] = 0;
					instanceItem["type"] = prizeDataRedirect + prizeId;
					instanceItem["lockReason"] = string.Empty;
					instanceItem["owner"] = mEventRedirect;
				}
				GroupPrizeItem(contextItem, instanceItem, prizeId);
			}
			// The flag must be set before RefreshActiveTiers, which returns early otherwise, and
			// regeneration must come before the refresh because the refresh relies on the
			// descending sort and adjacent indices.
			mPrizesInitialised = true;
			RegeneratePrizeGroups();
			RefreshActiveTiers();
		}

		/// <summary>
		/// A Blueprint whose numPerClaim is at least its piece count, for example 10 against 8, is
		/// changed to one claim with the BlueprintFull category on both the prize data and its
		/// instanceType. If both values are missing, 0 &gt;= 0 also takes that path. All other
		/// prizes point at their object type's inventory category.
		/// </summary>
		private void ProcessPrizeData(Context contextItem, Context instanceItem)
		{
			if (contextItem.GetValueOrElse("instanceType.tag", string.Empty) == "Blueprint")
			{
				Context instanceType = contextItem.Get("instanceType");
				int numPerClaim = contextItem.GetValueOrElse("numPerClaim", 0);
				int pieces = instanceType.GetValueOrElse("pieces", 0);
				if (numPerClaim >= pieces)
				{
					contextItem["numPerClaim"] = 1;
					contextItem["invCategoryData"] = ">!/categories.BlueprintFull";
					instanceType["numPerClaim"] = 1;
					instanceType["invCategoryData"] = ">!/categories.BlueprintFull";
				}
				else
				{
					SetupDefaultInvCategory(contextItem, contextItem.GetValueOrElse("instanceType.type", string.Empty));
				}
			}
			else
			{
				SetupDefaultInvCategory(contextItem, contextItem.GetValueOrElse("instanceType.type", string.Empty));
			}
			// Points subHeadingData at the prize's subheading theme, with PRIZE_HEAD_NONE used
			// when the key is absent.
			GameContextUtils.CreateRedirect(contextItem.GetValueOrElse("subHeading", "PRIZE_HEAD_NONE"), "/themes.evt.prizeSubheadings", contextItem, "subHeadingData", ">!/themes.evt.prizeSubheadings.PRIZE_HEAD_NONE", true);
		}

		private void SetupDefaultInvCategory(Context contextItem, string type)
		{
			// For example, type "x" gives ">!/objects.x.invCategoryData".
			contextItem["invCategoryData"] = StringUtil.EmptyStringBuilder.Append(">!/objects.").Append(type).Append(".invCategoryData")
				.ToString();
		}

		/// <summary>
		/// A prize with no "order" value joins no group, so it never appears in AllPrizes, in
		/// next/prev navigation or in tier locking. A group's Cost is taken from the first prize
		/// that creates it; the cost of later prizes in the same group is ignored.
		/// </summary>
		private void GroupPrizeItem(Context contextItem, Context instanceItem, string key)
		{
			int order = default(int);
			if (contextItem.TryGetValue("order", out order))
			{
				string descriptionId = null;
				// For order 3 this builds the key "groupDesc.3.str".
				string descriptionKey = StringUtil.EmptyStringBuilder.Append("groupDesc.").Append(order)
					.Append(".str")
					.ToString();
				if (CurrentContext.TryGetValue(descriptionKey, out descriptionId))
				{
					GameContextUtils.CreateRedirect(descriptionId, "/themes.evt.prizeGroupDescriptions", instanceItem, "description", ">!/themes.evt.prizeGroupDescriptions.NO_DESCRIPTION", true);
				}
				else
				{
					instanceItem["description"] = StringUtil.EmptyStringBuilder.Append(">!/themes.evt.prizeGroupDescriptions.NO_DESCRIPTION").ToString();
				}
				ContextAndPath prize = new ContextAndPath
				{
					ContextPath = StringUtil.EmptyStringBuilder.Append(base.FullContextStr).Append(".prizes.").Append(key)
						.ToString(),
					PrizeId = key,
					ContextVal = instanceItem
				};
				bool isNewGroup = true;
				int i = 0;
				for (int count = mGroups.Count; i < count; i++)
				{
					if (mGroups[i].GroupId == order)
					{
						mGroups[i].Prizes.Add(prize);
						isNewGroup = false;
						break;
					}
				}
				if (isNewGroup)
				{
					int cost = contextItem.GetValueOrElse("cost", 0);
					PrizeGroup group = new PrizeGroup
					{
						GroupId = order,
						Cost = cost,
						Prizes = new List<ContextAndPath>(2),
						IsSequentialGroup = false
					};
					group.Prizes.Add(prize);
					mGroups.Add(group);
				}
			}
		}

		private void RegeneratePrizeGroups()
		{
			// For example, ids 3, 2 and 5 sort to 5, 3, 2.
			mGroups.Sort(CompareGroupIdDescending);
			int count = mGroups.Count;
			for (int i = 0; i < count; i++)
			{
				PrizeGroup group = mGroups[i];
				group.Prizes.Sort(ComparePrizeIndex);
				// A group counts as sequential when a neighbour in the sorted list differs from it
				// by exactly one; with 5, 3, 2 the groups 3 and 2 are sequential and 5 is not.
				if ((i > 0 && Mathf.Abs(mGroups[i - 1].GroupId - group.GroupId) == 1) || (i + 1 < count && Mathf.Abs(mGroups[i + 1].GroupId - group.GroupId) == 1))
				{
					group.IsSequentialGroup = true;
				}
				int prizeCount = group.Prizes.Count;
				for (int j = 0; j < prizeCount; j++)
				{
					Context contextVal = group.Prizes[j].ContextVal;
					// barStartValue takes the cost of the next lower group; the lowest group keeps
					// the 0 written on first initialisation.
					if (i < count - 1)
					{
						contextVal["barStartValue"] = mGroups[i + 1].Cost;
					}
					// Links the prizes within one group into a chain of ">/" redirects, with
					// hasNext and hasPrev cleared at the ends.
					if (j < prizeCount - 1)
					{
						contextVal["hasNext"] = 1;
						contextVal["next"] = StringUtil.EmptyStringBuilder.Append(">/").Append(group.Prizes[j + 1].ContextPath)
							.ToString();
					}
					else
					{
						contextVal["hasNext"] = 0;
					}
					if (j > 0)
					{
						contextVal["hasPrev"] = 1;
						contextVal["prev"] = StringUtil.EmptyStringBuilder.Append(">/").Append(group.Prizes[j - 1].ContextPath)
							.ToString();
					}
					else
					{
						contextVal["hasPrev"] = 0;
					}
					contextVal["isSeqGroup"] = ((!group.IsSequentialGroup) ? 0 : 1);
				}
				// The write-back is required because PrizeGroup is a struct and IsSequentialGroup
				// was set on a copy.
				mGroups[i] = group;
			}
		}

		/// <summary>
		/// Works from the lowest group upward. A group is unlocked unless the shop is closed or the
		/// group directly below it has an id exactly one less; in that case the group below needs
		/// at least one prize with a nonzero "claimed", or every one of its prizes with a nonzero
		/// "reward.cur". For example, with groups 5, 3, 2: group 2 is the lowest and unlocks, group
		/// 3 depends on group 2's prizes, and group 5 unlocks because 3 is not 4.
		/// </summary>
		public void RefreshActiveTiers()
		{
			// Skipped until loading ends (unless prizes are sequential), after disposal, or before
			// any prize list has been processed.
			if ((!mIsSequentialPrizes && mLoading) || IsDisposed || !mPrizesInitialised)
			{
				return;
			}
			int count = mGroups.Count;
			for (int groupIndex = count - 1; groupIndex >= 0; groupIndex--)
			{
				bool unlocked = false;
				string lockReason = string.Empty;
				if (ShopClosed)
				{
					unlocked = false;
					lockReason = "closed";
				}
				else if (groupIndex == count - 1 || mGroups[groupIndex + 1].GroupId != mGroups[groupIndex].GroupId - 1)
				{
					unlocked = true;
				}
				else
				{
					int claimedCount = 0;
					int rewardHeldCount = 0;
					List<ContextAndPath> prizes = mGroups[groupIndex + 1].Prizes;
					foreach (ContextAndPath prize in prizes)
					{
						int value = default(int);
						if (prize.ContextVal.TryGetValue("claimed", out value) && value != 0)
						{
							claimedCount++;
						}
						if (prize.ContextVal.TryGetValue("reward.cur", out value) && value != 0)
						{
							rewardHeldCount++;
						}
					}
					unlocked = claimedCount != 0 || rewardHeldCount == prizes.Count;
					if (!unlocked)
					{
						lockReason = "prevGrpLocked";
					}
				}
				foreach (ContextAndPath prize in mGroups[groupIndex].Prizes)
				{
					prize.ContextVal["tierUnlocked"] = (unlocked ? 1 : 0);
					prize.ContextVal["lockReason"] = lockReason;
				}
			}
		}

		public List<string> GetSortedPrizesForDisplay(bool fullPath)
		{
			// Copies the lazy AllPrizes sequence so it can be sorted by ascending
			// "type.sortOrder", where a missing value counts as 0.
			List<ContextAndPath> prizes = new List<ContextAndPath>(AllPrizes);
			prizes.Sort(delegate(ContextAndPath a, ContextAndPath b)
			{
				return a.ContextVal.GetValueOrElse("type.sortOrder", 0).CompareTo(b.ContextVal.GetValueOrElse("type.sortOrder", 0));
			});
			List<string> prizePaths = new List<string>(prizes.Count + 1);
			// The first entry is always the event path, given with a leading "/" when fullPath is
			// false; the prize entries follow it.
			prizePaths.Add((!fullPath) ? ("/" + FullContextStr) : FullContextStr);
			foreach (ContextAndPath prize in prizes)
			{
				// Prizes whose type has no instanceType tag are left out.
				if (!string.IsNullOrEmpty(prize.ContextVal.GetValueOrElse("type.instanceType.tag", string.Empty)))
				{
					prizePaths.Add(fullPath ? prize.ContextPath : prize.PrizeId);
				}
			}
			return prizePaths;
		}

		/// <summary>
		/// Every test must pass: tierUnlocked is 1, type.cost is present and no more than
		/// numPoints, claimed is below type.maxClaim (default 1), and for a Blueprint reward.cur is
		/// present and 0. For example, 50 points, cost 40, claimed 0 and maxClaim 1 gives true.
		/// With unclaimedCheck set, Resource prizes never count.
		/// </summary>
		private bool CanClaimPrize(int numPoints, Context prizeContext, bool unclaimedCheck = false)
		{
			int value = default(int);
			bool canClaim = prizeContext.TryGetValue("tierUnlocked", out value) && value == 1;
			canClaim = canClaim && prizeContext.TryGetValue("type.cost", out value) && value <= numPoints;
			int claimed = prizeContext.GetValueOrElse("claimed", 0);
			int maxClaim = prizeContext.GetValueOrElse("type.maxClaim", 1);
			canClaim = canClaim && claimed < maxClaim;
			string tag = prizeContext.GetValueOrElse("type.instanceType.tag", string.Empty);
			if (tag == "Blueprint")
			{
				canClaim = canClaim && prizeContext.TryGetValue("reward.cur", out value) && value == 0;
			}
			if (unclaimedCheck && tag == "Resource")
			{
				canClaim = false;
			}
			return canClaim;
		}

		public bool HasUnclaimedPrizes()
		{
			int points = default(int);
			// A missing or zero "points" value means nothing can be claimed.
			if (IsDisposed || ShopClosed || !CurrentContext.TryGetValue("points", out points) || points == 0)
			{
				return false;
			}
			foreach (PrizeGroup group in mGroups)
			{
				bool groupUsedUp = false;
				foreach (ContextAndPath prize in group.Prizes)
				{
					int claimed = prize.ContextVal.GetValueOrElse("claimed", 0);
					int maxClaim = prize.ContextVal.GetValueOrElse("type.maxClaim", 1);
					// One prize at its claim limit marks the whole group as used up, and the group
					// is then skipped.
					if (claimed >= maxClaim)
					{
						groupUsedUp = true;
					}
				}
				if (groupUsedUp)
				{
					continue;
				}
				foreach (ContextAndPath prize in group.Prizes)
				{
					if (CanClaimPrize(points, prize.ContextVal, true))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Checks only the first group with a matching id, and returns false when the prize is not
		/// found in it.
		/// </summary>
		public bool CanClaim(int groupId, string prizeId)
		{
			int points = default(int);
			if (IsDisposed || ShopClosed || !CurrentContext.TryGetValue("points", out points) || points == 0)
			{
				return false;
			}
			foreach (PrizeGroup group in mGroups)
			{
				if (group.GroupId != groupId)
				{
					continue;
				}
				foreach (ContextAndPath prize in group.Prizes)
				{
					if (prize.PrizeId == prizeId)
					{
						return CanClaimPrize(points, prize.ContextVal);
					}
				}
				break;
			}
			return false;
		}

		public bool TryFindPrizeGroup(string prizeId, out int groupId)
		{
			foreach (PrizeGroup group in mGroups)
			{
				foreach (ContextAndPath prize in group.Prizes)
				{
					if (prize.PrizeId == prizeId)
					{
						groupId = group.GroupId;
						return true;
					}
				}
			}
			// -1 is reported when no group contains the prize.
			groupId = -1;
			return false;
		}

		public void TryClaimPrize(int groupId, string prizeId)
		{
			// The claim path is taken only when CanClaim passes and BaseComms is set, as
			// ClaimEventPrize uses BaseComms.
			if (!CanClaim(groupId, prizeId) || Controller.BaseComms == null)
			{
				log.Error("TryClaimPrize: Unable to claim prize. Group: ", groupId, ", Prize: ", prizeId);
			}
			else
			{
				Context prizeData = Context.Root.Exists(StringUtil.EmptyStringBuilder.Append(base.FullContextStr).Append(".prizeData.").Append(prizeId)
					.ToString()) as Context;
				Context rewardInstance = Context.Root.Exists(StringUtil.EmptyStringBuilder.Append(base.FullContextStr).Append(".prizes.").Append(prizeId)
					.Append(".reward.instance")
					.ToString()) as Context;
				// For Resource rewards, overflow asks the player first: for example, cur 90 plus
				// numPerClaim 20 against max 100 gives 110 > 100, so the popup is shown. If either
				// context is missing, the claim goes ahead directly.
				if (prizeData != null && rewardInstance != null && rewardInstance.GetValueOrElse("type.tag", string.Empty) == "Resource")
				{
					int numPerClaim = prizeData.GetValueOrElse("numPerClaim", 0);
					int max = rewardInstance.GetValueOrElse("max", 0);
					int cur = rewardInstance.GetValueOrElse("cur", 0);
					if (cur + numPerClaim > max)
					{
						// The prompt's callback is bound to prizeId, so the answer can claim the
						// same prize.
						Singleton<GameEventManager>.Inst.AddPopupDialog("nesmiss", "/dialog.messagebox.nesmiss", Call<GameObject>.Make<string>(OnRewardClaimPromptReturned, prizeId), string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
					}
					else
					{
						ClaimEventPrize(prizeId);
					}
				}
				else
				{
					ClaimEventPrize(prizeId);
				}
			}
		}

		private void OnRewardClaimPromptReturned(GameObject g, string prizeId)
		{
			// Only a button named "yes" claims the prize; any other answer leaves it unclaimed.
			if (g.name == "yes")
			{
				ClaimEventPrize(prizeId);
			}
		}

		private void ClaimEventPrize(string prizeId)
		{
			// Listeners and the controller are notified before the claim request is sent to the
			// server.
			if (this.OnClaim != null)
			{
				this.OnClaim();
			}
			Controller.TriggerEventPrizeClaim(this);
			Controller.BaseComms.ClaimEventPrize(Id, prizeId);
		}

		/// <summary>
		/// The steps of converting event points: ask for the refund data first, then claim the
		/// resources or give them up.
		/// </summary>
		public enum ClaimResourcesMode
		{
			DO_NOT_CLAIM_RESOURCES = 0,
			CLAIM_RESOURCES = 1,
			LOSE_RESOURCES = 2,
		}

		public void TryClaimResources(ClaimResourcesMode mode)
		{
			// The enum value is passed on as the conversion step number.
			TryClaimResources((int)mode);
		}

		public void TryClaimResources(int step = 0)
		{
			// Returns silently when there is no controller or BaseComms, and logs an error in the
			// other refusal cases.
			if (Controller == null || Controller.BaseComms == null)
			{
				return;
			}
			if (ShopClosed)
			{
				log.Error("TryClaimResources(", step, "): Unable to claim resources as shop has closed");
			}
			else if (HasUnclaimedPrizes())
			{
				log.Error("TryClaimResources(", step, "): Unable to claim resources as there are unclaimed prizes");
			}
			else
			{
				// Conversion is sent only while the shop is open and no claimable prize remains.
				Controller.BaseComms.ConvertEventPoints(Id, step);
			}
		}

		public override bool DispatchEvent(string[] tokens)
		{
			// tokens[2] holds the event code and tokens[3] its argument; any unknown code is
			// handed to the base class.
			switch (tokens[2])
			{
			case "er":
			{
				// int.Parse throws a FormatException if the refund token is not numeric.
				int numRefund = int.Parse(tokens[3]);
				if (this.OnRefundDataSent != null)
				{
					this.OnRefundDataSent(numRefund);
				}
				return true;
			}
			case "es":
				if (this.OnStorageEvent != null)
				{
					this.OnStorageEvent();
				}
				return true;
			case "lpe":
				// tokens[3] is the semicolon-separated prize id list.
				UpdatePrizeGroups(tokens[3]);
				return true;
			case "lp":
				if (this.OnPrizesLoaded != null)
				{
					this.OnPrizesLoaded();
				}
				return true;
			default:
				return base.DispatchEvent(tokens);
			}
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);
			// After loading, every claim count change can unlock the next tier, so locks are
			// recomputed.
			if (!mLoading && name.EndsWith(".claimed"))
			{
				RefreshActiveTiers();
			}
			switch (name)
			{
			default:
				return;
			case "minPlayerLevel":
				if (this.OnMinEventLevel != null)
				{
					this.OnMinEventLevel();
				}
				return;
			case "faction":
			{
				// value must not be null here, because ToString is called on it.
				string faction = value.ToString();
				if (string.IsNullOrEmpty(faction))
				{
					CurrentContext["factionData"] = GetDefaultFactionRedirect();
				}
				else
				{
					// For example, faction "red" gives ">!/eventfactions.red".
					CurrentContext["factionData"] = StringUtil.EmptyStringBuilder.Append(">!/eventfactions.").Append(faction)
						.ToString();
					// OnFactionSelected fires only if NeedsSelectFaction reports false at this
					// moment.
					if (this.OnFactionSelected != null && !NeedsSelectFaction)
					{
						this.OnFactionSelected(faction);
					}
				}
				return;
			}
			case "lp":
				return;
			case "textTheme":
				// Each theme property points a data key at its theme, with a fixed fallback entry,
				// and then copies the resolved bracket expressions into the peak-play theme
				// context.
				GameContextUtils.CreateRedirect(value.ToString(), "/themes.evt.textThemes", CurrentContext, "textThemeData", ">!/themes.evt.textThemes.EVT_TXT_TEST_EVENT_02", true);
				mPeakPlayThemeContext["activityName"] = CurrentContext.Process("[textThemeData.name]");
				mPeakPlayThemeContext["activityShortName"] = CurrentContext.Process("[textThemeData.name]");
				mPeakPlayThemeContext["activityDescription"] = CurrentContext.Process("[textThemeData.cardBannerText]");
				return;
			case "imageTheme":
				GameContextUtils.CreateRedirect(value.ToString(), "/themes.evt.imageThemes", CurrentContext, "imageThemeData", ">!/themes.evt.imageThemes.EVT_IMG_TEST_EVENT_01", true);
				mPeakPlayThemeContext["dialogItemBackgroundPath"] = CurrentContext.Process("[imageThemeData.imagePath]");
				return;
			case "soundTheme":
				GameContextUtils.CreateRedirect(value.ToString(), "/themes.evt.soundThemes", CurrentContext, "soundThemeData", ">!/themes.evt.soundThemes.EVT_SND_THM_DEFAULT", true);
				return;
			case "infoPopupTheme":
				GameContextUtils.CreateRedirect(value.ToString(), "/themes.evt.infoPopups", CurrentContext, "infoPopupData", ">!/themes.evt.infoPopups.EVT_POP_RIOT_01", true);
				return;
			case "currency":
				GameContextUtils.CreateRedirect(value.ToString(), "/themes.evt.currencies", CurrentContext, "currencyData", ">!/themes.evt.currencies.CURRENCY_DATACORE", true);
				// A currency change also refreshes activityDescription from the current text
				// theme.
				mPeakPlayThemeContext["activityDescription"] = CurrentContext.Process("[textThemeData.cardBannerText]");
				return;
			}
		}

		private string GetDefaultFactionRedirect()
		{
			string defaultFaction = null;
			// The default faction is used only if it is non-empty and "eventfactions.<name>"
			// exists under the root context.
			if (CurrentContext.TryGetValue("factions.default", out defaultFaction) && !string.IsNullOrEmpty(defaultFaction))
			{
				string path = StringUtil.EmptyStringBuilder.Append("eventfactions.").Append(defaultFaction)
					.ToString();
				if (Context.Root.Exists(path) != null)
				{
					return StringUtil.EmptyStringBuilder.Append(">!/").Append(path).ToString();
				}
			}
			return ">!/static.eventfactiondefault";
		}

		public void SelectFactionID(string factionId)
		{
			// Only sends the request; factionData changes when the "faction" property arrives
			// through OnBasePropertySet.
			base.Comms.SetFaction(Id, factionId);
		}

		public static DestroyCargoEventController GetControllerForId(string id)
		{
			// Returns null when there is no BaseControl.
			if (Singleton<RootView>.Inst.BaseControl != null)
			{
				return Singleton<RootView>.Inst.BaseControl.FindObj<DestroyCargoEventController>(id);
			}
			return null;
		}

		private static int CompareGroupIdDescending(PrizeGroup gr1, PrizeGroup gr2)
		{
			// Arguments are swapped so that higher group ids sort first.
			return gr2.GroupId.CompareTo(gr1.GroupId);
		}

		private static int ComparePrizeIndex(ContextAndPath c1, ContextAndPath c2)
		{
			int index1;
			int index2;
			// Sorts by ascending "type.index", and returns -1 when either prize lacks an index.
			if (c1.ContextVal.TryGetValue("type.index", out index1) && c2.ContextVal.TryGetValue("type.index", out index2))
			{
				return index1.CompareTo(index2);
			}
			return -1;
		}
	}
}
