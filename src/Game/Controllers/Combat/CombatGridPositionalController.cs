/*
 * Holds a combat object's grid rotation, size and position and raises an event when one is
 * assigned, so views can follow layout changes.
 */
using System;

using game.combat.comms;

using Game.Controllers.Interfaces;

using UnityEngine;

namespace Game.Controllers.Combat
{
	public class CombatGridPositionalController : CombatObjectController, IGridPositionableController
	{
		public event Action<Vector2> OnPositionUpdated;
		public event Action<Vector2> OnGridSizeUpdated;
		public event Action<int> OnRotationUpdated;
		
		private int mGridRot;
		private Vector2 mGridSize = Vector2.zero;
		private Vector2 mGridPos = Vector2.zero;
		
		public int GridRot
		{
			get { return mGridRot; }
			set
			{
				// Rotation notifies only on an actual change, whereas GridSize and GridPos below
				// raise their events on every assignment, even with an unchanged value.
				if(mGridRot == value)
				{
					return;
				}
				mGridRot = value;
				if (OnRotationUpdated != null)
				{
					OnRotationUpdated(mGridRot);
				}
			}
		}
		
		public Vector2 GridSize
		{
			get
			{
				return mGridSize;
			}
			set
			{
				mGridSize = value;
				if (OnGridSizeUpdated != null)
				{
					OnGridSizeUpdated(mGridSize);
				}
			}
		}
		
		public Vector2 GridPos
		{
			get
			{
				return mGridPos;
			}
			set
			{
				mGridPos = value;
				if (OnPositionUpdated != null)
				{
					OnPositionUpdated(mGridPos);
				}
			}
		}
	}
}
