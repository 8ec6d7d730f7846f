/*
 * Sets a UISprite's fillAmount from where the current value lies between a minimum and a maximum.
 * Each of the three inputs is a context string passed through SetupOptionalBindFloat, which
 * returns the field and a fallback float through out parameters and appends to the shared builder
 * that becomes the bind string. UpdateValue reads each input back with GetOptionalBindFloat.
 * SetValues repeats the same setup at runtime and forces a rebind.
 */
using System.Text;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Filled Sprite Progress Bar")]
	[RequireComponent(typeof(UISprite))]
	public class ContextFilledSpriteProgressComponent : ContextBindComponent
	{
		[SerializeField]
		private string MinValueContext = "0";
		[SerializeField]
		private string CurValueContext = "[cur]";
		[SerializeField]
		private string MaxValueContext = "1";

		private float mMinValue;
		private float mCurrentValue;
		private float mMaxValue = 1f;

		private string mBindString;
		private UISprite mSprite;

		public override string GetBindString()
		{
			return mBindString;
		}

		protected override void Awake()
		{
			mSprite = GetComponent<UISprite>();

			// The builder is shared, so clearing its Length first keeps text from earlier use out
			// of the bind string.
			StringBuilder sb = StringUtil.SharedStringBuilder;
			sb.Length = 0;
			SetupOptionalBindFloat(sb, MinValueContext, out MinValueContext, out mMinValue, 0f);
			SetupOptionalBindFloat(sb, CurValueContext, out CurValueContext, out mCurrentValue, 0f);
			SetupOptionalBindFloat(sb, MaxValueContext, out MaxValueContext, out mMaxValue, 1f);
			mBindString = sb.ToString();

			base.Awake();
		}

		/// <summary>
		/// ForceFullRebind is called so the newly built bind string replaces the old bindings.
		/// </summary>
		public void SetValues(string min, string cur, string max)
		{
			StringBuilder sb = StringUtil.SharedStringBuilder;
			sb.Length = 0;
			SetupOptionalBindFloat(sb, min, out MinValueContext, out mMinValue, 0f);
			SetupOptionalBindFloat(sb, cur, out CurValueContext, out mCurrentValue, 0f);
			SetupOptionalBindFloat(sb, max, out MaxValueContext, out mMaxValue, 1f);
			mBindString = sb.ToString();
			ForceFullRebind();
		}

		protected override void UpdateValue(Context context)
		{
			float min = GetOptionalBindFloat(context, MinValueContext, mMinValue);
			float max = GetOptionalBindFloat(context, MaxValueContext, mMaxValue);
			float cur = GetOptionalBindFloat(context, CurValueContext, mCurrentValue);

			// Example: min 0, max 200 and cur 50 give 0.25. The ratio is not clamped here. A range
			// within Mathf.Epsilon of zero shows a full bar instead of dividing by zero.
			float range = max - min;
			if (Mathf.Abs(range) > Mathf.Epsilon)
			{
				mSprite.fillAmount = (cur - min) / range;
			}
			else
			{
				mSprite.fillAmount = 1f;
			}
		}
	}
}
