/*
 * Right-hand detail panel that raises OnEquipButtonPressed with the panel's current ship.
 */
using Game.UIControllers.Common;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game.Entity;
using System;
using Game.Controllers.Base;
using Lib.Engine.Audio;

namespace Game.UIControllers.HullTokenEquipDialog.Common
{
    public class HullTokenEquipRightPanel : PaperDollRightHandPanelComponent
    {
        public event Action<BaseShipController> OnEquipButtonPressed;

        #region Public API

        public void OnEquipPressed()
        {
            // Fires only when a listener exists and a ship controller is set.
            if (OnEquipButtonPressed != null && mBaseShipController != null)
            {
                OnEquipButtonPressed(mBaseShipController);
            }
        }

        #endregion
    }
}
