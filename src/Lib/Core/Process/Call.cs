namespace Lib.Core.Process
{
    using System;
    using Lib.Core.Components;

    /// <summary>
    /// A callback that takes no further arguments. Make binds a delegate together with the
    /// arguments that follow the ones supplied later; Process runs it, unless the object the
    /// delegate belongs to has been disposed or destroyed meanwhile. A call may be processed many
    /// times.
    /// </summary>
    public abstract class Call : SyviTia
    {
        public abstract void Process();

        /// <summary>
        /// True when Process would do nothing because the delegate's target is gone.
        /// </summary>
        public abstract bool IsCallbackTargetDisposed();

        /// <summary>
        /// False for a disposed Disposable or TaldevexBehaviour and for a destroyed Unity object.
        /// Static methods have no target and are always called.
        /// </summary>
        protected internal static bool ShouldCall(object target)
        {
            if (target == null)
            {
                return true;
            }
            if (target is Disposable)
            {
                return !((Disposable)target).IsDisposed;
            }
            if (target is TaldevexBehaviour)
            {
                return !((TaldevexBehaviour)target).IsDisposed;
            }
            if (target is UnityEngine.Object)
            {
                // Unity's overloaded == reports a destroyed object as null.
                return ((UnityEngine.Object)target) != null;
            }
            return true;
        }

        public static Call Make(Delegate f)
        {
            return new DelegateCall(f, f == null ? null : new Action(f));
        }

        public static Call Make<A>(Delegate<A> f, A a)
        {
            return new DelegateCall(f, () => f(a));
        }

        public static Call Make<A,B>(Delegate<A,B> f, A a, B b)
        {
            return new DelegateCall(f, () => f(a, b));
        }

        public static Call Make<A,B,C>(Delegate<A,B,C> f, A a, B b, C c)
        {
            return new DelegateCall(f, () => f(a, b, c));
        }

        public static Call Make<A,B,C,D>(Delegate<A,B,C,D> f, A a, B b, C c, D d)
        {
            return new DelegateCall(f, () => f(a, b, c, d));
        }

        public static Call Make<A,B,C,D,E,F>(Delegate<A,B,C,D,E,F> f, A a, B b, C c, D d, E e, F g)
        {
            return new DelegateCall(f, () => f(a, b, c, d, e, g));
        }

        /// <summary>
        /// The same as Call&lt;T&gt;.Make, for callers that name the processed type here.
        /// </summary>
        public static Call<T> Make<T>(Delegate<T> f)
        {
            return Call<T>.Make(f);
        }

        public static Call<T> Make<T,A,B>(Delegate<T,A,B> f, A a, B b)
        {
            return Call<T>.Make(f, a, b);
        }

        /// <summary>
        /// Runs the bound invocation; the original delegate is kept to check its target.
        /// </summary>
        private sealed class DelegateCall : Call
        {
            private readonly System.Delegate mFunc;
            private readonly Action mInvoke;

            internal DelegateCall(System.Delegate func, Action invoke)
            {
                mFunc = func;
                mInvoke = invoke;
            }

            public override bool IsCallbackTargetDisposed()
            {
                return mFunc == null || !ShouldCall(mFunc.Target);
            }

            public override void Process()
            {
                if (!IsCallbackTargetDisposed())
                {
                    mInvoke();
                }
            }
        }
    }

    /// <summary>
    /// A callback that is handed one value when it is processed, for example the object a load
    /// produced. Arguments bound by Make follow that value.
    /// </summary>
    public abstract class Call<T> : SyviTia
    {
        /// <summary>
        /// A call that does nothing, for callers that need no result.
        /// </summary>
        public static readonly Call<T> EmptyCall = Make(delegate(T t) {});

        public abstract void Process(T t);

        public abstract bool IsCallbackTargetDisposed();

        protected static bool ShouldCall(object target)
        {
            return Call.ShouldCall(target);
        }

        public static Call<T> Make(Delegate<T> f)
        {
            return new DelegateCall(f, f == null ? null : new Action<T>(f));
        }

        public static Call<T> Make<A>(Delegate<T,A> f, A a)
        {
            return new DelegateCall(f, t => f(t, a));
        }

        public static Call<T> Make<A,B>(Delegate<T,A,B> f, A a, B b)
        {
            return new DelegateCall(f, t => f(t, a, b));
        }

        public static Call<T> Make<A,B,C>(Delegate<T,A,B,C> f, A a, B b, C c)
        {
            return new DelegateCall(f, t => f(t, a, b, c));
        }

        public static Call<T> Make<A,B,C,D>(Delegate<T,A,B,C,D> f, A a, B b, C c, D d)
        {
            return new DelegateCall(f, t => f(t, a, b, c, d));
        }

        public static Call<T> Make<A,B,C,D,E>(Delegate<T,A,B,C,D,E> f, A a, B b, C c, D d, E e)
        {
            return new DelegateCall(f, t => f(t, a, b, c, d, e));
        }

        public static Call<T> Make<A,B,C,D,E,F>(Delegate<T,A,B,C,D,E,F> f, A a, B b, C c, D d, E e, F g)
        {
            return new DelegateCall(f, t => f(t, a, b, c, d, e, g));
        }

        private sealed class DelegateCall : Call<T>
        {
            private readonly System.Delegate mFunc;
            private readonly Action<T> mInvoke;

            internal DelegateCall(System.Delegate func, Action<T> invoke)
            {
                mFunc = func;
                mInvoke = invoke;
            }

            public override bool IsCallbackTargetDisposed()
            {
                return mFunc == null || !ShouldCall(mFunc.Target);
            }

            public override void Process(T t)
            {
                if (!IsCallbackTargetDisposed())
                {
                    mInvoke(t);
                }
            }
        }
    }
}
