/*
 * Runs an edit session for a module. Init seeds zeroed per-currency costs and stat fields and
 * subscribes to cost-modifier updates, and later property updates from the base data drive the
 * session. An "_inherits" update marks the type ready once, and "mass" updates raise an overweight
 * event on each move into excess mass. Token strings become consumable usage counts, and cost
 * changes recompute time and coin cost under the "concomp" category. Entering edit takes a tally
 * of the inherited module's equipment so CanEquipItem can allow re-equipping what it held; Cancel
 * and Dispose clear consumable usage, but only Dispose removes the modifier listener.
 */
using System;
using System.Collections.Generic;
using Game.Entity;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	public class EditModuleController : ModuleController
	{
		/// <summary>
		/// Raised at most once, the first time IsTypeReady is set.
		/// </summary>
		public event Action OnTypeReady;
		/// <summary>
		/// Raised once per move from acceptable to excess mass; mIsOverweight tracks which side the
		/// mass was last seen on.
		/// </summary>
		public event Action OnOverweight;
		public event Action OnTokensChanged;

		private bool mIsTypeReady;
		public bool IsTypeReady
		{
			get { return mIsTypeReady; }
			set
			{
				DebugUtils.Assert(value == true, "IsTypeReady should only ever be set to true");

				// The early return turns every later set into a no-op, which keeps OnTypeReady to
				// a single call.
				if (mIsTypeReady)
					return;

				mIsTypeReady = value;

				if (OnTypeReady != null)
					OnTypeReady();
			}
		}

		/// <summary>
		/// True after OnOverweight fired, until IsMassOk sees the mass at or below the limit again.
		/// </summary>
		private bool mIsOverweight;
		public bool IsMassOk
		{
			get 
			{
				if (this.CurrentContext != null)
				{						
					// A missing value reads as -1, which makes the result false; for example mass
					// 120 with maxMass 100 gives false, and 80 with 100 gives true.
					int mass = CurrentContext.GetValueOrElse("mass", -1);
					int maxMass = CurrentContext.GetValueOrElse("type.maxMass", -1);

					// The flag is also reset when both values are missing (-1 <= -1), although the
					// result is still false.
					if (mass <= maxMass)
						mIsOverweight = false;

					return mass >= 0 && maxMass >= 0 && mass <= maxMass;
				}
				else
					return false;
			}
		}

		private string mEquipmentTokensString;
		public string EquipmentTokensString
		{
			get
			{
				return mEquipmentTokensString;
			}
			private set
			{
				if (mEquipmentTokensString != value)
				{
					mEquipmentTokensString = value;
					// Dropping the cached array makes the next EquipmentTokens read split the new
					// string.
					mEquipmentTokens = null;
					if (OnTokensChanged != null)
					{
						OnTokensChanged();
					}
				}
			}
		}

		private string[] mEquipmentTokens;
		public string[] EquipmentTokens
		{
			get
			{
				// The split is cached until the string changes; "a;b" yields ["a","b"], and a null
				// or empty string yields an empty array.
				if (mEquipmentTokens == null)
				{
					if (string.IsNullOrEmpty(mEquipmentTokensString))
					{
						mEquipmentTokens = new string[0];
					}
					else
					{
						mEquipmentTokens = mEquipmentTokensString.Split(';');
					}
				}
				return mEquipmentTokens;
			}
		}
		
		/// <summary>
		/// Consumables whose used value this session raised, so ClearUsedTokens can set each back
		/// to 0.
		/// </summary>
		private List<ConsumableController> mPreviousConsumableControllers;


		/// <summary>
		/// The starting tally is set only in ResponseOnEdit; the current tally is rebuilt on every
		/// CanEquipItem call.
		/// </summary>
		private Dictionary<string, int> mStartingEquipmentTally;
		private Dictionary<string, int> mCurrentEquipmentTally;
		
		/// <summary>
		/// Set by Cancel so later token updates store the string but stop counting usage.
		/// </summary>
		private bool mCancelled;
		
		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			
			mCancelled = false;

			Context data = CurrentContext;

			data.ClearData("type");

			data["resCost"] = 1;
			data["cb"] = 0;
			data["changed"] = 0;

			// Each of the six stats gets var, neg and delta set to 0 and default set to 1, and
			// both slot counts start at 0.
			CurrentContext["dps_var"] = 0;
			CurrentContext["dps_neg"] = 0;
			CurrentContext["dps_delta"] = 0;
			CurrentContext["dps_default"] = 1;

			CurrentContext["shield_health_var"] = 0;
			CurrentContext["shield_health_neg"] = 0;
			CurrentContext["shield_health_delta"] = 0;
			CurrentContext["shield_health_default"] = 1;

			CurrentContext["totalHealth_var"] = 0;
			CurrentContext["totalHealth_neg"] = 0;
			CurrentContext["totalHealth_delta"] = 0;
			CurrentContext["totalHealth_default"] = 1;

			CurrentContext["maxFleetMass_var"] = 0;
			CurrentContext["maxFleetMass_neg"] = 0;
			CurrentContext["maxFleetMass_delta"] = 0;
			CurrentContext["maxFleetMass_default"] = 1;

			CurrentContext["rangeMax_var"] = 0;
			CurrentContext["rangeMax_neg"] = 0;
			CurrentContext["rangeMax_delta"] = 0;
			CurrentContext["rangeMax_default"] = 1;

			CurrentContext["repair_var"] = 0;
			CurrentContext["repair_neg"] = 0;
			CurrentContext["repair_delta"] = 0;
			CurrentContext["repair_default"] = 1;

			CurrentContext["shieldslots"] = 0;
			CurrentContext["weapslots"] = 0;

			System.Text.StringBuilder tempSB = StringUtil.EmptyStringBuilder;

			Context costContext = data.Get("cost");
			foreach (string currency in BaseController.RESOURCE_TYPES_ALL)
			{
				// The shared builder must be emptied each pass so each currency gets only its own
				// ">/instances.base.<currency>" path.
				tempSB.Length = 0;

				Context c = costContext.Get(currency);
				c["cost"] = 0;
				c["resource"] = tempSB
					.Append(">/instances.base.")
					.Append(currency)
					.ToString();
			}

			//---set up cost modifier listener for time costs
			Singleton<CostModifier>.Inst.OnModifierUpdated += HandleOnModifiersUpdated;
		}

		public override void Dispose()
		{
			ClearUsedTokens();

			//---remove cost modifier listener
			Singleton<CostModifier>.Inst.OnModifierUpdated -= HandleOnModifiersUpdated;

			base.Dispose();
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet (name, value);

			if (name == "_inherits")
			{
				// This is not an else branch, so "_inherits" also passes through the checks below,
				// none of which match it.
				IsTypeReady = true;
			}

			if (name == "tokens")
			{
				UpdateTokens(value.ToString());
			}
			else if (name == "mass")
			{
				// The flag limits the event to one call per excess episode; with no subscriber
				// IsMassOk is not read, so the flag is not reset here either.
				if (OnOverweight != null && !IsMassOk && !mIsOverweight)
				{
					mIsOverweight = true;
					OnOverweight();
				}
			}
			else if (name == "cost.Time.cost")
			{	
				// The value must be a boxed int; any other type makes this cast throw.
				AdjustConstructTime((int)value);	
			}
			else if (name == "cost.Coins.cost")
			{	
				AdjustConstructTime(-1);	
			}
		}

		/// <summary>
		/// Unlike the hull version there is no type guard, and the category is always "concomp"; -1
		/// recomputes without a new base value.
		/// </summary>
		private void AdjustConstructTime(int value)
		{
			//---modify time cost
			int time = Singleton<CostModifier>.Inst.ModifyCost(this, "time", "concomp", string.Empty, "cost.Time.cost", value);

			//---modify level cost
			int level = Singleton<RootView>.Inst.CalculateInstantCost(time, 0);
			Singleton<CostModifier>.Inst.ModifyCost(this, "cost", "concomp", string.Empty, "cost.Coins.cost", level);
		}

		private void HandleOnModifiersUpdated(string category, string subCategory, string currency)
		{
			if (currency != "time")
				return;
			
			//---adjust the time cost based on the category / type
			if (CurrentContext.GetValueOrElse<int>("cost.Time.cost", -1) > 0)
				AdjustConstructTime(-1);
		}
		
		public override bool DispatchEvent(string[] tokens)
		{
			switch(tokens[2])
			{
				case "end":
				{
					// The "end" code tells the owning controller the module edit is ready.
					Controller.TriggerEditModuleReady(this);
					return true;
				}
			}
			
			// Other codes fall through to ModuleController handling.
			return base.DispatchEvent(tokens);
		}
		
		protected override void ResponseOnEdit()
		{
			// The starting tally is taken before OnEdit fires, so CanEquipItem lets the module
			// re-equip what it already held. Without a tally only the base check applies.
			CalculateEquipmentTallies();
			base.ResponseOnEdit();
		}

		public void Cancel()
		{
			if (Singleton<RootView>.Inst.BaseComms != null)
			{
				// Unlike the hull version, Cancel does not Dispose, so the modifier listener stays
				// until Dispose runs.
				ClearUsedTokens();
				Singleton<RootView>.Inst.BaseComms.Cancel(Id);
				mCancelled = true;
			}
		}
		
		#region Starting Equipment Tally and Tokens

		// Tally the equipment under the module being edited
		private void CalculateEquipmentTallies()
		{
			//---just for safety's sake
			string controllerID = this.CurrentContext.GetValueOrElse("_inherits.Id", string.Empty);
			if (!string.IsNullOrEmpty(controllerID) && Singleton<RootView>.Inst.BaseControl != null)
			{
				ModuleController otherController = Singleton<RootView>.Inst.BaseControl.FindObj(controllerID) as ModuleController;
				// If the object is missing or not a ModuleController, the tally keeps its earlier
				// value, possibly null.
				if (otherController != null)
					mStartingEquipmentTally = otherController.CreateEquipmentTally();
			}
		}

		// Check if the equipment is available by a combination of slot tally, and what was in the module already
		protected override bool CanEquipItem(string equipmentId)
		{
			if (equipmentId != "EmptyModuleComponent")
			{
				mCurrentEquipmentTally = CreateEquipmentTally();
				if (mStartingEquipmentTally != null && mStartingEquipmentTally.ContainsKey(equipmentId))
				{
					int currentEquippedTotal = 0;
					if (!mCurrentEquipmentTally.TryGetValue(equipmentId, out currentEquippedTotal))
						currentEquippedTotal = 0;
					
					// Example: the module held 3 of an item and 1 is equipped now, so the
					// difference is 2 and equipping is allowed even if the base check refuses.
					int remainingDifference = mStartingEquipmentTally[equipmentId] - currentEquippedTotal;
					return base.CanEquipItem(equipmentId) || remainingDifference > 0;
				}
			}
			
			return base.CanEquipItem(equipmentId);
		}

		private void UpdateTokens(string value)
		{
			EquipmentTokensString = value;

			if (!mCancelled)
			{
				UpdateUsedTokens();
			}
		}

		private void UpdateUsedTokens()
		{
			if (Singleton<RootView>.Inst.BaseControl == null)
			{
				return;
			}

			// Clearing first makes each call a full recount, so repeated updates do not stack
			// increments.
			ClearUsedTokens();

			string[] ids = EquipmentTokens;
			for (int i = 0; i < ids.Length; ++i)
			{
				// For token "abc" the path is "instances.base.abc.type.consumableContext"; tokens
				// without that context are skipped.
				Lib.Engine.GameData.Context usedItemContext = Lib.Engine.GameData.Context.Root.Exists(Lib.Core.Utils.StringUtil.EmptyStringBuilder
				                                                                                      .Append("instances.base.")
				                                                                                      .Append(ids[i])
				                                                                                      .Append(".type.consumableContext")
				                                                                                      .ToString()) as Lib.Engine.GameData.Context;

				//
				//---If we can retrieve the equipment id of the corresponding dialog
				//
				if (usedItemContext != null) 
				{
					string consumableID = usedItemContext.GetValueOrElse("Id", string.Empty);
					if (!string.IsNullOrEmpty(consumableID) && Singleton<RootView>.Inst.BaseControl != null)
					{
						ConsumableController c = Singleton<RootView>.Inst.BaseControl.FindObj(consumableID) as ConsumableController;
						if (c != null)
						{
							if (mPreviousConsumableControllers == null)
								mPreviousConsumableControllers = new List<ConsumableController>();

							mPreviousConsumableControllers.Add(c);
							c.IncrementUsedValue(1);
						}
					}
				}
			}
		}

		public void ClearUsedTokens()
		{
			if (mPreviousConsumableControllers == null)
				return;

			for (int i = 0; i < mPreviousConsumableControllers.Count; ++i)
			{
				// The used value is set straight to 0, not decremented once per increment.
				mPreviousConsumableControllers[i].SetUsedValue(0);
			}
			mPreviousConsumableControllers.Clear();
		}

		#endregion
	}
}
