using UnityEngine;

namespace SFB {
    public class StandaloneFileBrowser 
    {
        #region Standalone File Browser Plugin Interface

		private static IStandaloneFileBrowser _platformWrapper = null;		
		
		private static IStandaloneFileBrowser GetPlatformWrapper()
		{
			if(null == _platformWrapper)
			{
#if UNITY_STANDALONE_WIN
                _platformWrapper = new StandaloneFileBrowserWindows();
#elif UNITY_STANDALONE_OSX
				_platformWrapper = new StandaloneFileBrowserMac();
#elif UNITY_STANDALONE_LINUX
				_platformWrapper = new StandaloneFileBrowserLinux();
#endif
			}
			
			return _platformWrapper;
		}
        #endregion

        #region Public Interface

        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            var extensions = string.IsNullOrEmpty(extension) ? null : new[] { new ExtensionFilter("", new[] { extension }) };
            return OpenFilePanel(title, directory, extensions, multiselect);
        }

        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            return GetPlatformWrapper().OpenFilePanel(title, directory, extensions, multiselect);
        }

        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return GetPlatformWrapper().OpenFolderPanel(title, directory, multiselect);
        }

        public static string SaveFilePanel(string title, string directory, string defaultName, string extension)
        {
            var extensions = string.IsNullOrEmpty(extension) ? null : new[] { new ExtensionFilter("", new[] { extension }) };
            return SaveFilePanel(title, directory, defaultName, extensions);
        }

        public static string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            return GetPlatformWrapper().SaveFilePanel(title, directory, defaultName, extensions);
        }
        #endregion
    }

}
