/*
 * A dialog controller that adds no behaviour to DialogController.
 */
using Lib.Engine.UIManagement;

namespace Game.UIControllers.DynamicStore
{
    public class StoreInfoPopupController : DialogController
    {
    }
}
