using Game.Controllers.Combat;

namespace Game.Entity.Combat
{
	/// <summary>
	/// A visual in a battle bound to a controller that moves in the battle's world. It follows the
	/// controller's heading and reads the battle flags of the controller's type.
	/// </summary>
	public class BattleObject : ControlledEntity
	{
		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();
			CombatWorldPositionable positionable = mController as CombatWorldPositionable;
			if (positionable != null)
			{
				positionable.OnDirectionUpdated += OnControllerDirectionUpdated;
			}
		}

		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();
			CombatWorldPositionable positionable = mController as CombatWorldPositionable;
			if (positionable != null)
			{
				positionable.OnDirectionUpdated -= OnControllerDirectionUpdated;
			}
		}

		/// <summary>
		/// Called with the controller's new heading in degrees.
		/// </summary>
		protected virtual void OnControllerDirectionUpdated(float dir)
		{
		}

		/// <summary>
		/// The type's "noWarp" flag: 1 when the object appears without a warp-in; 0 otherwise.
		/// </summary>
		public int GetNoWarp()
		{
			return mController == null || mController.CurrentContext == null ? 0 : mController.CurrentContext.GetValueOrElse("type.noWarp", 0);
		}

		/// <summary>
		/// The interface category of the type ("type.uiCategory"), which groups objects for
		/// selection.
		/// </summary>
		public string GetUICategoryString()
		{
			return mController == null || mController.CurrentContext == null ? string.Empty : mController.CurrentContext.GetValueOrElse("type.uiCategory", string.Empty);
		}
	}
}
