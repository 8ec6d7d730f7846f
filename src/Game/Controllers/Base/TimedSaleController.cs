/*
 * Runs a timed sale offer. The "remaining" property, together with the "duration" context value,
 * drives a ProgressProcess on the "timer" sub-context, and expiry disposes the controller, which
 * deletes the sale notification. PurchaseOffer records the lead ship type, marks the offer
 * purchased and sends an accept. The server's reply events then confirm or revert mIsPurchased and
 * raise the callbacks or failure notifications.
 */
using System;
using Game.UIControllers;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Core.Logging;

namespace Game.Controllers.Base
{
	public class TimedSaleController : BaseObjectController
	{
		public const string CONTEXT_TIMER = "timer";
		/// <summary>
		/// Public delegate fields rather than events, so any holder can replace them outright.
		/// </summary>
		public Action OnPurchaseSuccess;
		public Action OnPurchaseCancel;
		private string mItemContext = string.Empty;
		private static readonly Logger log = Log.GetLoggerForClass(typeof(TimedSaleController));
		
		private ProgressProcess mTimer = null;
		private bool mIsPurchased;

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			ProgressProcess.WriteDefaultData(CurrentContext.Get(CONTEXT_TIMER));
			CurrentContext["rootPath"] = string.Empty;
		}
		
		public override void Dispose()
		{
			// The notification is deleted before base disposal; the timer is unregistered
			// afterwards.
			GameEventManager.Inst.DeleteTimedSaleNotification();
			base.Dispose();
			this.SafeUnRegisterProcess(ref mTimer);
		}

		public override bool DispatchEvent(string[] tokens)
		{
			// Unlike TimedEncounter there is no null check; tokens must hold at least three
			// entries, and "pfm" needs four.
			string eventName = tokens[2];
			
			switch(eventName)
			{
			case "d":
				Dispose();
				return true;

			case "pfm":
				ResponseOnPurchaseFailedAtMax(tokens[3]);
				return true;

			case "pf":
				ResponseOnPurchaseFailedUnknown();
				return true;
				
			case "psc":
				ResponseOnPurchaseCancel();
				return true;

			case "pss":
				ResponseOnPurchaseSuccess();
				return true;
			}
			return base.DispatchEvent(tokens);
		}
		
		private void ResponseOnPurchaseCancel()
		{
			mIsPurchased = false;
			if(OnPurchaseCancel != null) OnPurchaseCancel();
			// After a cancel, GameEventManager is asked to re-check timed sales.
			GameEventManager.Inst.CheckTimedSales();
		}

		private void ResponseOnPurchaseSuccess()
		{
			mIsPurchased = true;
			// The success notification spawns only when a success handler is attached.
			if(OnPurchaseSuccess != null)
			{
				OnPurchaseSuccess();
				GameEventManager.Inst.SpawnPurchaseSuccessfulNotif(mItemContext);
			}
		}

		private void ResponseOnPurchaseFailedAtMax(string itemAtMax)
		{
			// Builds a path such as "objects.frigate". If no context exists there, the failure is
			// reported as unknown instead.
			string path = StringUtil.EmptyStringBuilder.Append("objects.").Append(itemAtMax).ToString();
			mIsPurchased = false;
			Lib.Engine.GameData.Context target = Lib.Engine.GameData.Context.Root.Exists(path) as Lib.Engine.GameData.Context;

			if (target != null)
			{
				log.Info("Failed to purchase as Component/Ship at maximum instances: ", itemAtMax);
				GameEventManager.Inst.OnPackPurchaseFailedMaxReached(target);
			}
			else
			{
				ResponseOnPurchaseFailedUnknown();
			}
		}

		private void ResponseOnPurchaseFailedUnknown()
		{
			log.Info("Failed to purchase");
			mIsPurchased = false;
			GameEventManager.Inst.OnPackPurchaseFailedUnknown();
		}
		
		public override void OnBasePropertySet (string name, object value)
		{
			base.OnBasePropertySet (name, value);

			if (name == "remaining")
			{
				int remaining = (int)value;
				// A missing duration defaults to remaining, which makes process 0. For example,
				// duration 3600 with remaining 900 gives process 2700 and a fraction of 0.75; a
				// duration of 0 uses 1f and avoids dividing by zero.
				int duration = CurrentContext.GetValueOrElse ("duration", remaining);
				int process = duration - remaining;

				if (mTimer != null)
				{
					mTimer.Reset(duration,  duration > 0 ? (float) process / duration : 1f, true);
				}
				else if (remaining > 0)
				{
					Lib.Engine.GameData.Context ctx = CurrentContext.Get(CONTEXT_TIMER);
					
					this.SafeUnRegisterProcess(ref mTimer);
					mTimer = new ProgressProcess();
					mTimer.Init(Call.Make(OnTimeUp), duration, duration > 0 ? (float) process / duration : 1f, ctx);
					Scheduler.Inst.Register(mTimer);
					
					// TimedSaleStarted fires only when the timer is first created, not on later
					// resets.
					GameEventManager.Inst.TimedSaleStarted(this);
				}
				else
				{
					// A remaining of 0 or less with no timer expires the sale immediately.
					OnTimeUp();
				}
			}
		}
		
		private void OnTimeUp()
		{
			log.Info("Finished timed sale");
			Dispose();
		}

		public void PurchaseOffer()
		{
			if (IsDisposed || Controller == null || Controller.IsDisposed || Controller.BaseComms == null) 
			{
				return;
			}

            Lib.Engine.GameData.Context type = CurrentContext.Get("type");
            Lib.Engine.GameData.Context leadShip = type.Get("leadShip");
            // The lead ship type is kept for the success notification spawned in
            // ResponseOnPurchaseSuccess.
            mItemContext = leadShip.GetValueOrElse("type", string.Empty);
		    // Marked purchased before any reply arrives; the cancel and failure handlers set it
		    // back to false.
		    mIsPurchased = true;

            GameEventManager.Inst.DeleteTimedSaleNotification();

			Controller.BaseComms.Accept(Id);

		}
		
		public bool IsPurchased
		{
			get
			{
				return mIsPurchased;
			}
		}

	
	}
}
