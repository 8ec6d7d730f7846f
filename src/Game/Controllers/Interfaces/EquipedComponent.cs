namespace Game.Controllers.Interfaces
{
	/// <summary>
	/// One filled slot of a module, ship or fleet: the slot id and the component equipped in it.
	/// </summary>
	public class EquipedComponent
	{
		private readonly string mSlotId;
		private readonly IComponentController mComponent;

		public EquipedComponent(string slotId, IComponentController component)
		{
			mSlotId = slotId;
			mComponent = component;
		}

		public string SlotId
		{
			get { return mSlotId; }
		}

		public IComponentController Component
		{
			get { return mComponent; }
		}
	}
}
