/*
 * Moves a comet along an elliptical orbit on every update. An "o" message sets the focus,
 * rotation, semi-major axis, eccentricity and angular speed, and an "a" message sets the current
 * angle in degrees. OnUpdate then advances the angle at a constant rate and places the comet with
 * EvaluatePosition.
 */
using UnityEngine;

namespace Game.Controllers.Meta.Planet
{
	public class PlanetCometController : MetaObjectController
	{
		private float mRotation;
		// Angle of rotation of X vector of ellipse.
		private float mSemiMajorAxis;
		// Half the longest diameter of the ellipse.
		private float mEccentricity;
		// Curvature of ellipse.
		private float mAngularVelocity;
		// Speed in Radians/sec

		private float mAngle; // Radians

		private Vector2 mFocus = Vector2.zero;
		// Focus about which comet orbits

		private float SpeedMultiplier = 1f;

		public float Angle
		{
			get { return mAngle; }
		}

		public override void Init(MetaController controller, string contextStr)
		{
			base.Init (controller, contextStr);

			RegisterForUpdate ();
		}

		public override bool Dispatch(string[] tokens)
		{
			switch (tokens [0]) 
			{
				case "o":
					// Token order is focusX, focusY, rotation in radians, semi-major axis,
					// eccentricity, then angular speed in degrees per hour.
					InitOrbit (float.Parse (tokens [2], System.Globalization.CultureInfo.InvariantCulture), float.Parse (tokens [3], System.Globalization.CultureInfo.InvariantCulture), float.Parse (tokens [4], System.Globalization.CultureInfo.InvariantCulture), float.Parse (tokens [5], System.Globalization.CultureInfo.InvariantCulture), float.Parse (tokens [6], System.Globalization.CultureInfo.InvariantCulture), float.Parse (tokens [7], System.Globalization.CultureInfo.InvariantCulture));
					return true;
				case "a":
					InitCurrentAngle (float.Parse (tokens [2], System.Globalization.CultureInfo.InvariantCulture));
					return true;
				default:
					return base.Dispatch (tokens);
			}
		}

		//-------------------------------------------------------------------------------
		// Angle Functions
		//-------------------------------------------------------------------------------
		void InitCurrentAngle (float angleDeg)
		{
			mAngle = Mathf.Deg2Rad * angleDeg;
		}

		//-------------------------------------------------------------------------------
		// Position Functions - Convenience setters / getters
		//-------------------------------------------------------------------------------
		void InitOrbit(float focusX, float focusY, float rotationRad, float semiMajorAxis, float eccentricity, float angularVelocityDegPerHour)
		{
			mFocus.Set (focusX, focusY);
			mRotation = rotationRad;
			mSemiMajorAxis = semiMajorAxis;
			mEccentricity = eccentricity;
			// Converts degrees per hour to radians per second: 3600 deg/h becomes 1 deg/s, about
			// 0.01745 rad/s.
			mAngularVelocity = Mathf.Deg2Rad * angularVelocityDegPerHour / 3600f;
		}

		public Vector2 EvaluatePosition(float angle)
		{
			float c = Mathf.Cos(angle);
			float s = Mathf.Sin(angle);

			// Polar ellipse form measured from the focus: with semi-major axis 100 and
			// eccentricity 0.5 the radius is 50 at angle 0 and 150 at angle π. The point is then
			// rotated by mRotation and offset by mFocus.
			float mag = mSemiMajorAxis * (1f - mEccentricity * mEccentricity) / (1f + mEccentricity * c);

			var orbitPos = new Vector2(mag * c, mag * s);

			var rotation = new Vector2 (Mathf.Cos (mRotation), Mathf.Sin (mRotation));
			var pos = mFocus + new Vector2(orbitPos.x * rotation.x - orbitPos.y * rotation.y, orbitPos.x * rotation.y + orbitPos.y * rotation.x);

			return pos;
		}

		//-------------------------------------------------------------------------------
		// Scheduler Method
		//-------------------------------------------------------------------------------
		public override bool OnUpdate(float dt)
		{
			// The angle grows by the same amount per second all around the orbit and is never
			// wrapped.
			mAngle += dt * mAngularVelocity * SpeedMultiplier;
			Pos = EvaluatePosition (mAngle);

			return false; 
		}
	}
}
