using System;
using System.Collections.Generic;
using Lib.Core.Process;

namespace Lib.Engine.Params
{
	/// <summary>
	/// A beam drawn as several shapes in one viewport. Init loads the shapes' atlases; the calls
	/// added with AddOnLoaded run once all of them have loaded, or at once if they already have.
	/// </summary>
	[Serializable]
	public class BeamWeaponParams
	{
		public string Name;
		public string Viewport;
		public ShapeParams[] Shapes = new ShapeParams[0];

		[NonSerialized]
		private List<Call<BeamWeaponParams>> mOnLoaded = new List<Call<BeamWeaponParams>>();

		/// <summary>Shapes still loading; -1 before Init.</summary>
		[NonSerialized]
		private int mPendingShapes = -1;

		/// <summary>Counts the Inits, so loads started by an earlier one are not counted.</summary>
		[NonSerialized]
		private int mLoadGeneration;

		public void Init()
		{
			int generation = ++mLoadGeneration;
			mPendingShapes = Shapes.Length;
			if (mPendingShapes == 0)
			{
				CallLoaded();
				return;
			}
			for (int i = 0; i < Shapes.Length; ++i)
			{
				Shapes[i].Init();
				Shapes[i].AddOnLoaded(Call<AtlasParams>.Make<int>(OnShapeLoaded, generation));
			}
		}

		public void AddOnLoaded(Call<BeamWeaponParams> call)
		{
			if (mPendingShapes == 0)
			{
				call.Process(this);
				return;
			}
			mOnLoaded.Add(call);
		}

		/// <summary>
		/// Takes the data of a reloaded beam, so holders of this object see the new data, and
		/// loads it again.
		/// </summary>
		public void Reload(BeamWeaponParams source)
		{
			Name = source.Name;
			Viewport = source.Viewport;
			Shapes = source.Shapes;
			Init();
		}

		private void OnShapeLoaded(AtlasParams shape, int generation)
		{
			if (generation == mLoadGeneration && --mPendingShapes == 0)
			{
				CallLoaded();
			}
		}

		private void CallLoaded()
		{
			List<Call<BeamWeaponParams>> calls = new List<Call<BeamWeaponParams>>(mOnLoaded);
			mOnLoaded.Clear();
			for (int i = 0; i < calls.Count; ++i)
			{
				calls[i].Process(this);
			}
		}
	}
}
