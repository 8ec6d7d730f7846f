/*
 * Generic production state for modules other than gold mines. It keeps one scheduled
 * ProductionProcess, created on the first Refresh that finds "cargo_capacity" in the context, and
 * the process signals a full store through OnProductionFull, which clears it. Every Refresh also
 * tells the mining arm whether production is running, then lets the base update the visual state
 * when this state has focus.
 */
using Game.Event;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;

namespace Game.Controllers.Base.ModuleStates
{
    public sealed class ProducingState : GeneratingState
    {
        private ProductionProcess mProcess;

        public ProducingState( ModuleStateManager manager )
            : base( manager )
        {
        }

        public override bool IsProductionFull
        {
            get
            {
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
            // An existing process is only paused or resumed and reset; the capacity is read once,
            // when the process is created.
            if (mProcess != null)
            { 
                mProcess.Pause(paused);
                mProcess.Reset(duration, completed, true);
            }

            else
            {
                ModuleController world = OwnerModule;
                Context top = world.CurrentContext;
                Context ctxt = top.Get( Tag );

                float http_rate;
                if ( OwnerModule.CurrentContext.TryGetValue( "cargo_capacity", out http_rate ) )
                {
                    // Unlike the gold mine, progress here is compared with 1.0 rather than with
                    // duration.
                    if ( completed < 1.0f )
                    {
                        mProcess = new ProductionProcess();
                        mProcess.Init( Call.Make( OnProductionFull ), duration, completed, ctxt, http_rate, top,
                                       world.FullContextStr );
                        mProcess.Pause( paused );
                        Singleton<Scheduler>.Inst.Register( mProcess );
                    }
                    else
                    {
                        // Already finished, e.g. completed 1.0: a throwaway process with duration
                        // 1 runs its completion once and is disposed. mProcess stays null, so the
                        // state reads as full.
                        ProductionProcess tmpProcess = new ProductionProcess();
                        tmpProcess.Init( null, 1, completed, ctxt, http_rate, world.CurrentContext, world.FullContextStr );
                        tmpProcess.OnDone();
                        tmpProcess.Dispose();
                    }
                }                
            }

            // Runs after the process update, so IsActive reflects the new pause state.
            ProductionModuleController productionModule = OwnerModule as ProductionModuleController;
            if ( productionModule != null )
            {
                productionModule.UpdateMiningArm( IsActive );
            }
            
            base.Refresh( duration, completed, paused );
        }

        protected override void OnProductionFull()
        {
            // Cleared first so the base sees IsActive as false and stops the mining arm.
            mProcess = null;
            base.OnProductionFull();
        }
    }
}
