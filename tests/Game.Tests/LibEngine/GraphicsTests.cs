using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Params;
using UnityEngine;

namespace Game.Tests.LibEngine;

public class GraphicsTests
{
	/// <summary>A sprite drawn by an atlas instance, as GfxSprite.Init leaves it.</summary>
	private class HeldSprite : GfxSprite
	{
		public HeldSprite(GfxSpriteAtlasInstance instance)
		{
			mSpriteAtlasInstance = instance;
			instance.AddSprite(this);
		}
	}

	[Fact]
	public void AnAtlasStaysLoadedWhileASpriteDrawsItAndEverySpriteGivesItsReferenceBack()
	{
		Singleton<Gfx>.RecreateSingleton();
		AtlasFrameParams frames = new AtlasFrameParams { TextureUrl = "atlas.png", Texture = new Texture2D(4, 4) };
		GfxViewport viewport = new GfxViewport(null, "world", 0);
		GameObject root = new GameObject("atlas root");
		GfxSpriteAtlasInstance instance = new GfxSpriteAtlasInstance("atlas", new GfxAtlasBase(frames, "atlas"), viewport, root,
			viewportMaterial: new Material((Shader)null));
		HeldSprite drawn = new HeldSprite(instance);

		instance.RemoveSprite(new GfxSprite());
		Assert.True(instance.TextureAtlas.IsTextureLoaded);

		HeldSprite second = new HeldSprite(instance);
		instance.Dispose();
		Assert.Null(drawn.SpriteAtlasInstance);
		Assert.Null(second.SpriteAtlasInstance);
		Assert.False(instance.TextureAtlas.IsTextureLoaded);
		UnityEngine.Object.Destroy(root);
	}
}
