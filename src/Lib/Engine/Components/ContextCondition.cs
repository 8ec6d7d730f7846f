/*
 * Serializable condition rows used by the conditional components. Each row holds two operands, a
 * comparison type, an AndNext chaining flag and a result value held in one of the typed
 * subclasses. The non-serialized fields are filled by the owning component when it builds its bind
 * string, and they hold literal operands parsed from the text. Float and string checks compare
 * values the component has already resolved, while a compiled condition looks up a delegate by the
 * first operand's text and runs it against the context.
 */
using UnityEngine;

namespace Lib.Engine.Components
{
	using Core;
	using Core.Logging;
	using Core.Utils;
	using Engine.GameData;

	using System;


    public abstract class ContextCondition : SyviTia
    {
		/// <summary>
		/// Operand text; after bind setup it holds the trimmed context key, or null when the
		/// operand is a literal.
		/// </summary>
		public string ContextValue1;
		public ContextConditionType Condition;
		public string ContextValue2;
		/// <summary>
		/// When set, this row and the next must both hold, and the value of the last row in the
		/// chain is the one used.
		/// </summary>
		public bool AndNext;

		[NonSerialized]
		public bool IsFloatCompare = true;

		[NonSerialized]
		public Vector2 NonContextFloats; // If compare -> NonContextFloats.x <Condition> NonContextFloats.y

		/// <summary>
		/// Literal string operands, also filled during bind setup.
		/// </summary>
		[NonSerialized]
		public string NonContextStr1;
		[NonSerialized]
		public string NonContextStr2;

		/// <summary>
		/// Boxed result value handed to SetResult when this row is selected.
		/// </summary>
		public abstract object ValueBoxed { get; }

		/// <summary>
		/// Copies the runtime fields too, so a clone of an already set-up condition keeps its
		/// parsed literals.
		/// </summary>
		public virtual void CopyFrom(ContextCondition other)
		{
			this.ContextValue1 = other.ContextValue1;
			this.Condition = other.Condition;
			this.ContextValue2 = other.ContextValue2;
			this.AndNext = other.AndNext;

			this.IsFloatCompare = other.IsFloatCompare;

			this.NonContextFloats = other.NonContextFloats;
			this.NonContextStr1 = other.NonContextStr1;
			this.NonContextStr2 = other.NonContextStr2;
		}

		public bool CheckFloatCondition(float value1, float value2)
		{
			switch (this.Condition)
			{
				case ContextConditionType.Equals:
					// Mathf.Epsilon is the smallest positive float, so Equals and NotEquals behave
					// as exact comparisons for ordinary values.
					return Mathf.Abs(value1 - value2) <= Mathf.Epsilon;
				case ContextConditionType.GreaterThan:
					return value1 > value2;
				case ContextConditionType.GreaterThanOrEquals:
					return value1 >= value2;
				case ContextConditionType.LessThan:
					return value1 < value2;
				case ContextConditionType.LessThanOrEquals:
					return value1 <= value2;
				case ContextConditionType.NotEquals:
					return Mathf.Abs(value1 - value2) > Mathf.Epsilon;
				default:
					// An unhandled condition type is reported through DebugUtils.Break and
					// evaluates to false.
					DebugUtils.Break("Unknown condition: ", this.Condition);
					return false;
			}
		}

		public bool CheckStringCondition(string value1, string value2)
		{
			switch (this.Condition)
			{
				case ContextConditionType.StringEquals:
					return value1 == value2;
				case ContextConditionType.StringNotEquals:
					return value1 != value2;
				case ContextConditionType.StringContains:
					// Contains holds only when both operands are non-null, and DoesntContain is
					// true whenever either one is null.
					return value1 != null && value2 != null && value1.Contains(value2);
				case ContextConditionType.StringDoesntContain:
					return !(value1 != null && value2 != null && value1.Contains(value2));
				default:
					DebugUtils.Break("Unknown condition: ", this.Condition);
					return false;
			}
		}

		public bool CheckCompiledCondition(Context context)
		{
			// The first operand is used as the expression key rather than as a context path.
			var condFunction = ExpressionManager.Inst.Lookup(this.ContextValue1);
			return condFunction(context);
		}
    }

	[Serializable]
	public sealed class ContextConditionBool : ContextCondition
	{
		public bool Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		/// <summary>
		/// Each subclass copies Value only from a row of the same type; a row of another type
		/// leaves Value unchanged.
		/// </summary>
		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionBool)
			{
				this.Value = ((ContextConditionBool)other).Value;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionTargets : ContextCondition
	{
		public UnityEngine.Object[] Targets;

		public override object ValueBoxed
		{
			get
			{
				return this.Targets;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionTargets)
			{
				// Array-valued results are assigned by reference, so clones share the same array.
				this.Targets = ((ContextConditionTargets)other).Targets;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionFloat : ContextCondition
	{
		public float Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionFloat)
			{
				this.Value = ((ContextConditionFloat)other).Value;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionInt : ContextCondition
	{
		public int Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionInt)
			{
				this.Value = ((ContextConditionInt)other).Value;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionString : ContextCondition
	{
		public string Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionString)
			{
				this.Value = ((ContextConditionString)other).Value;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionSpriteAndStringArray : ContextCondition
	{
		public SpriteAndString[] Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionSpriteAndStringArray)
			{
				this.Value = ((ContextConditionSpriteAndStringArray)other).Value;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionColor : ContextCondition
	{
		public Color Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionColor)
			{
				this.Value = ((ContextConditionColor)other).Value;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionTween : ContextCondition
	{
		public UITweener[] Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionTween)
			{
				this.Value = ((ContextConditionTween)other).Value;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionVector2 : ContextCondition
	{
		public Vector2 Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionVector2)
			{
				this.Value = ((ContextConditionVector2)other).Value;
			}
		}
	}

	[Serializable]
	public sealed class ContextConditionVector3 : ContextCondition
	{
		public Vector3 Value;

		public override object ValueBoxed
		{
			get
			{
				return this.Value;
			}
		}

		public override void CopyFrom(ContextCondition other)
		{
			base.CopyFrom(other);

			if (other is ContextConditionVector3)
			{
				this.Value = ((ContextConditionVector3)other).Value;
			}
		}
	}
}
