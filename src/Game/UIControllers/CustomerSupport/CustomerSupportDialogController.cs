/*
 * Concrete support form that reads email, subject and description from UIInput fields and the
 * category from the serialized CurrentSupportCategory, which the category popup can replace. On
 * wake, it resolves the label and watermark strings through Context.Root and prefills the email
 * from the player settings when they exist. The send button calls the base class's
 * SubmitSupportMessage, and the base class later calls OnSupportRequestLodged with the result.
 */
namespace Game.UIControllers.CustomerSupport
{
using Data;
using global::Game.Descriptor.Framework;
using global::Game.Entity;
using Lib.Core.Process;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Core.Utils;
using System.Collections.Generic;
using UnityEngine;

public sealed class CustomerSupportDialogController : CustomerSupportDialogBase 
{
    [SerializeField]
    private bool CloseOnComplete;
    [SerializeField]
    private UILabel CategoryLabel;
    [SerializeField]
    private UIInput EmailLabel;
    [SerializeField]
    private string EmailWatermark;
    [SerializeField]
    private UIInput SubjectLabel;
    [SerializeField]
    private string SubjectWatermark;
    [SerializeField]
    private UIInput DescriptionLabel;
    [SerializeField]
    private string DescriptionWatermark;

    [SerializeField]
    private CSSupportCategory CurrentSupportCategory;
    
    /// <summary>
    /// True from queuing the category popup until it has loaded, so repeated clicks in between
    /// queue only one popup.
    /// </summary>
    private bool mLoadingCategoryPopup;

    protected override string Email
    {
        get { return EmailLabel.value; }
    }

    protected override string SupportCode
    {
        get { return CurrentSupportCategory.SupportCode; }
    }

    protected override string Subject
    {
        get { return SubjectLabel.value; }
    }

    protected override string Description
    {
        get { return DescriptionLabel.value;  }
    }

    protected override void Awake()
    {
        base.Awake();

        CategoryLabel.text = Context.Root.Process(CurrentSupportCategory.DisplayName);
        EmailLabel.defaultText = Context.Root.Process(EmailWatermark);
        SubjectLabel.defaultText = Context.Root.Process(SubjectWatermark);
        DescriptionLabel.defaultText = Context.Root.Process(DescriptionWatermark);

        FrameworkPlayerSettingsDescr descr = Singleton<RootView>.Inst.FrameworkPlayerSettings;
        if(descr != null)
        {
            EmailLabel.value = descr.Email;
        }
    }

    protected override void OnSupportRequestLodged(bool success, Dictionary<string, object> apiResponse)
    {
        // On success, only subject and description are cleared, so email and category carry over
        // to the next request. On failure, every field is kept so the player can send again.
        if(success)
        {
            SubjectLabel.value = string.Empty;
            DescriptionLabel.value = string.Empty;
            
            Singleton<GameEventManager>.Inst.AddPopupDialog("CS_SUCCESS", 
                "[/s.dialog_mr_title]", 
                "[/s.customer_support_send_success]", 
                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue));
            
            // With CloseOnComplete off, the dialog stays open after the success popup is queued.
            if(CloseOnComplete)
            {
                this.Close();
            }
        }
        else
        {
            Singleton<GameEventManager>.Inst.AddPopupDialog("CS_FAILED", 
                "[/s.dialog_mr_title]", 
                "[/s.customer_support_failed]", 
                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue));
        }
    }
    
    public void OnSendSupportRequestClick()
    {
        SubmitSupportMessage();
    }

    public void ShowCategoryPopup()
    {
        if(mLoadingCategoryPopup) return;
        mLoadingCategoryPopup = true;
        
        Singleton<UIManager>.Inst.QueueDialog(
            "Control Settings Popup", 
            "UIAssets/Prefabs/CustomerSupport/CSCategoryPopup.prefab", 
            Call<GameObject>.Make(OnCategoryPopupLoaded));
    }
    
    private void OnCategoryPopupLoaded(GameObject obj)
    {
        mLoadingCategoryPopup = false;
        // If the loaded object has no category popup component, no callback is registered and the
        // current category stays as it was.
        var catPopup = obj.GetComponent<CustomerSupportCategoryPopupController>();
        if(catPopup != null)
        {
            catPopup.Init(Call<CSSupportCategory>.Make(OnCategorySelected));
        }
    }

    private void OnCategorySelected(CSSupportCategory categoryType)
    {
        // The label is refreshed here because Awake sets it only once, from the initial category.
        CurrentSupportCategory = categoryType;        
        CategoryLabel.text = Context.Root.Process(CurrentSupportCategory.DisplayName);
    }
}
}
