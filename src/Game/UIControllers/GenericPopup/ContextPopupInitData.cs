/*
 * Init data for a popup described by one context string; the title and message passed to the base
 * are both empty.
 */
namespace Game.UIControllers.GenericPopup
{
    using Lib.Core.Process;
    using UnityEngine;

    public sealed class ContextPopupInitData : PopupMessageInitData
    {
        private string mContextPath;
        private string mContextString;

        /// <summary>
        /// The tag gets the "GenericPopup_" prefix, the same one GenericPopupInitData uses, so
        /// equal tags from both classes give the same dialog tag. ContextPath starts empty.
        /// </summary>
        public ContextPopupInitData(string tag, string contextString) : base("GenericPopup_" + tag, string.Empty, string.Empty)
        {
            this.mContextPath = string.Empty;
            this.mContextString = contextString;
        }

        public string ContextPath
        {
            get
            {
                return this.mContextPath;
            }
            set
            {
                this.mContextPath = value;
            }
        }

        public string ContextString
        {
            get
            {
                return this.mContextString;
            }
        }
    }
}
