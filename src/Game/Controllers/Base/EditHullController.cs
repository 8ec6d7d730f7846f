/*
 * Runs an edit session for a ship hull. The hull is either a refit of an existing ship ("rh") or a
 * new build ("eh"), chosen by the code passed to DispatchEvent. Init seeds zeroed per-currency
 * costs and subscribes to cost-modifier updates. The hull-type event then records the inherited
 * ship's equipment tally and, for a refit, unequips its persistent components so they can be
 * reused. Property updates turn token strings into consumable usage counts, and cost changes go to
 * AdjustConstructTime, which derives the coin cost from the modified time cost. BuildShip, Cancel
 * and Dispose restore detached components before the session ends, and Dispose also clears
 * consumable usage and removes the modifier listener.
 */
using System;
using System.Collections.Generic;
using Game.Entity;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	public class EditHullController : BaseShipController
	{
		/// <summary>
		/// Raised from the EquipmentTokensString setter only when the stored string actually
		/// changes.
		/// </summary>
		public event System.Action OnTokensChanged;

		private string mHullType = string.Empty;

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
				// The split is cached until the string changes; for example "a;b" yields
				// ["a","b"], and a null or empty string yields an empty array rather than one
				// empty entry.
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
		/// Consumables whose used value this session raised, kept so ClearUsedTokens can set each
		/// back to 0; there is one entry per matching token, so the same controller can appear
		/// twice.
		/// </summary>
		private List<ConsumableController> mPreviousConsumableControllers;

		/// <summary>
		/// Persistent components unequipped from the inherited ship for a refit; null means nothing
		/// is detached, which both the mark and the restore steps test.
		/// </summary>
		private List<global::Game.Controllers.Interfaces.EquipedComponent> mPreviousPersistentComponents;

		/// <summary>
		/// The starting tally is counted from the inherited ship on each hull-type event; the
		/// current tally is rebuilt on every CanEquipItem call.
		/// </summary>
		private Dictionary<string, int> mStartingEquipmentTally;
		private Dictionary<string, int> mCurrentEquipmentTally;

		/// <summary>
		/// Set by Cancel so later token updates still store the string but no longer raise
		/// consumable usage.
		/// </summary>
		private bool mCancelled;

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);

			mCancelled = false;

			Context data = this.CurrentContext;
			data.ClearData("mapSpeed");
			data.ClearData("type");

			data["resCost"] = 1;
			data["cb"] = 0;

			System.Text.StringBuilder tempSB = StringUtil.EmptyStringBuilder;

			Context costContext = data.Get("cost");
			foreach (string currency in BaseController.RESOURCE_TYPES_ALL)
			{
				// The shared builder must be emptied each pass, or a currency's path would carry
				// the previous one's text; each currency ends up pointing at
				// ">/instances.base.<currency>".
				tempSB.Length = 0;

				Context c = costContext.Get(currency);
				c["cost"] = 0;
				c["resource"] = tempSB
					.Append(">/instances.base.")
					.Append(currency)
					.ToString();
			}

			Context.Root["instances.base.edithullinstance"] = 0;

			//---set up cost modifier listener for time costs
			Singleton<CostModifier>.Inst.OnModifierUpdated += HandleOnModifiersUpdated;

			//---must be set up last
			this.SetAsHull();
		}

		public void BuildShip(bool instant)
		{
			// Components are re-equipped before Accept; the ResetPreviousComponents inside Dispose
			// is then a no-op if this call nulled the list.
			ResetPreviousComponents();

			Singleton<RootView>.Inst.BaseComms.Accept(this.Id, instant);
			this.Dispose();
		}

		public void Cancel()
		{
			// Without BaseComms the call does nothing at all, not even Dispose.
			if (Singleton<RootView>.Inst.BaseComms != null)
			{
				ResetPreviousComponents();
				ClearUsedTokens();

				Singleton<RootView>.Inst.BaseComms.Cancel(Id);

				mCancelled = true;

				this.Dispose();
			}
		}

		public override void Dispose()
		{
			ResetPreviousComponents();
			ClearUsedTokens();

			//---remove cost modifier listener
			Singleton<CostModifier>.Inst.OnModifierUpdated -= HandleOnModifiersUpdated;

			base.Dispose();
		}

		private void MarkPreviousComponentsAsUsable()
		{
			//---Since we can refit the ship w/o canceling, we have to make sure that we don't re-recording the components that are already in there
			if (mPreviousPersistentComponents != null)
				return;

			// With "-1" as fallback id the lookup misses when there is no inherited ship; the list
			// then stays null and a later "rh" event tries again.
			BaseShipController shipController = Controller.FindObj<BaseShipController>(this.CurrentContext.GetValueOrElse("_inherits.Id", "-1"));
			if (shipController != null)
			{
				mPreviousPersistentComponents = new List<global::Game.Controllers.Interfaces.EquipedComponent >();
				foreach(var c in Equipment)
				{
					PersistentComponentController pcc = (c.Component as PersistentComponentController);
					if (pcc != null)
					{
						pcc.OnUnequippedFrom(shipController, c.SlotId);
						mPreviousPersistentComponents.Add(c);
					}
				}
			}
		}

		private void ResetPreviousComponents()
		{
			if (mPreviousPersistentComponents == null)
				return;

			BaseShipController shipController = Controller.FindObj<BaseShipController>(this.CurrentContext.GetValueOrElse("_inherits.Id", "-1"));
			if (shipController != null)
			{
				//---We attached a previous cached version of the components, so if those are no longer alive, exit early
				foreach (var c in mPreviousPersistentComponents)
				{
					// Components disposed in the meantime are skipped rather than re-equipped.
					if (Lib.Core.Process.Disposable.IsAlive(c.Component as PersistentComponentController))
						c.Component.OnEquippedTo(shipController, c.SlotId);
				}

				// Cleared only once the ship was found, so a failed lookup keeps the list for a
				// later attempt.
				mPreviousPersistentComponents = null;
			}
		}

		public override bool DispatchEvent(string[] tokens)
		{
			// tokens[2] holds the event code, so the array needs at least three entries.
			switch(tokens[2])
			{
				case "rh":
				case "eh":
				{
					mHullType = tokens[2];
					if (mHullType == "rh")
						MarkPreviousComponentsAsUsable();

					Controller.NewEditHull(this.Id);
					CalculateEquipmentTallies();

					//---em editing hulls are time based as opposed to coin based so we need to account for that
					if (mHullType == "eh")
						AdjustConstructTime(-1);

					return true;
				}
			}

			// Unhandled codes return false without reaching base.DispatchEvent.
			return false;
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet (name, value);

			if (name == "tokens")
			{
				UpdateTokens(value.ToString());
			}
			else if (name == "cost.Time.cost")
			{	
				// The value must be a boxed int; any other type makes this cast throw.
				AdjustConstructTime((int)value);	
			}
			else if (name == "cost.Coins.cost")
			{	
				// A coin change recomputes both costs so the coin value stays derived from the
				// modified time.
				AdjustConstructTime(-1);	
			}
		}

		/// <summary>
		/// Adjusts the time cost of construction, passing in -1 will cause no modification to be applied, use this for "reseting" the construct time for hulls
		/// </summary>
		/// <param name="value">Value.</param>
		private void AdjustConstructTime(int value)
		{
			// No cost is adjusted until an "rh" or "eh" event has set the hull type.
			if (string.IsNullOrEmpty(mHullType))
				return;

			//---modify time cost
			int time = Singleton<CostModifier>.Inst.ModifyCost(this, "time", mHullType == "rh" ? "refitship" : "conship", string.Empty, "cost.Time.cost", value);

			//---modify level cost
			int level = Singleton<RootView>.Inst.CalculateInstantCost(time, 0);
			Singleton<CostModifier>.Inst.ModifyCost(this, "cost", mHullType == "rh" ? "refitship" : "conship", string.Empty, "cost.Coins.cost", level);
		}

		private void HandleOnModifiersUpdated(string category, string subCategory, string currency)
		{
			if (currency != "time")
				return;
			
			if ((mHullType == "rh" && category == "refitship") || (mHullType == "eh" && category == "conship"))
			{
				//---adjust the time cost based on the category / type
				if (CurrentContext.GetValueOrElse<int>("cost.Time.cost", -1) > 0)
					AdjustConstructTime(-1);
			}
		}

		protected override void OnComponentEquipped(global::Game.Controllers.Interfaces.EquipedComponent component)
		{
			// Consumable usage is recounted from the current tokens before the base class handles
			// the equip.
			UpdateUsedTokens();
			base.OnComponentEquipped(component);
		}

		private void CalculateEquipmentTallies()
		{
			//---just for safety's sake
			string controllerID = this.CurrentContext.GetValueOrElse("_inherits.Id", string.Empty);
			// With no inherited id or no BaseControl the tally keeps its earlier value, possibly
			// null, and CanEquipItem then uses only the base rule.
			if (!string.IsNullOrEmpty(controllerID) && Singleton<RootView>.Inst.BaseControl != null)
			{
				BaseShipController otherController = Singleton<RootView>.Inst.BaseControl.FindObj(controllerID) as BaseShipController;
				// If the object is missing or not a BaseShipController, this cast gives null and the
				// starting tally is left empty.
				if (otherController != null)
					mStartingEquipmentTally = otherController.CreateEquipmentTally();
				else
					mStartingEquipmentTally = new Dictionary<string, int>();
			}
		}

		protected override bool CanEquipItem(string equipmentId)
		{
			if (equipmentId != "EmptyHullComponent")
			{
				mCurrentEquipmentTally = CreateEquipmentTally();
				if (mStartingEquipmentTally != null && mStartingEquipmentTally.ContainsKey(equipmentId))
				{
					int currentEquippedTotal = 0;
					if (!mCurrentEquipmentTally.TryGetValue(equipmentId, out currentEquippedTotal))
						currentEquippedTotal = 0;
					
					// Example: the inherited ship had 2 of an item and 1 is equipped now, so the
					// difference is 1 and equipping is allowed even if the base check refuses;
					// with 2 equipped the difference is 0 and only the base check decides.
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

			// Clearing first makes each call a full recount, so repeated token updates do not
			// stack increments.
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
	}
}
