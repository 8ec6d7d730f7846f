/*
 * Tracks an NPC attack event through the context flag attackStarted. The flag is set by a positive
 * server rageTimer value or by a local StartAttack call. A scheduled timer clears it when it
 * fires, and Dispose cancels any pending timer.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;

namespace Game.Controllers.Base
{
	public class NPCAttackPlayerBaseEventController : DestroyCargoEventController
	{
		private const string CONTEXT_ATTACK_STARTED = "attackStarted";
		private const string CONTEXT_RAGE = "rage";
		private const string CONTEXT_REQUIRED_RAGE = "reqRage";
		private const string CONTEXT_RAGE_TIMER = "rageTimer";

		private const float TRIGGER_TIMEOUT = 5f;

		/// <summary>
		/// Holds at most one pending call. Every path that starts a timer cancels the previous one
		/// first.
		/// </summary>
		private ScheduledCall mAttackTimer;

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			CurrentContext[CONTEXT_ATTACK_STARTED] = 0;
			CurrentContext[CONTEXT_RAGE] = 0;
			CurrentContext[CONTEXT_REQUIRED_RAGE] = 0;
		}

		public override void Dispose()
		{
			base.Dispose();
			Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mAttackTimer);
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);
			if (name == CONTEXT_RAGE_TIMER)
			{
				var time = (int) value;
				// Any new rageTimer value replaces the current countdown, and a value of 0 or
				// below clears the flag at once.
				Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mAttackTimer);

				if (time <= 0)
				{
					CurrentContext[CONTEXT_ATTACK_STARTED] = 0;
				}
				else
				{
					CurrentContext[CONTEXT_ATTACK_STARTED] = 1;
					StartAttackTimerTimeout(time);
				}
			}
		}

		private void StartAttackTimerTimeout(float time)
		{
			Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mAttackTimer);
			// The server time is passed to the scheduler without conversion, as is
			// TRIGGER_TIMEOUT.
			mAttackTimer = new ScheduledCall(Call.Make(OnAttackTimerEnded), time);
			Singleton<Scheduler>.Inst.Register(mAttackTimer);
		}

		private void OnAttackTimerEnded()
		{
			mAttackTimer = null;
			CurrentContext[CONTEXT_ATTACK_STARTED] = 0;
		}

		public void StartAttack()
		{
			// Ignored unless the event is running and not yet completed, and no attack is already
			// flagged.
			if (IsDisposed || CurrentContext == null || !EventStarted || EventCompleted 
				|| CurrentContext.GetValueOrElse(CONTEXT_ATTACK_STARTED, 0) == 1)
			{
				return;
			}

			// The flag is set before the command is sent, so repeated calls are dropped until the
			// timeout or the server clears it.
			CurrentContext[CONTEXT_ATTACK_STARTED] = 1;
			StartAttackTimerTimeout(TRIGGER_TIMEOUT);
			Comms.TriggerAttack(Id);
		}
	}
}
