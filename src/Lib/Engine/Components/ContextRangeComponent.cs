/*
 * Base for components that map a bound number onto the first matching range and hand that range's
 * value to a subclass. Start builds the bind string from cur, plus min and max when NormalizeValue
 * is set. UpdateValue reads the value, optionally rescales it to 0 to 1, scans Ranges in order,
 * and falls back to GetDefaultRangeResult.
 */
using System;
using UnityEngine;
using System.Text;

using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu( "" )]
	public abstract class ContextRangeComponent<T, RangeType> : ContextBindComponent where RangeType : Range<T>
	{
		[SerializeField] private string CurValueContext = "[cur]";
		[SerializeField] private bool NormalizeValue;
		[SerializeField] private string MinValueContext = "0";
		[SerializeField] private string MaxValueContext = "1";

		private float mCurrentValue;
		private float mMinValue;
		private float mMaxValue;

		private string mBindString;
		
		public RangeType[] Ranges;

		protected abstract T GetDefaultRangeResult();

		protected abstract void SetRangeResult( Context context, T value );

		public override string GetBindString()
		{
			return mBindString;
		}

		protected override void Start()
		{
			mBindString = GenerateBindString(StringUtil.EmptyStringBuilder).ToString();
			base.Start();
		}

		/// <summary>
		/// Virtual so a subclass can append further bindings to the same builder. Min and max are
		/// set up only when normalising, so otherwise their fallbacks stay at 0.
		/// </summary>
		protected virtual StringBuilder GenerateBindString(StringBuilder builder)
		{
			SetupOptionalBindFloat(builder, CurValueContext, out CurValueContext, out mCurrentValue, 0f);

			if (NormalizeValue)
			{
				SetupOptionalBindFloat(builder, MinValueContext, out MinValueContext, out mMinValue, 0f);
				// The max fallback is 1 here, so an unbound literal max defaults to the
				// default 0 to 1 range.
				SetupOptionalBindFloat(builder, MaxValueContext, out MaxValueContext, out mMaxValue, 1f);
			}

			return builder;
		}

		protected override void UpdateValue( Context context )
		{
			float value = GetOptionalBindFloat( context, CurValueContext, mCurrentValue );

			// Need to normalize input value
			if( NormalizeValue )
			{
				float min = GetOptionalBindFloat( context, MinValueContext, mMinValue );
				float max = GetOptionalBindFloat( context, MaxValueContext, mMaxValue );

				DebugUtils.Assert( Mathf.Abs( max - min ) > Mathf.Epsilon, "Min (", min, ") should not equal max (", max, "). Game Object: ", gameObject.name );
				// Rescales into 0 to 1: value 15 with min 10 and max 30 gives 0.25. The assert
				// flags min equal to max, which would divide by zero.
				value = ( value - min ) / ( max - min );
			}

			// Find a matching range
			for( int i = 0, count = Ranges.Length; i < count; ++i )
			{
				RangeType range = Ranges[ i ];
				if( value >= range.Min && value <= range.Max )
				{
					SetRangeResult( context, range.Value );
					return;
				}
			}

			// No appropriate range was found, return default
			SetRangeResult( context, GetDefaultRangeResult() );
		}
	}
}
