using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Components;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Engine.Entity
{
	/// <summary>
	/// An entity that shows its VisualParams. The visual is always in one state; each state has a
	/// display: a 2D display built by the params, or a 3D mesh when the params map states to
	/// meshes, picked for the visual's skin. A state's display replaces the previous one once it
	/// has loaded. The visual also runs the effect groups of its params on its dummies.
	/// </summary>
	public class Visual : Entity
	{
		private static Logger log = Log.GetLoggerForClass(typeof(Visual));

		public const string STATE_NORMAL = "normal";

		protected VisualParams mVisualParams;
		protected GfxDisplay mCurrentDisplay;
		protected GfxDisplay3D mCurrentDisplay3D;

		/// <summary>
		/// The state shown, or being loaded; null until a state is set.
		/// </summary>
		protected string mCurrentState;

		/// <summary>
		/// What the current state's display is loaded from: the state for 2D, the mesh for 3D.
		/// </summary>
		protected string mCurrentUrl;

		/// <summary>
		/// Dummy positions by name, relative to the visual.
		/// </summary>
		protected Dictionary<string, Vector3> mDummies;

		protected List<FxGroupInstance> mFxInstances = new List<FxGroupInstance>();

		private bool mInitialised;

		public event Action<string> OnVisualStateChanged;

		public string Skin { get; set; }

		public Vector3 Pos3 { get; set; }

		public Quaternion Rot3 { get; set; }

		public Vector3 Scale3 { get; set; }

		public Visual()
		{
			Skin = string.Empty;
			Rot3 = Quaternion.identity;
			Scale3 = Vector3.one;
		}

		public GfxDisplay CurrentDisplay
		{
			get { return mCurrentDisplay; }
		}

		public GfxDisplay3D CurrentDisplay3D
		{
			get { return mCurrentDisplay3D; }
		}

		public virtual bool HasDisplay
		{
			get { return mCurrentDisplay != null || mCurrentDisplay3D != null; }
		}

		public string CurrentVisualState
		{
			get { return mCurrentState; }
		}

		/// <summary>
		/// The state the params' update predicates pick for the current context.
		/// </summary>
		public string CurrentUpdateState
		{
			get
			{
				if (mVisualParams == null || CurrentContext == null)
				{
					return STATE_NORMAL;
				}
				return mVisualParams.GetUpdateState(CurrentContext);
			}
		}

		/// <summary>
		/// The state the visual should be in; UpdateState moves it there.
		/// </summary>
		public virtual string CurrentState
		{
			get { return CurrentUpdateState; }
		}

		public override void Construct(EntityParams p)
		{
			base.Construct(p);
			mVisualParams = p as VisualParams;
			if (mVisualParams != null)
			{
				mHotSpot = mVisualParams.HotSpot;
				mArea.width = mVisualParams.Area.width;
				mArea.height = mVisualParams.Area.height;
			}
		}

		/// <summary>
		/// Builds the visual and loads the display of the state set so far, or of CurrentState.
		/// </summary>
		public override void Init()
		{
			base.Init();
			mInitialised = true;
			InitVisual();
			if (mCurrentState == null)
			{
				mCurrentState = CurrentState;
			}
			OnStateChanged(mCurrentState);
		}

		/// <summary>
		/// Picks the dummies of the params that this visual uses.
		/// </summary>
		protected virtual void InitVisual()
		{
			mDummies = null;
			if (mVisualParams == null || mVisualParams.Dummies == null)
			{
				return;
			}
			mDummies = new Dictionary<string, Vector3>();
			for (int i = 0; i < mVisualParams.Dummies.Count; ++i)
			{
				Dummy dummy = mVisualParams.Dummies[i];
				if (ShouldUseDummy(dummy))
				{
					mDummies[dummy.Name] = dummy.Position;
				}
			}
		}

		/// <summary>
		/// A dummy limited to a mesh is for visuals built from pieces; one limited to a skin is used
		/// only with that skin.
		/// </summary>
		protected virtual bool ShouldUseDummy(Dummy dummy)
		{
			return string.IsNullOrEmpty(dummy.MeshName) && (string.IsNullOrEmpty(dummy.SkinName) || dummy.SkinName == Skin);
		}

		public override void Dispose()
		{
			if (IsDisposed)
			{
				return;
			}
			DisposeFxInstances();
			DisposeVisual(ref mCurrentDisplay);
			if (mCurrentDisplay3D != null && !mCurrentDisplay3D.IsDisposed)
			{
				mCurrentDisplay3D.Dispose();
			}
			mCurrentDisplay3D = null;
			OnVisualStateChanged = null;
			base.Dispose();
		}

		#region State

		/// <summary>
		/// Moves the visual to CurrentState when it differs from the state shown.
		/// </summary>
		public virtual void UpdateState()
		{
			string state = CurrentState;
			if (state != mCurrentState)
			{
				SetState(state);
			}
		}

		public virtual void SetState(string label)
		{
			if (label == mCurrentState)
			{
				return;
			}
			mCurrentState = label;
			if (mInitialised && !IsDisposed)
			{
				OnStateChanged(label);
			}
		}

		/// <summary>
		/// Loads the display of the new state.
		/// </summary>
		protected virtual void OnStateChanged(string label)
		{
			if (OnVisualStateChanged != null)
			{
				OnVisualStateChanged(label);
			}
			if (mVisualParams == null || string.IsNullOrEmpty(label))
			{
				return;
			}
			if (mVisualParams.MeshStatesDict != null)
			{
				string url = mVisualParams.GetState(label, Skin);
				if (url == mCurrentUrl)
				{
					return;
				}
				mCurrentUrl = url;
				if (string.IsNullOrEmpty(url))
				{
					SetDisplay3D(null);
					return;
				}
				CreateDisplay3D(url, mVisualParams, Call<GfxDisplay3D>.Make<string>(OnDisplay3DLoaded, url), Skin);
			}
			else if (mVisualParams.StatesParamsDict != null)
			{
				mCurrentUrl = label;
				mVisualParams.CreateInstance(label, Call<GfxDisplay>.Make<string>(OnDisplayLoaded, label));
			}
		}

		protected virtual void CreateDisplay3D(string url, VisualParams visualParams, Call<GfxDisplay3D> call, string skin)
		{
			GfxMesh mesh = new GfxMesh();
			mesh.Init(visualParams);
			mesh.Load(url, call, visualParams, skin);
		}

		/// <summary>
		/// A display that arrives after the visual moved on to another state, or was disposed, is
		/// dropped.
		/// </summary>
		private void OnDisplayLoaded(GfxDisplay disp, string url)
		{
			if (IsDisposed || url != mCurrentUrl)
			{
				DisposeVisual(ref disp);
				return;
			}
			OnDisplayLoad(disp, url);
		}

		private void OnDisplay3DLoaded(GfxDisplay3D disp, string url)
		{
			if (IsDisposed || url != mCurrentUrl)
			{
				if (disp != null)
				{
					disp.Dispose();
				}
				return;
			}
			OnDisplay3DLoad(disp, url);
		}

		protected virtual void OnDisplayLoad(GfxDisplay disp, string dispUrl)
		{
			if (mCurrentDisplay != disp)
			{
				DisposeVisual(ref mCurrentDisplay);
			}
			mCurrentDisplay = disp;
			if (disp == null)
			{
				return;
			}
			disp.SetContext(CurrentContext);
			ExtractSize(disp);
			UpdateVisualPosition();
		}

		protected virtual void OnDisplay3DLoad(GfxDisplay3D disp, string dispUrl)
		{
			SetDisplay3D(disp);
		}

		protected virtual void SetDisplay3D(GfxDisplay3D disp)
		{
			if (mCurrentDisplay3D != null && mCurrentDisplay3D != disp && !mCurrentDisplay3D.IsDisposed)
			{
				mCurrentDisplay3D.Dispose();
			}
			mCurrentDisplay3D = disp;
			if (disp != null)
			{
				disp.SetTransform(Pos3, Scale3, Rot3);
			}
		}

		/// <summary>
		/// Takes the size and hot spot of the display.
		/// </summary>
		public virtual void ExtractSize(GfxDisplay disp)
		{
			mArea.width = disp.Area.width;
			mArea.height = disp.Area.height;
			mHotSpot = disp.HotSpot;
		}

		protected void DisposeVisual(ref GfxDisplay disp)
		{
			if (disp != null && !disp.IsDisposed)
			{
				disp.Dispose();
			}
			disp = null;
		}

		public override void UpdateBindsAndDisplay()
		{
			base.UpdateBindsAndDisplay();
			if (mCurrentDisplay != null)
			{
				mCurrentDisplay.SetContext(CurrentContext);
			}
			if (mInitialised)
			{
				UpdateState();
			}
		}

		#endregion

		#region Rendering

		public override void GfxUpdate(float posX, float posY)
		{
			Render(posX + mPos.x, posY + mPos.y);
			base.GfxUpdate(posX, posY);
		}

		/// <summary>
		/// Places the visual at its absolute position for this frame.
		/// </summary>
		public virtual void Render(float posX, float posY)
		{
			mArea.x = posX;
			mArea.y = posY;
			UpdateVisualPosition();
			if (mCurrentDisplay3D != null)
			{
				mCurrentDisplay3D.SetTransform(Pos3, Scale3, Rot3);
			}
			RenderFxInstances(posX, posY, mCurrentDisplay != null ? mCurrentDisplay.Depth : mDepth);
		}

		public virtual void UpdateVisualPosition()
		{
			if (mCurrentDisplay != null)
			{
				mCurrentDisplay.SetPosition(mArea.x, mArea.y);
				mCurrentDisplay.Visible = !IsHidden;
			}
		}

		/// <summary>
		/// Draws the visual's area on the debug renderer of its layer.
		/// </summary>
		public virtual void DrawDebugBoundingBoxEntity()
		{
			Layer layer = GetLayer();
			if (layer != null && layer.RenderAction != null)
			{
				Rect area = AbsArea;
				layer.RenderAction.Debug.AddBox2D(area.x, area.y, area.width, area.height, Color.yellow);
			}
		}

		#endregion

		#region Hit testing

		/// <summary>
		/// A hit must lie in the area and, when the params have a hit mask, on a solid texel of it.
		/// </summary>
		public override Entity FindThisAt(Vector2 pos)
		{
			Rect area = AbsArea;
			float localX = pos.x - area.x;
			float localY = pos.y - area.y;
			if (!IsHitLocal(localX, localY))
			{
				return null;
			}
			FindAtLocalPosition.Set(localX, localY);
			return this;
		}

		/// <summary>
		/// The share, 0 to 1, of the points one unit apart around the local position, within the
		/// given offsets, that hit the visual.
		/// </summary>
		public float FindThisCoverageAt(float localX, float localY, float relativeCheckMinX = 0f, float relativeCheckMaxX = 0f, float relativeCheckMinY = 0f, float relativeCheckMaxY = 0f)
		{
			int hits = 0;
			int samples = 0;
			for (float dy = relativeCheckMinY; dy <= relativeCheckMaxY; dy += 1f)
			{
				for (float dx = relativeCheckMinX; dx <= relativeCheckMaxX; dx += 1f)
				{
					++samples;
					if (IsHitLocal(localX + dx, localY + dy))
					{
						++hits;
					}
				}
			}
			return samples > 0 ? (float)hits / samples : 0f;
		}

		private bool IsHitLocal(float localX, float localY)
		{
			if (mArea.width <= 0f || mArea.height <= 0f || localX < 0f || localY < 0f || localX >= mArea.width || localY >= mArea.height)
			{
				return false;
			}
			byte[] mask = mVisualParams != null ? mVisualParams.HitMask : null;
			if (mask == null)
			{
				return true;
			}
			int maskX = (int)(localX / mArea.width * mVisualParams.HitMaskWidth);
			int maskY = (int)(localY / mArea.height * mVisualParams.HitMaskHeight);
			int index = maskY * mVisualParams.HitMaskWidth + maskX;
			return index >= 0 && index < mask.Length && mask[index] > 0;
		}

		#endregion

		#region Effect groups

		/// <summary>
		/// Starts every effect of the params' groups with this name, for this skin, on their
		/// dummies. A group of a kind replaces the running effects of that kind.
		/// </summary>
		public void CreateFxGroup(string name, float scale = 1f)
		{
			if (mVisualParams == null || mVisualParams.FxGroups == null || mVisualParams.FxGroups.GroupList == null)
			{
				return;
			}
			List<FxGroupParams> groups = mVisualParams.FxGroups.GroupList;
			for (int g = 0; g < groups.Count; ++g)
			{
				FxGroupParams group = groups[g];
				if (group.Name != name)
				{
					continue;
				}
				if (group.GroupIndex != FxGroupParams.GroupIndexType.None)
				{
					RemoveFxGroup(group.GroupIndex);
				}
				for (int i = 0; i < group.Items.Count; ++i)
				{
					FxGroupParams.Item item = group.Items[i];
					if (!string.IsNullOrEmpty(item.Skin) && item.Skin != Skin)
					{
						continue;
					}
					Vector3 offset = Vector3.zero;
					if (!string.IsNullOrEmpty(item.Slot) && (mDummies == null || !mDummies.TryGetValue(item.Slot, out offset)))
					{
						OnCannotFindSlot(mVisualParams.ResourceName, item.Slot, group.Name, item.Fx);
						continue;
					}
					uint id = Gfx.Inst.FxManager.CreateFxObjectInternal(item.Fx, mArea.x, mArea.y, FxObject.Flag.None);
					if (id == 0)
					{
						continue;
					}
					mFxInstances.Add(new FxGroupInstance { GroupParams = group, Item = item, FxId = id, Offset = offset + item.Offset, Scale = item.Scale * scale });
				}
			}
		}

		protected virtual void OnCannotFindSlot(string resName, string slot, string groupName, string fxName)
		{
			log.Error("Visual ", resName, " has no dummy [", slot, "] for effect ", fxName, " of group ", groupName);
		}

		public void RemoveFxGroup(FxGroupParams.GroupIndexType groupIndex)
		{
			for (int i = mFxInstances.Count - 1; i >= 0; --i)
			{
				if (mFxInstances[i].GroupParams.GroupIndex == groupIndex)
				{
					Gfx.Inst.FxManager.DisposeFxObjectInternalId(mFxInstances[i].FxId);
					mFxInstances.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Stops the effects started from the groups with this name.
		/// </summary>
		public void RemoveFxGroup(string name)
		{
			for (int i = mFxInstances.Count - 1; i >= 0; --i)
			{
				if (mFxInstances[i].GroupParams.Name == name)
				{
					Gfx.Inst.FxManager.DisposeFxObjectInternalId(mFxInstances[i].FxId);
					mFxInstances.RemoveAt(i);
				}
			}
		}

		public void DisposeFxInstances()
		{
			for (int i = 0; i < mFxInstances.Count; ++i)
			{
				Gfx.Inst.FxManager.DisposeFxObjectInternalId(mFxInstances[i].FxId);
			}
			mFxInstances.Clear();
		}

		protected virtual void RenderFxInstances(float posX, float posY, float posZ)
		{
			if (mFxInstances.Count == 0)
			{
				return;
			}
			FxManager manager = Gfx.Inst.FxManager;
			for (int i = 0; i < mFxInstances.Count; ++i)
			{
				FxObject fxobj = manager.GetFxObjectInternalId(mFxInstances[i].FxId);
				if (fxobj != null)
				{
					RenderFxInstance(fxobj, mFxInstances[i], posX, posY, posZ);
				}
			}
		}

		protected virtual void RenderFxInstance(FxObject fxobj, FxGroupInstance inst, float posX, float posY, float posZ)
		{
			fxobj.InViewFrustum = true;
			fxobj.PosX = posX + inst.Offset.x;
			fxobj.PosY = posY + inst.Offset.y;
			fxobj.PosZ = posZ + inst.Offset.z;
			fxobj.Intensity = inst.Scale;
		}

		#endregion
	}
}
