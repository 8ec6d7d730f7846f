/*
 * Lets a type append its own IBind entries for a bindable to a list the caller supplies.
 */
using System.Collections.Generic;
namespace Lib.Engine.GameData {
    public interface IBindCustom {
	    void AddCustomBinds(IBindable bind, List<IBind> binds);
    }
}
