/*
 * Declares an object whose bindings can be refreshed or rebuilt on demand.
 */
namespace Lib.Engine.GameData
{
    public interface IBindable
    {
        void UpdateBind();

        void RecreateBinds();
    }
}
