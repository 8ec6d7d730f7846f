using System;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Engine.Graphics;

namespace Lib.Engine.Params
{
	/// <summary>
	/// One frame of a texture atlas: the atlas at Url and the frame key in it. Init loads the atlas
	/// once; the calls added with AddOnLoaded run when it has loaded, or at once if it already has.
	/// </summary>
	[Serializable]
	public class AtlasParams
	{
		public string Name;
		public string Url;
		public string AtlasKey;

		[NonSerialized]
		public GfxAtlasBase AtlasDescr;

		[NonSerialized]
		private List<Call<AtlasParams>> mOnLoaded;

		[NonSerialized]
		private bool mLoading;

		public virtual void Init()
		{
			if (AtlasDescr != null || mLoading)
			{
				return;
			}
			mLoading = true;
			AtlasLoader.Load(Url, Call<AtlasFrameParams>.Make(OnAtlasLoaded));
		}

		public void AddOnLoaded(Call<AtlasParams> call)
		{
			if (AtlasDescr != null)
			{
				call.Process(this);
				return;
			}
			if (mOnLoaded == null)
			{
				mOnLoaded = new List<Call<AtlasParams>>();
			}
			mOnLoaded.Add(call);
		}

		private void OnAtlasLoaded(AtlasFrameParams atlas)
		{
			mLoading = false;
			AtlasDescr = new GfxAtlasBase(atlas, Url);
			List<Call<AtlasParams>> calls = mOnLoaded;
			mOnLoaded = null;
			if (calls != null)
			{
				for (int i = 0; i < calls.Count; ++i)
				{
					calls[i].Process(this);
				}
			}
		}
	}
}
