/*
 * A popup dialog that fills its title, message and buttons either from a context node, where each
 * known button id set to 1 adds a button, or from init data with explicit button setups. Init must
 * run first because it finds the layout components, sizes the button array and sets the expected
 * button count. Each AddButton loads a prefab asynchronously, and OnButtonLoaded adds the button
 * and hooks its click to the shared callback. Once the expected count has loaded, Update waits a
 * few frames, lays out the table and raises alpha from the 0 set in Awake. The tutorial script
 * stays paused from Awake until destroy.
 */
using UnityEngine;
using System.Collections.Generic;

using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Process;

using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;

using Game;
using Game.Entity;
using Game.UIControllers.Common;

using Lib.Engine.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Script;
using Lib.Engine.Audio;
using Lib.Engine;

public class GenericPopupDialogController 
    : DialogController, 
    IPropertyInitialisableDialog<Game.UIControllers.GenericPopup.ContextPopupInitData>,
    IPropertyInitialisableDialog<Game.UIControllers.GenericPopup.GenericPopupInitData>,
    IPropertyInitialisableDialog<Game.UIControllers.GenericPopup.ErrorPopupInitData>,
    IPropertyInitialisableDialog<Game.UIControllers.GenericPopup.PriorityErrorPopupInitData>
{
    public const string ID_OK = "ok";
    public const string kOk = ID_OK;
    public const string kCancel = ID_CANCEL;
    public const string ID_CANCEL = "cancel";
    public const string ID_SPEEDUP = "speedup";
    public const string ID_YES = "yes";
    public const string ID_NO = "no";
    public const string ID_RATE_NOW = "ratenow";
    public const string ID_REMIND_LATER = "remindlater";
    public const string ID_NO_THANKS = "nothanks";
    public const string ID_SEND_FEEDBACK = "feedback";

    public const string LABEL_OK = "[/s.ok:U]";
    public const string LABEL_CANCEL = "[/s.contextbutton_cancel:U]";
    public const string LABEL_SPEEDUP = "[/s.speedup:U]";
    public const string LABEL_YES = "[/s.yes:U]";
    public const string LABEL_NO = "[/s.no:U]";
    public const string LABEL_RATE_NOW = "[/s.rate_now:U]";
    public const string LABEL_REMIND_LATER = "[/s.remind_later:U]";
    public const string LABEL_NO_THANKS = "[/s.no_thanks:U]";
    public const string LABEL_SEND_FEEDBACK = "[/s.send_feedback:U]";

    public const string SCRATCH_COLOUR_YELLOW = "#ffb659";
    public const string SCRATCH_COLOUR_RED = "#ff5959";
    public const string SCRATCH_COLOUR_WHITE = "#ffffff";

    public enum ButtonName
    {
        Ok,
        Cancel,
        Yes,
        No
    }

    public enum ButtonType
    {
        Blue,
        GenBlue,
        Instant,
        Gold,
        Red,
    }

    /// <summary>
    /// Describes one button for AddButton(ButtonSetup). A null label becomes the close label, a
    /// null contextpath becomes empty, and a null id becomes the lowercased label.
    /// </summary>
    public struct ButtonSetup
    {
        public ButtonType buttonType;
        public string label;
        public string contextpath;
        public string id;
        public bool isBackButtonDefault;

        public ButtonSetup(ButtonType buttonType, string label, string id, string contextpath = "", bool isBackButtonDefault = false)
        {
            this.buttonType = buttonType;
            this.label = label;
            this.id = id;
            this.contextpath = contextpath;
            this.isBackButtonDefault = isBackButtonDefault;            
        }
    }

    /// <summary>
    /// With no buttons and no quit-on-close, the back button spawns the quit-game popup when this
    /// is set instead of just closing.
    /// </summary>
    [SerializeField]
    private bool m_QuitPromptIfZeroButtons = true;
    public bool CanCloseOnButtonInput
    {
        get { return mCanClose; }
        set { mCanClose = value; }
    }
    /// <summary>
    /// When false, a click still runs the callback but leaves the popup open.
    /// </summary>
    private bool mCanClose = true;

    public virtual bool CanPauseTutorial
    {
        get { return true; }
    }

    /// <summary>
    /// Holds a button id, and BackButtonClose triggers the button whose GameObject has that name.
    /// </summary>
    public string DefaultAction
    {
        get { return mDefaultAction; }
        set { mDefaultAction = value; }
    }

    public GameObject ButtonContainer;
    public UILabel HeaderLabel;
    public ContextLabelComponent ContentLabel;

    protected override void Awake()
    {
        // The popup starts invisible and is revealed only in UpdatePositionAndDisplay. UIPanel is
        // used when the object has no UIWidget.
        if (GetComponent<UIWidget>() != null)
        {
            GetComponent<UIWidget>().alpha = 0.0f;
        }
        else
        {
            GetComponent<UIPanel>().alpha = 0.0f;
        }

        // The tutorial pause taken here is undone in OnTaldevexDestroy, so mPausedTutorial keeps the
        // pause and unpause balanced.
        if ((CanPauseTutorial) && (!mPausedTutorial))
        {
            Singleton<ScriptManager>.Inst.Pause();
            // Allow popup to response to tutorial's screen touch
            gameObject.SetTagRecursive("IgnoreTutorialLock");
            mPausedTutorial = true;
        }

        base.Awake();
        // Update stays off until the last expected button loads and OnButtonLoaded re-enables it.
        enabled = false;
    }

    public void TestDialog()
    {
        // Declares one button but adds two, so the layout is triggered by the first load and the
        // second load overruns the one-slot array.
        Init("[/s.dialog_atkv_title]", "[/s.dialog_atkv_message]", Call<GameObject>.Make(TestClick), 1, string.Empty, false);
        AddButton(ButtonType.GenBlue, "YES", string.Empty, ID_YES);
        AddButton(ButtonType.GenBlue, "NO", string.Empty, ID_NO);
    }

    private void TestClick(GameObject go)
    {
        Debug.Log("test callback success.");
    }

    public override void BackButtonClose()
    {
        if (!IsDismissable)
            return;

        // mButtons is sized by the declared count, so this branch follows Init and not how many
        // buttons have loaded.
        if (mButtons.Length > 0)
        {
            if (string.IsNullOrEmpty(mDefaultAction))
            {
                // no default action, so close the popup
                base.BackButtonClose();
            }
            else
            {
                for (int i = 0; i < mButtons.Length; i++)
                {
                    // Buttons are matched by GameObject name, which OnButtonLoaded sets to the
                    // button id.
                    if (mButtons[i].Button.name == mDefaultAction)
                    {                        
                        TriggerBackButtonDefaultAction(mButtons[i].Button.gameObject);
                        return;
                    }
                }

                // close the popup if there is no back-button action found (failsafe)
                base.BackButtonClose();
            }            
        }
        else if (mQuitGameOnClose)
        {
            Game.Game.Inst.DelayedGameQuit();
            Close();
        }
        else if (m_QuitPromptIfZeroButtons)
        {
            Singleton<RootView>.Inst.SpawnQuitGamePopup(RootView.LAYER_WARNING_DIALOGS, 0);
        }
        else
        {
            base.BackButtonClose();
        }
    }

    protected override void OnTaldevexDestroy()
    {
        // Unhooks the click handler from every filled slot and then lifts the tutorial pause taken
        // in Awake.
        if (mButtons != null)
        {
            for (int i = 0; i < mButtons.Length; i++)
            {
                if ((mButtons[i] != null) && (mButtons[i].Button != null) && (mButtons[i].Button.gameObject != null))
                {
                    UIEventListener.Get(mButtons[i].Button.gameObject).onClick -= CloseDialogCallback;
                }
            }
        }

        if ((CanPauseTutorial) && (mPausedTutorial))
        {
            Singleton<ScriptManager>.Inst.UnPause();
            mPausedTutorial = false;
        }
        mButtons = null;
        base.OnTaldevexDestroy();
    }

    private void CloseDialogCallback(GameObject obj)
    {
        // This is the shared click handler for all buttons. The caller's callback receives the
        // clicked button object and can tell buttons apart by its name, which is the id.
        if (mCallback != null)
        {
            mCallback.Process(obj);
        }

        if (CanCloseOnButtonInput)
        {
            Close();
        }
    }

    /// <summary>
    /// The default back action behaves exactly like clicking that button, and subclasses may
    /// override it.
    /// </summary>
    virtual protected void TriggerBackButtonDefaultAction(GameObject obj)
    {
        CloseDialogCallback(obj);
    }

    private void Update()
    {
        // -1 means no layout is pending. After the last load sets the count to 0, the next two
        // Updates step it to 1 and 2, and the third runs UpdateTable.
        if (mUpdateTableFrameCount < 0)
            return;

        if (mUpdateTableFrameCount > 1)
        {
            UpdateTable();
        }
        else
        {
            ++mUpdateTableFrameCount;
        }
    }

    private void UpdateTable()
    {
        // Resetting to -1 and disabling the component makes the layout run once per load cycle.
        mUpdateTableFrameCount = -1;
        mButtonTable.UpdateNow();
        UpdatePositionAndDisplay();
        enabled = false;
    }

    private void UpdatePositionAndDisplay()
    {
        // The stretch and anchor are enabled only here so they are applied against the laid-out
        // button table before the popup becomes visible.
        mButtonStretch.enabled = true;
        mButtonStretch.UpdateNow();
        mButtonAnchor.enabled = true;
        mButtonAnchor.UpdateNow();
        if (GetComponent<UIWidget>() != null)
        {
            GetComponent<UIWidget>().alpha = 1.0f;
        }
        else
        {
            GetComponent<UIPanel>().alpha = 1.0f;
        }

        // Allow popup to response to tutorial's screen touch
        if (mForceInteractableInTutorial)
        {
            gameObject.SetTagRecursive("IgnoreTutorialLock");
        }
    }

    private void InitButtonPopup(Game.UIControllers.GenericPopup.ButtonPopupInitData data)
    {
        // Shared by the three button-list init types. The declared count is Buttons.Length and
        // every entry is added, so the layout trigger is reached once they all load.
        Init(data.Title, data.Message, data.Callback, data.Buttons.Length, data.ContextPath, data.ForceInteractableInTutorial);
        CanCloseOnButtonInput = data.CanCloseOnButtonInput;
        if (!string.IsNullOrEmpty(data.BackButtonCallback))
        {
            // A button added below with isBackButtonDefault replaces this value.
            mDefaultAction = data.BackButtonCallback;
        }

        mQuitGameOnClose = data.QuitGameOnClose;

        for (int i = 0; i < data.Buttons.Length; ++i)
        {
            AddButton(data.Buttons[i]);
        }

        // This only ever turns IsDismissable on and never clears it.
        if (data.Dismissable)
        {
            IsDismissable = true;
        }
    }

    #region IPropertyInitialisableDialog
    public void InitDialog(Game.UIControllers.GenericPopup.ContextPopupInitData data)
    {
        // A context-driven popup, where the buttons come from the context node and not from the
        // data.
        Init(data.ContextString, data.Callback, data.ContextPath);
        if (!string.IsNullOrEmpty(data.BackButtonCallback))
        {
            mDefaultAction = data.BackButtonCallback;
        }

        CanCloseOnButtonInput = data.CanCloseOnButtonInput;
    }

    public void InitDialog(Game.UIControllers.GenericPopup.GenericPopupInitData data)
    {
        InitButtonPopup(data);
    }

    public void InitDialog(Game.UIControllers.GenericPopup.ErrorPopupInitData data)
    {
        InitButtonPopup(data);
    }

    public void InitDialog(Game.UIControllers.GenericPopup.PriorityErrorPopupInitData data)
    {
        InitButtonPopup(data);
    }
    #endregion

    protected virtual void InitPopup()
    {
        // Each component is the first match under ButtonContainer, inactive ones included. An
        // empty result makes the [0] index throw.
        mButtonTable = ButtonContainer.GetComponentsInChildren<UITable>(true)[0];
        mButtonAnchor = ButtonContainer.GetComponentsInChildren<UIAnchor>(true)[0];
        mButtonStretch = ButtonContainer.GetComponentsInChildren<UIStretch>(true)[0];
    }

    // called for the context initialised popups 
    virtual public void Init(string contextStr, Call<GameObject> callback, string path)
    {
        // An empty path keeps the object's current context.
        if (!string.IsNullOrEmpty(path))
        {
            gameObject.SetContext(path);
        }
        Init(contextStr, callback);
    }

    // called for the context initialised popups 
    virtual public void Init(string contextStr, Call<GameObject> callback)
    {
        // Title and message come from the node at contextStr, and missing keys give empty text.
        // Each id in mContextButtonTypes whose value is 1 adds a button labelled by the same index
        // in mContextButtonKeys. For example, ok=1 and cancel=1 give an OK and a Cancel button in
        // that order.
        InitPopup();
        Context context = Context.Root.Get(contextStr);
        
        mCallback = callback;

        string title = context.GetValueOrElse("title", string.Empty);
        string content = context.GetValueOrElse("message", string.Empty);

        HeaderLabel.text = context.Process(title);
        SetContentLabelText(content);

        List<string> buttontextIds = new List<string>();
        List<string> buttonIds = new List<string>();

        for (int i = 0; i < mContextButtonTypes.Length; ++i)
        {
            int value;
            if (context.TryGetValue(mContextButtonTypes[i], out value)
                && (value == 1)) // the value should always be 1 for the button to be included
            {
                buttonIds.Add(mContextButtonTypes[i]);
                buttontextIds.Add(mContextButtonKeys[i]);
            }
        }

        string defaultBtn;
        // A non-empty defaultBtn in the context sets the back-button default action.
        if (context.TryGetValue("defaultBtn", out defaultBtn) && !string.IsNullOrEmpty(defaultBtn))
        {
            DefaultAction = defaultBtn;
        }

        // The counter, array and expected count must be ready before any AddButton, since
        // OnButtonLoaded fills mButtons by index and compares against mNumButtons.
        mCurrentNumButtons = 0;
        mNumButtons = buttonIds.Count;
        mButtons = new SimpleButton[mNumButtons];

        // With no buttons, no load will ever trigger the layout, so the popup is revealed
        // immediately.
        if (mNumButtons == 0)
        {
            UpdatePositionAndDisplay();
        }

        for (int i=0; i<buttonIds.Count; ++i) {
            // speedup uses the Instant type, which loads the gold prefab, and every other id is
            // GenBlue.
            if (buttonIds[i] == ID_SPEEDUP)
            {
                AddButton(ButtonType.Instant, Context.Root.Process(buttontextIds[i]), string.Empty, buttonIds[i]);
            }
            else
            {
                AddButton(ButtonType.GenBlue, Context.Root.Process(buttontextIds[i]), string.Empty, buttonIds[i]);
            }
        }
    }

    /// <summary>
    /// numButtons must match the number of AddButton calls that follow, because layout and reveal
    /// wait until exactly that many buttons have loaded.
    /// </summary>
    virtual public void Init(string title, string content, Call<GameObject> callback, int numButtons, string path = "", bool forceInteractableInTutorial = false)
    {
        if (!string.IsNullOrEmpty(path))
        {
            gameObject.SetContext(path);
        }

        // Allow popup to response to tutorial's screen touch
        mForceInteractableInTutorial = forceInteractableInTutorial;

        InitPopup();

        mButtons = new SimpleButton[numButtons];
        mCallback = callback;
        HeaderLabel.text = Context.Root.Process(title);
        SetContentLabelText(content);
        mCurrentNumButtons = 0;
        mNumButtons = numButtons;

        // A zero-button popup is revealed here, since no load will trigger it.
        if (mNumButtons == 0)
        {
            UpdatePositionAndDisplay();
        }
    }

    private void SetContentLabelText(string text)
    {
        if (ContentLabel != null)
        {
            ContentLabel.SetText(text);
        }
    }

    public void AddButton(ButtonSetup setup)
    {
        // A null id here makes the default action null.
        if (setup.isBackButtonDefault)
        {
            DefaultAction = setup.id;
        }
        // For example, label YES with no id gets the id yes.
        AddButton(setup.buttonType, (setup.label == null) ? "[/s.close:U]" : setup.label, (setup.contextpath == null) ? string.Empty : setup.contextpath, (setup.id == null) ? setup.label.ToLower() : setup.id);
    }

    /// <summary>
    /// The container is created at call time, before the prefab load finishes, and is named with
    /// the id followed by _container.
    /// </summary>
    private GameObject AddButtonContainer(string id)
    {
        string containerName = StringUtil.EmptyStringBuilder.Append(id).Append("_container").ToString();
        GameObject buttonContainer = NGUITools.AddChild(mButtonTable.gameObject);
        buttonContainer.name = containerName;

        return buttonContainer;
    }

    /// <summary>
    /// Chooses a prefab by type and loads it asynchronously, passing the new container, label,
    /// context, id and callback through to OnButtonLoaded. Instant loads GoldButton while Gold
    /// loads GenericGoldButton.
    /// </summary>
    public void AddButton(ButtonType type, string label, string context, string id, Call<SimpleButton> callback = null)
    {
        if (type == ButtonType.Blue)
        {
            Singleton<DataManager>.Inst.Load<GameObject, string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/BlueButton.prefab", OnButtonLoaded, AddButtonContainer(id), label, context, id, callback);
        }
        else if (type == ButtonType.GenBlue)
        {
            Singleton<DataManager>.Inst.Load<GameObject, string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/GenericBlueButton.prefab", OnButtonLoaded, AddButtonContainer(id), label, context, id, callback);
        }
        else if (type == ButtonType.Gold)
        {
            Singleton<DataManager>.Inst.Load<GameObject, string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/GenericGoldButton.prefab", OnButtonLoaded, AddButtonContainer(id), label, context, id, callback);
        }
        else if (type == ButtonType.Red)
        {
            Singleton<DataManager>.Inst.Load<GameObject, string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/RedButton.prefab", OnButtonLoaded, AddButtonContainer(id), label, context, id, callback);
        }
        else if (type == ButtonType.Instant)
        {
            Singleton<DataManager>.Inst.Load<GameObject, string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/GoldButton.prefab", OnButtonLoaded, AddButtonContainer(id), label, context, id, callback);
        }
    }

    private void OnButtonLoaded(object obj, GameObject parent, string label, string context, string id, Call<SimpleButton> callback) 
    {
        GameObject prefab = obj as GameObject;
        // The assert checks obj while the cast result is what gets used, so a non-GameObject asset
        // passes it.
        DebugUtils.Assert(obj != null, "OnButtonLoaded: obj is null");
        
        GameObject button = NGUITools.AddChild(parent, prefab);

        // Places the button above every depth currently used under the popup.
        NGUITools.AdjustDepth(button, NGUITools.CalculateNextDepth(gameObject));

        // Allow popup to response to tutorial's screen touch
        if (CanPauseTutorial)
        {
            // Buttons are tagged so they still respond under the tutorial lock.
            button.SetTagRecursive("IgnoreTutorialLock");
        }

        SimpleButton simpleButton = button.GetComponent<SimpleButton>();

        if ((simpleButton != null) && (simpleButton.LabelComponent != null))
        {
            simpleButton.LabelComponent.SetText(label);
        }
         
        simpleButton.PathComponent.Path = context;
        // Slots fill in the order loads complete, which can differ from the AddButton order.
        mButtons[mCurrentNumButtons] = simpleButton;
        mCurrentNumButtons++;

        UIEventListener.Get(simpleButton.Button.gameObject).onClick += CloseDialogCallback;

        // The name is the id that BackButtonClose matches and the click callback sees.
        simpleButton.Button.name = id;

        // Reformat buttons once all have been loaded
        if (mCurrentNumButtons == mNumButtons)
        {
            // The last expected load starts the frame count that Update uses to lay out the table.
            mUpdateTableFrameCount = 0;
            enabled = true;
        }

        if (callback != null)
        {
            // The per-button callback runs after the button is labelled, stored, hooked and named.
            callback.Process(simpleButton);
        }
    }

    public static ButtonSetup[] OkButtonSetup(ButtonType btype = ButtonType.GenBlue)
    {
        // The initializer leaves contextpath null, and AddButton(ButtonSetup) turns that into an
        // empty string.
        ButtonSetup[] buttonsetups = new ButtonSetup[1]{
            new ButtonSetup{ buttonType = btype, id = ID_OK, label = LABEL_OK }
        };
        return buttonsetups;
    }

    /// <summary>
    /// Maps each name to its predefined setup, keeping order and allowing repeats. For example, Yes
    /// and No give two GenBlue buttons with ids yes and no.
    /// </summary>
    public static ButtonSetup[] GetButtonsSetup(params ButtonName[] bNames)
    {
        ButtonSetup[] buttons = new ButtonSetup[bNames.Length];
        for(int i=0; i<bNames.Length; ++i)
        {
            buttons[i] = namedButtonSetupInfo[bNames[i]];
        }
        return buttons;
    }

    /// <summary>
    /// Cancel is the only predefined red button, and the others are GenBlue.
    /// </summary>
    private static Dictionary<ButtonName, ButtonSetup> namedButtonSetupInfo = new Dictionary<ButtonName, ButtonSetup>() {
        { ButtonName.Ok, 
            new ButtonSetup( ButtonType.GenBlue, LABEL_OK, ID_OK ) 
        },
        { ButtonName.Cancel, 
            new ButtonSetup( ButtonType.Red, LABEL_CANCEL, ID_CANCEL ) 
        },
        { ButtonName.Yes, 
            new ButtonSetup( ButtonType.GenBlue, LABEL_YES, ID_YES ) 
        },
        { ButtonName.No,
            new ButtonSetup( ButtonType.GenBlue, LABEL_NO, ID_NO ) 
        },
    };

    private bool mPausedTutorial = false;
    private UITable mButtonTable;
    private UIAnchor mButtonAnchor;
    private UIStretch mButtonStretch;

    private int mNumButtons;
    private int mCurrentNumButtons;
    private SimpleButton[] mButtons;
    private Call<GameObject> mCallback;
    /// <summary>
    /// -1 means idle, and 0 to 2 count frames since the last load (see Update).
    /// </summary>
    private int mUpdateTableFrameCount = -1;
    /// <summary>
    /// An empty value makes the back button close the popup when buttons exist.
    /// </summary>
    private string mDefaultAction = string.Empty;
    private bool mForceInteractableInTutorial = false;
    private bool mQuitGameOnClose = false;
    /// <summary>
    /// Parallel to mContextButtonKeys, where the id at each index pairs with the label at the same
    /// index.
    /// </summary>
    private static readonly string[] mContextButtonTypes = new string[] {  
        GenericPopupDialogController.ID_OK, 
        GenericPopupDialogController.ID_CANCEL, 
        GenericPopupDialogController.ID_SPEEDUP, 
        GenericPopupDialogController.ID_YES, 
        GenericPopupDialogController.ID_NO 
    };

    // These are effectively i18n-escaped
    private static readonly string[] mContextButtonKeys = new string[] {
        GenericPopupDialogController.LABEL_OK,
        GenericPopupDialogController.LABEL_CANCEL,
        GenericPopupDialogController.LABEL_SPEEDUP,
        GenericPopupDialogController.LABEL_YES,
        GenericPopupDialogController.LABEL_NO
    };
}
