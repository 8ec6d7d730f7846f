using System;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace UIControllers.Breadcrumb
{
	/// <summary>
	/// Badge count that hides itself at zero and shows at most 99.
	/// </summary>
	public class BreadcrumbCounterController : ContextBindComponent
	{
		[SerializeField]
		private UILabel CounterLabel;
		
		private int mCurrentCount;

		public event Action<int> OnValueChanged;

		public int CurrentCount
		{
			get
			{
				return mCurrentCount;
			}
			set
			{
				mCurrentCount = value;
				// Shown value is clamped, so 150 reads "99" and -3 reads "0", while the stored
				// count keeps the real value.
				CounterLabel.text = Mathf.Clamp(mCurrentCount, 0, 99).ToString();
				AdjustVisibility();
				if (OnValueChanged != null) OnValueChanged(mCurrentCount);
			}
		}

		public string BindString = string.Empty;

		protected override void Awake()
		{
			// only use this component if we have no binding string,
			// as the setup uses this.
			if(string.IsNullOrEmpty(BindString))
			{
				// With a bind string the count comes from UpdateValue instead, so the zero reset
				// is only for unbound badges.
				CurrentCount = 0;
			}
			base.Awake();
		}

		/// <summary>
		/// Does not update the label
		/// </summary>
		/// <param name="value">set current count to</param>
		public void SetCounter(int value)
		{
			// The label and visibility are left stale until CurrentCount is set.
			mCurrentCount = value;
		}

		/// <summary>
		/// Does not update the label
		/// </summary>
		/// <param name="amount">increase current count by</param>
		public void IncreaseCounter(int amount)
		{
			mCurrentCount += amount;
		}

		#region INTERNAL

		private void AdjustVisibility()
		{
			// Deactivating the object at zero also hides the label.
			NGUITools.SetActive(gameObject, mCurrentCount > 0);
		}

		#endregion INTERNAL

		#region BIND COMPONENT

		public void SetBindString(string value)
		{
			BindString = value;
			ForceFullRebind();
		}

		public override string GetBindString()
		{
			return BindString;
		}

		protected override void UpdateValue(Context context)
		{
			int result = 0;
			// Text that does not parse as an int leaves the count unchanged.
			if(int.TryParse(context.Process(BindString), out result))
			{
				CurrentCount = result;
			}
		}
		#endregion BIND COMPONENT

	}
}
