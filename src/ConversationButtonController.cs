using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Controllers.Messaging;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers;
using Game.Entity;

/// <summary>
/// A table row for one private conversation, bound to that conversation's context path.
/// </summary>
[RequireComponent(typeof(ContextPathComponent))]
public class ConversationButtonController : DynamicTaldevexTableItem
{
    #region private members //////////////////////////////////////////////
    [SerializeField]
    private MultiStateButton m_MultiStateButton = null;
    #endregion //////////////////////////////////////////////
    
    #region nonpublic methods /////////////////////////////////////////////
    /// <summary>
    /// Called when the component is destroyed
    /// </summary>
    protected override void OnTaldevexDestroy()
    {
        base.OnTaldevexDestroy();
    }
    #endregion
    
    #region public methods ////////////////////////////////////////////////
    /// <summary>
    /// The current privateConversation data
    /// </summary>
    /// <value>The item data.</value>
    public PrivateConversation ItemData
    {
        // Null when the row's data is not a PrivateConversation.
        get { return Data as PrivateConversation; }
    }

    // accessor for context path, used by message builder to display from the current data set
    // hack for messaging dialog where each row of this has a unique and group wide path
    public ContextPathComponent PathComponent
    {
        get
        {
            // Looked up once and then cached; RequireComponent makes sure the component exists.
            if (this.mPathComponent == null)
            {
                this.mPathComponent = this.gameObject.GetComponent<ContextPathComponent>();
            }
            DebugUtils.Assert( this.mPathComponent != null, "ConversationButtonController: Unable to find path component");
            
            return this.mPathComponent;
        }
    }

    /// <summary>
    /// cause a refresh or binding to update context on enabled of loaded
    /// </summary>
    public void RefreshControl()
    {
        this.gameObject.ForceUpdateContext();
    }

    /// <summary>
    /// The player has clicked the message panel and we're saying
    /// load that message!
    /// </summary>
    public void OnItemPressed()
    {
        // The row's full context path goes with the data so the table can show that conversation's
        // messages.
        this.mTable.OnItemClicked(this.Data, this.PathComponent.FullContextPath);
    }

    /// <summary>
    /// called on the item to set its selected state
    /// </summary>
    public override void Select()
    {
        if (this.m_MultiStateButton != null)
        {
            this.m_MultiStateButton.Selected = true;
        }
        base.Select();
    }

    /// <summary>
    /// called on the item to set its de-selected state
    /// </summary>
    public override void Deselect()
    {
        if (this.m_MultiStateButton != null)
        {
            this.m_MultiStateButton.Selected = false;
        }
        base.Deselect();
    }

    /// <summary>
    /// Raises the delete conversation event.
    /// </summary>
    public void OnDeleteConversation()
    {
        // The popup callback gets the pressed button's object and checks its name, so these ids
        // must match the check in OnDeleteConfirmAction.
        GenericPopupDialogController.ButtonSetup[] setup = new GenericPopupDialogController.ButtonSetup[2];

        setup[0] = new GenericPopupDialogController.ButtonSetup();
        setup[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
        setup[0].label = "[/s.ok:U]";
        setup[0].id = "ok";
        setup[0].contextpath = string.Empty;

        setup[1] = new GenericPopupDialogController.ButtonSetup();
        setup[1].buttonType = GenericPopupDialogController.ButtonType.Red;
        setup[1].label = "[/s.contextbutton_cancel:U]";
        setup[1].id = "cancel";
        setup[1].contextpath = string.Empty;
        GameEventManager.Inst.AddPopupDialog("deleteconvconfm", "[/s.dialog_nesmiss_title]", "[/s.dialog_delete_conversation]", setup, Call<GameObject>.Make(this.OnDeleteConfirmAction), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);   
    }

    private void OnDeleteConfirmAction(GameObject g)
    {
        // Only "ok" deletes; "cancel" and any other button leave the conversation alone.
        if (g.name == "ok")
        {
            ItemData.Delete();
        }
    }

    protected override void OnCreate()
    {
        // The path must be set before base.OnCreate so the binding resolves to this conversation.
        this.PathComponent.Path = this.ItemData.ContextPath;
        base.OnCreate();
    }

    protected override void OnReturn()
    {
        base.OnReturn();
    }
    
    public void OnPlayerInfoClick(){
        GameEventManager.Inst.SpawnPlayerInfoPopup(this.ItemData.PlayerId, null, string.Empty);
    }
    
    #endregion
}
