// Stands in for NGUI: NGUIText, shared text settings: the dynamic font and the HTML codes that
// stand for characters the label markup would otherwise read. The labels here print with one
// dynamic font whose glyph texture is a blank placeholder.
using System.Collections.Generic;
using UnityEngine;

public static class NGUIText
{
	/// <summary>An HTML code and the character it stands for.</summary>
	public class CharCode
	{
		public string html;
		public string replacementStr;

		public CharCode(string html, string replacementStr)
		{
			this.html = html;
			this.replacementStr = replacementStr;
		}
	}

	/// <summary>The square brackets open and close label markup, so text from users carries them as codes.</summary>
	public static readonly List<CharCode> htmlCodeReplacements = new List<CharCode>
	{
		new CharCode("&#91;", "["),
		new CharCode("&#93;", "]"),
	};

	private static Font sDynamicFont;

	/// <summary>The dynamic font that labels print with.</summary>
	public static Font dynamicFont
	{
		get
		{
			if (sDynamicFont == null)
			{
				sDynamicFont = new Font("Dynamic");
				sDynamicFont.material = new Material(Shader.Find("UI/Text"));
				sDynamicFont.material.mainTexture = new Texture2D(1, 1);
			}
			return sDynamicFont;
		}
	}
}
