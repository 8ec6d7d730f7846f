/*
 * Manages one mystery box object in the base. Init and Dispose raise and lower the shared "hud"
 * counter numInventoryItems. A server "mo" event parses the box contents into a "contents" context
 * list, marks the data as ready and raises OnMysteryBoxOpened. UpdateItemQuantities and
 * CanClaimAllItems then walk that list through IterateContentsContext. The Request methods send
 * open, claim, refund or destroy commands, and most of them dispose the controller right after
 * sending.
 */
using System;
using System.Linq;
using System.Text;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.PlayerFeed;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Utils;
using UnityEngine;

namespace Game.Controllers.Base
{
	public class MysteryBoxController : BaseObjectController
	{
		public const string CONTEXT_OPENED = "opened";
		public const string CONTEXT_CLAIMED = "claimed";
		public const string CONTEXT_REFUND = "refund";

		public event Action OnMysteryBoxOpened;

		private bool mHasBeenOpened;
		private bool mAnyItemClaimed;
		private bool mMysteryBoxReady;
		private bool mDisplayed;
		private bool mHaveBoxData;
	  /// <summary>
	  /// Stays at -1 until a "mo" event arrives, and RequestClaim ignores calls while it is -1. It
	  /// is set from the raw number of ';' entries, before any entry is skipped.
	  /// </summary>
	  private int mNumUnclaimedItems = -1;
    
    private HUDNotificationItem mHudNotification;

    public static Action OnMysteryBoxRemoved;

    /// <summary>
    /// Built once by the first UpdateItemQuantities call and then reused by every instance, since
    /// it uses only the context it is given.
    /// </summary>
    private static Action<Context> s_adjustQuantity;

		public bool HasBeenOpened
		{
			get { return mHasBeenOpened; }
		}

    public bool IsMysteryBoxReady
    {
      get { return mMysteryBoxReady; }
    }

		public bool HaveBoxData
		{
			get { return mHaveBoxData; }
		}

    public int NumItems
    {
      get { return mNumUnclaimedItems; }
    }

    public bool Displayed
    {
      get { return mDisplayed; }
      set { mDisplayed = value; }
    }

    public override void Init(BaseController controller, string context, bool isPlacement)
    {
      base.Init(controller, context, isPlacement);
      // Stays at -1 until DispatchEvent has stored at least one valid item.
      CurrentContext["numItems"] = -1;

      const string eventInventoryStatus = "hud";
       Context hudContext = Context.Root.Get(eventInventoryStatus);
       // Each live box adds one here and Dispose takes one away, so the counter tracks how many
       // boxes exist.
       hudContext["numInventoryItems"] = hudContext.GetValueOrElse("numInventoryItems", 0) + 1;
    }

    public override void Dispose()
		{
			// make sure to clean up the HUDNotification if it was created.
			if (mHudNotification != null && RootView.Inst.NotificationManager != null)
			{
				// Closes the notification before the counter is lowered and the base object is
				// disposed.
				RootView.Inst.NotificationManager.ForceCloseItem(mHudNotification);
				mHudNotification = null;
			}

      const string eventInventoryStatus = "hud";
			Context hudContext = Context.Root.Get(eventInventoryStatus);
			hudContext["numInventoryItems"] = hudContext.GetValueOrElse("numInventoryItems", 0) - 1;

			base.Dispose();

      // Static hook, raised after base disposal for every box that is removed, whatever the
      // reason.
      if (OnMysteryBoxRemoved != null)
      {
        OnMysteryBoxRemoved();
      }
    }

    /// <summary>
    /// This method exists to pass HUDNotification reference from BaseObject to controller. Using global RootView above.
    /// </summary>
    /// <param name="item"></param>
    public void SetNotification(HUDNotificationItem item)
    {
      mHudNotification = item;
    }

    public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);
			switch (name) {
				case CONTEXT_OPENED:
					// The value arrives boxed as an int, and only 1 counts as true.
					mHasBeenOpened = ((int)value == 1);
					break;
				case CONTEXT_CLAIMED:
					mAnyItemClaimed = ((int)value == 1);
					break;
				case CONTEXT_REFUND:
					// The ready flag latches, so Controller.MysteryBoxReady runs only the first
					// time a refund value is set.
					if (!mMysteryBoxReady) {
						mMysteryBoxReady = true;
						Controller.MysteryBoxReady(this);
					}
					break;
				default:
					break;
			}
		}

    static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof (MysteryBoxController));

    public static int BOX_PRIORITY = 0; 
	  
    public override bool DispatchEvent(string[] tokens)
		{
			// tokens[2] is the event code. For "mo", tokens[3] holds entries split by ';', each
			// shaped TYPE:QUANTITY with optional extra fields.
			switch (tokens[2]) {
				case "mo":
					string type = CurrentContext.GetValueOrElse("type.type", string.Empty);
          log.Info("Opening box: ", type);
					// A missing or empty payload disposes the box and reports the event handled
					// without passing it to the base class.
					if (tokens.Length < 4 || string.IsNullOrEmpty(tokens[3])) {
						log.Remote("CRITICAL.MysteryBoxController.DispatchEvent", "Base server sent empty 'mo' event");
            log.Info("BOX FAILED : ", type);
						Dispose();
						return true;
					}
					var items = tokens[3].Split(';');
					mNumUnclaimedItems = items.Length;
					// Creates the list, sized to the raw entry count, only if the box has none
					// yet.
					Context contentsContext = CurrentContext.Get("contents", () => new ContextList(items.Length, "contents"));

					// Advances only for stored items, so skipped entries leave no gaps. For
					// "A:5;B:2" with both types known, items land at indices 0 and 1 and numItems
					// becomes 2.
					int contentsCtxIdx = 0;
					foreach (var item in items) {
						// An entry with no ':' aborts the whole box, not just that entry.
						int typsIdx = item.IndexOf(':');
						if (typsIdx == -1) {
							//error condition
							log.Info("Invalid Item in Strongbox: ", item);
							log.Remote("CRITICAL.MysteryBoxController.DispatchEvent", "Invalid Item in Strongbox");
              log.Info("BOX FAILED : ", type);
              Dispose();
							return true;
						}
						string[] parts = item.Split(':');
						if (parts.Length < 2) {
							log.Info("Strongbox item was not in expected format.  Expected TYPE:QUANITY:*, Recieved: ", item);
							log.Remote("CRITICAL.MysteryBoxController.DispatchEvent", "Strongbox item was not in expected format.");
              log.Info("BOX FAILED : ", type);
              Dispose();
							return true;
						}
						string tipStr = parts[0];
						// An unknown type is logged and skipped, and the rest of the box is still
						// processed.
						if (Context.Root.Exists("objects." + tipStr) != null) {
							int quant;
							// A quantity that does not parse as an int aborts the whole box.
							if (int.TryParse(parts[1], out quant)) {
								Context itemCtx = contentsContext.Get(contentsCtxIdx.ToString());
								GameContextUtils.CreateSubItemContext(itemCtx, tipStr);
								itemCtx["quantity"] = quant;
                // originalQuantity keeps the server amount so UpdateItemQuantities can recompute
                // quantity again later.
                itemCtx["originalQuantity"] = quant;
								++contentsCtxIdx;
							}
							else {
								log.Info("Item has invalid quantity. Recieved ", parts[1]);
								log.Remote("CRITICAL.MysteryBoxController.DispatchEvent", "Item has invalid quantity.");
                log.Info("BOX FAILED : ", type);
                Dispose();
								return true;
							}
						}
						else {
							log.Info("Client missing data for strongbox item: ", tipStr);
							log.Remote("CRITICAL.MysteryBoxController.DispatchEvent", "Client missing data for strongbox item");
						}
					}
          // Every entry had an unknown type, so there is nothing to show.
          if (contentsCtxIdx == 0)
					{
						log.Remote("CRITICAL.MysteryBoxController.DispatchEvent", "strongbox has no valid items after processing");
            log.Info("BOX FAILED : ", type);
            Dispose();
						return true;
					}
					CurrentContext["numItems"] = contentsCtxIdx;
          mHaveBoxData = true;

					// Raised only after the contents and mHaveBoxData are set. The case then
					// breaks, so base.DispatchEvent still runs.
					if (OnMysteryBoxOpened != null) {
            OnMysteryBoxOpened();
          }
					break;
				case "d":
					// Deletion is handled entirely here and never reaches the base class.
					ResponseOnInstanceDeleted(tokens);
					return true;
				default:
					break;
      }
      return base.DispatchEvent(tokens);
		}

		private void ResponseOnInstanceDeleted(string[] tokens)
		{
			log.Info("Mystery box deleted by server command");
      Dispose();
		}

		public void UpdateItemQuantities()
    {
      if (s_adjustQuantity == null)
        s_adjustQuantity = c => {
          string itemType = c.GetValueOrElse("type.tag", string.Empty);
          int origCount, instCur, instMax;
          // Only Resource items that have all three values are changed. Every other item keeps its
          // quantity.
          if (itemType == "Resource" && c.TryGetValue("originalQuantity", out origCount) && c.TryGetValue("type.instance.cur", out instCur) && c.TryGetValue("type.instance.max", out instMax))
          {
            // A full store restores the original amount instead of capping it to zero.
            if (instCur >= instMax)
            {
              //if there is no room... don't adjust.
              c["quantity"] = origCount;
            }
            else
            {
              //how much more resource can we hold?
              int instRoom = instMax - instCur;
              //if our recieved quantity will exceed this., then only reward the amount of room we have left.
              int newQuantity = Mathf.Min(origCount, instRoom);
              // Example: original 50, cur 80, max 100 gives room 20, so quantity becomes 20.
              c["quantity"] = newQuantity;
            }
          }
        };
      IterateContentsContext(s_adjustQuantity);
    }

    public bool CanClaimAllItems()
    {
      var canClaim = true;
      // Resource items never block a claim. If the box has no contents, no item is checked and the
      // result is true.
      IterateContentsContext(c =>
      {
        string itemType = c.GetValueOrElse("type.tag", string.Empty);
        if (itemType != "Resource")
        {
          if (itemType == "Consumable")
          {
            var instCount = c.GetValueOrElse("type.consumableInstance.count", 0);
            var globalCap = c.GetValueOrElse("type.softCap", 0);

            // A consumable blocks the claim once its instance count reaches softCap, whatever
            // quantity the box holds.
            if (instCount >= globalCap)
              canClaim = false;
          }
          else
          {
            // Other items block when the new total would exceed max. Example: cur 3 plus quantity
            // 2 is 5, which is more than max 4, so the result is false.
            if (c.GetValueOrElse("type.cur", 0) + c.GetValueOrElse("quantity", 0) > c.GetValueOrElse("type.max", 0))
              canClaim = false;
          }
        }
      });
      return canClaim;
    }

    public void IterateContentsContext(Action<Context> func)
    {
      var contents = CurrentContext.Get("contents") as IContextList;
      if (contents == null)
      {
        log.Error("Box has no contents.");
        return;
      }
      // Entries that are not Context objects are reported remotely and skipped, so func only ever
      // receives contexts.
      contents.ForEachListValue((idx, obj) => {
        var ctx = obj as Context;
        if (ctx == null)
        {
          log.Remote("ERROR.MysteryBoxController.IterateContentsContext", "Invalid type in contents: ", obj == null?"null":obj.GetType().Name);
        }
        else
        {
          func(ctx);
        }
      });
    }

    #region Commands
    /// <summary>
    /// BE SURE to call Dispose() on the MysteryBoxController before processing the next event!!!  OTHERWISE YOUR CONTEXT WILL BE WIPED!!!
    /// </summary>
    public void RequestOpen()
		{
			// Marked as opened locally as soon as the request is sent.
			mHasBeenOpened = true;
			Comms.OpenMysteryBox(Id);
		}

		/// <summary>
    /// BE SURE to call Dispose() on the MysteryBoxController before processing the next event!!!  OTHERWISE YOUR CONTEXT WILL BE WIPED!!!
    /// </summary>
    public void RequestClaim(string item = null)
		{
			// No contents have been parsed yet, so there is nothing to claim.
			if (mNumUnclaimedItems == -1) {
				//haven't had the chance to get box contents yet
				return;
			}
			// Once set, RequestRefund does nothing.
			mAnyItemClaimed = true;
			if (!String.IsNullOrEmpty(item)) {//claim just this item
				mNumUnclaimedItems--;
				Comms.ClaimMysteryBoxItem(Id, item);
			}
			else {//claim all items
        // Claiming everything ends the box, so it is disposed right after the command is sent.
        mNumUnclaimedItems = 0;
				Comms.ClaimAllMysteryBoxItems(Id);
        Dispose();
			}
		}

		/// <summary>
		/// BE SURE to call Dispose() on the MysteryBoxController before processing the next event!!!  OTHERWISE YOUR CONTEXT WILL BE WIPED!!!
		/// </summary>
		public void RequestRefund()
		{
			// A box with any claimed item cannot be refunded, and the call then neither sends a
			// command nor disposes.
			if (!mAnyItemClaimed) {
				Comms.RefundMysteryBox(Id);
        Dispose();
			}
		}

		/// <summary>
		/// BE SURE to call Dispose() on the MysteryBoxController before processing the next event!!!  OTHERWISE YOUR CONTEXT WILL BE WIPED!!!
		/// </summary>
		public void RequestDestroy()
		{
			Comms.DestroyMysteryBox(Id);
      Dispose();
		}

		/// <summary>
		/// Open all instances of the box.
		/// </summary>
		public static int RequestOpenAll()
		{
			var baseCtrl = RootView.Inst.BaseControl;
			if (baseCtrl == null) {
				// -1 means there is no base controller. 0 means no live boxes were found.
				return -1;
			}
			int count = 0;
			StringBuilder sb = StringUtil.EmptyStringBuilder;
			var mysteryBoxs = baseCtrl.FindAllObjectsOf<MysteryBoxController>();
			foreach (var mysteryBox in mysteryBoxs) {
				if (mysteryBox.IsDisposed) {
					continue;
				}

				// Builds a list of ids joined by commas. Disposed boxes are left out of both the
				// list and the count.
				sb.Append(mysteryBox.Id).Append(',');
				count++;
			}

			if (sb.Length > 0) {
				if (RootView.Inst.BaseComms != null) {
					// Drops the trailing comma, so ids 4 and 7 are sent as "4,7".
					sb.Length -= 1;//remove last comma
					RootView.Inst.BaseComms.OpenAllMysteryBoxes(sb.ToString());
				}
			}
			// The count is returned even when BaseComms is null and nothing is sent.
			return count;
		}
    #endregion
  }
}
