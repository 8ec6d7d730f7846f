/*
 * Shared init data for the popup family. The constructor stores the tag as DialogTagOverride and
 * fixes the title and message, which have no setters. The callback, the back-button callback and
 * the close flags can be changed after construction.
 */
namespace Game.UIControllers.GenericPopup
{
    using Lib.Core.Process;
    using Lib.Engine.UIManagement;
    using UnityEngine;

    public abstract class PopupMessageInitData : DialogInitProperties
    {
        private string mTitle;
        private string mMessage;
        /// <summary>
        /// Null until set.
        /// </summary>
        private Call<GameObject> mCallback;
        private bool mDismissable;
        private bool mForceInteractableInTutorial;
        /// <summary>
        /// Empty until set.
        /// </summary>
        private string mBackButtonCallback = string.Empty;
        /// <summary>
        /// The only flag that defaults to true; Dismissable, ForceInteractableInTutorial and
        /// QuitGameOnClose all default to false.
        /// </summary>
        private bool mCanCloseOnButtonInput = true;
        private bool mQuitGameOnClose;

        public PopupMessageInitData(string tag, string title, string message)
        {
            // Subclasses pass an already prefixed tag, so GenericPopupInitData with "x" sets
            // "GenericPopup_x".
            base.DialogTagOverride = tag;
            this.mTitle = title;
            this.mMessage = message;
        }

        public Call<GameObject> Callback
        {
            get
            {
                return this.mCallback;
            }
            set
            {
                this.mCallback = value;
            }
        }

        public bool CanCloseOnButtonInput
        {
            get
            {
                return this.mCanCloseOnButtonInput;
            }
            set
            {
                this.mCanCloseOnButtonInput = value;
            }
        }

        public bool Dismissable
        {
            get
            {
                return this.mDismissable;
            }
            set
            {
                this.mDismissable = value;
            }
        }

        public bool ForceInteractableInTutorial
        {
            get
            {
                return this.mForceInteractableInTutorial;
            }
            set
            {
                this.mForceInteractableInTutorial = value;
            }
        }

        public string Message
        {
            get
            {
                return this.mMessage;
            }
        }

        public string BackButtonCallback
        {
            get
            {
                return this.mBackButtonCallback;
            }
            set
            {
                this.mBackButtonCallback = value;
            }
        }

        public bool QuitGameOnClose
        {
            get
            {
                return this.mQuitGameOnClose;
            }
            set
            {
                this.mQuitGameOnClose = value;
            }
        }

        public string Title
        {
            get
            {
                return this.mTitle;
            }
        }
    }
}
