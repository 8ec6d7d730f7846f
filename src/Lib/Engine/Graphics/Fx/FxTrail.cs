/*
 * Draws one effect object's trail into the quad buffer of a shared FxTrailAtlasInstance. Init
 * resolves the atlas instance and records the starting point. Each Update fades the intensity in
 * and allocates a new quad when the manager asks for one or the buffer has swapped. It then
 * stretches the current quad from the previous position to the object's current position.
 */
using Lib.Core.Math;
using Lib.Core.Utils;
using UnityEngine;

namespace  Lib.Engine.Graphics.Fx
{
	public class FxTrail
	{
		public Game.Params.FxObjectEventParams Params;

		FxTrailAtlasInstance mFxTrailAtlasInstance;
		FxObject mFxObject;

		int mQuadIndex;
		int mBufferSwapIndex;
		float mIntensityMultiplier;

		Vector3 LastPosition;
		Vector3 LastDirection;

		public FxTrail() {}

		void InitSpriteAtlasInstance(Game.Params.FxObjectEventParams p)
		{
			// The params share one atlas instance, which is created only on first use.
			if (p.TrailData.TrailAtlasInstance == null)
			{
				p.TrailData.InitTrailAtlasInstance(p.AtlasUrl, p.AtlasKey);
			}
		}

		public void Init(Game.Params.FxObjectEventParams p, FxObject fxo)
		{
			Params = p;
			mFxObject = fxo;

			mQuadIndex = -1;
			mBufferSwapIndex = -1;
			mIntensityMultiplier = 0.0f;

			InitSpriteAtlasInstance(Params);
			InitFromParams();
			RestartTrail(fxo);
		}

		void InitFromParams()
		{
			// Objects flagged for viewport 1 use the second atlas instance.
			mFxTrailAtlasInstance = (mFxObject.Flags & FxObject.Flag.UseViewport1) == 0 ? 
				Params.TrailData.TrailAtlasInstance : Params.TrailData.TrailAtlasInstance1;
		}

		public void ApplyParamsChanges(Game.Params.FxObjectEventParams newTrailParam)
		{
			// The new params' atlas instance is made ready before the trail switches over to it.
			InitSpriteAtlasInstance(newTrailParam);
			Params = newTrailParam;

			InitFromParams();
		}

		public void Reset()
		{
			// Init must run again before Update, because Update dereferences these fields.
			mFxTrailAtlasInstance = null;
			Params = null;
			mFxObject = null;
		}

		public void RestartTrail(FxObject fxo)
		{
			LastPosition = new Vector3(fxo.PosX, fxo.PosY, fxo.PosZ);
			LastDirection = new Vector3(fxo.DirX, fxo.DirY, 0);
		}

		public void Update(float dt)
		{
			if (FxManager.ShouldCreateNewTrailQuad)
			{
				mQuadIndex = -1;
			}

			// Once the atlas instance has swapped buffers, the old quad index no longer applies,
			// so a new quad is allocated.
			if (mBufferSwapIndex != mFxTrailAtlasInstance.BufferSwapIndex)
			{
				mBufferSwapIndex = mFxTrailAtlasInstance.BufferSwapIndex;
				mQuadIndex = -1;
			}

			// Fade-in example: with FadeInTimeSpeed 2, intensity reaches full after 0.5 seconds.
			mIntensityMultiplier += dt * Params.TrailData.FadeInTimeSpeed;
			if (mIntensityMultiplier > 1.0f)
				mIntensityMultiplier = 1.0f;

			float intensity = mFxObject.Intensity * mIntensityMultiplier;

			if (mQuadIndex < 0)
			{
				// A new quad starts at the last recorded position, so it joins onto the previous
				// segment.
				mQuadIndex = mFxTrailAtlasInstance.AllocQuad(
						LastPosition,
						LastDirection,
						Params.TrailData.Width,
						intensity,
						Params.TrailData.UVDataLeft,
						Params.TrailData.UVDataRight
					);
			}

			Vector3 previousPos = LastPosition;
			LastPosition = new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ);
			// The direction is the movement since the last update, not the object's own direction.
			LastDirection = LastPosition - previousPos;

			mFxTrailAtlasInstance.SetQuad(mQuadIndex, LastPosition, LastDirection, Params.TrailData.Width, intensity);
		}
	}
}
