/*
 * Exposes the trimmed text of an inspector-assigned input field and clears the code feedback
 * display when the component wakes.
 */
using UnityEngine;
using System;

using Lib.Core.Components;
using Lib.Engine.Components;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.AllianceDialog.Components;

namespace Game.UIControllers.NUX
{
	/// <summary>
	/// Unity adds a ContextPathComponent to the object whenever this component is added.
	/// </summary>
	[RequireComponent(typeof(ContextPathComponent))]
	class CodeValidation : TaldevexBehaviour
	{
		public CodeValidation()
		{
		}

		public string currentCode()
		{
			return mCode.value.Trim();
		}

		public bool isCurrentCodeEmpty()
		{
			// Input made only of whitespace counts as empty, because the value is trimmed before
			// the comparison.
			return mCode.value.Trim() == string.Empty;
		}

		private void Awake()
		{
			// The feedback display starts blank before any code is entered.
			mCodeFeedback.SetNone();
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
		}

		private void UpdateAcceptEnabled()
		{
		}

		private void OnCodeChanged()
		{
		}

		private void OnCodeChecked(bool ok, string code)
		{
		}

		[SerializeField]
		private UIInput mCode;
		[SerializeField]
		private MultiStateButton mAccept;
		[SerializeField]
		private AllianceInputValidator mInputValidator;
		[SerializeField]
		private float mCheckDelay;
		float mCodeCheckTimer;
		[SerializeField]
		private Collider[] mInputColliders;
		[SerializeField]
		private SocialCodeFeedback mCodeFeedback;
		private bool mCodeOk = true;
	}
}
