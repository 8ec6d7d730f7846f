/*
 * Closes the assigned dialog on any press or release of this object, when the dialog permits
 * background closing.
 */
using Lib.Core.Components;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Common
{
	public class TapOnBGClose : TaldevexBehaviour
	{
        public DialogController mDialog;
		public void OnPress(bool isPressed)
		{
			if(mDialog.CanCloseOnBackgroundClick)
				mDialog.Close();
		}
	}
}
