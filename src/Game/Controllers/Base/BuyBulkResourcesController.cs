/*
 * Answers a bulk resource purchase offer by accepting or cancelling it through Comms with this
 * object's Id, then notifies local listeners and the parent controller of the choice.
 */
using System;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core;
using Lib.Engine.ClientSettings;
using Game.Entity;
using UnityEngine;
using Game.Controllers;
using Lib.Engine;

namespace Game.Controllers.Base
{
    public class BuyBulkResourcesController : BaseObjectController
    {
        public event Action<bool> OnPurchaseBulkResources;

        public void AcceptPurchase(bool accept)
        {
            if (accept)
            {
                Comms.Accept(Id, false);
            }
            else
            {
                Comms.Cancel(Id);
            }
            // Listeners and the controller hear the choice in both cases, after the request has
            // gone out.
            if (OnPurchaseBulkResources != null)
            {
                OnPurchaseBulkResources(accept);
            }
            Controller.TriggerBulkPurchaseAcceptEvent(accept);
        }
    }
}
