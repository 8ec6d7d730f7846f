/*
 * Dialog whose optional tween container widget starts at alpha 0, set right after the base
 * dialog's Awake.
 */
using UnityEngine;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Common.Handheld
{
	public class HandheldPopupDialog : DialogController
	{
		[SerializeField] private UIWidget mTweenContainer;

		#region Init

		override protected void Awake()
		{
			base.Awake();

			if (mTweenContainer != null)
			{
				mTweenContainer.alpha = 0f;
			}
		}

		#endregion
	}
}
