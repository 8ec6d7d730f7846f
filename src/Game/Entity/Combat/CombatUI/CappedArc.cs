using System;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Game.Entity.Combat.CombatUI
{
	/// <summary>
	/// Fire arc drawn from loaded shapes: a band between the min and max range over the arc's
	/// angle, closed by a cap line at each end. The shapes load asynchronously; the last values
	/// set are applied once they exist, and OnLoadComplete fires when all three are in.
	/// </summary>
	public class CappedArc : Disposable, ICappedArc
	{
		private const float FULL_CIRCLE = Mathf.PI * 2f;

		private GfxShape mArc;
		private GfxShape mCapStart;
		private GfxShape mCapEnd;
		private GameView mGameView;

		private bool mVisible = true;
		private float mAlpha = 1f;
		private int mNumQuads = 32;
		private byte mArcAlpha = 255;
		private byte mCapAlpha = 255;

		private bool mHasRender;
		private float mX;
		private float mY;
		private float mStartAngle;
		private float mAngleRange;
		private float mMinRange;
		private float mMaxRange;

		public event Action OnLoadComplete;

		public int NumQuads
		{
			get { return mNumQuads; }
			set
			{
				mNumQuads = value;
				if (mArc != null)
				{
					mArc.NumQuads = value;
				}
			}
		}

		public float Alpha
		{
			set
			{
				mAlpha = Mathf.Clamp01(value);
				ApplyAlpha();
			}
		}

		public bool Loaded
		{
			get { return mArc != null && mCapStart != null && mCapEnd != null; }
		}

		/// <summary>
		/// Loads prefix + arcName as the band and prefix + capName for both caps into the viewport.
		/// </summary>
		public void init(GameView gameView, string prefix, string arcName, string capName, string viewport)
		{
			mGameView = gameView;
			GameFactory factory = Singleton<GameFactory>.Inst;
			factory.CreateShape(prefix + arcName, viewport, Call<GfxShape>.Make(OnArcLoaded), 0);
			factory.CreateShape(prefix + capName, viewport, Call<GfxShape>.Make(OnCapStartLoaded), 0);
			factory.CreateShape(prefix + capName, viewport, Call<GfxShape>.Make(OnCapEndLoaded), 0);
		}

		public void SetVisible(bool visible)
		{
			mVisible = visible;
			ApplyVisible();
		}

		/// <summary>
		/// Draws the arc at (x, y): centred on zRot + direction (radians), arcRad wide, between
		/// minRange and maxRange (server units).
		/// </summary>
		public void Render(float x, float y, float zRot, float direction, float arcRad, float minRange, float maxRange)
		{
			mHasRender = true;
			mX = x;
			mY = y;
			mStartAngle = zRot + direction - arcRad * 0.5f;
			mAngleRange = arcRad;
			mMinRange = Mathf.Max(0f, minRange);
			mMaxRange = Mathf.Max(mMinRange, maxRange);
			Apply();
		}

		/// <summary>
		/// A full ring between the ranges; the ring has no ends, so the caps are hidden.
		/// </summary>
		public void ArcUpdate(float x, float y, float minRange, float maxRange, int moduleSize = -1)
		{
			Render(x, y, 0f, 0f, FULL_CIRCLE, minRange, maxRange);
		}

		public override void Dispose()
		{
			base.Dispose();
			SafeDispose(ref mArc);
			SafeDispose(ref mCapStart);
			SafeDispose(ref mCapEnd);
			OnLoadComplete = null;
			mGameView = null;
		}

		private void OnArcLoaded(GfxShape shape)
		{
			if (TakeShape(ref mArc, shape))
			{
				mArcAlpha = shape.Color.a;
				mArc.NumQuads = mNumQuads;
				ShapeReady();
			}
		}

		private void OnCapStartLoaded(GfxShape shape)
		{
			if (TakeShape(ref mCapStart, shape))
			{
				mCapAlpha = shape.Color.a;
				ShapeReady();
			}
		}

		private void OnCapEndLoaded(GfxShape shape)
		{
			if (TakeShape(ref mCapEnd, shape))
			{
				mCapAlpha = shape.Color.a;
				ShapeReady();
			}
		}

		/// <summary>
		/// A shape arriving after Dispose is released at once.
		/// </summary>
		private bool TakeShape(ref GfxShape slot, GfxShape shape)
		{
			if (shape == null)
			{
				return false;
			}
			if (IsDisposed)
			{
				shape.Dispose();
				return false;
			}
			SafeDispose(ref slot);
			slot = shape;
			return true;
		}

		private void ShapeReady()
		{
			ApplyVisible();
			ApplyAlpha();
			Apply();
			if (Loaded && OnLoadComplete != null)
			{
				OnLoadComplete();
			}
		}

		private void Apply()
		{
			if (!mHasRender)
			{
				return;
			}

			float innerX = Lib.Engine.Graphics.Fx.FxManager.mIso.serverToIsoLength(1, 0, mMinRange);
			float innerY = Lib.Engine.Graphics.Fx.FxManager.mIso.serverToIsoLength(0, 1, mMinRange);
			float outerX = Lib.Engine.Graphics.Fx.FxManager.mIso.serverToIsoLength(1, 0, mMaxRange);
			float outerY = Lib.Engine.Graphics.Fx.FxManager.mIso.serverToIsoLength(0, 1, mMaxRange);

			if (mArc != null)
			{
				mArc.SetArcPosition(mX, mY);
				mArc.SetArcAngles(mStartAngle, mAngleRange);
				mArc.SetArcRadiuses(innerX, innerY, outerX, outerY);
			}
			PlaceCap(mCapStart, mStartAngle, innerX, innerY, outerX, outerY);
			PlaceCap(mCapEnd, mStartAngle + mAngleRange, innerX, innerY, outerX, outerY);
			ApplyVisible();
		}

		private void PlaceCap(GfxShape cap, float angle, float innerX, float innerY, float outerX, float outerY)
		{
			if (cap == null)
			{
				return;
			}
			float cos = Mathf.Cos(angle);
			float sin = Mathf.Sin(angle);
			cap.SetLine(mX + cos * innerX, mY + sin * innerY, mX + cos * outerX, mY + sin * outerY);
		}

		private void ApplyVisible()
		{
			bool hasRange = mHasRender && mMaxRange > 0f;
			bool capsShown = mVisible && hasRange && mAngleRange < FULL_CIRCLE;
			if (mArc != null)
			{
				mArc.Visible = mVisible && hasRange;
			}
			if (mCapStart != null)
			{
				mCapStart.Visible = capsShown;
			}
			if (mCapEnd != null)
			{
				mCapEnd.Visible = capsShown;
			}
		}

		private void ApplyAlpha()
		{
			if (mArc != null)
			{
				mArc.SetAlpha((byte)(mAlpha * mArcAlpha));
			}
			if (mCapStart != null)
			{
				mCapStart.SetAlpha((byte)(mAlpha * mCapAlpha));
			}
			if (mCapEnd != null)
			{
				mCapEnd.SetAlpha((byte)(mAlpha * mCapAlpha));
			}
		}
	}
}
