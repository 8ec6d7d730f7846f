/*
 * Gold-mine version of the producing state: it keeps one scheduled GoldProductionProcess, sized by
 * the module's "cargo_capacity" context value, and treats the absence of a process as the store
 * being full. Refresh resets, creates or immediately finishes a process depending on progress, and
 * the process clears the reference through OnProductionFull when it fills.
 */
using Game.Event;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Controllers.Base.ModuleStates
{
    public sealed class GoldMineProductionState : GeneratingState
    {
        private GoldProductionProcess mProcess;

        public GoldMineProductionState( ModuleStateManager manager )
            : base( manager )
        {
        }

        public override bool IsProductionFull
        {
            get
            {
                // Null both before the first Refresh that finds a capacity and after the process
                // has reported full.
                return mProcess == null;
            }
        }

        public override bool IsActive
        {
            get
            {
                return mProcess != null && !mProcess.IsPaused;
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose( ref mProcess );
        }

        public override void Refresh( float duration, float completed, bool paused )
        {
            ModuleController world = OwnerModule;
            Context top = world.CurrentContext;
            Context ctxt = top.Get( Tag );

            float capacity;
            // If the context has no capacity value, nothing changes and any existing process stays
            // as it was.
            if (OwnerModule.CurrentContext.TryGetValue( "cargo_capacity", out capacity ))
            {
                if ( mProcess != null )
                {
                    mProcess.Reset( duration, completed, capacity, true, paused );
                }
                else if ( completed < duration )
                {
                    mProcess = new GoldProductionProcess();
                    mProcess.Init( Call.Make( OnProductionFull ), duration, completed, ctxt, capacity, paused );
                    Singleton<Scheduler>.Inst.Register( mProcess );
                }
                else
                {
                    // Progress is already at or past duration, e.g. completed 60 of duration 60. A
                    // throwaway process runs its completion once and is disposed without being
                    // scheduled, so no callback fires, mProcess stays null and the state reads as
                    // full.
                    GoldProductionProcess tmpProcess = new GoldProductionProcess();
                    tmpProcess.Init( null, duration, completed, ctxt, capacity );
                    tmpProcess.OnDone();
                    tmpProcess.Dispose();
                }
            }

            base.Refresh( duration, completed, paused );
        }

        protected override void OnProductionFull()
        {
            // Cleared before the base call so that IsActive and IsProductionFull already report
            // the full store when the base updates the arm and the visual state.
            mProcess = null;
            base.OnProductionFull();
        }
    }
}
