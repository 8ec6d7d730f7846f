using System;
using Game.Entity;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Controllers.Meta.Sector
{
	/// <summary>
	/// A planet circling its star. The constant attributes give [2] the planet's map id, [3] and
	/// [4] the orbit centre, [5] the orbit radius and [6] the angular speed in degrees per hour;
	/// the variable attributes give [2] the current orbit angle in degrees. The angle then
	/// advances every frame and the position follows it.
	/// </summary>
	public class SectorPlanetController : MetaObjectController
	{
		private int mPlanetId = -1;
		private Vector2 mOrbitPoint = Vector2.zero;
		private float mOrbitRadius;
		private float mOrbitAngle;
		private float mDegreesPerSecond;
		private bool mOrbitSet;

		public event Action OnOrbitSet;
		public event Action<float> OnPlanetOrbitAngleUpdated;

		public int PlanetId
		{
			get { return mPlanetId; }
		}

		/// <summary>
		/// True for the local player's home planet.
		/// </summary>
		public bool IsPlayerPlanet
		{
			get { return mPlanetId >= 0 && mPlanetId == Singleton<RootView>.Inst.HomePlanet; }
		}

		public Vector2 OrbitPoint
		{
			get { return mOrbitPoint; }
		}

		public float OrbitRadius
		{
			get { return mOrbitRadius; }
		}

		/// <summary>
		/// Degrees.
		/// </summary>
		public float OrbitAngle
		{
			get { return mOrbitAngle; }
		}

		public bool OrbitSet
		{
			get { return mOrbitSet; }
		}

		public override void Init(MetaController controller, string contextStr)
		{
			base.Init(controller, contextStr);
			RegisterForUpdate();
		}

		public override void Dispose()
		{
			OnOrbitSet = null;
			OnPlanetOrbitAngleUpdated = null;
			base.Dispose();
		}

		protected override void ResponseOnConstAttr(string[] tokens)
		{
			if (tokens.Length < 3)
			{
				return;
			}
			mPlanetId = int.Parse(tokens[2]);
			CurrentContext["planetId"] = mPlanetId;
			CurrentContext["isPlayerPlanet"] = IsPlayerPlanet ? 1 : 0;
			if (tokens.Length >= 7)
			{
				mOrbitPoint = new Vector2(float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[4], System.Globalization.CultureInfo.InvariantCulture));
				mOrbitRadius = float.Parse(tokens[5], System.Globalization.CultureInfo.InvariantCulture);
				mDegreesPerSecond = float.Parse(tokens[6], System.Globalization.CultureInfo.InvariantCulture) / 3600f;
				mOrbitSet = true;
				UpdateOrbitPosition();
				if (OnOrbitSet != null)
				{
					OnOrbitSet();
				}
			}
		}

		protected override void ResponseOnVarAttr(string[] tokens)
		{
			if (tokens.Length > 2)
			{
				SetOrbitAngle(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture));
			}
		}

		public override bool OnUpdate(float dt)
		{
			if (mOrbitSet && mDegreesPerSecond != 0f)
			{
				SetOrbitAngle(mOrbitAngle + mDegreesPerSecond * dt);
			}
			return false;
		}

		private void SetOrbitAngle(float degrees)
		{
			mOrbitAngle = Mathf.Repeat(degrees, 360f);
			UpdateOrbitPosition();
			if (OnPlanetOrbitAngleUpdated != null)
			{
				OnPlanetOrbitAngleUpdated(mOrbitAngle);
			}
		}

		private void UpdateOrbitPosition()
		{
			if (!mOrbitSet)
			{
				return;
			}
			float radians = mOrbitAngle * Mathf.Deg2Rad;
			Pos = mOrbitPoint + new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * mOrbitRadius;
		}
	}
}
