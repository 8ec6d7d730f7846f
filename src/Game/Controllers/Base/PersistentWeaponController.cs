using Game.Controllers.Interfaces;
using game.combat.comms;

namespace Game.Controllers.Base
{
	/// <summary>
	/// A persistent component that is a weapon: it carries the weapon's range, widened by the
	/// boosters of the module it is fitted to.
	/// </summary>
	public class PersistentWeaponController : PersistentComponentController, IWeaponComponentController
	{
		private float mRangeMin;
		private float mRangeMax;

		public float RangeMin
		{
			get { return mRangeMin; }
			set { mRangeMin = value; }
		}

		public float RangeMax
		{
			get { return mRangeMax; }
			set { mRangeMax = value; }
		}

		/// <summary>
		/// Weapons on the base never fire.
		/// </summary>
		public ComponentState.FireStatus FireStatus
		{
			get { return ComponentState.FireStatus.OFF; }
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			ReadBaseRange();
		}

		public void UpdateWeaponBoosters(IModuleController moduleController)
		{
			string boostCategory;
			ModuleController module = moduleController as ModuleController;
			if (module != null && CurrentContext.TryGetValue("type.boostCategory", out boostCategory))
			{
				ReadBaseRange();
				module.CalculateRange(boostCategory, ref mRangeMin, ref mRangeMax);
			}
		}

		public string SlotName()
		{
			return CurrentContext.GetValueOrElse("fullSlotId", string.Empty);
		}

		private void ReadBaseRange()
		{
			mRangeMin = CurrentContext.GetValueOrElse("type.rangeMin", 0f);
			mRangeMax = CurrentContext.GetValueOrElse("type.rangeMax", 0f);
		}
	}
}
