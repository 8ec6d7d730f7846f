using UnityEngine;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Data;
using Game.Data.GameState;
using Game.Entity;
using Game.Params;
using Lib;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine;
using Lib.Core.Logging;
using Lib.Engine.Components;
using com.belvora.net.proto;
using Lib.Engine.GameData;
using Lib.Engine.Event;
using Lib.Engine.Entity;
using Lib.Engine.Audio;
using Game.Descriptor;
using Game.Entity.Combat.CombatUI;
using Game.Utils;
using game.combat.comms;

namespace Game.Entity.Combat
{
	/// <summary>
	/// Interface containing the neccessary information about the 'gameplay' relevant aspects of CombatEntity.
	/// These are exposed seperate from the visual stuff (which may or may not be used in any fashion by predictor
	/// applications)
	/// </summary>
	public interface ICombatEntity
	{
		/// <summary>
		/// Position as understood by the server.
		/// </summary>
		Vector2 GetServerPos();

		/// <summary>
		/// Radius as understood by the server.
		/// </summary>
		float GetServerRadius();

		/// <summary>
		/// Rotation as understood by the server.
		/// </summary>
		float GetServerRotation();

		/// <summary>
		/// Gets the controller.
		/// </summary>
		/// <value>The controller.</value>
		Controllers.ObjectController Controller { get; }
	
		/// <summary>
		/// Returns a weapon's loction on the local client
		/// Weapon slot is read from the server
		/// </summary>
		/// <returns>weapon component slot local location</returns>
		/// <param name="slot">weapon slot index</param>
		Vector3 GetWeaponSlotPosition(string slot, bool localSpace = true);

		/// <summary>
		/// Determines if this instance has escaped.
		/// </summary>
		/// <value><c>true</c> if this instance has escaped; otherwise, <c>false</c>.</value>
		bool HasEscaped { get; }

		/// <summary>
		/// Determines if this instance is dead.
		/// </summary>
		/// <value><c>true</c> if this instance is dead; otherwise, <c>false</c>.</value>
		bool IsDead { get; }

		/// <summary>
		/// Returns true if the given local edge (from the target object's perspective) intersects
		/// our bounding box.
		/// </summary>
		/// <returns><c>true</c>, if this entity intersects the edge, <c>false</c> otherwise.</returns>
		bool IntersectEdge(float edge0x, float edge0y, float edge1x, float edge1y, out Vector2 intersect);

		/// <summary>
		/// Takes the edge in the same order as IntersectEdge: first endpoint x, y, then second
		/// endpoint x, y. It returns a float rather than a hit test and gives no intersection
		/// point. Gameplay checks built on this interface use the server position, radius and
		/// rotation getters above, not the visual transform, so client and server agree on what is
		/// hit.
		/// </summary>
		float ClosestToEdge(float edge0x, float edge0y, float edge1x, float edge1y);

		/// <summary>
		/// Returns true if the given point (in world space) is inside this ship's weapon fire arc..
		/// </summary>
		/// <returns></returns>
		bool CheckInFireArc(FireArc arc, out Vector2 fireDirOut);

		/// <summary>
		/// Calculates a beam target line with width given weapon range and target range
		/// All inputs and output are in world space
		/// </summary>
		/// <param name="x">scan position X axis</param>
		/// <param name="y">scan position Y axis</param>
		/// <param name="len">beam length</param>
		/// <param name="fireDir">representation of mantlet rotation</param>
		/// <param name="fireArc">weapon's min, max and angle</param>
		/// <param name="targetLine">beam target line</param>
		void GetBeamTargetLine(float x, float y, float len, Vector2 fireDir, FireArc fireArc, out Vector4 targetLine);
	}
}
