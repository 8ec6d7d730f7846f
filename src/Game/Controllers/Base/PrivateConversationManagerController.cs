/*
 * Runs the private-messaging suspension countdown. The base property "suspendTime" is parsed to
 * seconds: a positive value starts or restarts a scheduled SecondsProgressProcess bound to the
 * shared root context node and asks the messaging controller to suspend, while zero or less
 * cancels it. Init, Dispose, cancelling and the countdown's end all reset that node to default
 * data.
 */
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	/// <summary>
	/// The base's private messaging manager. When the server suspends the player from private
	/// messaging it sets "suspendTime" (seconds left); the countdown is published under
	/// CONTEXT_SUSPEND_TIME (its ".rem" is the time left) and an open conversation is closed.
	/// </summary>
	public class PrivateConversationManagerController : BaseObjectController
	{
		public const string CONTEXT_SUSPEND_TIME = "hud.privateMessaging.suspendTimer";
		public const string PROPERTY_SUSPEND_TIME = "suspendTime";

		private ProgressProcess mSuspendProcess;

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			ProgressProcess.WriteDefaultData(Context.Root.Get(CONTEXT_SUSPEND_TIME));
		}

		public override void Dispose()
		{
			this.SafeUnRegisterProcess(ref mSuspendProcess);
			ProgressProcess.WriteDefaultData(Context.Root.Get(CONTEXT_SUSPEND_TIME));
			base.Dispose();
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);
			if (name == PROPERTY_SUSPEND_TIME)
			{
				float seconds;
				// If parsing fails, seconds stays 0, so for example "abc" lifts the suspension
				// rather than starting one.
				float.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds);
				SetSuspension(seconds);
			}
		}

		private void SetSuspension(float seconds)
		{
			if (seconds <= 0f)
			{
				this.SafeUnRegisterProcess(ref mSuspendProcess);
				ProgressProcess.WriteDefaultData(Context.Root.Get(CONTEXT_SUSPEND_TIME));
				return;
			}
			if (mSuspendProcess != null)
			{
				// A new value reuses the running process, so no second process is registered.
				mSuspendProcess.Reset(seconds, 0f, true);
			}
			else
			{
				mSuspendProcess = new SecondsProgressProcess();
				mSuspendProcess.Init(Call.Make(OnSuspensionOver), seconds, 0f, Context.Root.Get(CONTEXT_SUSPEND_TIME));
				Singleton<Scheduler>.Inst.Register(mSuspendProcess);
			}
			PrivateMessagingController messaging = Singleton<RootView>.Inst.PrivateMessaging;
			if (messaging != null)
			{
				messaging.SuspendPrivateMessaging();
			}
		}

		private void OnSuspensionOver()
		{
			// Clearing the field makes the next positive suspendTime build and register a fresh
			// process instead of resetting this one.
			mSuspendProcess = null;
			ProgressProcess.WriteDefaultData(Context.Root.Get(CONTEXT_SUSPEND_TIME));
		}
	}
}
