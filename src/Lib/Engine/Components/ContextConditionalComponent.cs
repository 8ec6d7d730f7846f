/*
 * Shared logic for components that map an ordered list of conditions to a result. Setting up the
 * bind string rewrites each condition in place, splitting its operands into literals and context
 * keys and collecting the bracketed keys for the bind system. On each update the conditions are
 * tested in order, with AndNext rows forming chains, and the first chain that holds supplies the
 * value passed to SetResult. If none hold, GetDefaultResult is used. Subclasses supply the
 * condition array, the result type and how a result is applied.
 */
namespace Lib.Engine.Components
{
	using Lib.Core.Logging;
	using Lib.Core.Utils;
	using Lib.Engine.GameData;

	using System.Text;
	using UnityEngine;

	public abstract class ContextConditionalComponent : ContextBindComponent
	{
		protected abstract ContextCondition[] AllConditions { get; }

		protected abstract object GetDefaultResult();

		protected abstract void SetResult(Context context, object value);

		private static Logger log = Log.GetLoggerForClass(typeof(ContextConditionalComponent));

		protected T[] CloneConditions<T>(ContextCondition[] others) where T : ContextCondition, new()
		{
			// Each row is copied into a new T so the clone does not share condition objects with
			// the source.
			var clones = new T[others.Length];

			for (var i = 0; i < others.Length; i++)
			{
				var clone = new T();
				clone.CopyFrom(others[i]);
				clones[i] = clone;
			}

			return clones;
		}

		protected abstract void CopyFrom(ContextCondition[] otherConditions);

		public override string GetBindString()
		{
			if (this.mBindString == null)
			{
				this.SetupBindString();
			}

			return this.mBindString;
		}

		protected override void Start()
		{
			base.Start();
			// base.Start may already have built the string through RefreshContext; the null guard
			// in setup makes this call a no-op in that case.
			this.SetupBindString();
		}

		private void SetupBindString()
		{
			// Setup must run only once because it overwrites the operand fields with trimmed keys;
			// a second pass would parse those keys instead of the original text.
			if (this.mBindString != null)
			{
				return;
			}

			var builder = StringUtil.EmptyStringBuilder;
			var allConds = this.AllConditions;
			var allCondsCount = allConds.Length;

			for (var i = 0; i < allCondsCount; i++)
			{
				var cond = allConds[i];

				cond.IsFloatCompare =
					cond.Condition != ContextConditionType.StringEquals &&
					cond.Condition != ContextConditionType.StringNotEquals &&
					cond.Condition != ContextConditionType.StringContains &&
					cond.Condition != ContextConditionType.StringDoesntContain;

				// The original operand text is saved first. The string branch overwrites these
				// fields with its literals, while float rows keep the raw text.
				cond.NonContextStr1 = cond.ContextValue1;
				cond.NonContextStr2 = cond.ContextValue2;

				if (cond.Condition == ContextConditionType.CompiledCondition)
				{
					// A compiled condition's expression text is appended unbracketed, and its
					// operands stay as written.
					builder.Append(cond.ContextValue1);
				}
				else if (cond.IsFloatCompare)
				{
					this.SetupOptionalBindFloat(builder, cond.ContextValue1, out cond.ContextValue1, out cond.NonContextFloats.x);
					this.SetupOptionalBindFloat(builder, cond.ContextValue2, out cond.ContextValue2, out cond.NonContextFloats.y);
				}
				else
				{
					this.SetupOptionalBindString(builder, cond.ContextValue1, out cond.ContextValue1, out cond.NonContextStr1);
					this.SetupOptionalBindString(builder, cond.ContextValue2, out cond.ContextValue2, out cond.NonContextStr2);
				}
			}

			this.mBindString = this.SetupAdditionalBinds(builder).ToString();
		}

		protected virtual StringBuilder SetupAdditionalBinds(StringBuilder builder)
		{
			return builder;
		}

		[ContextMenu("Log Selected Condition")]
		protected void LogSelectedCondition()
		{
			var context = this.BoundContext;

			if (context == null)
			{
				log.Error("Currently not bound to any context");
				return;
			}

			var allConds = this.AllConditions;
			var allCondsCount = allConds.Length;

			for (int i = 0; i < allCondsCount; i++)
			{
				// CheckCondition can advance i past an AndNext chain, so the logged row is the
				// last one in that chain.
				if (this.CheckCondition(context, ref i))
				{
					var cond = allConds[i];

					log.Trace("Selected condition ", i,
						"\nCondType: ", cond.Condition,
						"\nContextValue1: ", cond.ContextValue1,
						"\nContextValue2: ", cond.ContextValue2,
						"\nAndNext: ", cond.AndNext,
						"\nIsFloatCompare: ", cond.IsFloatCompare,
						"\nNonContextFloats: (", cond.NonContextFloats.x, ", ", cond.NonContextFloats.y, ")",
						"\nNonContextStr1: ", cond.NonContextStr1,
						"\nNonContextStr2: ", cond.NonContextStr2,
						"\nValue: ", cond.ValueBoxed
					);

					return;
				}
			}

			log.Trace("No conditions found using default: ", this.GetDefaultResult());
		}

		protected override void UpdateValue(Context context)
		{
			if (this.mBindString == null)
			{
				this.SetupBindString();
			}

			var allConds = this.AllConditions;
			var allCondsCount = allConds.Length;

			for (int i = 0; i < allCondsCount; i++)
			{
				if (this.CheckCondition(context, ref i))
				{
					this.SetResult(context, allConds[i].ValueBoxed);
					return;
				}
			}

			this.SetResult(context, this.GetDefaultResult());
		}

		/// <summary>
		/// Tests the row at index and follows AndNext chains, leaving index on the chain's last
		/// row. With rows A (AndNext), B and C: if A holds, B is tested and decides the result,
		/// with index left at 1. If A fails, index skips to B and false is returned, so the
		/// caller's next step tests C.
		/// </summary>
		private bool CheckCondition(Context context, ref int index)
		{
			var cond = this.AllConditions[index];
			var singleConditionMet = false;

			if (cond.Condition == ContextConditionType.CompiledCondition)
			{
				singleConditionMet = this.CheckCompiledCondition(context, cond);
			}
			else if (cond.IsFloatCompare)
			{
				singleConditionMet = this.CheckConditionFloat(context, cond);
			}
			else
			{
				singleConditionMet = this.CheckStringCondition(context, cond);
			}

			// The last row's AndNext is ignored because there is no next row.
			if (cond.AndNext && index < this.AllConditions.Length - 1)
			{
				if (!singleConditionMet)
				{
					do
					{
						++index;
					} while (this.AllConditions[index].AndNext && index < this.AllConditions.Length - 1);
				}
				else
				{
					++index;
					return this.CheckCondition(context, ref index);
				}
			}

			return singleConditionMet;
		}

		private bool CheckConditionFloat(Context context, ContextCondition cond)
		{
			var value1 = this.GetOptionalBindFloat(context, cond.ContextValue1, cond.NonContextFloats.x);
			var value2 = this.GetOptionalBindFloat(context, cond.ContextValue2, cond.NonContextFloats.y);

			return cond.CheckFloatCondition(value1, value2);
		}

		private bool CheckStringCondition(Context context, ContextCondition cond)
		{
			var value1 = this.GetOptionalBindString(context, cond.ContextValue1, cond.NonContextStr1);
			var value2 = this.GetOptionalBindString(context, cond.ContextValue2, cond.NonContextStr2);

			// An operand whose context lookup failed comes back null, and the condition then
			// counts as unmet.
			if (value1 == null || value2 == null)
			{
				return false;
			}

			return cond.CheckStringCondition(value1, value2);
		}

		private bool CheckCompiledCondition(Context context, ContextCondition cond)
		{
			return cond.CheckCompiledCondition(context);
		}

		private string mBindString;
	}
}
