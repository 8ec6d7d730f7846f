/*
 * Describes one card of the hull selector's category section. A category card carries only its
 * context string, while a timed-sale card also carries its object controller and prefab. All three
 * values are set once, by the constructor.
 */
using Game.Controllers.Base;
using Lib.Core;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.ShipFactoryHullSelectorDialog.Components.Handheld
{
	public class HullSelectorItem : SyviTia
	{
		private BaseObjectController mCtrl;

		private GameObject mCustomPrefab;

		private string mContextStr = string.Empty;

		public string ContextStr
		{
			get
			{
				return mContextStr;
			}
		}

		public BaseObjectController ObjectController
		{
			get
			{
				return mCtrl;
			}
		}

		public GameObject CustomPrefab
		{
			get
			{
				return mCustomPrefab;
			}
		}

		public HullSelectorItem(string contextStr, BaseObjectController objCtrl = null, GameObject customPrefab = null)
		{
			mContextStr = contextStr;
			mCtrl = objCtrl;
			mCustomPrefab = customPrefab;
		}
	}
}
