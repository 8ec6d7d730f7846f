// Stands in for NGUI: NGUIText, shared text settings: the dynamic font and the HTML codes that
// stand for characters the label markup would otherwise read.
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

	/// <summary>The font labels print with when it is set.</summary>
	public static Font dynamicFont;
}
