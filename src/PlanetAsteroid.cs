/*
 * A map object for an asteroid that supplies its selection effect. It exposes its controller as a
 * PlanetAsteroidController, which is null when the controller is any other type.
 */
using UnityEngine;
using Game.Controllers.Meta.Planet;
using Lib.Core.Utils;
using Game.Entity;
using Game.Utils;
using Game.Entity.Meta;
using Lib.Core.Math;
using Lib.Engine.Graphics;

public class PlanetAsteroid : MetaObject {

	private static string ASTEROID_SELECTION_EFFECT = "fxsystem/hud/meta_asteroid_01";
	protected override string SelectedEffectUrl { get {return ASTEROID_SELECTION_EFFECT;}}

	protected PlanetAsteroidController AsteroidController 
	{
		get
		{
			return mController as PlanetAsteroidController;
		}
	}
}
