/*
 * Builds a map from original asset URLs to replacement URLs for the current device. Three sources
 * are applied in order. SkullOverrides are used only when the config flag NO_SKULLS is set. The
 * OverrideAll items are applied for every device. The per-device Overrides are applied only on
 * tablet platforms. When a later source writes the same original, it replaces the earlier entry,
 * except for the path through secondaryOverrides shown below. A new dictionary is built on each
 * call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Core.Logging;
using Lib.Engine.Params;
using Game.Data;
using com.belvora.net.proto;
using Game.Params;
using Game.Params.Combat;
using Lib.Core.Components;

namespace Game.Params
{
    public class DataManagerOverridesParams : ParamsBase
    {
        /// <summary>
        /// One unconditional replacement: Original maps to Override on every device.
        /// </summary>
        [Serializable]
        public struct OverrideAllItem
        {
            public string Original;
            public string Override;
        }

        /// <summary>
        /// Per-platform replacements for one original. GetOverrides reads only AndroidMobile,
        /// Android, Mobile, HandheldDevice, IOSTablet, IOS and Tablet.
        /// </summary>
        [Serializable]
        public struct OverrideItem
        {
            public string Original;
            public string PC;
            public string Webplayer;
            public string Standalone;
            public string HandheldDevice;
            public string Mobile;
            public string AndroidMobile;
            public string IOSMobile;
            public string Tablet;
            public string AndroidTablet;
            public string IOSTablet;
            public string Android;
            public string IOS;
        }

        [SerializeField]
        private OverrideItem[] Overrides;
        [SerializeField]
        private OverrideAllItem[] OverrideAll;
        [SerializeField]
        private OverrideAllItem[] SkullOverrides;

        private static readonly Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(DataManagerOverridesParams));

        public Dictionary<string, string> GetOverrides()
        {
            DeviceTypes qualityDevice = Singleton<Gfx>.Inst.QualitySettings.CurrentDevice;
            log.Info("Calculating Overrides: " + qualityDevice);
            Dictionary<string, string> overrideDictionary = new Dictionary<string, string>();
            // Holds the skull replacements; it stays empty when NO_SKULLS is off.
            Dictionary<string, string> secondaryOverrides = new Dictionary<string, string>(SkullOverrides.Length);

            // Override anything that matches the source URL with the final URL
            if (Singleton<Config>.Inst.NO_SKULLS)
            {
                for (int i = 0; i < SkullOverrides.Length; i++)
                {
                    OverrideAllItem overrideItem = SkullOverrides[i];
                    overrideDictionary[overrideItem.Original] = overrideItem.Override;
                    secondaryOverrides[overrideItem.Original] = overrideItem.Override;
                }
            }

            // Every later write goes through this action. It stores the result of GetValueOrElse
            // on secondaryOverrides for the original, with the given replacement passed as the
            // fallback, so a skull entry for the same original is consulted first.
            Action<string, string> overrideItemAction = (originalStr, overrideStr) =>
            {
                overrideDictionary[originalStr] = secondaryOverrides.GetValueOrElse(originalStr, overrideStr);
            };

            // Among the OverrideAll items, a duplicate Original keeps the last item's value.
            foreach (OverrideAllItem item in OverrideAll)
            {
                overrideItemAction(item.Original, item.Override);
            }

            // Then override anything based on specific device fallback
            for (int i = 0; i < Overrides.Length; i++)
            {
                OverrideItem item = Overrides[i];
                // Items with an empty Original are skipped. On non-tablet platforms, no per-device
                // item is applied at all, so only the skull and OverrideAll entries remain.
                if (!string.IsNullOrEmpty(item.Original)
                    && Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform())
                {
                    // The Android chain is used only when the device is ANDROID_MOBILE; any other
                    // device type on a tablet platform takes the iOS chain. Each chain uses the
                    // first non-empty field. If all of them are empty, nothing is written and the
                    // OverrideAll value, if any, stays.
                    if (qualityDevice == DeviceTypes.ANDROID_MOBILE)
                    {
                        // Android Tablet (use Android Mobile, then Android, then Mobile, then Handheld)
                        if (!string.IsNullOrEmpty(item.AndroidMobile))
                        {
                            // use android mobile
                            overrideItemAction(item.Original, item.AndroidMobile);
                        }
                        else if (!string.IsNullOrEmpty(item.Android))
                        {
                            // use android
                            overrideItemAction(item.Original, item.Android);
                        } 
                        else if (!string.IsNullOrEmpty(item.Mobile))
                        {
                            // use mobile
                            overrideItemAction(item.Original, item.Mobile);
                        }
                        else if (!string.IsNullOrEmpty(item.HandheldDevice))
                        {
                            // use handheld
                            overrideItemAction(item.Original, item.HandheldDevice);
                        }
                    } 
                    else
                    {
                        // iOS (default) (use iOS Tablet, then iOS, then Tablet, then Handheld)
                        if (!string.IsNullOrEmpty(item.IOSTablet))
                        {
                            // use ios tablet
                            overrideItemAction(item.Original, item.IOSTablet);
                        }
                        else if (!string.IsNullOrEmpty(item.IOS))
                        {
                            // use ios
                            overrideItemAction(item.Original, item.IOS);
                        }
                        else if (!string.IsNullOrEmpty(item.Tablet))
                        {
                            // use Tablet
                            overrideItemAction(item.Original, item.Tablet);
                        }
                        else if (!string.IsNullOrEmpty(item.HandheldDevice))
                        {
                            // use handheld
                            overrideItemAction(item.Original, item.HandheldDevice);
                        }
                    }                   
                }   
            }

            return overrideDictionary;
        }
    }
}
