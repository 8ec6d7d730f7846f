using System.Collections.Generic;
using System.IO;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Core.Data
{
    /// <summary>
    /// Turns bundle manifest lines into AssetBundleInfo entries keyed by lower-cased asset name.
    /// </summary>
    public class BundleManifest : Singleton<BundleManifest>
    {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BundleManifest));
        private static bool sDebug = true;

        public static string ManifestFileNameNoExt = "manifest_new";
        public static string ManifestFileName = ManifestFileNameNoExt + ".unity3d";

        // The lines we get from the server are as following, each line is a bundle information entry. The entries are separated by , 
        // The following is an example of how the lines looks like:
        // data/prefabs/fx.unity3d,2/data/prefabs/fx.unity3d,data/prefabs/fx.unity3d, e6aa0ee3399fbaf967dcc7d019dddf07
        // data/prefabs/ui.unity3d,2/data/prefabs/ui.unity3d,data/prefabs/ui.unity3d, 89acd3c11beb8bde0d293ae1b8469567
        // usageguide/all_usageguide_descriptions.json,1/usageguide/all_usageguide_descriptions.json,usageguide/all_usageguide_descriptions.json, 885d338a53b12e0f60fd8d773cb8f9ee
        // The url in the first entry is the asset's local name, the second entry is the url used for requesting and it
        // has the prefix and the third entry is its no prefix version. The fourth entry is the bundle hash. For all the entry, the first entry becomes the key
        // and the other entries are combined as DataManager.AssetBundleInfo.

        public static void ProcessManifest(string[] lines, System.Collections.Generic.Dictionary<string, DataManager.AssetBundleInfo> assetToBundleInfoDict)
        {
            log.Info("Processing manifest, number of lines: ", lines.Length);
            foreach (string line in lines)
            {
                ProcessLine(line, assetToBundleInfoDict);
            }
        }

        /// <summary>
        /// Accepts a finished WWW holding a bundle whose first asset is the manifest text; any
        /// other object is ignored.
        /// </summary>
        public static void ProcessManifest(object obj, System.Collections.Generic.Dictionary<string, DataManager.AssetBundleInfo> assetToBundleInfoDict)
        {
            var www = obj as WWW;

            if (www != null)
            {
                var bundle = www.assetBundle;
                var assets = bundle.LoadAllAssets();
                // The asset is a text asset, we need read the txt file from "bytes"
                var bytes = (assets[0] as TextAsset).bytes;
                if(bytes != null)
                {
                    using(var memStream = new MemoryStream(bytes))
                    {
                        using(var streamReader = new StreamReader(memStream))
                        {
                            string line;
                            while ((line = streamReader.ReadLine()) != null)
                            {
                                ProcessLine(line, assetToBundleInfoDict);
                            }
                        }
                        
                        // The WWW is released only after every line is read, since the bytes come
                        // from its bundle.
                        DataManager.CleanupWWW(ref www);
                    }
                }

            }
        }

        private static void ProcessLine(string line, System.Collections.Generic.Dictionary<string, DataManager.AssetBundleInfo> assetToBundleInfoDict)
        {
            // Lines with fewer than four comma-separated fields, such as blank lines, are skipped.
            var fields = line.Split(',');
            if (fields != null && fields.Length >= 4)
            {
                var info = new DataManager.AssetBundleInfo();
                // Keys are lower-cased, so lookups must lower-case the asset name too.
                var key = fields[0].ToLower();
                info.url = fields[1];
                info.urlWithPrefix = fields[2];
                // The hash field carries a leading space in the sample lines; Hash128.Parse
                // receives it as is.
                info.hash = Hash128.Parse(fields[3]);
                info.useHash = true;

                // A repeated asset name overwrites the earlier entry, so the last line wins.
                assetToBundleInfoDict[key] = info;
            }
        }
    }
}
