/*
 * Runs the dialog for a timed ship-pack offer. Init binds it to a TimedSaleController, stores a
 * localisation key for the pack's price text in the sale context and subscribes to purchase and
 * disposal events. It also sets the dialog's context to the sale and fills a stats list with one
 * row per distinct ship in the pack. Accepting the offer asks the controller to purchase; a
 * purchase success closes the dialog, and disposal or destruction drops the subscriptions.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Logging;
using Game.UIControllers.Common;
using Game.Controllers.Base;
using Game.Controllers;

namespace Game.UIControllers.TimedSales
{
    public class ShipPackPopupController : DialogController
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ShipPackPopupController));

        [UnityEngine.SerializeField]
        private ComponentsList m_ComponentsList;

        private TimedSaleController mTimedSaleController;

        public ComponentsList ComponentsList { get { return m_ComponentsList; } }

        public void Init(TimedSaleController ctrl)
        {

            mTimedSaleController = ctrl;
            
            
            Context currentItem = TimedController.CurrentContext.Get("type");
            // A pack type must start with Pack, or PackGeneric_01 is used. Example: type
            // PackStarter_02 gives [/s.PackStarter_02_sell], while type Bundle_1 gives
            // [/s.PackGeneric_01_sell].
            string packString = currentItem.GetValueOrElse("type", "PackGeneric_01");
            
            if(!packString.StartsWith("Pack"))
            {
                packString = "PackGeneric_01";
            }

            string dollarString = StringUtil.EmptyStringBuilder.Append("[/s.").Append(packString).Append("_sell]").ToString();

            TimedController.CurrentContext["sellString"] = dollarString;
            
            // Removing before adding keeps a single subscription when Init runs again for the same
            // controller.
            TimedController.OnPurchaseSuccess -= HandleOnPurchaseSuccess;
            TimedController.OnDisposing -= HandleOnDisposing;

            TimedController.OnPurchaseSuccess += HandleOnPurchaseSuccess;
            TimedController.OnDisposing += HandleOnDisposing;

            // Binds the whole dialog to the sale's full context path.
            gameObject.SetContext(mTimedSaleController.FullContextStr);

            InitStatsList();
        }
        
        private TimedSaleController TimedController
        {
            get { return mTimedSaleController != null && mTimedSaleController is TimedSaleController ? mTimedSaleController : null; }
        }

        private Context ItemContext
        {
            get
            {
                if (TimedController == null)
                {
                    return null;
                }

                Context currentContext = TimedController.CurrentContext;
                Context type = currentContext.Get("type");
                Context leadShip = type.Get("leadShip");

                return leadShip;
            }
        }

        public void OnAcceptOffer()
        {
            // Does nothing without a controller or when the offer is already purchased.
            if (TimedController == null || TimedController.IsPurchased)
            {
                return;
            }

            TimedController.PurchaseOffer();
        }

        /// <summary>
        /// Drops only the purchase subscription before closing; the disposal handler stays attached
        /// until disposal or destruction.
        /// </summary>
        public void HandleOnPurchaseSuccess()
        {
            if (TimedController != null)
            {
                TimedController.OnPurchaseSuccess -= HandleOnPurchaseSuccess;
            }

            //Close Dialog
            this.Close();
        }
        
        /// <summary>
        /// Detaches both handlers when the sale controller is disposed.
        /// </summary>
        public void HandleOnDisposing(ObjectController obj)
        {
            if (TimedController != null)
            {
                TimedController.OnPurchaseSuccess -= HandleOnPurchaseSuccess;
                TimedController.OnDisposing -= HandleOnDisposing;
            }
        }
        
        public void OnPackPopupClicked()
        {
            if (TimedController != null && !TimedController.IsDisposed)
            {
                Singleton<GameEventManager>.Inst.SpawnTimeSalesPopupDialog(TimedController);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            if(mTimedSaleController != null)
            {
                TimedController.OnPurchaseSuccess -= HandleOnPurchaseSuccess;
                TimedController.OnDisposing -= HandleOnDisposing;
            }

            base.OnTaldevexDestroy();
        }

        private void InitStatsList()
        {
            // The list node is cleared first so rows from an earlier offer don't remain.
            string listType = "dialog.timedoffer.stats";
            Context.Root.ClearData(listType);
            Context listInfo = Context.Root.Get(listType);

            Context currentItem = TimedController.CurrentContext.Get("type");
            string equippedList = currentItem.GetValueOrElse("equippedList", string.Empty);
            // equippedList holds comma-separated object paths; a path repeated n times becomes one
            // row with quantity n. Example: a,b,a gives row0 for a with 2 and row1 for b with 1.
            string[] ships = equippedList.Split(',');

            if (ships.Length < 1)
            {
                log.Warn("equipped list is empty - created from string: ", equippedList);
                return;
            }

            //First, tally all the quantities
            Dictionary<string, int> packData = new Dictionary<string, int>();
            // Keeps first-seen order, which sets the row numbering.
            List<string> packSet = new List<string>();

            foreach (string shipPath in ships)
            {
                if (packData.ContainsKey(shipPath))
                {
                    int current = packData[shipPath];
                    packData[shipPath] = current + 1;
                }
                else
                {
                    packData[shipPath] = 1;
                    packSet.Add(shipPath);
                }
            }

            for(int i = 0; i < packSet.Count; i++)
            {
                // Each row points at objects.<path> and carries its tallied count.
                string objectPath = StringUtil.EmptyStringBuilder.Append("objects.").Append(packSet[i]).ToString();

                string rowVals = StringUtil.EmptyStringBuilder.Append("row").Append(i.ToString()).ToString();
                Context itemVals = listInfo.Get(rowVals);

                itemVals["contextPath"] = objectPath;
                itemVals["quantity"] = packData[packSet[i]];
            }

            // Runs only after every row is written, so the list is built from the complete data.
            m_ComponentsList.InitComponentsList(listType);
            packData.Clear();
            packSet.Clear();
            packSet = null;
            packData = null;
        }
    }
}
