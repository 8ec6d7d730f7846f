using System.Reflection;
using Lib.Core.Data;
using UnityEngine;

namespace Game.Tests.LibEngine;

/// <summary>
/// Test helper: the scene objects the engine's jobs reach for (the Game with its loading screen and
/// UI root, the Services object), and prefabs, which the game loads from its asset bundles: here
/// they are built in the test and put in the DataManager's cache, from which DataManager.Load serves them.
/// </summary>
internal static class EngineScene
{
	private static readonly List<UnityEngine.Object> sKept = new List<UnityEngine.Object>();
	private static GameObject sShelf;

	public static global::Game.Game StartGame()
	{
		if (GameObject.Find("Services") == null)
		{
			new GameObject("Services").AddComponent<Lib.Core.WebService>();
		}
		GameObject go = new GameObject("Game");
		global::Game.Game game = go.AddComponent<global::Game.Game>();
		game.LoadingScreen = go.AddComponent<global::Game.UIControllers.LoadingScreen>();
		game.UIRoot = new GameObject("UI Root");
		game.UILayers = new global::Game.UILayerPanelData[0];
		EngineLoop.RunFrame(0.02f); // Game.Start publishes Game.Inst
		return game;
	}

	public static void Destroy(global::Game.Game game)
	{
		UnityEngine.Object.Destroy(game.UIRoot);
		UnityEngine.Object.Destroy(game.gameObject);
		EngineLoop.RunFrame(0.02f);
	}

	/// <summary>A prefab with a T on its root, served for path; off the scene under an inactive shelf.</summary>
	public static T ServePrefab<T>(string path) where T : Component
	{
		if (sShelf == null)
		{
			sShelf = new GameObject("prefabs");
			sShelf.SetActive(false);
		}
		GameObject prefab = new GameObject(path);
		prefab.transform.SetParent(sShelf.transform, false);
		sKept.Add(prefab);
		var cache = (Dictionary<string, WeakReference>)typeof(DataManager)
			.GetField("mAssetCacheWeak", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DataManager.Inst);
		cache[path.ToLower()] = new WeakReference(prefab);
		return prefab.AddComponent<T>();
	}
}
