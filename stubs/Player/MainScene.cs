// Stands in for the Unity player: the game's main scene. Unity loads it from the scene file; here the
// same objects are made with the game's own classes, their serialized fields are set the way the
// scene loader sets them, and then they are activated (Awake, OnEnable; Start comes with the first
// frame). Missing art stays blank: no textures or atlases are assigned.
using System;
using System.Reflection;
using Game.UIControllers;
using UnityEngine;

namespace Player
{
	public static class MainScene
	{
		/// <summary>Unity's built-in "UI" layer, which the UI camera draws.</summary>
		private const int UI_LAYER = 5;

		/// <summary>The UI layers that GameEventManager.InitUIManager asks for, each a panel under the UI root.</summary>
		private static readonly string[] sUILayerNames =
		{
			"DebugTools", "UnclosableSystemDialogs", "SystemDialogs", "PriorityWarningSubDialogs",
			"PriorityWarningDialogs", "WarningDialogs", "UnboxDialogs", "PrimarySubDialogs", "PrimaryDialogs",
			"SceneHide", "Scene", "ContextMenus", "Tooltips", "HUDFleetTabs", "HUDChat", "EventHUD", "HUD",
			"TutorialSkip", "Tutorial", "Toasts"
		};

		/// <summary>
		/// The world's cameras, which the views look up by name (CommonView.SetupRenderAction, Postprocess),
		/// each with a render action named after it (the game asks Gfx for "Game" and "Debug").
		/// </summary>
		private static readonly string[] sWorldCameraNames =
		{
			"BackgroundPlanetCamera", "BackgroundCamera", "GameCamera", "_UiFxCamera", "_BackUiFxCamera", "HudCamera",
			"ForegroundCamera", "DebugCamera", "_ShieldBuildingCamera", "_ShieldShipCamera", "_PostprocessMaskCamera"
		};

		/// <summary>Builds the scene's objects and activates them; returns the behaviour that starts the game.</summary>
		public static DelayedGameInit Load()
		{
			// NGUI's root, with its event camera (UICamera.mainCamera) and a panel for each UI layer.
			GameObject uiRoot = NewObject("UI Root", null, UI_LAYER);
			uiRoot.AddComponent<UIRoot>();

			GameObject cameraObject = NewObject("Camera", uiRoot, UI_LAYER);
			Camera camera = cameraObject.AddComponent<Camera>();
			camera.orthographic = true;
			camera.orthographicSize = 1f;
			camera.nearClipPlane = -10f;
			camera.farClipPlane = 10f;
			camera.clearFlags = CameraClearFlags.Depth;
			camera.cullingMask = 1 << UI_LAYER;
			cameraObject.AddComponent<UICamera>();

			// The world camera (Camera.main), which Gfx.Render reads every frame once the game is drawn.
			GameObject mainCamera = NewObject("Main Camera", null, 0);
			mainCamera.tag = "MainCamera";
			Camera worldCamera = mainCamera.AddComponent<Camera>();
			worldCamera.orthographic = true;
			worldCamera.cullingMask = ~(1 << UI_LAYER);

			// The world's cameras, under the object that Gfx hides and that holds the render actions'
			// debug objects. The views set the backgrounds' field of view; the others are orthographic
			// (ScrollCamera sizes the game camera; the others copy its size or take screen points).
			GameObject renderActions = NewObject("RenderActions", null, 0);
			foreach (string name in sWorldCameraNames)
			{
				GameObject worldCameraObject = NewObject(name, renderActions, 0);
				worldCameraObject.AddComponent<Camera>().orthographic = !name.StartsWith("Background", StringComparison.Ordinal);
				worldCameraObject.AddComponent<Lib.Engine.Graphics.GfxRenderAction>().Name = name.Trim('_').Replace("Camera", "");
				if (name == "GameCamera")
				{
					worldCameraObject.AddComponent<ScrollCamera>();
				}
			}

			Game.UILayerPanelData[] layers = new Game.UILayerPanelData[sUILayerNames.Length];
			for (int i = 0; i < sUILayerNames.Length; i++)
			{
				GameObject layerObject = NewObject(sUILayerNames[i], uiRoot, UI_LAYER);
				UIPanel panel = layerObject.AddComponent<UIPanel>();
				panel.depth = i;
				layers[i] = new Game.UILayerPanelData();
				SetSerialized(layers[i], "_Name", sUILayerNames[i]);
				SetSerialized(layers[i], "_Panel", panel);
			}

			// The loading screen: its tip text and its progress bar (whose x scale is the progress).
			GameObject loadingObject = NewObject("LoadingScreen", uiRoot, UI_LAYER);
			loadingObject.AddComponent<UIPanel>().depth = sUILayerNames.Length;
			LoadingScreen loadingScreen = loadingObject.AddComponent<LoadingScreen>();
			GameObject loadingText = NewObject("LoadingText", loadingObject, UI_LAYER);
			loadingText.AddComponent<UILabel>();
			loadingScreen.LoadingText = loadingText.AddComponent<UILocalize>();
			GameObject loadingBar = NewObject("LoadingBar", loadingObject, UI_LAYER);
			GameObject progress = NewObject("Progress", loadingBar, UI_LAYER);
			progress.transform.localScale = new Vector3(0f, 1f, 1f);
			SetSerialized(loadingScreen, "mLoadingBarProgress", progress);

			// Scene components that publish themselves in Awake: the audio options (with the audio
			// engine's channel holder and, under it, the music's), and the receiver of the native side's
			// messages.
			GameObject audio = NewObject("Audio", null, 0);
			audio.AddComponent<AudioSettings>();
			audio.AddComponent<Lib.Engine.Audio.AudioEngineGameObject>();
			NewObject("MusicGameObject", audio, 0).AddComponent<Lib.Engine.Audio.AudioEngineGameObject>();
			GameObject clientManager = NewObject("GameClientManager", null, 0);
			clientManager.AddComponent<GameClientManager>();

			// Objects the game finds by name: its web requests and on-screen debug text, the parent of
			// the effect pool, and the attribution SDK's object (turned on by the game itself).
			GameObject services = NewObject("Services", null, 0);
			services.AddComponent<Lib.Core.WebService>();
			services.AddComponent<Lib.Core.Utils.DebugText>();
			GameObject debugging = NewObject("Debugging", null, 0);
			GameObject kochava = NewObject("_Kochava Analytics", null, 0);
			kochava.AddComponent<Kochava>().enabled = false;

			GameObject entityRoot = NewObject("EntityGameObjectRoot", null, 0);
			GameObject disposePool = NewObject("DisposeObjectPool", null, 0);

			// The game itself, and the behaviour that starts it some frames later.
			GameObject gameObject = NewObject("Game", null, 0);
			Game.Game game = gameObject.AddComponent<Game.Game>();
			game.UIRoot = uiRoot;
			game.UILayers = layers;
			game.EntityGameObjectRoot = entityRoot;
			game.LoadingScreen = loadingScreen;
			game.HideOnDebugConsole = new GameObject[0];
			SetSerialized(game, "DisposeObjectPool", disposePool.transform);
			DelayedGameInit delayedInit = gameObject.AddComponent<DelayedGameInit>();

			// The scene is complete: Awake and OnEnable run as each root becomes active.
			foreach (GameObject root in new[] { uiRoot, mainCamera, renderActions, audio, clientManager, services, debugging, kochava, entityRoot, disposePool, gameObject })
			{
				root.SetActive(true);
			}
			return delayedInit;
		}

		/// <summary>A new object; roots start inactive so that nothing wakes before the scene is complete.</summary>
		private static GameObject NewObject(string name, GameObject parent, int layer)
		{
			GameObject go = new GameObject(name);
			go.layer = layer;
			if (parent == null)
			{
				go.SetActive(false);
			}
			else
			{
				go.transform.SetParent(parent.transform, false);
			}
			return go;
		}

		/// <summary>Sets a field as the scene loader does, which fills only the fields Unity serializes: public or [SerializeField].</summary>
		private static void SetSerialized(object target, string fieldName, object value)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type t = target.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo field = t.GetField(fieldName, flags);
				if (field == null)
				{
					continue;
				}
				if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))
				{
					throw new InvalidOperationException(t.Name + "." + fieldName + " is not a serialized field");
				}
				field.SetValue(target, value);
				return;
			}
			throw new MissingFieldException(target.GetType().Name, fieldName);
		}
	}
}
