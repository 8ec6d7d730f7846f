/*
 * Store dialog that reports its analytics events under the "Resources" tag.
 */
namespace Game.UIControllers.MultiStoreMenu
{
    class ResourcesDialogController : ResourceProtectionStoreDialogController
    {
        protected override string DialogTag { get { return "Resources"; } }
    }
}
