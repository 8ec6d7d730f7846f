/*
 * Sets the required UISlider to where cur lies between min and max, each given as a bound
 * expression or a literal with its own fallback.
 */
using UnityEngine;
using System.Text;

using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Slider")]
	[RequireComponent(typeof(UISlider))]
	public class ContextSliderComponent : ContextBindComponent
	{
		[SerializeField] private string MinValueContext = "0";
		[SerializeField] private string CurValueContext = "[cur]";
		[SerializeField] private string MaxValueContext = "1";

		private float mMinValue;
		private float mMaxValue = 1;
		private float mCurrentValue;

		private string mBindString;
		
		private UISlider mSlider;

		public override string GetBindString()
		{
			return mBindString;
		}

		protected override void Start()
		{
			// The shared builder is cleared first, then min, cur and max are appended in that
			// order and the text is copied out before anything else reuses it.
			StringBuilder sb = StringUtil.SharedStringBuilder;
			sb.Length = 0;
			SetupOptionalBindFloat(sb, MinValueContext, out MinValueContext, out mMinValue, 0f);
			SetupOptionalBindFloat(sb, CurValueContext, out CurValueContext, out mCurrentValue, 0f);
			SetupOptionalBindFloat(sb, MaxValueContext, out MaxValueContext, out mMaxValue, 1f);
			mBindString = sb.ToString();
			mSlider = GetComponent<UISlider>();
			base.Start();
		}

		protected override void UpdateValue( Context context )
		{
			float min = GetOptionalBindFloat( context, MinValueContext, mMinValue );
			float max = GetOptionalBindFloat( context, MaxValueContext, mMaxValue );
			float cur = GetOptionalBindFloat( context, CurValueContext, mCurrentValue );
			// No clamping: min 10, max 30 and cur 15 give 0.25, while a cur outside min to max
			// gives a value below 0 or above 1.
			mSlider.value = ( cur - min ) / ( max - min );
		}
	}
}
