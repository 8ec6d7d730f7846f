/*
 * Keeps one module fire-arc mesh in step with the requested ranges and position. ArcUpdate
 * rebuilds the mesh only when the ranges change and otherwise just moves it. A rebuild first loads
 * the cap's texture atlas, and OnAtlasLoaded creates the mesh later. Visibility, alpha and
 * position are kept in fields so a mesh that arrives late picks up the latest values.
 */
using Game.Params;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Params;
using UnityEngine;

namespace Game.Entity.Combat.CombatUI
{
	internal class ModuleCappedArc : Disposable, ICappedArc
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ModuleCappedArc));
		private ModuleFireArcParams mParams;
		private Visual.ModuleFireArcMesh mMesh;
		private string mViewportName;
		
		private int mModuleSize;
		private bool mMinRangeHard = true;
		private bool mIsRingArc;
		private bool mVisible;
		private Vector2? mPosition;
		
		private float mAlpha = 1f;
		private float mMinRange = -1f;
		private float mMaxRange = -1f;
		
		public void Init(GameView gameView, string url, string viewportName, bool isRingArc)
		{
			mIsRingArc = isRingArc;
			mViewportName = viewportName;
			
			mParams = GameFactory.Inst.GetModuleFireArcParams(url);
		}

		public void SetVisible(bool visible)
		{
			mVisible = visible;
			if (mMesh != null)
				mMesh.Visible = visible;
		}
		
		public void ArcUpdate(float x, float y, float minRange, float maxRange, int moduleSize)
		{
			// DeleteMesh clears mVisible, so the value is captured here and restored by SetVisible
			// after the rebuild.
			bool hasBeenVisible = mVisible;
			
			if (mMesh == null || (!mIsRingArc && minRange != mMinRange) || maxRange != mMaxRange)
			{
				// mMinRangeHard will be true if the min range shouldn't be adjusted
				mModuleSize = moduleSize;
				mMinRange = minRange;
				mMaxRange = maxRange;
				
				if (mIsRingArc)
				{
					mMinRangeHard = false;
					
					// the mMaxRange/mMinRange must be explicitly set now because this range determines the image (with size)
					float width = (mParams != null) ? mParams.Width : 150.0f;
					
					// clamp to 0
					mMinRange = mMaxRange - width;
					// Example: width 150 and maxRange 400 give an inner edge of 250; maxRange 120
					// would give -30, which is clamped to 0.
					if (mMinRange < 0.0f)
						mMinRange = 0.0f;
				}
				
				// The mMinRange/mMaxRange values compared above are the ones set here; a ring
				// arc's inner edge follows maxRange, so the caller's minRange is not compared for it.
				CreateMesh();
				SetVisible(hasBeenVisible);
			}
			
			SetPosition(x, y);
		}
		
		public float Alpha
		{
			set
			{
				mAlpha = value;
				if (mMesh == null)
					return;
				mMesh.Alpha = value;
			}
		}
		
		private void DeleteMesh()
		{
			if (mMesh != null)
			{
				// remove it from the atlas
				mMesh.mViewport.RemoveMeshAtlasInstance(mMesh);

				mMesh.Dispose();
				mMesh = null;
				mVisible = false;
			}
		}
		
		private void CreateMesh()
		{
			if (mMesh != null)
				DeleteMesh();
			
			// With no positive range or no params, the old mesh is gone and none is built.
			if (mMaxRange > 0.0f && mParams != null)
			{
				string atlas = AtlasManifestLoader.Inst.GetAtlas(MiscUtils.StripExtension(mParams.Cap.Url));
				
				if (!string.IsNullOrEmpty(atlas))
				{
					AtlasLoader.Load(atlas, Call<AtlasFrameParams>.Make<string>(OnAtlasLoaded, atlas));
				}
				else
				{
					log.Error("Failed to find atlas for ", mParams.Cap.Url, " referenced by ", mParams.Name);
				}
			}
		}
		
		private void OnAtlasLoaded(AtlasFrameParams descr, string atlasName)
		{
			GfxAtlasBase atlasBase = new GfxAtlasBase(descr, atlasName);
			GfxTextureAtlas atlas = Gfx.Inst.GetTextureAtlas(atlasName, atlasBase);
			
			// Checked again because Dispose or a later ArcUpdate may have changed the ranges while
			// the atlas loaded. The mesh is built with the range and module size in effect now.
			if (mMaxRange <= 0.0f || mParams == null)
				return;
			// If overlapping loads both complete, the mesh from the earlier one is replaced here.
			if (mMesh != null)
			{
				mMesh.mViewport.RemoveMeshAtlasInstance(mMesh);
				mMesh.Dispose();
			}
			
			mMesh = new Visual.ModuleFireArcMesh(mParams, atlas, mViewportName);
			
			if (mMesh != null)
			{
				mMesh.Init(mModuleSize, mMinRange, mMaxRange, mMinRangeHard);
				mMesh.mViewport.AddMeshAtlasInstance(mMesh);

				if (mPosition.HasValue)
					SetPosition(mPosition.Value.x, mPosition.Value.y);
				mMesh.Visible = mVisible;
				mMesh.Alpha = mAlpha;
			}
		}
		
		private void SetPosition(float x, float y)
		{
			// Stored even when there is no mesh, so OnAtlasLoaded can place a mesh that arrives
			// later.
			mPosition = new Vector2(x, y);
			
			if (mMesh != null)
				mMesh.Primitive.GetGameObject.transform.position = new UnityEngine.Vector3(mPosition.Value.x, mPosition.Value.y, 0);
		}
		
		public override void Dispose()
		{
			DeleteMesh();
			// With the max range at -1, an atlas load still in flight returns without building a
			// mesh.
			mMinRange = -1f;
			mMaxRange = -1f;
			base.Dispose();
		}
	}
}
