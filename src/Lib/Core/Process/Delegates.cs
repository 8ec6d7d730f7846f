/*
 * Void delegates named Delegate for zero to seven arguments; inside this namespace the bare name
 * means these types, not System.Delegate.
 */
using System;

namespace Lib.Core.Process
{
	public delegate void Delegate();
	public delegate void Delegate<A>(A a);
	public delegate void Delegate<A,B>(A a, B b);
	public delegate void Delegate<A,B,C>(A a, B b, C c);
	public delegate void Delegate<A,B,C,D>(A a, B b, C c, D d);
	public delegate void Delegate<A,B,C,D,E>(A a, B b, C c, D d, E e);
	public delegate void Delegate<A,B,C,D,E,F>(A a, B b, C c, D d, E e, F f);
	public delegate void Delegate<A,B,C,D,E,F,G>(A a, B b, C c, D d, E e, F f, G g);
}
