/*
 * Fills a popup table with the entries of the consumable cost list found under a caller-given
 * context path, and logs a remote error when no list is there.
 */
using Lib.Core.Logging;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.ItemMarket
{
  public class ItemMarketConsCostPopupController :  DialogController
  {
    [UnityEngine.SerializeField]
    private ContextPathComponent m_RootContext = null;

    [UnityEngine.SerializeField]
    private DynamicTaldevexTableComponent m_Table = null;

    private static Logger log = Log.GetLoggerForClass(typeof(ItemMarketConsCostPopupController));

    public void Init(string target)
    {
      // The lookup below reads FullContextPath, so the path must be set first; a target of "x" is
      // looked up at "x.consCost".
      m_RootContext.Path = target + ".consCost";

      ContextList list = Context.Root.Exists(m_RootContext.FullContextPath) as ContextList;

      if (list != null)
      {
        m_Table.AddItems(list.Keys, false);
        m_Table.OnDataUpdated(false);
      }
      else
      {
        log.Remote("ERROR.ItemMarketConsCostPopupController.Init", "Unable to find consumable cost list at path: ", m_RootContext.FullContextPath);
      }
    }
  }
}
