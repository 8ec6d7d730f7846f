using System;
using Game.Controllers.Interfaces;
using Lib.Core.Logging;
using UnityEngine;

namespace Game.Controllers.Base
{
	/// <summary>
	/// A module that mines a resource deposit. Its mining arm reaches towards the bonus node that
	/// touches its footprint (none when no node does) and is active while the module produces.
	/// Banking its resources raises OnResourcesBanked with the amount.
	/// </summary>
	public class ProductionModuleController : ModuleController, IProductionModuleController
	{
		private static readonly Logger log = Log.GetLoggerForClass(typeof(ProductionModuleController));

		private MiningArmDirection mMiningArmDirection = MiningArmDirection.None;
		private bool mMiningArmActive;

		public event Action<MiningArmDirection, bool> OnMiningArmDirectionChanged;
		public event Action<int> OnResourcesBanked;

		public MiningArmDirection MiningArmDirection
		{
			get { return mMiningArmDirection; }
		}

		public bool MiningArmActive
		{
			get { return mMiningArmActive; }
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			OnPositionUpdated += HandleOnFootprintChanged;
			OnGridSizeUpdated += HandleOnFootprintChanged;
		}

		public override void Dispose()
		{
			OnPositionUpdated -= HandleOnFootprintChanged;
			OnGridSizeUpdated -= HandleOnFootprintChanged;
			OnMiningArmDirectionChanged = null;
			OnResourcesBanked = null;
			base.Dispose();
		}

		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
				case "b": // bank
					int amount;
					if (tokens.Length > 3 && int.TryParse(tokens[3], out amount))
					{
						if (OnResourcesBanked != null)
						{
							OnResourcesBanked(amount);
						}
					}
					else
					{
						log.Error(Id, ": banked amount missing or not a number");
					}
					return true;
				default:
					return base.DispatchEvent(tokens);
			}
		}

		/// <summary>
		/// Sets whether the arm is working and points it at the deposit again; listeners hear of
		/// a change of either.
		/// </summary>
		public void UpdateMiningArm(bool active)
		{
			SetMiningArm(FindMiningArmDirection(), active);
		}

		private void HandleOnFootprintChanged(Vector2 value)
		{
			SetMiningArm(FindMiningArmDirection(), mMiningArmActive);
		}

		private void SetMiningArm(MiningArmDirection direction, bool active)
		{
			if (direction == mMiningArmDirection && active == mMiningArmActive)
			{
				return;
			}
			mMiningArmDirection = direction;
			mMiningArmActive = active;
			if (OnMiningArmDirectionChanged != null)
			{
				OnMiningArmDirectionChanged(mMiningArmDirection, mMiningArmActive);
			}
		}

		/// <summary>
		/// The quadrant, seen from the module's centre, of the first live bonus node whose
		/// footprint touches the module's.
		/// </summary>
		private MiningArmDirection FindMiningArmDirection()
		{
			if (Controller == null || IsDisposed)
			{
				return MiningArmDirection.None;
			}
			Rect footprint = new Rect(GridPos, GridSize);
			foreach (BonusNodeController node in Controller.FindAllObjectsOf<BonusNodeController>())
			{
				if (node.IsDisposed)
				{
					continue;
				}
				Rect nodeFootprint = new Rect(node.GridPos, node.GridSize);
				bool touching = nodeFootprint.xMin <= footprint.xMax && nodeFootprint.xMax >= footprint.xMin
					&& nodeFootprint.yMin <= footprint.yMax && nodeFootprint.yMax >= footprint.yMin;
				if (!touching)
				{
					continue;
				}
				Vector2 offset = nodeFootprint.center - footprint.center;
				if (offset.x < 0f)
				{
					return offset.y < 0f ? MiningArmDirection.LeftBottom : MiningArmDirection.LeftTop;
				}
				return offset.y < 0f ? MiningArmDirection.RightBottom : MiningArmDirection.RightTop;
			}
			return MiningArmDirection.None;
		}
	}
}
