namespace Lib.Core.Process
{
	/// <summary>
	/// Actions of five to twelve arguments. Inside this namespace they hide System's actions of the
	/// same size, so Function.Make and the script libraries' Register take these.
	/// </summary>
	public delegate void Action<A,B,C,D,E>(A a, B b, C c, D d, E e);
	public delegate void Action<A,B,C,D,E,F>(A a, B b, C c, D d, E e, F f);
	public delegate void Action<A,B,C,D,E,F,G>(A a, B b, C c, D d, E e, F f, G g);
	public delegate void Action<A,B,C,D,E,F,G,H>(A a, B b, C c, D d, E e, F f, G g, H h);
	public delegate void Action<A,B,C,D,E,F,G,H,I>(A a, B b, C c, D d, E e, F f, G g, H h, I i);
	public delegate void Action<A,B,C,D,E,F,G,H,I,J>(A a, B b, C c, D d, E e, F f, G g, H h, I i, J j);
	public delegate void Action<A,B,C,D,E,F,G,H,I,J,K>(A a, B b, C c, D d, E e, F f, G g, H h, I i, J j, K k);
	public delegate void Action<A,B,C,D,E,F,G,H,I,J,K,L>(A a, B b, C c, D d, E e, F f, G g, H h, I i, J j, K k, L l);
}
