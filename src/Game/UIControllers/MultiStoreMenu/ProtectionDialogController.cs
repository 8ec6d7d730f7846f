/*
 * Store dialog that reports its analytics events under the "Protection" tag.
 */
namespace Game.UIControllers.MultiStoreMenu
{
    class ProtectionDialogController : ResourceProtectionStoreDialogController
    {
        protected override string DialogTag { get { return "Protection"; } }
    }
}
