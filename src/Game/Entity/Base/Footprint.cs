/*
 * Tracks a building's placement footprint while it is being positioned. It snaps a world position
 * to grid cells, checks whether the covered cells are legal, and shows the result through a
 * FootprintVisual that loads asynchronously. Until that visual arrives, position, color, size and
 * parent are kept in fields and applied in OnFootprintLoad. A legal placement must pass the
 * GameView's additional rules, fit a 20x20 grid, and overlap no module or bonus node other than
 * the footprint's own Module. Iso must be set before SetToGridPositionFromWorld is called, and
 * IsPlacementLegal returns false while GameView is null.
 */
using UnityEngine;
using System.Collections.Generic;

using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Core.Logging;

using Lib.Engine.Graphics;
using Lib.Engine.Entity;


namespace Game.Entity.Base
{
	public class Footprint : Disposable
	{
		private IsoCartXForms mIso;
		private Module mModule = null;
		private GameView mGameView;
		private Vector2 mGridPos = Vector2.zero;
		private Vector2 mBuildingSize = Vector2.one;
		private bool mVisible = true;
		private bool mLegal = true;
		private bool mIsManuallyControlled = false;
		/// <summary>
		/// Starts true so that the first SetToGridPositionFromWorld call applies a position and
		/// legality even when the computed cell equals the initial zero.
		/// </summary>
		private bool mGridPosDirty = true;
		
		private FootprintVisual mVisual;

		private Color32 mColor = Color32Utils.Green; // mColor only used before visual is loaded and when resetting a visual.
		private bool mDropped = false;

		private Lib.Engine.Entity.Entity mParent;
        private Vector3 mPos;

		public Footprint ()
		{
			Singleton<EntityManager>.Inst.LoadParams( "GameAssets/Shapes/Footprint.prefab", Call<Lib.Engine.Entity.Entity>.Make(new Delegate<Lib.Engine.Entity.Entity>(OnFootprintLoad)), string.Empty );
		}

		public Vector3 Pos
		{
			set
			{
				mPos = value;
				if ( mVisual != null ) {
					mVisual.Pos = value;	
				}
			}
		}

		protected void OnFootprintLoad(Lib.Engine.Entity.Entity e)
		{
			mVisual = ((FootprintVisual)e);
			if (Dropped) {
				// Dispose is run again because a dispose during loading happened before mVisual
				// existed; only now can the late visual be released.
				Dispose ();
			}else if (mVisual != null) {
				if (mParent != null) {
					mParent.AddChild (mVisual);
				}
				mVisual.Pos = mPos;
				SetColor (mColor);
				mVisual.Init ();
				mVisual.BuildingSize = mBuildingSize;
			}
		}
		
		public void AddToParent(Lib.Engine.Entity.Entity entity)
		{
			mParent = entity;
			if ( mVisual != null ) {
				mParent.AddChild (mVisual);
			}
		}

		public bool Dropped { get { return mDropped; } }

		public override void Dispose ()
		{
			base.Dispose ();

			mDropped = true;
            mIso = null;
            if (mVisual != null)
            {
                mVisual.Dispose();
            }
		}

		/// <summary>
		/// Returns true only when the snapped cell changed or the dirty flag was set, and in that
		/// case also moves the visual and recomputes legality. A false result means nothing was
		/// touched.
		/// </summary>
		public bool SetToGridPositionFromWorld(Vector2 loc)
		{
			//get the position corrected for the center of the building
			Vector2 boffset = mIso.getIsoOffsetFromSize(mBuildingSize);
            loc -= boffset;

            //calc the grid pos via correct bld offset
			Vector2 newGridPos = mIso.getCartesianGridCoordinatesAt(loc,true);
			//Now get the position that bld should be in, viz the top left corner.
			newGridPos = mIso.cartGridToIsoCellCenter(newGridPos,mBuildingSize.x,mBuildingSize.y);

			//Now in this form, can calc the grid pos again to actually find the correct grid pos
			Vector2 fromTopCornerGridPos = mIso.getCartesianGridCoordinatesAt(newGridPos,true);


			// Subtracting size minus one shifts the computed cell back across the building. For
			// example, a 2x2 building whose computed cell is (5,7) gets grid position (4,6).
			Vector2 calcedGridPos = fromTopCornerGridPos - (mBuildingSize-Vector2.one);
			if ( calcedGridPos.x != mGridPos.x || calcedGridPos.y != mGridPos.y || mGridPosDirty)
			{
				mGridPosDirty = false;
				mGridPos = calcedGridPos;
                Pos = newGridPos - boffset;
				SetPlacementLegality(IsPlacementLegal());
				
				return true;
			}
			return false;
		}

		public void SetPlacementLegality(bool legal)
		{
			mLegal = legal;
			SetColor((legal)? Color32Utils.Green : Color32Utils.Red);
		}

		public void SetColor(Color32 color)
		{
			mColor = color;
			if (mVisual != null) {
				mVisual.SetColor(color);
			}
		}

		public bool IsPlacementLegal()
		{
			if ( mGameView == null || !mGameView.CheckPlacementLegalityAdditionalRules(mGridPos, mBuildingSize))
			{
				return false;
			}

			// Bounds are inclusive cells. A 2x1 building at (18,3) covers columns 18 to 19 and
			// fits, while at (19,3) pr becomes 20 and the placement is rejected.
			int pl = (int)mGridPos.x;
			int pt = (int)mGridPos.y;
			int pr = pl + ( (int)mBuildingSize.x-1 );
			int pb = pt + ( (int)mBuildingSize.y-1 );
			int gridMax = 20;
			if (pl < 0 || pr >= gridMax || pt < 0 || pb >= gridMax) {
				return false;
			}


            // Modules and bonus nodes are both converted to BaseObject lists so that one overlap
            // test serves both.
            List<BaseObject> modsAndBonusNodes = mGameView.Modules.ConvertAll<BaseObject>(delegate(Module x) {return x;});
            if (!CheckPlacementAgainstList(modsAndBonusNodes, pl, pt, pr, pb)){
                return false;
            }

			modsAndBonusNodes = mGameView.BonusNodes.ConvertAll<BaseObject>(delegate(BonusNode x) {return x;});
			if (!CheckPlacementAgainstList(modsAndBonusNodes, pl, pt, pr, pb))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Two inclusive rectangles overlap unless one lies wholly above, below, left or right of
		/// the other. Any overlap with an object other than mModule returns false. For example,
		/// placement columns 3 to 4 against an object in columns 5 to 6 is skipped by the pr &lt;
		/// cl test.
		/// </summary>
		private bool CheckPlacementAgainstList(List<BaseObject> baseObjects, int pl, int pt, int pr, int pb)
		{

			for ( int i = 0; i < baseObjects.Count; i++ )
			{
				BaseObject cur = baseObjects[i];
				if ( cur == mModule ) { // don't let the placement overlap with itself!
					continue;
				}
				
				
				int ct = (int)cur.GridPos.y;
				int cb = ct + ((int)cur.GridSize.y-1);
				if ( pb < ct ) {
					continue;
				}
				if ( cb < pt ) {
					continue;
				}
				
				int cl = (int)cur.GridPos.x;
				int cr = cl + ((int)cur.GridSize.x-1);
				if ( cr < pl ) {
					continue;
				}
				if ( pr < cl ) {
					continue;
				}
				
				return false;
			}
            return true;
		}

		public bool Legal { get { return mLegal; } }

		public bool Visible { 
			get { return mVisible; }	
			set
			{
				mVisible = value;
				if (mVisual != null) {
					mVisual.Visible = value;
				}
			}
		}

		public Vector2 BuildingSize { 
			get { return mBuildingSize; }	
			set
			{
				mBuildingSize = value;
				if (mVisual != null) {
					mVisual.BuildingSize = value;
				}
			}
		}
		
		public Vector2 GridPos { 
			get { return mGridPos; }	
			set { mGridPos = value; }
		}

		public Module Module { 
			get { return mModule; }	
			set { mModule = value; }
		}

    	public GameView GameView { 
			get { return mGameView; }	
			set { mGameView = value; }
		}

		public IsoCartXForms Iso { 
			get { return mIso; }	
			set { mIso = value; }
		}

		public bool IsManuallyControlled { 
			get { return mIsManuallyControlled; }	
			set { mIsManuallyControlled = value; }
		}
	}
}
