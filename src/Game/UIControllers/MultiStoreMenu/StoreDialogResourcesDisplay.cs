/*
 * Button handler that opens the buy-coins dialog, passing an empty string and two false flags.
 */
using Lib.Core.Components;
using Game.UIControllers;
using Lib.Core.Utils;

namespace Game.UIControllers.MultiStoreMenu
{
    class StoreDialogResourcesDisplay : TaldevexBehaviour
    {
        public void OnCoinButtonClick()
        {
            Singleton<GameEventManager>.Inst.OpenBuyCoinsDialog(string.Empty, false, false);
        }
    }
}
