/*
 * Checks two kinds of reference keeping. An atlas instance keeps its texture loaded while any
 * sprite it draws is registered, and on dispose it clears each sprite's back reference and
 * unloads. For sounds, each FxObject holds the flying sound started for it, even when several
 * objects share one descriptor. Singletons, audio settings and scene objects are recreated or
 * destroyed so later tests start clean.
 */
using Game.Params;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Params;
using UnityEngine;

namespace Game.Tests.LibEngine;

public class GraphicsTests
{
	/// <summary>A sprite drawn by an atlas instance, as GfxSprite.Init leaves it.</summary>
	private class HeldSprite : GfxSprite
	{
		/// <summary>
		/// Sets the protected atlas field and registers with the instance, the two links that
		/// Dispose is expected to undo.
		/// </summary>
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

		// Removing a sprite that was never added leaves the texture loaded, because the drawn
		// sprite is still registered.
		instance.RemoveSprite(new GfxSprite());
		Assert.True(instance.TextureAtlas.IsTextureLoaded);

		HeldSprite second = new HeldSprite(instance);
		// Disposing with two sprites registered must clear both back references and unload the
		// texture.
		instance.Dispose();
		Assert.Null(drawn.SpriteAtlasInstance);
		Assert.Null(second.SpriteAtlasInstance);
		Assert.False(instance.TextureAtlas.IsTextureLoaded);
		UnityEngine.Object.Destroy(root);
	}

	/// <summary>A started sound, handed to the play callbacks that its params hold, as the audio engine does.</summary>
	private static SoundObject Start(SoundInitParams sip, GameObject parent)
	{
		GameObject go = new GameObject("sound");
		go.transform.SetParent(parent.transform, false);
		go.AddComponent<AudioSource>();
		SoundObject sound = go.AddComponent<SoundObject>();
		// One engine frame is run before the callbacks are handed the new SoundObject.
		EngineLoop.RunFrame(0.02f);
		// Iterates a copy so that a callback which changes OnPlay cannot break the foreach.
		foreach (SoundInitParams.SoundObjectCallback call in sip.OnPlay.ToArray())
		{
			call(sound);
		}
		return sound;
	}

	[Fact]
	public void EachProjectileKeepsItsOwnFlyingSoundAndStopsOnlyThatOne()
	{
		Singleton<ClientSettingsManager>.RecreateSingleton();
		GameObject settings = new GameObject("AudioSettings");
		settings.AddComponent<global::AudioSettings>();
		try
		{
			SoundInitParams flying = new SoundInitParams { IsValid = true };
			FxObjectDescrParams shot = new FxObjectDescrParams { SoundInitParams_Flying = flying };
			FxObject first = new FxObject(), second = new FxObject();
			first.Reset(shot, 1);
			// Both projectiles share one SoundInitParams, ids 1 and 2, so the test shows the sound
			// handle is held per object and not per descriptor.
			second.Reset(shot, 2);

			first.PlayFlyingSound();
			// Start runs right after each PlayFlyingSound, so each sound goes to the callback
			// registered at that moment.
			SoundObject firstSound = Start(flying, settings);
			second.PlayFlyingSound();
			SoundObject secondSound = Start(flying, settings);
			Assert.False(firstSound.IsDisposed);

			// Disposing only the first object must stop its own sound and leave the second
			// playing.
			first.Dispose(null);
			Assert.True(firstSound.IsDisposed);
			Assert.False(secondSound.IsDisposed);
		}
		finally
		{
			UnityEngine.Object.Destroy(settings);
			EngineLoop.RunFrame(0.02f);
			// The static instance is cleared explicitly, along with destroying the GameObject, so
			// the next test does not see a stale AudioSettings.
			global::AudioSettings.Inst = null;
			Singleton<ClientSettingsManager>.RecreateSingleton();
		}
	}
}
