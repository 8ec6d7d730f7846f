/*
 * Attaches a visual component to a module slot, places it at the slot offset scaled by the
 * module's visual scale, and turns its sprite to match a direction. InitComponent positions the
 * component, sets its context and, when the controller asks for an idle animation, registers it
 * with the scheduler. A combat controller pushes direction changes through an event into
 * SetDirection, which maps the angle to a sprite frame. Between those changes, OnUpdate runs
 * random idle spins through the same SetDirection. Dispose undoes the event subscription and the
 * scheduler registration.
 */
using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Event;

using Game.Params;
using Game.Entity.Base;
using Game.Controllers.Combat;
using Game.Controllers.Interfaces;

namespace Game.Entity.Base
{
    public class ModuleComponent : ControlledEntity, ISchedule
    {
        protected Module mModule;
        protected Vector2 mRelativePos;
        protected bool mRegisteredForUpdate = false;
        /// <summary>
        /// Idle spin state: seconds until the next spin, seconds left in the current spin, turn
        /// rate in degrees per second, and the last direction applied.
        /// </summary>
        protected float mSpinAnimRandWait = 0;
        protected float mSpinDuration = 0;
        protected float mSpinDelta = 0;
        protected float mSpinLastDirection = 0;
        public IComponentController CompController { get { return mController as IComponentController; } }
        public Module ModuleOwner { get { return mModule; } }

        public override void Dispose()
        {
            base.Dispose();

            // Events are cleared before the controller is dropped so the controller stops calling
            // SetDirection on a disposed component.
            if (mController != null)
            {
                ClearControllerEvents();
                mController = null;
            }

            if (mRegisteredForUpdate)
            {
                mRegisteredForUpdate = false;
                Singleton<Lib.Engine.Event.Scheduler>.Inst.Unregister(this);
            }
        }

        public virtual void InitComponent(Module module, IComponentController controller, Vector3 slotPosition)
        {
            DebugUtils.Assert(controller != null, "Module controller is null");
            mModule = module;
            InitController((global::Game.Controllers.ObjectController)controller);

            // The slot offset is scaled by the module's VisualScale as a percentage, so a slot at
            // (40, 20) with scale 50 ends at (20, 10).
            Vector2 pos = new Vector2(slotPosition.x, slotPosition.y);
            ModuleParams mparams = module.ModuleParams;
            float moduleScale = mparams.VisualScale;
            pos.x *= moduleScale / 100.0f;
            pos.y *= moduleScale / 100.0f;

            Pos = pos;

            mRelativePos = pos;

            // Only controllers asking for an idle animation get scheduler updates, and the first
            // spin starts after a random 0 to 6 seconds.
            if (controller.DoIdleAnimation && !mRegisteredForUpdate)
            {
                mRegisteredForUpdate = true;
                Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(this);
                mSpinAnimRandWait = UnityEngine.Random.value * 6.0f;
            }

            CurrentContext["module"] = ">/" + mModule.ContextStr;
            UpdateState();
        }

        protected override void OnDisplayLoad(GfxDisplay disp, string dispUrl)
        {
            // Reapplies the controller once a display exists, since SetDirection returns early
            // while there is none.
            base.OnDisplayLoad(disp, dispUrl);
            UpdateController();
        }

        protected override void UpdateController()
        {
            base.UpdateController();

            if (mController == null)
                return;

            if (mController is global::Game.Controllers.Combat.CombatComponentController)
                SetDirection((mController as CombatComponentController).Direction);
        }

        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();
            if (mController is CombatComponentController)
                (mController as CombatComponentController).OnDirectionChanged += SetDirection;
        }
        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();
            if (mController is CombatComponentController)
                (mController as CombatComponentController).OnDirectionChanged -= SetDirection;
        }

        private void SetDirection(float direction)
        {
            // C# % keeps the sign, so -30 stays -30 while 90 maps to frame progress 0.25. Hot spot
            // and area size are then copied from the display's current frame.
            direction = direction % 360.0f;
            mSpinLastDirection = direction;

            if (mCurrentDisplay == null)
                return;

            mCurrentDisplay.SetFrameProgress((direction % 360.0f) / 360.0f);
            this.HotSpot = mCurrentDisplay.HotSpot;
            Rect area = this.Area;
            area.width = this.mCurrentDisplay.Area.width;
            area.height = this.mCurrentDisplay.Area.height;
            this.Area = area;
        }

        /// <summary>
        /// Returns true once the component is disposed or unregistered, and false otherwise.
        /// </summary>
        public bool OnUpdate(float dt)
        {
            if (IsDisposed || !mRegisteredForUpdate)
                return true;

            mSpinDuration -= dt;
            mSpinAnimRandWait -= dt;

            // While a spin lasts, the direction advances by rate times dt and is wrapped into the
            // positive range. For example, 10 degrees at -120 per second over 0.1 s gives -2,
            // which becomes 358.
            if (mSpinDuration > 0.0f)
            {
                mSpinLastDirection += (mSpinDelta * dt);
                while (mSpinLastDirection <= 0.0f)
                    mSpinLastDirection += 360.0f;

                SetDirection(mSpinLastDirection);
            }

            // When the wait runs out, a new spin is picked: 0.2 to 2.2 s long, turning either way
            // at 80 to 160 degrees per second. The next one waits 3 to 9 s after this spin ends.
            if (mSpinAnimRandWait <= 0.0f)
            {
                mSpinDuration = UnityEngine.Random.value * 2.0f + 0.2f;
                mSpinDelta = ((UnityEngine.Random.value > 0.5f) ? (1.0f) : (-1.0f)) * (UnityEngine.Random.value + 1.0f) * 80.0f;

                mSpinAnimRandWait = UnityEngine.Random.value * 6.0f + 3.0f + mSpinDuration;
            }

            return false;
        }

        public void OnDone()
        {
            mRegisteredForUpdate = false;
        }

        /// <summary>
        /// Input goes to the owning module, and with no module it is reported as not handled.
        /// </summary>
        public override bool OnInputChanged(int action)
        {
            if(mModule != null)
            {
                return mModule.OnInputChanged(action);
            }

            return false;
        }
    }
}
