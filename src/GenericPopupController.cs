/*
 * A dialog that reports each click on its buttons through OnButtonPress, passing the clicked
 * button's GameObject name.
 */
using Lib.Engine.UIManagement;
using System;
using UnityEngine;


public class GenericPopupController : DialogController
{
    public event Action<string> OnButtonPress;


    protected override void Awake()
    {
        // Inactive children are included too, and OnTaldevexDestroy runs the same search to unhook
        // the handler.
        UIButton[] buttons = base.GetComponentsInChildren<UIButton>(true);
        for (int i = 0; i < buttons.Length; ++i)
        {
            UIEventListener.Get(buttons[i].gameObject).onClick += OnButtonClick;
        }
    }

    protected override void OnTaldevexDestroy()
    {
        UIButton[] buttons = base.GetComponentsInChildren<UIButton>(true);
        for (int i = 0; i < buttons.Length; ++i)
        {
            UIEventListener.Get(buttons[i].gameObject).onClick -= OnButtonClick;
        }

        base.OnTaldevexDestroy();
    }

    private void OnButtonClick(GameObject obj)
    {
        if (OnButtonPress != null)
        {
            OnButtonPress(obj.name);
        }
    }
}
