using System.Collections.Generic;
using Game.Controllers.Combat;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Params;
using UnityEngine;

namespace Game.Entity.Combat
{
	/// <summary>
	/// The beams of one ship or module. Each beam weapon gets the shapes of its beam type
	/// (loaded asynchronously) and, while it fires, they are drawn as lines from the owner to the
	/// target, or to the fire position when the beam has no target.
	/// </summary>
	public class BeamWeaponVisualArray : Disposable
	{
		public const string WARMUP_FX_FRIEND = "fx-beam-warmup";
		public const string WARMUP_FX_ENEMY = "fx-beam-warmup-enemy";

		private sealed class Beam
		{
			public CombatBeamWeaponController Controller;
			public List<GfxShape> Shapes = new List<GfxShape>();
			public List<float> Widths = new List<float>();
		}

		private ControlledEntity mOwner;
		private bool mFriendly;
		private List<Beam> mBeams = new List<Beam>();

		public void Init(ControlledEntity owner, bool friendly)
		{
			mOwner = owner;
			mFriendly = friendly;
		}

		/// <summary>
		/// Removes every beam and its shapes.
		/// </summary>
		public void Clear()
		{
			for (int i = 0; i < mBeams.Count; ++i)
			{
				DisposeShapes(mBeams[i]);
			}
			mBeams.Clear();
		}

		/// <summary>
		/// Adds a beam weapon once; its shapes load in the background.
		/// </summary>
		public void Add(CombatBeamWeaponController weapon)
		{
			if (weapon == null || IsDisposed || mBeams.Exists(b => b.Controller == weapon))
			{
				return;
			}
			Beam beam = new Beam { Controller = weapon };
			mBeams.Add(beam);
			weapon.OnDisposed += () => Remove(beam);
			Singleton<GameFactory>.Inst.CreateBeamWeapon(weapon.BeamType + "/descriptor.txt", Call<BeamWeaponParams>.Make(OnBeamParamsLoaded, beam));
		}

		/// <summary>
		/// Draws the firing beams. posX and posY are the offset of the owner's parent; scale
		/// sizes the beam width.
		/// </summary>
		public void Render(float posX, float posY, float scale)
		{
			if (mOwner == null)
			{
				return;
			}
			Vector2 start = new Vector2(posX + mOwner.Pos.x, posY + mOwner.Pos.y);
			for (int i = 0; i < mBeams.Count; ++i)
			{
				Beam beam = mBeams[i];
				CombatBeamWeaponController weapon = beam.Controller;
				bool visible = weapon.Active && !weapon.IsDisposed;
				Vector2 end = Vector2.zero;
				if (visible)
				{
					CombatWorldPositionable target = weapon.Target as CombatWorldPositionable;
					Vector2 targetPos = target != null && !target.IsDisposed ? target.Position : new Vector2(weapon.FirePosX, weapon.FirePosY);
					end = new Vector2(posX + targetPos.x, posY + targetPos.y);
				}
				for (int s = 0; s < beam.Shapes.Count; ++s)
				{
					GfxShape shape = beam.Shapes[s];
					shape.Visible = visible;
					if (visible)
					{
						shape.SetLine(start, end);
						shape.SetWidth(beam.Widths[s] * scale);
					}
				}
			}
		}

		/// <summary>
		/// Plays the charge-up effect of the owner's side at the position.
		/// </summary>
		public void TriggerWarmpUpFx(float x, float y)
		{
			if (mBeams.Count == 0)
			{
				return;
			}
			Singleton<Gfx>.Inst.FxManager.CreateFxObjectInternal(mFriendly ? WARMUP_FX_FRIEND : WARMUP_FX_ENEMY, x, y, FxObject.Flag.None);
		}

		public override void Dispose()
		{
			Clear();
			mOwner = null;
			base.Dispose();
		}

		private void Remove(Beam beam)
		{
			if (mBeams.Remove(beam))
			{
				DisposeShapes(beam);
			}
		}

		private void OnBeamParamsLoaded(BeamWeaponParams beamParams, Beam beam)
		{
			if (IsDisposed || !mBeams.Contains(beam))
			{
				return;
			}
			for (int i = 0; i < beamParams.Shapes.Length; ++i)
			{
				Singleton<GameFactory>.Inst.CreateShape(beamParams.Shapes[i].Name, beamParams.Viewport, Call<GfxShape>.Make(OnShapeLoaded, beam));
			}
		}

		private void OnShapeLoaded(GfxShape shape, Beam beam)
		{
			if (IsDisposed || !mBeams.Contains(beam))
			{
				shape.Dispose();
				return;
			}
			shape.Visible = false;
			beam.Shapes.Add(shape);
			beam.Widths.Add(shape.Width);
		}

		private static void DisposeShapes(Beam beam)
		{
			for (int i = 0; i < beam.Shapes.Count; ++i)
			{
				beam.Shapes[i].Dispose();
			}
			beam.Shapes.Clear();
			beam.Widths.Clear();
		}
	}
}
