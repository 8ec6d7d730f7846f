/*
 * Serializable tuning values for the planet view, layered on CommonViewParams. The background
 * group sets ring scale, planet roll and rotation speeds, scroll speeds and movement range. Speeds
 * left unset default to 0, so the main planet does not roll or rotate unless configured.
 */
using System;
using UnityEngine;

namespace Game
{
	public class PlanetViewParams : CommonViewParams
	{
		public BackgroundParams Background;
		public ForegroundParams Foreground;
		
		[Serializable]
		public class BackgroundParams
		{
			public float RingScaleMultiplier = 1.2f;
			public float MainPlanetRollSpeed;
			public float MainPlanetRotationSpeed;
			public float ScrollSpeedX = 1000f;
			public float ScrollSpeedY = 0.1f;
			public float BackgroundMovementRange = 500f;
			public LightParams MainLight;

			[Serializable]
			public class MoonParams
			{
				public string Name;
				public float Scale;
				public float OrbitRadius;
				public float Speed;
				public float Offset;
			}
		}
	}
}
