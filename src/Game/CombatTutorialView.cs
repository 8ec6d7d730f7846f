namespace Game
{
	/// <summary>
	/// The combat view of the tutorial battle: the tutorial scripts switch the player's controls
	/// (moving, rotating, selecting, dragging) off and on through these settings.
	/// </summary>
	public class CombatTutorialView : CombatView
	{
		private bool mMovementDisabled;
		private bool mRotateDisabled;
		private bool mGroupSelectionDisabled;
		private bool mDragSelectDisabled;
		private bool mHideShipSelectionUI;
		private bool mSelectAllDisabled;
		private bool mCombatNodeDragDisabled;
		private bool mClearPrimaryTagetDisabled;

		public CombatTutorialView(CombatInitParams initParams) : base(initParams)
		{
		}

		public override bool MovementDisabled
		{
			get { return mMovementDisabled; }
			set { mMovementDisabled = value; }
		}

		public override bool RotateDisabled
		{
			get { return mRotateDisabled; }
			set { mRotateDisabled = value; }
		}

		public override bool GroupSelectionDisabled
		{
			get { return mGroupSelectionDisabled; }
			set { mGroupSelectionDisabled = value; }
		}

		public override bool DragSelectDisabled
		{
			get { return mDragSelectDisabled; }
			set { mDragSelectDisabled = value; }
		}

		public override bool HideShipSelectionUI
		{
			get { return mHideShipSelectionUI; }
			set { mHideShipSelectionUI = value; }
		}

		public override bool SelectAllDisabled
		{
			get { return mSelectAllDisabled; }
			set { mSelectAllDisabled = value; }
		}

		public override bool CombatNodeDragDisabled
		{
			get { return mCombatNodeDragDisabled; }
			set { mCombatNodeDragDisabled = value; }
		}

		public override bool ClearPrimaryTagetDisabled
		{
			get { return mClearPrimaryTagetDisabled; }
			set { mClearPrimaryTagetDisabled = value; }
		}
	}
}
