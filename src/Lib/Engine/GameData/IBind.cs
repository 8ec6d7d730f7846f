/*
 * Declares a binding that can remove a given bindable from itself.
 */
namespace Lib.Engine.GameData
{
    public interface IBind
    {
        void RemoveBind(IBindable bindable);
    }
}
