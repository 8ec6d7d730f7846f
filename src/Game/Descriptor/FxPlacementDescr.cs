/*
 * Describes where and how an effect is placed for a given state: effect name, slot, offset, size,
 * direction, scale and a set of display flags. A direction can be given as an angle in degrees,
 * which the write-only Angle property turns into a unit vector. Serialize passes every field
 * through an ISerializer in a fixed sequence and stores back whatever value each call returns.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;

namespace Game.Descriptor {

	public class FxPlacementDescr : SyviTia, ISerializable
	{
		public string ActionState;
		public string State;
		public string Fx;
		public string Slot;
		public float OffsetX;
		public float OffsetY;
		public float DimensionX;
		public float DimensionY;
		public bool AngleSet;
		public bool DynamicScale;
		public float DirX;
		public float DirY;
		public bool TimeZeroOnHover;
		public bool UseAoESize;
		public bool OverrideLocalSpaceFX;
		public bool UtilisePlanetTextOffset;
		public float Scale = 1.0f;
		public bool TimeBased = true;

		/// <summary>
		/// Angle in degrees; sets the direction when it is not (nearly) zero.
		/// </summary>
		public float Angle {
			set
			{
				// Values within 0.01 of zero are ignored and leave AngleSet, DirX and DirY as they
				// were. For example, 90 gives DirX about 0 and DirY 1.
				if (Mathf.Abs(value) > 0.01f) {
					AngleSet = true;
					float radians = value * Mathf.Deg2Rad;
					DirX = Mathf.Cos(radians);
					DirY = Mathf.Sin(radians);
				}
			}
		}

		/// <summary>
		/// The field sequence differs from declaration order, with Scale and TimeBased coming
		/// before the later flags. Reordering, adding or removing a call changes the serialized
		/// layout.
		/// </summary>
		public void Serialize(ISerializer serializer)
		{
			ActionState = serializer.SerializeString(ActionState);
			State = serializer.SerializeString(State);
			Fx = serializer.SerializeString(Fx);
			Slot = serializer.SerializeString(Slot);
			OffsetX = serializer.SerializeFloat(OffsetX);
			OffsetY = serializer.SerializeFloat(OffsetY);
			DimensionX = serializer.SerializeFloat(DimensionX);
			DimensionY = serializer.SerializeFloat(DimensionY);
			AngleSet = serializer.SerializeBool(AngleSet);
			DirX = serializer.SerializeFloat(DirX);
			DirY = serializer.SerializeFloat(DirY);
			Scale = serializer.SerializeFloat(Scale);
			TimeBased = serializer.SerializeBool(TimeBased);
			DynamicScale = serializer.SerializeBool(DynamicScale);
			TimeZeroOnHover = serializer.SerializeBool(TimeZeroOnHover);
			UseAoESize = serializer.SerializeBool(UseAoESize);
			OverrideLocalSpaceFX = serializer.SerializeBool(OverrideLocalSpaceFX);
			UtilisePlanetTextOffset = serializer.SerializeBool(UtilisePlanetTextOffset);
		}
	}
}
