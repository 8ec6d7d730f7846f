namespace Game
{
	/// <summary>
	/// The combat view of the tutorial battle: the tutorial scripts switch the player's controls
	/// (moving, rotating, selecting, dragging) off and on through these settings.
	/// </summary>
	public class CombatTutorialView : CombatView
	{
		public CombatTutorialView(CombatInitParams initParams) : base(initParams)
		{
		}

		public override bool MovementDisabled { get; set; }
		public override bool RotateDisabled { get; set; }
		public override bool GroupSelectionDisabled { get; set; }
		public override bool DragSelectDisabled { get; set; }
		public override bool HideShipSelectionUI { get; set; }
		public override bool SelectAllDisabled { get; set; }
		public override bool CombatNodeDragDisabled { get; set; }
		public override bool ClearPrimaryTagetDisabled { get; set; }
	}
}
