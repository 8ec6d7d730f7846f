/*
 * Base for string-driven calls: a Function takes its arguments as an array of strings, and Invoke
 * returns the wrapped delegate's result as an object, or null for Action delegates. The Make
 * overloads choose the wrapper by delegate shape, so callers hold only the abstract type.
 * FunctionVoid wraps Action with up to twelve parameters, and FunctionReturn wraps Func with up to
 * three. Subclasses turn each string into its parameter type with Arg<T>.
 */
namespace Lib.Core.Process
{
    using System;
    using Detail;

    public abstract class Function : SyviTia
    {
        public abstract object Invoke(string[] args);

        /// <summary>
        /// Protected, so instances come from Make or a subclass.
        /// </summary>
        protected Function() {}

        public static Function Make( Action f )
        {
            return new FunctionVoid( f );
        }

        public static Function Make<A>( Action<A> f )
        {
            return new FunctionVoid<A>( f );
        }

        public static Function Make<A,B>( Action<A,B> f )
        {
            return new FunctionVoid<A,B>( f );
        }

        public static Function Make<A,B,C>( Action<A,B,C> f )
        {
            return new FunctionVoid<A,B,C>( f );
        }

        public static Function Make<A,B,C,D>( Action<A,B,C,D> f )
        {
            return new FunctionVoid<A,B,C,D>( f );
        }

        public static Function Make<A,B,C,D,E>( Action<A,B,C,D,E> f )
        {
            return new FunctionVoid<A,B,C,D,E>( f );
        }

        public static Function Make<A,B,C,D,E,F>( Action<A,B,C,D,E,F> f )
        {
            return new FunctionVoid<A,B,C,D,E,F>( f );
        }

        public static Function Make<A,B,C,D,E,F,G>( Action<A,B,C,D,E,F,G> f )
        {
            return new FunctionVoid<A,B,C,D,E,F,G>( f );
        }

        public static Function Make<A,B,C,D,E,F,G,H>( Action<A,B,C,D,E,F,G,H> f )
        {
            return new FunctionVoid<A,B,C,D,E,F,G,H>( f );
        }

        public static Function Make<A,B,C,D,E,F,G,H,I>( Action<A,B,C,D,E,F,G,H,I> f )
        {
            return new FunctionVoid<A,B,C,D,E,F,G,H,I>( f );
        }

        public static Function Make<A,B,C,D,E,F,G,H,I,J>( Action<A,B,C,D,E,F,G,H,I,J> f )
        {
            return new FunctionVoid<A,B,C,D,E,F,G,H,I,J>( f );
        }

        public static Function Make<A,B,C,D,E,F,G,H,I,J,K>( Action<A,B,C,D,E,F,G,H,I,J,K> f )
        {
            return new FunctionVoid<A,B,C,D,E,F,G,H,I,J,K>( f );
        }

        public static Function Make<A,B,C,D,E,F,G,H,I,J,K,L>( Action<A,B,C,D,E,F,G,H,I,J,K,L> f )
        {
            return new FunctionVoid<A,B,C,D,E,F,G,H,I,J,K,L>( f );
        }



        public static Function Make<R>( Func<R> f )
        {
            return new FunctionReturn<R>( f );
        }

        public static Function Make<A,R>( Func<A,R> f )
        {
            return new FunctionReturn<A,R>( f );
        }

        public static Function Make<A,B,R>( Func<A,B,R> f )
        {
            return new FunctionReturn<A,B,R>( f );
        }


        public static Function Make<A,B,C,R>( Func<A,B,C,R> f )
        {
            return new FunctionReturn<A,B,C,R>( f );
        }

        /// <summary>
        /// Index i is the parameter position, and an array that is too short throws
        /// IndexOutOfRangeException. The string goes through Casts.Cast&lt;T&gt;, so T must be an
        /// enum or a type with a registered converter.
        /// </summary>
        protected T Arg<T>(int i, string[] args)
        {
            return Detail.Casts.Cast<T>( args[i] );
        }

    }

   
    
}
