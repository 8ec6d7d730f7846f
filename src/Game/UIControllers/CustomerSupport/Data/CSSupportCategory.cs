/*
 * Serializable support category holding a display name and a support code.
 */
using System;
using UnityEngine;

namespace Game.UIControllers.CustomerSupport.Data
{
	[Serializable]
	public struct CSSupportCategory
	{
		[SerializeField]
		public string DisplayName;
		
		[SerializeField]
		public string SupportCode;
	}
}
