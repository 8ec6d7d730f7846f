/*
 * Turns strings into typed values so delegates can be called with text arguments. FunctionVoid and
 * FunctionReturn hold a delegate, and in Invoke they convert each string by position through
 * Arg<T>, which reaches Casts.Cast<T>. Casts keeps a dictionary from type to converter. Each Cast
 * subclass registers itself from its constructor, and Casts creates one of each in its own static
 * fields. The built-in converters therefore cover string, int, float, bool, Color, Color32 and
 * Vector2, while enums are parsed separately without a converter.
 */
namespace Lib.Core.Process.Detail
{

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;
    using Core;
    using Core.Math;
    using Core.Utils;

    public class FunctionVoid<A,B,C,D,E,F,G,H,I,J> : Function
    {
        Action<A,B,C,D,E,F,G,H,I,J> mFunc;

        public FunctionVoid(Action<A,B,C,D,E,F,G,H,I,J> func)
        {
            mFunc = func;
        }

        /// <summary>
        /// Accepts the library's own delegate type by wrapping it in a System.Action of the same
        /// shape and reusing the first constructor.
        /// </summary>
        public FunctionVoid(Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I,J> func) : this(new Action<A,B,C,D,E,F,G,H,I,J>(func)) {}

        /// <summary>
        /// Every argument is converted, in order from index 0, before the delegate runs, so a bad
        /// string throws during conversion and the delegate is never called. The result is null
        /// because the delegate returns nothing.
        /// </summary>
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
            var i = Arg<I>(8,args);
            var j = Arg<J>(9,args);

            mFunc(a,b,c,d,e,f,g,h,i,j);
            return null;
        }
    }

    public class FunctionVoid<A,B,C,D,E,F,G,H,I,J,K> : Function
    {
        Action<A,B,C,D,E,F,G,H,I,J,K> mFunc;

        public FunctionVoid(Action<A,B,C,D,E,F,G,H,I,J,K> func)
        {
            mFunc = func;
        }

        public FunctionVoid(Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I,J,K> func) : this(new Action<A,B,C,D,E,F,G,H,I,J,K>(func)) {}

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
            var i = Arg<I>(8,args);
            var j = Arg<J>(9,args);
            var k = Arg<K>(10,args);

            mFunc(a,b,c,d,e,f,g,h,i,j,k);

            return null;
        }
    }

    public class FunctionVoid<A,B,C,D,E,F,G,H,I,J,K,L> : Function
    {
        Action<A,B,C,D,E,F,G,H,I,J,K,L> mFunc;

        public FunctionVoid(Action<A,B,C,D,E,F,G,H,I,J,K,L> func)
        {
            mFunc = func;
        }

        public FunctionVoid(Lib.Core.Process.Action<A,B,C,D,E,F,G,H,I,J,K,L> func) : this(new Action<A,B,C,D,E,F,G,H,I,J,K,L>(func)) {}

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
            var i = Arg<I>(8,args);
            var j = Arg<J>(9,args);
            var k = Arg<K>(10,args);
            var l = Arg<L>(11,args);

            mFunc(a,b,c,d,e,f,g,h,i,j,k,l);

            return null;
        }
    }

    public class FunctionReturn<R> : Function
    {
        Func<R> mFunc;

        public FunctionReturn(Func<R> func)
        {
            mFunc = func;
        }

        /// <summary>
        /// The string arguments are ignored because the delegate takes none.
        /// </summary>
        public override object Invoke(string[] args)
        {
            return mFunc();
        }
    }

    public class FunctionReturn<A,R> : Function
    {
        Func<A,R> mFunc;

        public FunctionReturn(Func<A,R> func)
        {
            mFunc = func;
        }

        /// <summary>
        /// The delegate's return value is boxed into object for the caller.
        /// </summary>
        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            return mFunc(a);
        }
    }

    public class FunctionReturn<A,B,R> : Function
    {
        Func<A,B,R> mFunc;

        public FunctionReturn(Func<A,B,R> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);

            return mFunc(a,b);
        }
    }

    public class FunctionReturn<A,B,C,R> : Function
    {
        Func<A,B,C,R> mFunc;

        public FunctionReturn(Func<A,B,C,R> func)
        {
            mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            var a = Arg<A>(0,args);
            var b = Arg<B>(1,args);
            var c = Arg<C>(2,args);

            return mFunc(a,b,c);
        }
    }

    /// <summary>
    /// Represents a cast from a string to a type
    /// </summary>
    public class Cast : SyviTia
    {
        public Cast() {}
        /// <summary>
        /// The base conversion returns the string unchanged, which CastString relies on by not
        /// overriding it.
        /// </summary>
        public virtual object Invoke(string val) { return val; }
    }

    public class CastString : Cast
    {
        public CastString()
        {
            // Registering from the constructor means that creating an instance is what makes the
            // type convertible. A second instance would replace the first in the dictionary.
            Casts.Register<string>(this);
        }
    }

    public class CastInt : Cast
    {
        public CastInt()
        {
            Casts.Register<int>(this);
        }
        
        public override object Invoke(string val)
        {
            // int.Parse throws FormatException for text that is not an integer and
            // OverflowException for values outside the int range.
            return int.Parse(val);
        }
    }

    public class CastFloat : Cast
    {
        public CastFloat()
        {
            Casts.Register<float>(this);
        }

        /// <summary>
        /// float.Parse uses the invariant culture, so a decimal point parses the same on every
        /// machine.
        /// </summary>
        public override object Invoke(string val)
        {
            return float.Parse(val, CultureInfo.InvariantCulture);
        }
    }

    public class CastBool : Cast
    {
        public CastBool()
        {
            Casts.Register<bool>(this);
        }

        public override object Invoke(string val)
        {
            // bool.Parse accepts "true" or "false" in any letter case, with surrounding
            // whitespace, and throws otherwise.
            return bool.Parse(val);
        }
    }

    public class CastColor : Cast
    {
        public CastColor()
        {
            Casts.Register<Color>(this);
        }

        public override object Invoke(string val)
        {
            // Converts through the Color32 path first, then to Color.
            return val.ToColor32().ToColor();
        }
    }

    public class CastColor32 : Cast
    {
        public CastColor32()
        {
            Casts.Register<Color32>(this);
        }

        public override object Invoke(string val)
        {
            return val.ToColor32();
        }
    }

    public class CastVector2 : Cast
    {
        public CastVector2()
        {
            Casts.Register<Vector2>(this);
        }

        public override object Invoke(string val)
        {
            // Expects "x,y", such as "1.5,-2" giving (1.5, -2). Both parts are parsed with the
            // invariant culture, so the decimal separator must be a period.
            var vals = val.Split(',');
            
            DebugUtils.Assert( vals.Length == 2, "Expected x,y: ", val );
            
            return new Vector2( float.Parse(vals[0], CultureInfo.InvariantCulture), float.Parse(vals[1], CultureInfo.InvariantCulture) );
        }
    }

    static class Casts
    {
        /// <summary>
        /// Declared before the converter fields because static fields initialise in textual order.
        /// Each converter's constructor calls Register, which needs this dictionary to exist
        /// already.
        /// </summary>
        static Dictionary<Type,Cast> registery = new Dictionary<Type,Cast>();

        static Cast intCast = new CastInt();
        static Cast floatCast = new CastFloat();
        static Cast stringCast = new CastString();
        static Cast boolCast = new CastBool();
        static Cast colorCast = new CastColor();
        static Cast color32Cast = new CastColor32();
        static Cast vec2Cast = new CastVector2();
        
        public static T Cast<T>( string str )
        {      
            // Handle enum type
            if( typeof(T).IsEnum )
            {
                // Enums bypass the dictionary. The true flag makes name matching case-insensitive,
                // so "red" matches Red, and Enum.Parse also accepts a numeric string.
                return (T)System.Enum.Parse( typeof(T), str, true );
            }
            else
            {
                // A type with no registered converter makes the dictionary indexer throw
                // KeyNotFoundException.
                return (T)Lookup<T>().Invoke(str);
            }
        }

        public static void Register<T>( Cast c )
        {
            registery[typeof(T)] = c;
        }

        static Cast Lookup<T>()
        {
            return registery[typeof(T)];
        }
    }
    
}
