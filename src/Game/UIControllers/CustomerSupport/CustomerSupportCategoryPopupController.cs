/*
 * Popup that lists the serialized support categories as radio buttons, reports the one the player
 * picks to the callback given to Init, then closes. Each button's identifier is its category's
 * support code, which is how a click is matched back to a category.
 */
namespace Game.UIControllers.CustomerSupport
{
using Data;
using Common;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using UnityEngine;

public sealed class CustomerSupportCategoryPopupController : DialogController
{
    [SerializeField]
    private RadioButtonList RadioButtons;
    [SerializeField]
    private CSSupportCategory[] Categories;
    
    private bool mHaveRunStart;
    private Call<CSSupportCategory> mCallbackOnSelected;
    
    public void Init(Call<CSSupportCategory> callOnSelected)
    {
        this.mCallbackOnSelected = callOnSelected;
    }
    
    private void Start()
    {
        if(mHaveRunStart) return;
        mHaveRunStart = true;
        
        foreach(var cat in Categories)
        {
            RadioButtons.AddButton(cat.DisplayName, cat.SupportCode);
        }
        RadioButtons.OnRadioButtonClicked += this.OnRadioButtonClicked;
    }

    private void OnRadioButtonClicked(RadioButton button)
    {
        if(mCallbackOnSelected != null)
        {
            foreach(var cat in Categories)
            {
                if(cat.SupportCode == button.Identifier)
                {
                    mCallbackOnSelected.Process(cat);
                    break;
                }
            }
            
            // Clearing the callback means it fires at most once. A click before Init, or one with
            // no matching code, only closes the popup.
            mCallbackOnSelected = null;
        }
        
        Close();
    }
}
}
