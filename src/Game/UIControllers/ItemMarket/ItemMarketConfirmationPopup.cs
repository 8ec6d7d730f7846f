using Game.Controllers.Base;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using System.Text;

namespace Game.UIControllers.ItemMarket
{
  /// <summary>
  /// Lists what the player will actually receive, with at-max items capped to what fits, and sends
  /// the purchase only on agreement.
  /// </summary>
  public class ItemMarketConfirmationPopup : DialogController
  {
    private const string DIALOG_CONTEXT_PATH = "dialog.itemMarketConfirmPopup";

    [UnityEngine.SerializeField]
    private DynamicTaldevexTableComponent m_Table = null;

    private Context mDialogContext;
    private ContextList mListContext;
    private string mCategoryId;
    private string mItemId;
    private int mQuantity;

    /// <summary>
    /// Initializes the diaog.
    /// </summary>
    /// <param name="atMaxErrors"> THe At Max errors</param>
    /// <param name="originalContents">The original Contents of the item.</param>
    /// <param name="categoryId">THe id of the category. Used for item purchasing</param>
    /// <param name="itemId">The id of the itme. Used for item purchasing</param>
    /// <param name="quantity"> The quantity of the item. Used for item purchasing</param>
    public void Init(List<ItemMarketController.PurchaseAtMaxError> atMaxErrors, ContextList originalContents, string categoryId, string itemId, int quantity)
    {
      mCategoryId = categoryId;
      mItemId = itemId;
      mQuantity = quantity;

      // Clearing first drops rows left from an earlier popup, so the list holds only this
      // purchase.
      Context.Root.ClearData(DIALOG_CONTEXT_PATH);
      mDialogContext = Context.Root.Get(DIALOG_CONTEXT_PATH);
      mListContext = mDialogContext.Get("items", () => { return new ContextList(originalContents.ListCount, "popupItems"); });

      //Grab the type-to-max errors
      Dictionary<string, ItemMarketController.PurchaseAtMaxError> typeToMax = new Dictionary<string, ItemMarketController.PurchaseAtMaxError>(atMaxErrors.Count);   
      foreach(ItemMarketController.PurchaseAtMaxError error in atMaxErrors)
      {
        // TypeContext is the content entry, so its type's "type" field is the key.
        string type = error.TypeContext.GetValueOrElse("type.type", string.Empty);
        // Keyed by type name. A later error for the same type replaces an earlier one.
        typeToMax[type] = error;
      }

      //Add all the items in the contents contextlist that will be gotten.
      int newDataIndex = 0;
      List<string> displayContexts = new List<string>(originalContents.ListCount);
      StringBuilder pathBuilder = new StringBuilder().Append('/').Append(DIALOG_CONTEXT_PATH).Append(".items.");
      int initialStrLen = pathBuilder.Length;
      System.Action<string, int> addItem = (typeName, qty) =>
      {
        // Rows use consecutive numeric keys, so items that are skipped leave no gaps.
        Context targetContext = mListContext.Get(newDataIndex.ToString());

        displayContexts.Add(pathBuilder.AppendAndReset(newDataIndex, initialStrLen));
        newDataIndex++;

        targetContext["type"] = ">!/objects." + typeName;
        // The callers already multiply by quantity, so the value is stored as passed. For example,
        // quantity 2 and base 5 is passed in and stored as 10.
        targetContext["quantity"] = qty;
      };

      originalContents.ForEachListValue((index, data) =>
      {
        Context item = (Context)data;
        Context typeContext = item.Exists("type") as Context;
        if (typeContext != null)
        {
          // The lookup key is read from the type context's "type" field, matching how the errors
          // are keyed.
          string type = typeContext.GetValueOrElse("type", string.Empty);

          //If we are atMax, just use the error value. Otherwise add the generic quantity in.
          ItemMarketController.PurchaseAtMaxError maxError;
          if (typeToMax.TryGetValue(type, out maxError))
          {
            // A capped item that will give nothing is left off the list entirely.
            if (maxError.WillGet > 0)
            {
              addItem(type, maxError.WillGet);
            }
          }
          else
          {
            int itemQuantity = item.GetValueOrElse("quantity", 0);
            addItem(type, itemQuantity * quantity);
          }
        }
      });

      //Add the context list to the item.
      m_Table.AddItems(displayContexts, false);
      m_Table.OnDataUpdated(false);
    }

    protected override void OnTaldevexDestroy()
    {
      base.OnTaldevexDestroy();

      if (Context.Root != null)
      {
        Context.Root.ClearData(DIALOG_CONTEXT_PATH);
      }

      mDialogContext = null;
      mListContext = null;
    }

    public void OnAgreeClicked()
    {
      ItemMarketController controller = Singleton<global::Game.Entity.RootView>.Inst.BaseControl.ItemMarket;
      if (Disposable.IsAlive(controller) && !string.IsNullOrEmpty(mItemId))
      {
        // A purchase is requested only if the controller is alive and an item id is set; the popup
        // closes either way.
        controller.RequestPurchaseItem(mCategoryId, mItemId, mQuantity);
      }
      Close();
    }
  }
}
