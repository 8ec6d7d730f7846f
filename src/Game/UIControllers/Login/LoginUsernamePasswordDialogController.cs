/*
 * Modal username and password entry that strips spaces as the player types and enables Confirm
 * only while both lengths are within configured bounds. On confirm it hands the entered values to
 * a callback and then closes. InitDialog must run first: it copies the limits and callback from
 * LoginUsernamePasswordDialogInitData and registers the change handler on both fields.
 */
using System;
using Game.Accounts;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Process;
using Lib.Engine.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Login
{
    public class LoginUsernamePasswordDialogController : DialogController, IPropertyInitialisableDialog<LoginUsernamePasswordDialogInitData>
    {
        [SerializeField]
        private UIInput m_UsernameField;

        [SerializeField]
        private UIInput m_PasswordField;

        [SerializeField]
        private MultiStateButton m_ConfirmButton;

        private Call<UserAccountManager.UsernamePasswordResult> mCompleteCallback;
        private int mUsernameMin;
        private int mPasswordMin;
        /// <summary>
        /// Effectively unbounded until InitDialog copies the configured maximum.
        /// </summary>
        private int mUsernameMax = Int32.MaxValue;
        private int mPasswordMax = Int32.MaxValue;

        public void InitDialog(LoginUsernamePasswordDialogInitData data)
        {
            mCompleteCallback = data.CompleteCallback;
            mUsernameMin = data.UsernameMinChars;
            mUsernameMax = data.UsernameMaxChars;
            mPasswordMin = data.PasswordMinChars;
            mPasswordMax = data.PasswordMaxChars;
            m_UsernameField.characterLimit = data.UsernameMaxChars;
            m_UsernameField.value = data.UsernameDefault;
            m_UsernameField.onChange.Add(new EventDelegate(HandleInputTextChanged));
            m_PasswordField.characterLimit = data.PasswordMaxChars;
            m_PasswordField.onChange.Add(new EventDelegate(HandleInputTextChanged));
            // Run once so the Confirm state matches the default username and empty password before
            // any edit.
            HandleInputTextChanged();
        }

        /// <summary>
        /// Removes spaces and writes the result back into both fields, then checks each length
        /// inclusively. With limits 5 to 15, "ab cde" becomes "abcde" and passes at length 5.
        /// </summary>
        private void HandleInputTextChanged()
        {
            var username = m_UsernameField.value;
            username = username.Replace(" ", string.Empty);
            m_UsernameField.value = username;

            var password = m_PasswordField.value;
            password = password.Replace(" ", string.Empty);
            m_PasswordField.value = password;

            if ((username.Length >= mUsernameMin && username.Length <= mUsernameMax)
                    && (password.Length >= mPasswordMin && password.Length <= mPasswordMax))
            {
                m_ConfirmButton.ButtonEnabled = true;
            }
            else
            {
                m_ConfirmButton.ButtonEnabled = false;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            mCompleteCallback = null;
            if (m_UsernameField)
            {
                // Clears every onChange listener on the field, not only the one added in
                // InitDialog.
                m_UsernameField.onChange.Clear();
            }
            if (m_PasswordField)
            {
                m_PasswordField.onChange.Clear();
            }
            base.OnTaldevexDestroy();
        }

        /// <summary>
        /// Always reports result true with the current field values. The callback is skipped if
        /// unset, and the dialog closes either way.
        /// </summary>
        private void HandleComplete()
        {
            var response = new UserAccountManager.UsernamePasswordResult();
            response.result = true;
            response.username = m_UsernameField.value;
            response.password = m_PasswordField.value;
            if (mCompleteCallback != null)
            {
                mCompleteCallback.Process(response);
            }
            Close();
        }

        public void OnConfirmClicked()
        {
            HandleComplete();
        }
    }

    public class LoginUsernamePasswordDialogInitData : DialogInitProperties
    {
        public Call<UserAccountManager.UsernamePasswordResult> CompleteCallback;
        /// <summary>
        /// Defaults allow 5 to 15 characters for both fields; InitDialog also applies the maximums
        /// as the inputs' character limits.
        /// </summary>
        public int UsernameMinChars = 5;
        public int UsernameMaxChars = 15;
        public string UsernameDefault = string.Empty;
        public int PasswordMinChars = 5;
        public int PasswordMaxChars = 15;
    }
}
