/*
 * Holds a module's concurrent activities in a fixed array with one slot per priority; index 0 is
 * the most urgent, and CurrentState is the first occupied slot. AddActivity turns a tag into a
 * state or refreshes the existing one. AddActivityState stores the state in its slot, cancelling
 * whatever held that slot, and broadcasts initialisation. RemoveActivity broadcasts completion or
 * cancellation, disposes the matching state and hands focus to the next one. Each change ends by
 * rewriting the module's "activeProcess" context entry, logging the slot contents and calling
 * StateChanged on the module. States call back into this manager; for example, progress processes
 * finish by calling RemoveActivity with their tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;

namespace Game.Controllers.Base.ModuleStates
{
    public sealed class ModuleStateManager : Disposable
    {
        public const string CONTEXT_NORMAL = "normal";
        public const string CONTEXT_NORMAL_MAX = "normalmax";
        public const string CONTEXT_ACCEL = "accel";
        public const string CONTEXT_BUILDACCEL = "buildaccel";
        public const string CONTEXT_DAMAGED = "damaged";
        public const string CONTEXT_UNPOWERED = "unpowered";
        public const string CONTEXT_PRODFULL = "prodfull";
        public const string CONTEXT_ACCELALL = "accelall";
        public const string CONTEXT_RESLIM = "reslim";
        public const string CONTEXT_RESLIM_MAX = "reslimmax";
        public const string CONTEXT_RESFULL = "resfull";
        public const string CONTEXT_RESFULL_MAX = "resfullmax";
        public const string CONTEXT_CRAFT = "craft";

        /// <summary>
        /// Highest slot index: the array has PRIORITY_MAX + 1 entries, indices 0 to 5.
        /// </summary>
        public const int PRIORITY_MAX = 5;

        public const int PRIORITY_IDLE = 5;

        /// <summary>
        /// Several priorities share a value and therefore a slot. Fleet repair and production both
        /// use 4, so starting one cancels the other; the same holds for the six constants at 3.
        /// </summary>
        public const int PRIORITY_REPAIRING_FLEET = 4;
        public const int PRIORITY_PRODUCING = 4;

        public const int PRIORITY_BUILDING = 3;
        public const int PRIORITY_UPGRADING = 3;
        public const int PRIORITY_CONSTRUCTING_COMPONENTS = 3;
        public const int PRIORITY_RESEARCHING = 3;
        public const int PRIORITY_CONSTRUCTING = 3;
        public const int PRIORITY_CRAFTING = 3;

        public const int PRIORITY_UNPOWERED = 2;

        public const int PRIORITY_REPAIRING = 1;
        public const int PRIORITY_DAMAGED = 1;
        public const int PRIORITY_DEAD = 1;
        public const int PRIORITY_DYING = 1;

        public const int PRIORITY_MOVING = 0;


        static Logger log = Log.GetLoggerForClass( typeof( ModuleStateManager ) );

        public ModuleStateManager( ModuleController module )
        {
            OwnerModule = module;

            for ( int i = 0; i <= PRIORITY_MAX; ++i )
                mStates[i] = null;
        }

        public ModuleController OwnerModule { get; set; }

        /// <summary>
        /// Scans upward from index 0, so a lower number wins. Example: with upgrade in slot 3 and
        /// idle in slot 5, upgrade is current. Returns null when every slot is empty.
        /// </summary>
        public State CurrentState
        {
            get
            {
                for ( int i = 0; i <= PRIORITY_MAX; ++i )
                    if ( mStates[i] != null )
                        return mStates[i];
                return null;
            }
        }

        public Process CurrentProcess
        {
            get
            {
                if ( CurrentState is ProgressState )
                    return ( CurrentState as ProgressState ).Process;
                return null;
            }
        }

        /// <summary>
        /// Empty string whenever the current state is not a progress state, e.g. idle or producing.
        /// </summary>
        public string ProgressFullContextStr
        {
            get
            {
                ProgressState state = CurrentState as ProgressState;
                if ( state != null )
                {
                    return state.ProcessFullContextString;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Disposes each state before dropping the array, then detaches from the module.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            for ( int i = 0 ; i <= PRIORITY_MAX ; ++i )
                Disposable.SafeDispose( ref mStates[i] );
            mStates = null;
            OwnerModule = null;
        }

        /// <summary>
        /// The tag is matched against existing states first, so a second report of a running
        /// activity refreshes it instead of creating a duplicate.
        /// </summary>
        public void AddActivity( string tag, float duration, float completed, bool paused )
        {
            State state;

            for ( int i = 0; i <= PRIORITY_MAX; ++i )
            {
                state = mStates[i];
                if ( state != null && state.Tag == tag )
                {
                    // Here a completed value of 1.0 or more counts as finished and the refresh is
                    // refused. Gold-mine production is the exception, because it compares progress
                    // against duration itself.
                    if ( completed < 1.0f || ( state ) is GoldMineProductionState )
                    {
                        // Only refresh if the activity is not completed, or if gold is being produced
                        log.Info( "Building ", OwnerModule.Id, " Refreshing Activity: ", tag,
                            " Completed:", completed, " Duration:", duration, " Paused: ", paused );
                        state.Refresh( duration, completed, paused );
                    }
                    else
                    {
                        log.Error( "Building ", OwnerModule.Id, " Cannot complete activity on refresh: ", tag,
                            " Completed:", completed, " Duration:", duration, " Paused: ", paused );
                    }

                    LogStates();
                    return;
                }
            }

            switch ( tag )
            {
                case "build":
                    state = new BuildingState( this );
                    break;
                case "repairfleet":
                    state = new RepairingFleetState( this );
                    break;
                case "conship":
                    state = new ConstructingState( this );
                    break;
                case "concomp":
                    state = new ConstructingComponentsState( this );
                    break;
                case "upgrade":
                    state = new UpgradingState( this );
                    break;
                case CONTEXT_CRAFT:
                    state = new CraftingState( this );
                    break;
                case "repair":
                    state = new RepairingState( this );
                    break;
                // The same "prod" tag builds a gold-mine state for gold mines and a generic
                // producing state for every other module.
                case "prod":
                    if ( OwnerModule is GoldMineController )
                    {
                        state = new GoldMineProductionState( this );
                    }
                    else
                    {
                        state = new ProducingState( this );
                    }
                    break;
                case "idle":
                    state = new IdleState( this );
                    break;
                case "unpow":
                    state = new UnpoweredState( this );
                    break;
                case "research":
                    state = new ResearchingState( this );
                    break;
                case "dying":
                    state = new DyingState( this );
                    break;
                // Tags not listed above, "moving" among them, create nothing and only log an
                // error.
                default:
                    state = null;
                    break;
            }

            if ( state != null )
            {
                // new Activity
                log.Info( "Building ", OwnerModule.Id, " New Activity: ", tag,
                    " Completed:", completed, " Duration:", duration, " Paused: ", paused );
                AddActivityState( state, duration, completed, paused );
            }
            else
                log.Error( "Building ", OwnerModule.Id, " Unknown Activity: ", tag,
                    " Completed:", completed, " Duration:", duration, " Paused: ", paused );
        }

        /// <summary>
        /// If the new state's priority number is lower than the current state's, the current state
        /// loses focus and the new one gains it afterwards. Example: upgrade (3) is current and
        /// unpow (2) is added: upgrade loses focus, slot 2 is filled and unpow gains focus. With no
        /// current state, or an equal or higher number, no focus call is made here.
        /// </summary>
        public void AddActivityState( State newState, float duration = 0.0f, float completed = 0.0f, bool paused = false )
        {
            log.Info( "Building ", OwnerModule.Id, " Starting Activity: ", newState.Tag, '(', newState.Priority, ')' );

            State oldState = CurrentState;

            bool stateChanged = oldState != null && oldState.Priority > newState.Priority;
            if ( stateChanged )
                oldState.OnLoseFocus();

            // Make sure we clear out an old state with the same priority
            State oldPriorityState = mStates[newState.Priority];
            // Cancelling the previous occupant runs its OnCancel and disposes it. It may also move
            // focus to another state before the new one is stored.
            if ( oldPriorityState != null )
                RemoveActivity( oldPriorityState.Tag, false );

            mStates[newState.Priority] = newState;
            // Every state receives the init, but State.ActivityInit acts only on a matching tag,
            // so only the new state runs OnInit.
            for ( int i = 0; i <= PRIORITY_MAX; ++i )
                if ( mStates[i] != null )
                    mStates[i].ActivityInit( newState.Tag, duration, completed, paused );

            // The null check covers a progress state whose completed value is already 1.0 or more:
            // it removes itself during OnInit and clears this slot.
            if ( stateChanged && mStates[newState.Priority] != null )
                mStates[newState.Priority].OnGainFocus();

            SetActiveProcess();
            LogStates();
            OwnerModule.StateChanged();
        }

        /// <summary>
        /// Every occupied slot receives ActivityDone, but only the state whose tag matches runs
        /// OnComplete or OnCancel and is then disposed and removed. Example: with upgrade in slot 3
        /// and idle in slot 5, removing upgrade clears slot 3 and gives idle focus.
        /// </summary>
        public void RemoveActivity( string tag, bool completed )
        {
            log.Info( "Building ", OwnerModule.Id, completed ? " Completing" : " Cancelling", " Activity: ", tag );
            bool stateChanged = false;

            for ( int i = 0; i <= PRIORITY_MAX; ++i )
            {
                State state = mStates[i];
                if ( state != null)
                {
                    OwnerModule.RepairWasCanceled = true;
                    if (completed && Singleton<RootView>.Inst.CurrentView != null) Singleton<RootView>.Inst.CurrentView.PlayProcessCompleteSound(tag);
                    state.ActivityDone( tag, completed );

                    // odd, but one of the above calls could have disposed of us... keepin it safe!
                    if ( IsDisposed )
                        return;

                    // The tag is compared after ActivityDone, so the matching state's completion
                    // or cancel handler has already run before the state is disposed.
                    if ( state.Tag == tag )
                    {
                        // Focus moves only if the removed state was the current one; removing a
                        // background state leaves focus untouched.
                        if ( CurrentState == state )
                        {
                            state.OnLoseFocus();
                            stateChanged = true;
                        }

                        state.Dispose();
                        mStates[i] = null;
                    }
                }
            }

            if ( stateChanged )
            {
                State state = CurrentState;
                if ( state != null )
                    state.OnGainFocus();
            }

            SetActiveProcess();
            LogStates();
            OwnerModule.StateChanged();
            // Listeners are told only after the slots, the context and the module state already
            // reflect the removal.
            OwnerModule.TriggerOnActivityRemoved( tag, completed );
        }

        /// <summary>
        /// Reads the module's progress context string, not this manager's own property, and falls
        /// back to a fixed static entry when that string is null or empty.
        /// </summary>
        private void SetActiveProcess()
        {
            string progStr = OwnerModule.ProgressFullContextStr;

            // set "activeProcess" to the active process's context string, or nothing
            if ( !String.IsNullOrEmpty( progStr ) )
            {
                OwnerModule.CurrentContext[ "activeProcess" ] = StringUtil.EmptyStringBuilder.Append( ">!/" ).Append( progStr ).ToString();
            }
            else
            {
                // Handle the case of a module having no progress states, such as mining arm.
                OwnerModule.CurrentContext[ "activeProcess" ] = ">!/static.moduleState";
            }
        }

        /// <summary>
        /// Finishes an activity by refreshing it with its current duration, completed 1.0 and
        /// unpaused; what happens at 1.0 is up to the state's Refresh and its process. Only the
        /// first state with the tag is touched.
        /// </summary>
        public void AccelerateActivity( string tag )
        {
            for ( int i = 0; i <= PRIORITY_MAX; ++i )
            {
                State state = mStates[i];
                if ( state != null && state.Tag == tag )
                {
                    if ( state is ProgressState )
                    {
                        float duration = ( ( ProgressState ) state ).Process.Duration;
                        log.Info( "Building ", OwnerModule.Id, " Accelerating Activity: ", tag, " Duration:", duration );
                        state.Refresh( duration, 1.0f, false );
                    }
                    else
                    {
                        log.Info( "Building ", OwnerModule.Id, " Cannot accelerate non-progress Activity: ", tag);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Passes the help count and time on to the matching progress state; non-progress states
        /// only log.
        /// </summary>
        public void HelpActivity( string tag, int helped, int time )
        {
            for ( int i = 0; i <= PRIORITY_MAX; ++i )
            {
                State state = mStates[i];
                if ( state != null && state.Tag == tag )
                {
                    var progState = state as ProgressState;
                    if ( progState != null )
                    {
                        log.Info( "Building ", OwnerModule.Id, " Helping Activity: ", tag, " Time:", time );
                        progState.Help( helped, time );
                    }
                    else
                    {
                        log.Info( "Building ", OwnerModule.Id, " Cannot help non-progress Activity: ", tag );
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Applies the flag to the process of every progress state, whatever its tag.
        /// </summary>
        public void DisableProgressCompleteAndReset( bool disabled )
        {
            for ( int i = 0; i <= PRIORITY_MAX; ++i )
            {
                ProgressState st = mStates[i] as ProgressState;
                if ( st != null )
                {
                    st.Process.DisableCompleteAndReset( disabled );
                }
            }            
        }

        /// <summary>
        /// Builds a line such as "upgrade (3), idle (5)", listing the occupied slots in priority
        /// order, or logs "NO STATES!" when all are empty.
        /// </summary>
        private void LogStates()
        {
            ModuleController module = OwnerModule;
            if ( module != null)
            {
                bool first = true;
                StringBuilder sb = StringUtil.EmptyStringBuilder;
                for ( int i = 0; i <= PRIORITY_MAX; ++i )
                {
                    State state = mStates[i];
                    if ( state != null )
                    {
                        if ( !first )
                            sb.Append( ", " );
                        else
                            first = false;
                        sb.Append( state.Tag ).Append( " (" ).Append( state.Priority ).Append( ')' );
                    }
                }
                if ( !first )
                {
                    log.Info( "Building ", module.Id, " States: ", sb );
                }
                else
                {
                    log.Info( "Building ", module.Id, " NO STATES!" );
                }
            }
        }

        private static Dictionary<string,int> sStatePriorities = null;
        /// <summary>
        /// Indexed by priority, so each slot holds at most one state.
        /// </summary>
        private State[] mStates = new State[PRIORITY_MAX + 1];
    }
}
