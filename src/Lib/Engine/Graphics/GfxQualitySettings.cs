/*
 * Picks graphics quality settings for the running device and pushes them into Unity. The
 * constructor reads the screen size and DPI, matches the device model against a model-to-preset
 * table, then calls UpdateBatteryMode, which is also the entry point for later battery-mode
 * changes. That method resets every field to its defaults and derives the platform class. It then
 * runs the resolution, density, framerate, memory and feature-level estimates in a fixed order,
 * each reading fields the earlier steps set. Finally it applies the result to Unity's quality,
 * screen and framerate settings and logs a summary, while the public fields expose the chosen
 * levels to other code.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Lib.Core.Logging;
using UnityEngine;
using Lib.Core.Utils;
using com.belvora.net.proto;
using Lib.Core.Data;

namespace Lib.Engine.Graphics
{
    /// <summary>
    /// One shared instance through Singleton; all evaluation happens in its constructor and in
    /// later UpdateBatteryMode calls.
    /// </summary>
    public class GfxQualitySettings : Singleton<GfxQualitySettings>
    {
        public static int MinResolutionStandaloneX = 1024;
        public static int MinResolutionStandaloneY = 768;
        /// <summary>
        /// The rounded integer screen diagonal is compared against this value, so a 7.4-inch screen
        /// (rounds to 7) is classed as a phone and a 7.6-inch screen (rounds to 8) as a tablet.
        /// </summary>
        public static float TABLET_SIZE_CUTOFF = (7.5f);  /// where ipad mini sits
        static Logger log = Log.GetLoggerForClass(typeof(GfxQualitySettings));

        /// <summary>
        /// Flags allow IsAnyTabletPlatform and IsAnyDesktopPlatform to test groups with a bitwise
        /// AND; InitPlatformBasics itself only ever assigns a single member.
        /// </summary>
        [Flags]
        public enum Platform
        {
            None = 0,
            TabletLow = 1 << 0,
            TabletHigh = 1 << 1,
            DesktopLow = 1 << 2,
            Desktop = 1 << 3,

            AnyDesktop = DesktopLow | Desktop,
            AnyTablet = TabletLow | TabletHigh
        };

        /// <summary>
        /// Members are ordered by integer value so code can compare levels numerically, as
        /// IsLowMemoryDevice does; LowOnly is the lowest.
        /// </summary>
        public enum Level
        {
            LowOnly = 0,
            Low = 1,
            Medium = 2,
            High = 3
        }

        /// <summary>
        /// MaximizeBatteryLife scales the resolution down, forces 30 fps, evaluates TabletHigh
        /// features as TabletLow and suppresses preset postprocessing.
        /// </summary>
        public enum BatteryMode
        {
            MaximizePerformance = 0,
            MaximizeBatteryLife = 1
        }

        /// Feature settings
        public Level ShieldMesh;
        public Level FxEvents;
        public Level FxWorldEvents;
        public Level FxObjects;
        public Level DynamicShield;
        public Level MemoryLevel;

        /// Graphics settings
        /// Size in pixels of smaller dimension of a sprite that will result in */High* level graphics when on-screen.
        public float MinSpriteScreenSize;

        /// When zooming out past original limits, reduce effect of zooming by the following amount.
        public float ExtaMinZoomMultiplier;

        /// Render resolution multiplier
        public float ScreenResolutionMultiplier;

        /// Font size multiplier
        public float FontSizeMultiplier;

        /// If device requires a lower max shader LOD level, adjust it here.
        public int MaxShaderLod;

        /// Size multiplier of backdrop
        public float BackdropSizeMultiplier;

        /// How much to scale down the postprocessing effect size
        public int PostprocessingDivider;

        /// Display max gang members on each gang
        public bool ExtraGangMembers;

        /// How often to refresh viewport? N means every N+1 frames.
        public int ViewportRefreshHigh;
        public int ViewportRefreshMedium;
        public int ViewportRefreshLow;

        /// How many pixels between new trail quads.
        public int NewTrailQuadRate;

        /// Target Framerate setting
        public int TargetFramerate;

        /// <summary>
        /// Per-device overrides. Fields left at their defaults mean no override: a multiplier is
        /// used only when above 0.1 and a framerate only when above 0, so an empty preset only
        /// forces the platform class.
        /// </summary>
        private class Preset
        {
            public Platform Platform;
            public float ScreenResolutionMultiplier;
            public int TargetFramerate;
            public bool EnablePostprocessing;
            public Preset(Platform platform)
            {
                Platform = platform;
            }
        }
        /// <summary>
        /// Keys are compared with SystemInfo.deviceModel ignoring case and must match the whole
        /// string; the first match wins, and its value must name an entry in mPresets or
        /// CurrentPreset stays null.
        /// </summary>
        private List<KeyValuePair<string, string>> mModels = new List<KeyValuePair<string, string>>()
                    {
                        { new KeyValuePair<string, string>( "asus Nexus 7", "TabletLow") },
                        { new KeyValuePair<string, string>( "motorola Nexus 6", "TabletHighFullResPostProcess") },
                        { new KeyValuePair<string, string>( "htc Nexus 9", "TabletHighFullResPostProcess") },
                        { new KeyValuePair<string, string>( "NVIDIA SHIELD Tablet", "TabletHighFullResPostProcess") },
                        { new KeyValuePair<string, string>( "samsung Nexus 10", "nexus 10") },
                        { new KeyValuePair<string, string>( "samsung SM-T520", "samsung galary tab pro") },
                        { new KeyValuePair<string, string>( "samsung SM-G920I", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G9200", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G9208", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G9208/SS", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G9209", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G920A", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G920F", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G920FD", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G920S", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G920T", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G9250", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G925A", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G925F", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G925FQ", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G925I", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G925K", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G925L", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G925S", "samsung S6") },
                        { new KeyValuePair<string, string>( "samsung SM-G925T", "samsung S6") },
                        { new KeyValuePair<string, string>( "LENOVO Lenovo S960", "TabletLow") },
                        { new KeyValuePair<string, string>( "rockchip N90FHDRK", "TabletLow") },
                        { new KeyValuePair<string, string>( "Sony C6603", "TabletLow") },
                        { new KeyValuePair<string, string>( "Sony D6603", "TabletLow") },
                        { new KeyValuePair<string, string>( "Iriver tolino tab 8.9", "TabletLow") },
                        { new KeyValuePair<string, string>( "HTC HTC6525LVW", "TabletLow") },
                        { new KeyValuePair<string, string>( "samsung SM-N900P", "TabletLow") },
                        { new KeyValuePair<string, string>( "samsung SM-N900V", "TabletLow") },
                        { new KeyValuePair<string, string>( "iPad3,1", "iPad3") },
                        { new KeyValuePair<string, string>( "iPad3,2", "iPad3") },
                        { new KeyValuePair<string, string>( "iPad3,3", "iPad3") },
                    };
        /// <summary>
        /// Keyed by the names used as values in mModels; each entry fixes the platform class and
        /// may add a resolution multiplier, postprocessing and a framerate.
        /// </summary>
        private Dictionary<string, Preset> mPresets = new Dictionary<string, Preset>()
        {
            { "TabletLow", new Preset(Platform.TabletLow)
                            {
                            } },
            { "TabletHighFullResPostProcess", new Preset(Platform.TabletHigh)
                            {
                                 ScreenResolutionMultiplier = 1.0f,
                                    EnablePostprocessing = true
                            } },
            { "nexus 10", new Preset(Platform.TabletLow)
                    {
                        ScreenResolutionMultiplier = 0.6f,
                        EnablePostprocessing = true
                    } },
            { "samsung galary tab pro", new Preset(Platform.TabletLow)
                    {
                        ScreenResolutionMultiplier = 0.7f
                    } },
            { "samsung S6", new Preset(Platform.TabletHigh)
                    {
                        ScreenResolutionMultiplier = 0.8f,
                        EnablePostprocessing = true,
                        TargetFramerate = 60
                    } },
            { "iPad3", new Preset(Platform.TabletLow)
                    {
                        ScreenResolutionMultiplier = 0.75f
                    } },
        };

        // effective platform support for current session
        public Platform CurrentPlatform;
        /// <summary>
        /// Resolved once in the constructor and kept for the object's lifetime; when null, only
        /// screen height and DPI drive the choices.
        /// </summary>
        Preset CurrentPreset = null;
        string ModelName = null;
        string PresetName = null;

        /// <summary>
        /// Holds DESKTOP until EstimateScreenDensityBasedParameters first runs; after that it
        /// becomes TABLET or PHONE by diagonal size, and DESKTOP again for any desktop platform.
        /// </summary>
        public DeviceTypes CurrentDevice = DeviceTypes.DESKTOP;

        /// Vsync Count: 1 = 60fps, 2 =30fps
        private int SyncCount;

        /// Antialiasing level.
        private int Antialiasing;

        /// Physical screen diagonal of the current device in inches.
        private int mScreenArea;

        // screen size
        public int ScreenWidth;
        /// <summary>
        /// Width and height are the native resolution captured at construction, so ApplySettings
        /// always scales from them and repeated calls do not compound the multiplier.
        /// </summary>
        public int ScreenHeight;
        /// <summary>
        /// Unity reports 0 when it cannot determine the DPI; in that case the diagonal stays 0, the
        /// DPI thresholds fail, and the device is classed as a phone unless its platform is a
        /// desktop one.
        /// </summary>
        private float ScreenDPI;

        public bool IsAnyTabletPlatform()
        {
            return (CurrentPlatform & (Platform.AnyTablet)) != 0;
        }

        public bool IsAnyDesktopPlatform()
        {
            return (CurrentPlatform & (Platform.AnyDesktop)) != 0;
        }

        private BatteryMode mCurrentBatteryMode;
        public BatteryMode CurrentBatteryMode
        {
            get { return mCurrentBatteryMode; }
        }

        /// <summary>
        /// Order matters here: the screen values are read first, and the preset must be resolved
        /// before UpdateBatteryMode runs, because InitPlatformBasics and the estimate methods all
        /// read CurrentPreset.
        /// </summary>
        public GfxQualitySettings()
            : base()
        {
            // grab current resolution
            ScreenWidth = Screen.currentResolution.width;
            ScreenHeight = Screen.currentResolution.height;
            ScreenDPI = Screen.dpi;

            InitDefaults();

            ModelName = SystemInfo.deviceModel;
            for (int i = 0; i < mModels.Count; i++)
            {
                // With ignoreCase set to true, string.Compare returns 0 only when the two strings
                // are equal apart from letter case, so a prefix does not match.
                if (string.Compare(ModelName, mModels[i].Key, true) == 0)
                {
                    PresetName = mModels[i].Value;
                    // If the preset name is missing, TryGetValue writes null to CurrentPreset; the
                    // search stops either way.
                    mPresets.TryGetValue(PresetName, out CurrentPreset);
                    break;
                }
            }
            UpdateBatteryMode(BatteryMode.MaximizePerformance);
        }

        /// <summary>
        /// Resets every tunable to its high-quality baseline. UpdateBatteryMode calls this first so
        /// that downgrades from a previous mode or platform do not carry over.
        /// </summary>
        private void InitDefaults()
        {
            // Set defaults.
            ShieldMesh = Level.High;
            FxEvents = Level.High;
            FxWorldEvents = Level.High;
            FxObjects = Level.High;
            DynamicShield = Level.High;
            MemoryLevel = Level.High;
            MinSpriteScreenSize = 0.0f;
            ExtaMinZoomMultiplier = 1.0f;
            ScreenResolutionMultiplier = 1.0f;
            FontSizeMultiplier = 1.0f;
            MaxShaderLod = 1000;
            BackdropSizeMultiplier = 1.0f;
            PostprocessingDivider = 0;
            ExtraGangMembers = false;
            ViewportRefreshHigh = 1;
            ViewportRefreshMedium = 1;
            ViewportRefreshLow = 1;
            NewTrailQuadRate = 3;
            TargetFramerate = -1; // see below
            SyncCount = 1;
            Antialiasing = 2;

            mScreenArea = 0;
        }

        /// <summary>
        /// With no preset, a screen above 250 DPI that is also taller than 1000 pixels counts as
        /// TabletHigh, and anything else as TabletLow; a preset's platform replaces either result.
        /// </summary>
        private Platform InitPlatformBasics()
        {
            Platform platform = Platform.TabletLow;
            if (ScreenDPI > 250.0f && ScreenHeight > 1000)
            {
                platform = Platform.TabletHigh;
            }
            if (CurrentPreset != null)
            {
                platform = CurrentPreset.Platform;
            }
            return platform;
        }

        /// <summary>
        /// Order of steps: reset the defaults, record the mode for the estimate methods to read,
        /// and derive the platform. Then the resolution, density and framerate estimates run, and
        /// the memory level is set before EvaluateQualityParameters, whose TabletHigh branch reads
        /// MemoryLevel and whose postprocessing check reads the BackdropSizeMultiplier set earlier.
        /// ApplySettings pushes the result to Unity last.
        /// </summary>
        public void UpdateBatteryMode(BatteryMode bm)
        {
            // Instantiate and set defaults
            InitDefaults();

            // adjust for battery mode
            mCurrentBatteryMode = bm;

            CurrentPlatform = InitPlatformBasics();

            EvaluatePlatformSettings();
            EstimateMemoryLevel();
            EvaluateQualityParameters(CurrentPlatform, bm);

            ApplySettings();
            LogSettings();
        }

        // so we can dump this info into a error report
        public void LogSettings()
        {
            // Includes the model name and the matched preset name, which are null when the device
            // model is not listed.
            log.Info(QualitySettingsString(), "\nModel: ", ModelName, "\nPresetName: ", PresetName);
        }

        /// Evaluate whether to use 2048 or 1024 textures.
        /// Note, this in and of itself isn't enough to make atlases switch between high and medium.
        /// For that you need to have atlas data and controller entries to switch between them.
        private void EstimateMemoryLevel()
        {
            // Starts at High; only an exact TabletHigh or TabletLow platform lowers it to Medium.
            MemoryLevel = Level.High;

            // Tablets are medium memory, everything else is high memory.
            if (CurrentPlatform == Platform.TabletHigh || CurrentPlatform == Platform.TabletLow)
            {
                MemoryLevel = Level.Medium;
            }
        }

        public bool IsLowMemoryDevice()
        {
            // Compares the integer values, so Medium, Low and LowOnly all count as low memory.
            return (int)MemoryLevel <= (int)Level.Medium;
        }

        /// <summary>
        /// Each Unity value is written only when it differs from the current one. The resolution is
        /// changed only on tablet platforms: for example, a native 2560x1600 screen with a
        /// multiplier of 0.7 becomes 1792x1120, set windowed with fullscreen false; the int casts
        /// drop fractional pixels.
        /// </summary>
        public void ApplySettings()
        {

            // apply syncs
            if (QualitySettings.vSyncCount != SyncCount)
            {
                QualitySettings.vSyncCount = SyncCount;
            }

            // apply AA
            if (QualitySettings.antiAliasing != Antialiasing)
            {
                QualitySettings.antiAliasing = Antialiasing;
            }

            // apply resolution settings
            if (IsAnyTabletPlatform())
            {
                int resolutionX = (int)(ScreenWidth * ScreenResolutionMultiplier);
                int resolutionY = (int)(ScreenHeight * ScreenResolutionMultiplier);
                // Comparing against the current resolution avoids calling SetResolution when the
                // size is already right.
                if (Screen.currentResolution.width != resolutionX || Screen.currentResolution.height != resolutionY)
                {
                    Screen.SetResolution(resolutionX, resolutionY, false);
                    log.Error("Screen.SetResolution: ", resolutionX, " x ", resolutionY, "   mult: ", ScreenResolutionMultiplier);
                }
            }

            // apply targetFramerate
            if (Application.targetFrameRate != TargetFramerate)
            {
                Application.targetFrameRate = TargetFramerate;
            }
        }

        /// <summary>
        /// Formats QualitySettingsDictionary as text through StringUtil.DictionaryToText at indent
        /// 0; LogSettings uses the result.
        /// </summary>
        public string QualitySettingsString()
        {
            StringBuilder sb = new StringBuilder();
            StringUtil.DictionaryToText(sb, QualitySettingsDictionary(), 0);
            return sb.ToString();
        }

        /// <summary>
        /// The "screen" and "rendering" entries read Screen.width and Screen.height at call time
        /// rather than the stored native size. Building the snapshot also requires the DataManager
        /// and Services singletons to exist.
        /// </summary>
        public Dictionary<string, object> QualitySettingsDictionary()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("screen", new Dictionary<string, object>()
                {
                    {"w", Screen.width},
                    {"h", Screen.height},
                    {"dpi", ScreenDPI},
                    {"area", mScreenArea}
                }
                 );
            dict.Add("rendering", new Dictionary<string, object>()
                {
                    {"w", (int)(Screen.width * ScreenResolutionMultiplier)},
                    {"h", (int)(Screen.height * ScreenResolutionMultiplier)}
                }
                 );
            dict.Add("batteryMode", mCurrentBatteryMode);
            dict.Add("antialiasing", Antialiasing);
            dict.Add("syncCount", SyncCount);
            dict.Add("currentPlatform", CurrentPlatform);
            dict.Add("currentDevice", CurrentDevice);
            dict.Add("platformToken", Singleton<DataManager>.Inst.GetPlatformToken());
            dict.Add("shieldMesh", ShieldMesh);
            dict.Add("dynamicShieldMesh", DynamicShield);
            dict.Add("fxEvents", FxEvents);
            dict.Add("fxWorldEvents", FxWorldEvents);
            dict.Add("fxObjects", FxObjects);
            dict.Add("minSpriteScreenSize", MinSpriteScreenSize);
            dict.Add("fontSizeMultiplier", FontSizeMultiplier);
            dict.Add("maxShaderLod", MaxShaderLod);
            dict.Add("extraGangMembers", ExtraGangMembers);
            dict.Add("targetFramerate", TargetFramerate);
            dict.Add("backdropSizeMultiplier", BackdropSizeMultiplier);
            dict.Add("trailRate", NewTrailQuadRate);
            dict.Add("PostDiv", PostprocessingDivider);
            dict.Add("memLevel", MemoryLevel);
            dict.Add("graphicsApi", Singleton<Services>.Inst.GraphicsDeviceVersion);
            return dict;
        }

        /// <summary>
        /// Works directly on Unity's current values: exactly 60 switches to 30 fps with vSyncCount
        /// 2, and any other value switches to 60 fps with vSyncCount 1. TargetFramerate and
        /// SyncCount are left unchanged, so the next ApplySettings or UpdateBatteryMode restores
        /// the computed values.
        /// </summary>
        public void ToggleFps()
        {
            if (Application.targetFrameRate == 60)
            {
                QualitySettings.vSyncCount = 2;
                Application.targetFrameRate = 30;
            }
            else
            {
                QualitySettings.vSyncCount = 1;
                Application.targetFrameRate = 60;
            }
        }

        /// <summary>
        /// The target starts at 30, a preset's positive framerate overrides it, and battery-saving
        /// mode forces 30 again. For example, a preset with 60 gives 60 fps with SyncCount 1 in
        /// MaximizePerformance, but 30 fps with SyncCount 2 in MaximizeBatteryLife.
        /// </summary>
        private void EstimateTargetFramerate(Platform platform)
        {
            // Assume 30 FPS in the general case to reduce load on device.
            SyncCount = 1;
            TargetFramerate = 30;

            if(CurrentPreset != null && CurrentPreset.TargetFramerate > 0)
            {
                TargetFramerate = CurrentPreset.TargetFramerate;
            }

            if (mCurrentBatteryMode == BatteryMode.MaximizeBatteryLife)
            {
                TargetFramerate = 30;
            }

            // This order is required to get 60fps on 120Hz devices (iPhone6 Plus)
            if (TargetFramerate == 30)
            {
                SyncCount = 2;
            }
        }

        /// <summary>
        /// The height thresholds are checked in ascending order, so the last one that passes wins:
        /// height 1500 sets 0.9 and then 0.8, and height 1700 ends at 0.7. A preset multiplier
        /// above 0.1 replaces that value, then battery-saving mode scales it, for example a
        /// TabletHigh device with a 0.8 preset gets 0.8 × 0.8 = 0.64. The density and framerate
        /// estimates run last because the font size uses the final multiplier.
        /// </summary>
        public void EvaluatePlatformSettings()
        {
            Antialiasing = 2;
            ScreenResolutionMultiplier = 1f;

            if (SystemInfo.graphicsShaderLevel < 30)
            {
                Antialiasing = 0;
            }
            if (IsAnyTabletPlatform())
            {
                if (ScreenHeight >= 1200)
                {
                    ScreenResolutionMultiplier = .9f;
                }
                if (ScreenHeight >= 1400)
                {
                    ScreenResolutionMultiplier = .8f;
                }
                if (ScreenHeight >= 1600)
                {
                    ScreenResolutionMultiplier = .7f;
                }
            }

            // This comes after the shader-level check, so antialiasing is 0 on every path through
            // this method.
            Antialiasing = 0;

            if (CurrentPreset != null && CurrentPreset.ScreenResolutionMultiplier > 0.1f)
            {
                ScreenResolutionMultiplier = CurrentPreset.ScreenResolutionMultiplier;
            }

            // In low battery mode, scale down the resolution multipliers.
            if (mCurrentBatteryMode == BatteryMode.MaximizeBatteryLife)
            {
                // The factor is 0.8 for TabletHigh and 0.9 for every other platform.
                ScreenResolutionMultiplier *= CurrentPlatform == Platform.TabletHigh ? 0.8f : 0.9f;
            }

            EstimateScreenDensityBasedParameters();
            EstimateTargetFramerate(CurrentPlatform);
        }

        // The physical size of the display
        private void EstimateScreenDensityBasedParameters()
        {
            // Estimate physical screen size to determine responds sizes.
            if (ScreenDPI > 0)
            {
                // Works out the diagonal in inches. For example, 2048x1536 at 264 DPI gives 7.76
                // by 5.82 inches; the square root of 94.0 is 9.70, which rounds to 10. The
                // diagonal is left at 0 when the DPI is not positive.
                float paddedScreenWidth = (float)ScreenWidth / ScreenDPI;
                float paddedScreenHeight = (float)ScreenHeight / ScreenDPI;
                mScreenArea = Mathf.RoundToInt(
                    Mathf.Sqrt(
                        Mathf.Pow(paddedScreenWidth, 2) +
                        Mathf.Pow(paddedScreenHeight, 2)));
            }

            // Only tablets above 200 DPI get a different font and backdrop size. With a multiplier
            // of 0.8 at 264 DPI, the font multiplier is 0.8 × 1.32 = 1.056 and the backdrop
            // multiplier is max(0.606, 0.5) = 0.606; the 0.5 floor is reached at 320 DPI.
            if (IsAnyTabletPlatform() && ScreenDPI > 200)
            {
                FontSizeMultiplier = ScreenResolutionMultiplier * (ScreenDPI / 200.0f);
                BackdropSizeMultiplier = Mathf.Max(160.0f / ScreenDPI, 0.5f);
            }

            if (mScreenArea >= TABLET_SIZE_CUTOFF)
            {
                CurrentDevice = DeviceTypes.TABLET;
            }
            else
            {
                CurrentDevice = DeviceTypes.PHONE;
            }

            // A desktop platform overrides the size-based device type.
            if(IsAnyDesktopPlatform())
            {
                CurrentDevice = DeviceTypes.DESKTOP;
            }
        }

        /// Evaluate various graphics flags for a specific platform and battery mode.
        public void EvaluateQualityParameters(Platform platform, BatteryMode bm)
        {
            // If platform is TabletHigh then we need to degrade it to a lower quality for low battery mode.
            if(bm == BatteryMode.MaximizeBatteryLife && platform == Platform.TabletHigh)
            {
                // Only the local copy is downgraded, so CurrentPlatform stays TabletHigh for
                // ApplySettings and the IsAny checks.
                platform = Platform.TabletLow;
            }

            // First set up the high-end options and then selectively downgrade for
            // lower end devices. DesktopLow means 'i7 with integrated Intel x4000 graphics', 
            // essentially not worth supporting with low-end anything.
            switch (platform)
            {
                // Each case matches one single-bit value; None or a combined value leaves the
                // defaults from InitDefaults untouched.
                case Platform.Desktop:
                    PostprocessingDivider = 2;
                    ExtraGangMembers = true;
                    break;
                case Platform.DesktopLow:
                    PostprocessingDivider = 0;
                    FxEvents = Level.Medium;
                    FxWorldEvents = Level.Medium;
                    NewTrailQuadRate = 2;
                    break;
                case Platform.TabletHigh:
                    FxEvents = Level.Medium;
                    FxWorldEvents = Level.Medium;
                    FxObjects = Level.Medium;
                    MinSpriteScreenSize = 6;
                    MaxShaderLod = 200;
                    NewTrailQuadRate = 3;
                    ExtraGangMembers = true;
                    if (MemoryLevel == Level.Low)
                    {
                        DynamicShield = Level.Low;
                    }
                    break;
                case Platform.TabletLow:
                    ShieldMesh = Level.Low;
                    FxEvents = Level.Low;
                    FxWorldEvents = Level.Low;
                    FxObjects = Level.Medium;
                    MinSpriteScreenSize = 20;
                    MaxShaderLod = 200;
                    DynamicShield = Level.Low;
                    ViewportRefreshHigh = 1;
                    ViewportRefreshMedium = 3;
                    ViewportRefreshLow = 5;
                    NewTrailQuadRate = 5;
                    break;
            }

            // A preset's postprocessing overrides the switch result, except in battery-saving
            // mode.
            if (CurrentPreset != null && CurrentPreset.EnablePostprocessing && bm != BatteryMode.MaximizeBatteryLife)
            {
                PostprocessingDivider = 2;
            }

            // Takes effect for all shaders at once rather than waiting for ApplySettings: the
            // limit is 1000 from the defaults and 200 on tablet platforms.
            Shader.globalMaximumLOD = MaxShaderLod;

            // Avoid a situation where backdrop is smaller than viewport size
            if (PostprocessingDivider > 0 && BackdropSizeMultiplier < 0.99f)
            {
                // Runs after the preset check, so it can cancel a preset's postprocessing. For
                // example, a tablet at 264 DPI has a backdrop multiplier of 0.606 and ends with a
                // divider of 0.
                PostprocessingDivider = 0;
            }
        }
    }
}
