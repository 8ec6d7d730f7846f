/*
 * Builds a lookup from image name to atlas name out of a text manifest in Resources, with one
 * "atlas:image" pair per line. Reading ImageToAtlas loads "data/atlasmanifest" on first access.
 * GetAtlas only reads what an earlier Load or property read has filled, and returns null before
 * that. Atlas names containing "_min_spec" are kept only when the graphics memory level is Low.
 */
using System.Collections.Generic;
using System.IO;
using Lib.Engine.Graphics;
using UnityEngine;

namespace Lib.Core.Data
{
    public class AtlasManifestLoader : Utils.Singleton<AtlasManifestLoader>
    {
        private Dictionary<string, string> mImageToAtlas;
        public Dictionary<string, string> ImageToAtlas
        {
            get
            {
                // Load always assigns a dictionary, so the manifest is read at most once here,
                // even if the asset is missing and the map stays empty.
                if (mImageToAtlas == null)
                {
                    Load("data/atlasmanifest");
                }
                return mImageToAtlas;
            }
        }
        
        private List<string> LoadManifest(byte[] manifestBytes)
        {
            List<string> lines = null;
            // Null input gives a null list rather than an empty one, and Load then adds no
            // entries.
            if (manifestBytes != null)
            {
                lines = new List<string>();
                using (var memStream = new MemoryStream(manifestBytes))
                {
                    using (var streamReader = new StreamReader(memStream))
                    {
                        string line;
                        while ((line = streamReader.ReadLine()) != null)
                        {
                            lines.Add(line);
                        }
                    }
                }
            }
            return lines;
        }

        public string GetAtlas(string image)
        {
            string atlas = null;
            if (mImageToAtlas != null)
            {
                // TryGetValue leaves atlas null for an unknown image, so callers get null either
                // way.
                mImageToAtlas.TryGetValue(image, out atlas);
            }
            return atlas;
        }

        public void Load(string resourcesPathManifest)
        {
            // The map is replaced, not cleared, so calling Load again discards all earlier
            // entries.
            mImageToAtlas = new Dictionary<string, string>();
            var manifestAsset = Resources.Load(resourcesPathManifest, typeof(TextAsset));
            if (manifestAsset != null)
            {
                var manifestText = manifestAsset as TextAsset;
                if (manifestText != null)
                {
                    var manifestLines = LoadManifest(manifestText.bytes);

                    if (manifestLines != null)
                    {
                        foreach (var line in manifestLines)
                        {
                            // For example, "ui_main:button_ok" gives atlas "ui_main" and image
                            // "button_ok".
                            var tokens = line.Split(':');
                            var atlasName = tokens[0];
                            var imageName = tokens[1];
                            var isMinSpec = atlasName.Contains("_min_spec");
                            if (!isMinSpec || Utils.Singleton<GfxQualitySettings>.Inst.MemoryLevel == GfxQualitySettings.Level.Low)
                            {
                                // A later line for the same image overwrites an earlier one.
                                mImageToAtlas[imageName] = atlasName;
                            }
                        }
                    }
                }
            }
        }
    }
}
