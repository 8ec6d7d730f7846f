using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.ItemMarket.InitData
{
  public sealed class ItemMarketInitData : DialogInitProperties
  {
    /// <summary>
    /// Callback to give the Item Market options to execute once it is loaded fully.
    /// </summary>
    private Call mCallbackOnFirstLoad;

    /// <summary>
    /// The item to select after load
    /// </summary>
    private string mMarketLink = string.Empty;

    /// <summary>
    /// Whether to show the proprietor of this market, used by cross-server markets.
    /// </summary>
    private bool mShowProprietor = true;


    public string MarketLink
    {
      get { return mMarketLink; }
      set { mMarketLink = value; }
    }

    public Call CallOnFirstLoad
    {
      get { return mCallbackOnFirstLoad; }
      set { mCallbackOnFirstLoad = value; }
    }

    public bool ShowProprietor
    {
      get { return mShowProprietor; }
      set { mShowProprietor = value; }
    }

    public override bool CanLoadDialog()
    {
      // The market cannot open while the base is in combat; a message popup is raised instead and
      // the load is refused.
      if(Singleton<global::Game.Entity.RootView>.Inst.BaseInCombat)
      {
        Singleton<global::Game.UIControllers.GameEventManager>.Inst.AddPopupDialog("buaim", "/dialog.messagebox.buaim", null);
        return false;
      }

      return base.CanLoadDialog();
    }
  }
}
