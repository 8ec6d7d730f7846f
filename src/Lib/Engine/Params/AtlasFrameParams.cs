using System;
using System.Collections.Generic;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Process;
using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// An atlas descriptor asset: the size of the atlas texture, its frames by key, and where its
	/// colour and alpha textures are. Init loads the textures, at full size or, after
	/// SetLoadLowTextures, as their smaller mips; Unload lets them go until they are needed again.
	/// </summary>
	public class AtlasFrameParams : TaldevexScriptableObject
	{
		public Vector2 Size;
		public FrameParams[] Frames = new FrameParams[0];
		public string TextureUrl;
		public string AlphaTextureUrl;

		[NonSerialized]
		public Texture Texture;

		[NonSerialized]
		public Texture AlphaTexture;

		[NonSerialized]
		private bool mLoadLowTextures;

		[NonSerialized]
		private int mPendingTextures;

		[NonSerialized]
		private List<Call<AtlasFrameParams>> mOnLoaded = new List<Call<AtlasFrameParams>>();

		private bool TexturesLoaded
		{
			get { return (string.IsNullOrEmpty(TextureUrl) || Texture != null) && (string.IsNullOrEmpty(AlphaTextureUrl) || AlphaTexture != null); }
		}

		/// <summary>
		/// Calls onLoaded once the textures are in memory.
		/// </summary>
		public void Init(Call<AtlasFrameParams> onLoaded)
		{
			if (TexturesLoaded)
			{
				onLoaded.Process(this);
				return;
			}
			mOnLoaded.Add(onLoaded);
			LoadTextures();
		}

		public void Unload()
		{
			DataManager.Inst.UnloadTexture(TextureUrl, ref Texture);
			DataManager.Inst.UnloadTexture(AlphaTextureUrl, ref AlphaTexture);
		}

		/// <summary>
		/// Loads again the textures that are not in memory.
		/// </summary>
		public void UpdateTextureState()
		{
			if (!TexturesLoaded)
			{
				LoadTextures();
			}
		}

		public void SetLoadLowTextures()
		{
			SetLowTextures(true);
		}

		public void SetLoadHighTextures()
		{
			SetLowTextures(false);
		}

		private void SetLowTextures(bool low)
		{
			if (mLoadLowTextures == low)
			{
				return;
			}
			mLoadLowTextures = low;
			// Textures already in memory are swapped for the other size.
			if (Texture != null || AlphaTexture != null)
			{
				Unload();
				LoadTextures();
			}
		}

		private void LoadTextures()
		{
			if (mPendingTextures > 0)
			{
				return;
			}
			if (!string.IsNullOrEmpty(TextureUrl) && Texture == null)
			{
				++mPendingTextures;
				DataManager.Inst.Load(GetTextureUrl(TextureUrl), Call<object>.Make<bool>(OnTextureLoaded, false));
			}
			if (!string.IsNullOrEmpty(AlphaTextureUrl) && AlphaTexture == null)
			{
				++mPendingTextures;
				DataManager.Inst.Load(GetTextureUrl(AlphaTextureUrl), Call<object>.Make<bool>(OnTextureLoaded, true));
			}
			if (mPendingTextures == 0)
			{
				CallLoaded();
			}
		}

		private string GetTextureUrl(string url)
		{
			return mLoadLowTextures ? DataManager.Inst.GetMipUrl(url) : url;
		}

		private void OnTextureLoaded(object texture, bool alpha)
		{
			if (alpha)
			{
				AlphaTexture = texture as Texture;
			}
			else
			{
				Texture = texture as Texture;
			}
			if (--mPendingTextures == 0)
			{
				CallLoaded();
			}
		}

		private void CallLoaded()
		{
			List<Call<AtlasFrameParams>> calls = new List<Call<AtlasFrameParams>>(mOnLoaded);
			mOnLoaded.Clear();
			for (int i = 0; i < calls.Count; ++i)
			{
				calls[i].Process(this);
			}
		}
	}
}
