/*
 * Shows a text-entry popup and hands the entered string, or CANCEL_CODE, to a completion callback.
 * InitDialog copies the limits, texts and callback from the init data. The input's onChange then
 * keeps the confirm button enabled only while the length is within limits. OnConfirm and OnCancel
 * both end in HandleComplete, which calls back and closes.
 */
namespace Game.UIControllers.GenericInputStringPopup
{
    using global::Game.UIControllers.Common;
    using global::Game.UIControllers.GenericInputStringPopup.InitData;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;
    using UnityEngine;

    public class GenericInputStringPopupController : DialogController, IPropertyInitialisableDialog<GenericInputStringPopupInitData>
    {
        public const string CANCEL_CODE = "CANCEL";
        [SerializeField]
        private UIInput m_InputField;
        [SerializeField]
        private UILabel m_TitleLabel;
        [SerializeField]
        private UILabel m_BodyLabel;
        [SerializeField]
        private SimpleButton m_ConfirmButton;
        [SerializeField]
        private SimpleButton m_CancelButton;
        [SerializeField]
        private UIAnchor m_ButtonTableAnchor;
        private Call<string> mOnDialogComplete;
        private int mMinChars;
        private int mMaxChars;

        public void InitDialog(GenericInputStringPopupInitData data)
        {
            this.mOnDialogComplete = data.CompleteCallback;
            this.mMinChars = data.MinChars;
            this.mMaxChars = data.MaxChars;
            // The texts are either NGUI localization keys or context strings processed against the
            // root context.
            if (data.UseNguiLocalization)
            {
                Localization instance = Localization.instance;
                this.m_TitleLabel.text = instance.Get(data.TitleTextContext);
                this.m_BodyLabel.text = instance.Get(data.BodyTextContext);
            }
            else
            {
                this.m_TitleLabel.text = Context.Root.Process(data.TitleTextContext);
                this.m_BodyLabel.text = Context.Root.Process(data.BodyTextContext);
            }
            this.m_InputField.characterLimit = this.mMaxChars;
            this.m_InputField.value = data.InputDefault;
            this.m_InputField.onChange.Add(new EventDelegate(new EventDelegate.Callback(this.HandleInputTextChanged)));
            // Called once directly so the confirm button matches the default text before any edit.
            this.HandleInputTextChanged();
            this.m_CancelButton.gameObject.SetActive(data.CanCancel);
            // The button table is hidden and shown again on the next frame. The check inside the
            // delegate covers the dialog or anchor being destroyed before that frame.
            this.m_ButtonTableAnchor.gameObject.SetActive(false);
            Singleton<ThreadManager>.Inst.RunInMainThreadOnNextFrame(delegate {
                if ((this != null) && (this.m_ButtonTableAnchor != null))
                {
                    this.m_ButtonTableAnchor.enabled = true;
                    this.m_ButtonTableAnchor.gameObject.SetActive(true);
                }
            });
        }

        /// <summary>
        /// Drops the callback and the onChange listeners so a destroyed dialog cannot call back.
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            this.mOnDialogComplete = null;
            if (this.m_InputField != null)
            {
                this.m_InputField.onChange.Clear();
            }
            base.OnTaldevexDestroy();
        }

        public void OnConfirm()
        {
            string input = this.m_InputField.value;
            // Input must also be non-empty, so with MinChars 0 an empty field enables the button
            // but confirming does nothing.
            if (((!string.IsNullOrEmpty(input) && (input.Length >= this.mMinChars)) && input.Length <= this.mMaxChars))
            {
                this.HandleComplete(input);
            }
        }

        public void OnCancel()
        {
            // Callers tell a cancel from real input by comparing the result with CANCEL_CODE.
            this.HandleComplete(CANCEL_CODE);
        }

        private void HandleInputTextChanged()
        {
            string text = this.m_InputField.value;
            if ((text.Length >= this.mMinChars) && (text.Length <= this.mMaxChars))
            {
                this.m_ConfirmButton.SetEnabled(true);
            }
            else
            {
                this.m_ConfirmButton.SetEnabled(false);
            }
        }

        private void HandleComplete(string output)
        {
            // The callback runs before Close, and the dialog closes even when no callback is set.
            if (this.mOnDialogComplete != null)
            {
                this.mOnDialogComplete.Process(output);
            }
            this.Close();
        }
    }
}
