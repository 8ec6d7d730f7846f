/*
 * Each class holds one action given to its constructor. On Invoke it reads the action's arguments
 * from the string array with the inherited Arg helper, index 0 for the first parameter and upward
 * from there. Every argument is converted before the action runs. Invoke then returns null in all
 * cases, since these actions yield no value. Entries past the action's parameter count are never
 * read by Invoke. The ten classes differ only in arity, so a change to the Invoke pattern applies
 * to each of them.
 */
namespace Lib.Core.Process.Detail
{
    /// <summary>
    /// Wraps an action of up to nine arguments so it can be called with string arguments; each
    /// argument is parsed by position, so args must hold at least as many entries as the action
    /// takes. Actions of five or more arguments are the ones of Lib.Core.Process.
    /// </summary>
    public class FunctionVoid : Function
    {
        /// <summary>
        /// Stored as given with no null check; a null action only fails once Invoke calls it.
        /// </summary>
        System.Action mFunc;

        public FunctionVoid(System.Action func)
        {
            mFunc = func;
        }

        /// <summary>
        /// The parameterless form never reads args, so an empty or null array works here.
        /// </summary>
        public override object Invoke(string[] args)
        {
            mFunc();
            // Null stands for having no result, the same at every arity.
            return null;
        }
    }

    public class FunctionVoid<A> : Function
    {
        System.Action<A> mFunc;

        public FunctionVoid(System.Action<A> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            // The conversion runs before the call, so if Arg throws, the action is not run at all.
            var a = Arg<A>(0,args);

            mFunc(a);
            return null;
        }
    }

    public class FunctionVoid<A,B> : Function
    {
        System.Action<A,B> mFunc;

        public FunctionVoid(System.Action<A,B> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            // Reads follow parameter order. With args {"3", "x"}, a is read from "3" and b from
            // "x".
            var b = Arg<B>(1,args);

            mFunc(a,b);
            return null;
        }
    }

    public class FunctionVoid<A,B,C> : Function
    {
        System.Action<A,B,C> mFunc;

        public FunctionVoid(System.Action<A,B,C> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);
            var c = Arg<C>(2,args);

            // All three values are already converted by this point, so the action sees either
            // every argument or no call at all.
            mFunc(a,b,c);
            return null;
        }
    }

    public class FunctionVoid<A,B,C,D> : Function
    {
        System.Action<A,B,C,D> mFunc;

        public FunctionVoid(System.Action<A,B,C,D> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);
            var c = Arg<C>(2,args);
            // For four parameters, args needs entries at indices 0 to 3.
            var d = Arg<D>(3,args);

            mFunc(a,b,c,d);
            return null;
        }
    }

    public class FunctionVoid<A,B,C,D,E> : Function
    {
        Lib.Core.Process.Action<A,B,C,D,E> mFunc;

        public FunctionVoid(Lib.Core.Process.Action<A,B,C,D,E> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);
            var c = Arg<C>(2,args);
            var d = Arg<D>(3,args);
            // Index 4 is the fifth entry, so args needs at least five entries here.
            var e = Arg<E>(4,args);

            mFunc(a,b,c,d,e);
            return null;
        }
    }

    public class FunctionVoid<A,B,C,D,E,F> : Function
    {
        Lib.Core.Process.Action<A,B,C,D,E,F> mFunc;

        public FunctionVoid(Lib.Core.Process.Action<A,B,C,D,E,F> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);
            var c = Arg<C>(2,args);
            var d = Arg<D>(3,args);
            var e = Arg<E>(4,args);
            // The six-argument form reads indices 0 to 5 in order.
            var f = Arg<F>(5,args);

            mFunc(a,b,c,d,e,f);
            return null;
        }
    }

    public class FunctionVoid<A,B,C,D,E,F,G> : Function
    {
        Lib.Core.Process.Action<A,B,C,D,E,F,G> mFunc;

        public FunctionVoid(Lib.Core.Process.Action<A,B,C,D,E,F,G> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);
            var c = Arg<C>(2,args);
            var d = Arg<D>(3,args);
            var e = Arg<E>(4,args);
            var f = Arg<F>(5,args);
            // Index 6 is the seventh entry; args shorter than seven entries cannot supply g.
            var g = Arg<G>(6,args);

            mFunc(a,b,c,d,e,f,g);
            return null;
        }
    }

    public class FunctionVoid<A,B,C,D,E,F,G,H> : Function
    {
        Lib.Core.Process.Action<A,B,C,D,E,F,G,H> mFunc;

        public FunctionVoid(Lib.Core.Process.Action<A,B,C,D,E,F,G,H> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);
            var c = Arg<C>(2,args);
            var d = Arg<D>(3,args);
            var e = Arg<E>(4,args);
            var f = Arg<F>(5,args);
            var g = Arg<G>(6,args);
            // Index 7 is the eighth entry, the last one this form reads.
            var h = Arg<H>(7,args);

            mFunc(a,b,c,d,e,f,g,h);
            return null;
        }
    }

    public class FunctionVoid<A,B,C,D,E,F,G,H,I> : Function
    {
        Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I> mFunc;

        public FunctionVoid(Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);
            var c = Arg<C>(2,args);
            var d = Arg<D>(3,args);
            var e = Arg<E>(4,args);
            var f = Arg<F>(5,args);
            var g = Arg<G>(6,args);
            var h = Arg<H>(7,args);
            // The widest form reads nine entries, indices 0 to 8, before the action runs.
            var i = Arg<I>(8,args);

            mFunc(a,b,c,d,e,f,g,h,i);
            return null;
        }
    }
}
