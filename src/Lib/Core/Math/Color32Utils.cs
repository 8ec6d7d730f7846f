/*
 * Provides shared Color32 constants plus extension methods that convert a Color32 to a float Color
 * and parse a hex string into a Color32.
 */
using System;
using UnityEngine;

namespace Lib.Core.Math
{
	/// <summary>
	/// Some static Color constant variables to be used instead of the UnityEngine.Color (for better performance)
	/// </summary>
	public static class Color32Utils
	{	
		/// <summary>
		/// Color32 is a struct, so each read copies the value. These fields are not readonly, so
		/// assigning one changes it for every later reader.
		/// </summary>
		public static Color32 White = new Color32(255,255,255,255);
		public static Color32 Black = new Color32(0,0,0,255);
		public static Color32 BlackTransparent = new Color32(0,0,0,0);
		public static Color32 Red = new Color32(255,0,0,255);
		public static Color32 Green = new Color32(0,255,0,255);
		public static Color32 Blue = new Color32(0,0,255,255);
		public static Color32 DarkRed = new Color32(139,0,0,255);
        public static Color32 Grey = new Color32(128,128,128,255);
        public static Color32 DarkGrey = new Color32(64, 64, 64, 255);
        public static Color32 Yellow = new Color32(255, 255, 0, 255);
        public static Color32 Orange = new Color32(255, 165, 0, 255);
        public static Color32 Pink = new Color32(255, 192, 203, 255);
        public static Color32 Magenta = new Color32(255, 0, 255, 255);
		public static Color32 DeepSkyBlue = new Color32(0, 191, 255, 255);
		public static Color32 Cyan = new Color32(0, 255, 255, 255);
		public static Color32 DeepPink = new Color32(255, 20, 147, 255);
		public static Color32 SpringGreen = new Color32(0, 255, 127, 255);

		public static Color ToColor(this Color32 col32)
		{
			// Scales each 0 to 255 channel to the 0 to 1 range: 255 gives 1.0 and 128 gives about
			// 0.502.
			const float div255 = 1.0f / 255.0f;

			return new Color(col32.r * div255, col32.g * div255, col32.b * div255, col32.a * div255);
		}

		public static Color32 ToColor32(this string hexColorString)
		{
			// Starting from a copy of White keeps alpha at 255, because only the low 24 bits of
			// the parsed value are used.
			Color32 color = Color32Utils.White;
			
			// Parses in base 16, so "FF8000" becomes 0xFF8000, giving r 255, g 128 and b 0. Bits
			// above 24 are ignored, and text that is not hex throws.
			int HexValue = Convert.ToInt32(hexColorString, 16);

			color.b = (byte) (HexValue & 0xFF);
			color.g = (byte) ((HexValue >> 8) & 0xFF);
			color.r = (byte) ((HexValue >> 16) & 0xFF);

			return color;
		}


	};

	
}
