/*
 * Holds the init data for the text-entry popup. By default it has no minimum length, no cancel
 * button, empty texts, and texts treated as context strings.
 */
namespace Game.UIControllers.GenericInputStringPopup.InitData
{
    using Lib.Core.Process;
    using Lib.Engine.UIManagement;

    public class GenericInputStringPopupInitData : DialogInitProperties
    {
        public Call<string> CompleteCallback;
        /// <summary>
        /// int.MaxValue, so by default there is effectively no upper length limit.
        /// </summary>
        public int MaxChars = 0x7fffffff;
        public string TitleTextContext = string.Empty;
        public string BodyTextContext = string.Empty;
        public string InputDefault = string.Empty;
        public bool CanCancel = false;
        public int MinChars = 0;
        public bool UseNguiLocalization = false;
    }
}
