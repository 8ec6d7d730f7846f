/*
 * Converts colours packed as 0xRRGGBB in a uint, or written as hex strings, into Vector3 or Color
 * values with each channel in 0 to 1.
 */
using System;
using System.Globalization;
using Lib.Core.Logging;
using UnityEngine;

namespace Lib.Core.Utils
{
    public static class ColorUtils 
	{
        private static Logger log = Log.GetLoggerForClass(typeof(ColorUtils));

        public static Vector3 ColourUintToVec3Color(uint color)
        {
            // Red is the value shifted right 16 bits without masking, so the top byte must be
            // zero; e.g. 0xFF8000 gives (1, 0.502, 0).
            return new Vector3(
                (float)(color >> 16) / 255,
                (float)((color >> 8) & 0xFF) / 255,
                (float)(color & 0xFF) / 255
                );
        }

        public static Color ColourUintToColor(uint color)
        {
            // Same channel split as ColourUintToVec3Color; the three-argument Color constructor
            // leaves alpha at 1.
            return new Color(
                (float)(color >> 16) / 255,
                (float)((color >> 8) & 0xFF) / 255,
                (float)(color & 0xFF) / 255
            );
        }

        /// <summary>
        /// Accepts an optional "#" and then an optional "0x" prefix, in that order; null, empty or
        /// unparsable input returns Vector3.zero, the last with a warning.
        /// </summary>
        public static Vector3 HexToVec3(string hex)
        {
            if (hex == null || hex.Length == 0)
            {
                return Vector3.zero;
            }

            if (hex.StartsWith("#", StringComparison.CurrentCultureIgnoreCase))
            {
                hex = hex.Substring(1);
            }

            if (hex.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
            {
                hex = hex.Substring(2);
            }

            uint col;
            bool parseSucccessful = uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out col);
            if (!parseSucccessful)
            {
                log.Warn("Failed to parse hex string: ", hex);
                return Vector3.zero;
            }

            return ColourUintToVec3Color(col);
        }

        /// <summary>
        /// Same parsing as HexToVec3, but failure is reported through the return value with colour
        /// set to white.
        /// </summary>
        public static bool TryHexToColor(string hex, out Color colour)
        {
            if (hex == null || hex.Length == 0)
            {
                colour = Color.white;
                return false;
            }

            if (hex.StartsWith("#", StringComparison.CurrentCultureIgnoreCase))
            {
                hex = hex.Substring(1);
            }

            if (hex.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
            {
                hex = hex.Substring(2);
            }

            uint col;
            bool parseSucccessful = uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out col);
            if (!parseSucccessful)
            {
                log.Warn("Failed to parse hex string: ", hex);
                colour = Color.white;
                return false;
            }

            colour = ColourUintToColor(col);
            return true;
        }
    }
}
