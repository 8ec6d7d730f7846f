/*
 * A controlled entity placed on the isometric grid. When its controller implements
 * IGridPositionableController, it copies grid rotation, size and position from that controller and
 * subscribes to its position updates. It then turns the grid position into a screen position
 * through the current GameView's Iso transform. Objects without such a controller keep their
 * default grid values.
 */
using UnityEngine;

using Lib.Engine.Entity;

using Game.Controllers;
using Game.Controllers.Interfaces;


namespace Game.Entity.Base {
	public class BaseObject : ControlledEntity {

		protected int mGridRot;
		protected Vector2 mGridSize;
		protected Vector2 mGridPos;
		protected GameView mView;

		public BaseObject() { }

		public IGridPositionableController GridPosController 
		{
			get { return mController as IGridPositionableController; }
		}
		
		public override void Init()
		{
			base.Init ();
			UpdatePos ();
		}
		
		public override void Dispose ()
		{
			// The current GameView is told before the base disposal runs, while the object is
			// still intact. The view reference is dropped only afterwards.
			GameView gv = RootView.Inst.CurrentView as GameView;
			if (gv != null) {
				gv.OnBaseObjectDisposing (this);
			}
			
			base.Dispose ();

			mView = null;
		}

		public void SetGameView(GameView gv)
		{
			mView = gv;
		}
		
		public Vector2 GridPos {
			get { return mGridPos; }
		}
		
		public Vector2 GridSize {
			get { return mGridSize; }
		}

		public int GridRot {
			get { return mGridRot; }
		}

		protected override void UpdateController ()
		{
			base.UpdateController ();
			
			IGridPositionableController controller = GridPosController;
			if(controller == null) {
				return;
			}
			
			mGridRot = controller.GridRot;
			mGridSize = controller.GridSize;
			mGridPos = controller.GridPos;
			// Routing the copied position through OnPositionUpdated recomputes Pos immediately
			// instead of waiting for the next controller event.
			OnPositionUpdated(mGridPos);
		}
		
		protected override void RegisterForControllerEvents ()
		{
			base.RegisterForControllerEvents ();
			
			IGridPositionableController controller = GridPosController;
			if(controller == null) {
				return;
			}
			
			controller.OnPositionUpdated += OnPositionUpdated;
		}
		
		protected override void ClearControllerEvents ()
		{
			base.ClearControllerEvents ();
			
			IGridPositionableController controller = GridPosController;
			if(controller == null) {
				return;
			}
			
			controller.OnPositionUpdated -= OnPositionUpdated;
		}
		
		protected void OnPositionUpdated(Vector2 pos)
		{
			mGridPos = pos;
			UpdatePos ();
		}
		
		public virtual void UpdatePos()
		{
			GameView gv = RootView.Inst.CurrentView as GameView;
			if(gv != null) {
				// A 1x1 cell size is passed, so the result is the centre of the cell at mGridPos
				// whatever mGridSize is. Pos is left unchanged when the current view is not a
				// GameView.
				Pos = gv.Iso.cartGridToIsoCellCenter(mGridPos, 1.0f, 1.0f);
			}
		}
	}
}
