/*
 * Calls a method by name on an object held only through a WeakReference, so a pending callback
 * does not keep its target alive. WeakCall and WeakCall<A> check the target, method name and
 * stored arguments once in the constructor through WeakCallUtil.Validate, and keep nothing if the
 * check fails. Process then looks the method up again by reflection and invokes it through
 * ProcessInternal, provided the target is still alive and the inherited ShouldCall accepts it. The
 * fields are cleared on every Process, so a call runs at most once. WeakCall<A> also prepends the
 * value passed to Process to the stored arguments.
 */
namespace Lib.Core.Process.Detail
{
    using System;
    using Lib.Core.Logging;

    internal static class WeakCallUtil
    {

        private readonly static Logger log = Log.GetLoggerForClass(typeof(WeakCallUtil));
        
        internal static void ProcessInternal( WeakReference targetRef, string targetFunc, object[] targetArgs, object[] additionalArgs )
        {
            if (targetRef == null)
                return;
            
            // IsAlive is checked, then Target is read and tested for null, because the object can
            // be collected between the two reads.
            if (targetRef.IsAlive)
            {
                var t = targetRef.Target;
                if (t != null)
                {
                    // Merge args if necessary
                    if (additionalArgs != null && additionalArgs.Length > 0)
                    {
                        // Call-time arguments go first: additional [a] with stored [x, y] gives
                        // [a, x, y], which matches the order Validate checked.
                        var args = new object[ additionalArgs.Length + targetArgs.Length ];
                        additionalArgs.CopyTo( args, 0 );
                        targetArgs.CopyTo( args, additionalArgs.Length );
                        targetArgs = args;
                    }
                    
                    var type = t.GetType();
                    // GetMethod with only a name searches public methods. A missing method is
                    // reported and the call is dropped rather than thrown.
                    var info = type.GetMethod( targetFunc );
                    if (info == null)
                    {
						log.Remote("CRITICAL.WeakCallUtil.ProcessInternal", "Unable to find function '", targetFunc, "' on type '", type.Name, "'");
                        return;
                    }
                    
                    info.Invoke( t, targetArgs );
                }
            }
        }
        
        internal static bool Validate( object target, string func, Type[] otherArgs, object[] args )
        {
            if (target == null)
            {
                log.Remote("CRITICAL.WeakCallUtil.Validate", "Unable to create weak call for null target" );
                return false;
            }
            
            var type = target.GetType();
            var info = type.GetMethod( func );
            if (info == null)
            {
                log.Remote("CRITICAL.WeakCallUtil.Validate", "Unable to find function '", func, "' in target ", type.Name );
                return false;
            }
            
            // Check the argument counts
            var ps = info.GetParameters();
            // The parameter count must equal the call-time types plus the stored values. For
            // example, a method Foo(int, string) built as WeakCall<int> with stored "hi" gives 1 +
            // 1 = 2 and passes.
            if ((args.Length + ((otherArgs != null) ? otherArgs.Length : 0)) != ps.Length)
            {
                log.Error("Expected ", ps.Length, " arguments got ", args.Length + ((otherArgs != null) ? otherArgs.Length : 0) );
                log.Remote("CRITICAL.WeakCallUtil.Validate", "Invalid number of arguments for function '", func, "' in target: ", type.Name );
                return false;
            }
            
            // Check the argument types
            var offset = 0;
            // Call-time values are not known yet, so their declared types are checked against the
            // first parameters with IsAssignableFrom. Offset then shifts the stored values past
            // those parameters.
            if (otherArgs != null && otherArgs.Length > 0)
            {
                offset = otherArgs.Length;
                for (int i=0; i < otherArgs.Length; ++i)
                {
                    var p = ps[i];
                    var arg = otherArgs[i];
                    if (!p.ParameterType.IsAssignableFrom( arg ))
                    {
                        log.Remote("CRITICAL.WeakCallUtil.Validate", "Argument type '", arg.Name, "' cannot be assigned to parameter of type '", p.ParameterType.Name, "' in function '",
                            func, "' of object type: ", type.Name );
                        return false;
                    }
                }
            }
            
            for (int i=0; i < args.Length; ++i)
            {
                var p = ps[offset + i];
                var arg = args[i];
                // Stored values are checked as instances. IsInstanceOfType returns false for null,
                // so a null stored argument fails validation.
                if (!p.ParameterType.IsInstanceOfType( arg ))
                {
					log.Remote("CRITICAL.WeakCallUtil.Validate", "Argument type '", (arg == null ? "null" : arg.GetType().Name), "' cannot be assigned to parameter of type '", p.ParameterType.Name, "' in function '",
                        func, "' of object type: ", type.Name );
                    return false;
                }
            }
            
            return true;
        }
    }
}

namespace Lib.Core.Process
{
    using System;
    using Detail;

    public sealed class WeakCall : Call
    {
        public override bool IsCallbackTargetDisposed()
        {
            if (mTarget != null && mTarget.IsAlive)
            {
                var t = mTarget.Target;
                if (t != null)
                {
                    // A living target still counts as disposed when ShouldCall rejects it.
                    return !ShouldCall(t);
                }
            }
            return true;
        }
        
        public override void Process()
        {
            if (!IsCallbackTargetDisposed())
            {
                // The fields are copied and cleared before the invoke. A second Process, including
                // one triggered from inside the invoked method, therefore finds no target and does
                // nothing.
                var tRef = mTarget;
                var func = mFunc;
                var args = mArgs;
                
                mTarget = null;
                mFunc = null;
                mArgs = null;
                
                WeakCallUtil.ProcessInternal( tRef, func, args, null );
            }
            else
            {
                // The disposed branch also clears the fields, releasing the method name and
                // arguments.
                mTarget = null;
                mFunc = null;
                mArgs = null;
            }
        }
        
        WeakCall( object target, string func, object[] args )
        {
            // On failure the fields stay null, so the call reports itself disposed and Process
            // does nothing.
            if (WeakCallUtil.Validate( target, func, null, args ))
            {
                mTarget = new WeakReference( target );
                mFunc = func;
                mArgs = args;    
            }
            else
            {
                mTarget = null;
                mFunc = null;
                mArgs = null;
            }
        }

        /// <summary>
        /// The constructor is private, so Make is the way to build one. The params array becomes
        /// the stored arguments.
        /// </summary>
        public static WeakCall Make( object target, string func, params object[] args )
        {
            return new WeakCall( target, func, args );
        }

        private WeakReference mTarget;
        private string mFunc;
        private object[] mArgs;
    }

    public sealed class WeakCall<A> : Call<A>
    {
        public override bool IsCallbackTargetDisposed()
        {
            if (mTarget != null && mTarget.IsAlive)
            {
                var t = mTarget.Target;
                if (t != null)
                {
                    return !ShouldCall(t);
                }
            }
            return true;
        }

        /// <summary>
        /// Held once per closed generic type and passed to Validate as the types of the arguments
        /// supplied at Process time.
        /// </summary>
        public static readonly Type[] AdditionalTypes = new Type[] {
             typeof(A)
        };

        public override void Process( A a )
        {
            if (!IsCallbackTargetDisposed())
            {
                var tRef = mTarget;
                var func = mFunc;
                var args = mArgs;
            
                mTarget = null;
                mFunc = null;
                mArgs = null;
            
                // The value a is passed as the additional argument, so it fills the target
                // method's first parameter.
                WeakCallUtil.ProcessInternal( tRef, func, args, new object[] { a } );
            }
            else
            {
                mTarget = null;
                mFunc = null;
                mArgs = null;
            }
        }
        
        WeakCall( object target, string func, object[] args )
        {
            if (WeakCallUtil.Validate( target, func, AdditionalTypes, args ))
            {
                mTarget = new WeakReference( target );
                mFunc = func;
                mArgs = args;    
            }
            else
            {
                mTarget = null;
                mFunc = null;
                mArgs = null;
            }
        }

        public static WeakCall<A> Make( object target, string func, params object[] args )
        {
            return new WeakCall<A>( target, func, args );
        }

        private WeakReference mTarget;
        private string mFunc;
        private object[] mArgs;
    }
}
