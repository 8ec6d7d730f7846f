/*
 * Measures memory used by loaded Unity objects and summarises downloaded data as text.
 * GetLoadedList asks Resources.FindObjectsOfTypeAll for every loaded object of a type, sizes each
 * with Profiler.GetRuntimeMemorySize and returns them sorted. GetOverview uses it to refresh
 * static per-type totals, and LogOverview logs that text. Download figures come from DataManager's
 * map of byte counts, either summed or grouped by top folder.
 */
using UnityEngine;
using System.Collections.Generic;

using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Data;

namespace Lib.Core.Profile
{
    class ResourceProfiler
    {
        /// <summary>
        /// Per-type totals in megabytes, kept between calls so GetOverview can print the last
        /// measurement on calls where it does not rescan.
        /// </summary>
        static float TotalTextureSizeMB = 0f;
        static float TotalAudioSizeMB = 0f;
        static float TotalGameObjectSizeMB = 0f;
        static float TotalComponentSizeMB = 0f;
        static float TotalMaterialSizeMB = 0f;
        static float TotalMeshSizeMB = 0f;

        static int TotalMaterialCount = 0;
        static int TotalAudioCount = 0;
        static int TotalTextureCount = 0;
        static int TotalGameObjectCount = 0;
        static int TotalComponentCount = 0;
        static int TotalMeshCount = 0;

        static Logger log = Log.GetLoggerForClass(typeof(ResourceProfiler));
        /// <summary>
        /// Logs each element's ToString on its own line, e.g. one "name size" line per asset from
        /// GetLoadedList.
        /// </summary>
        public static void LogList<T>(List<T> list) where T : class
        {
            foreach (T asset in list)
            {
                log.Info(asset.ToString());
            }
        }

        public static string GetOverview()
        {
            // The full scan of loaded objects runs only when TimeManager reports that a second has
            // passed; other calls reuse the stored totals.
            if (TimeManager.TimeOneSecondPassed)
            {
                GetLoadedList<Mesh>(ref TotalMeshSizeMB, ref TotalMeshCount);
                GetLoadedList<Material>(ref TotalMaterialSizeMB, ref TotalMaterialCount);
                GetLoadedList<AudioClip>(ref TotalAudioSizeMB, ref TotalAudioCount);
                GetLoadedList<Texture>(ref TotalTextureSizeMB, ref TotalTextureCount);
            }

            // The cache count follows a tab, not a newline, so it ends the Component line.
            return "Textures: " + CountToString(TotalTextureSizeMB, TotalTextureCount) +
                "\nAudio: " + CountToString(TotalAudioSizeMB, TotalAudioCount) +
                "\nMaterial: " + CountToString(TotalMaterialSizeMB, TotalMaterialCount) +
                "\nMesh: " + CountToString(TotalMeshSizeMB, TotalMeshCount) +
                "\nGame Object:" + CountToString(TotalGameObjectSizeMB, TotalGameObjectCount) +
                "\nComponent: " + CountToString(TotalComponentSizeMB, TotalComponentCount) +
                "\tDataManager Objects Cached:" + Singleton<DataManager>.Inst.CurrentCacheQueueCount;
        }

        public static string GetDownloadDataStatus()
        {
            float totalMb = GetTotalDownloaded();
            // Bytes to megabytes by dividing by 1024 twice, e.g. 3145728 bytes shows as 3.00MB.
            totalMb /= (1024f * 1024f);
            string strStatus = "\nDownloaded\n\tTotal:" + totalMb.ToString("0.00") + "MB";

            Dictionary<string, long> downloadedData = Singleton<DataManager>.Inst.DownloadedData;
            Dictionary<string, long> mappedDownloadData = new Dictionary<string, long>();
            foreach (var entry in downloadedData)
            {
                // Groups by the first path segment after turning backslashes into slashes, e.g.
                // "ui\\a.png" and "ui/b.png" both add to "ui"; a key with no slash is its own
                // group.
                string key = entry.Key.Replace("\\", "/").Split(new char[] { '/' })[0];
                long currentValue = 0;
                // For a new key TryGetValue leaves currentValue at 0, so the first entry starts
                // the sum.
                mappedDownloadData.TryGetValue(key, out currentValue);
                mappedDownloadData[key] = currentValue + entry.Value;
            }

            foreach (var entry in mappedDownloadData)
            {
                float mb = entry.Value / (1024f * 1024f);
                strStatus += "\n\t" + entry.Key + ": " + mb.ToString("0.00") + "MB";
            }

            return strStatus;
        }

        public static long GetTotalDownloaded()
        {
            long total = 0;
            Dictionary<string, long> downloadedData = Singleton<DataManager>.Inst.DownloadedData;
            foreach (var entry in downloadedData)
            {
                total += entry.Value;
            }
            return total;
        }

        public static string CountToString(float totalMB, int count)
        {
            // E.g. 1.5 MB over 12 objects prints "1.500MB (12)".
            return totalMB.ToString("0.000") + "MB (" + count.ToString() + ")";
        }

        public static void LogOverview()
        {
            log.Info("TOTALS:");
            log.Info(ResourceProfiler.GetOverview());
        }

        /// <summary>
        /// Rescans every loaded object of T, writes the total size in megabytes and the count
        /// through the ref arguments, and returns the details sorted smallest first.
        /// FindObjectsOfTypeAll also returns assets and objects outside any scene.
        /// </summary>
        public static List<ResourceDetails> GetLoadedList<T>(ref float totalSizeMB, ref int totalCount) where T : UnityEngine.Object
        {
            int totalSize = 0;
            totalCount = 0;
            List<ResourceDetails> resourceDetails = new List<ResourceDetails>();
            UnityEngine.Object[] resourcesToCheck = Resources.FindObjectsOfTypeAll(typeof(T));
            for (int i = 0; i < resourcesToCheck.Length; i++)
            {
                var asset = resourcesToCheck[i] as T;
                var detail = GetResourceDetail(asset);
                resourceDetails.Add(detail);
                totalSize += detail.memSizeByte;
                totalCount++;
            }

            // E.g. 524288 bytes in total becomes 0.5 MB.
            totalSizeMB = totalSize / (1024f * 1024f);

            resourceDetails.Sort(delegate (ResourceDetails left, ResourceDetails right)
            {
                return left.memSizeByte.CompareTo(right.memSizeByte);
            });

            return resourceDetails;
        }

        public static ResourceDetails GetResourceDetail(Object t)
        {
            ResourceDetails r = new ResourceDetails();
            r.name = t.name;
            // Size in bytes as reported by Unity's profiler for this object.
            r.memSizeByte = Profiler.GetRuntimeMemorySize(t);
            return r;
        }

        public class ResourceDetails
        {
            public string name;
            public int memSizeByte;

            /// <summary>
            /// Formats as the name and the size in megabytes to three decimals, e.g. "grass size:
            /// 0.250MB".
            /// </summary>
            public override string ToString()
            {
                float sizeMb = memSizeByte / (1024f * 1024f);
                return name + " size: " + sizeMb.ToString("0.000") + "MB";
            }
        }
    }
}
