// Stands in for the Unity engine: fonts and immediate-mode GUI text. Nothing is drawn. A font lays
// glyphs out as fixed boxes (0.6 of the size wide, ascent 0.8, descent 0.2) so text measures consistently.
using System;

namespace UnityEngine
{
	public enum FontStyle
	{
		Normal = 0,
		Bold = 1
	}

	public struct CharacterInfo
	{
		public int index;
		public int size;
		public FontStyle style;
		public int advance { get; set; }
		public int minX { get; set; }
		public int maxX { get; set; }
		public int minY { get; set; }
		public int maxY { get; set; }
		public int glyphHeight { get { return maxY - minY; } }
		public Vector2 uvTopLeft { get; set; }
		public Vector2 uvTopRight { get; set; }
		public Vector2 uvBottomLeft { get; set; }
		public Vector2 uvBottomRight { get; set; }
	}

	public sealed class Font : Object
	{
		public Font()
		{
		}

		public Font(string name)
		{
			this.name = name;
		}

		public Material material { get; set; }

		public int fontSize { get; set; } = 16;

		/// <summary>Puts the glyphs into the font's texture in Unity; the boxes here need no texture.</summary>
		public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
		{
		}

		/// <summary>The glyph box of a visible character; false for spaces and control characters.</summary>
		public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
		{
			info = new CharacterInfo();
			if (char.IsWhiteSpace(ch) || char.IsControl(ch)) return false;
			if (size <= 0) size = fontSize;
			info.index = ch;
			info.size = size;
			info.style = style;
			info.advance = (int)Math.Round(size * 0.6f);
			info.minX = 0;
			info.maxX = info.advance;
			info.minY = -(int)Math.Round(size * 0.2f);
			info.maxY = (int)Math.Round(size * 0.8f);
			return true;
		}
	}

	public class GUIStyleState
	{
		public Color textColor { get; set; } = Color.black;
	}

	public class GUIStyle
	{
		public GUIStyleState normal { get; set; } = new GUIStyleState();
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
	}

	/// <summary>Immediate-mode GUI; only called from OnGUI, which this player never sends (nothing is drawn).</summary>
	public class GUI
	{
		public static void Label(Rect position, string text, GUIStyle style)
		{
		}
	}

	public sealed class GUIText : Behaviour
	{
		public string text { get; set; } = string.Empty;
		public Color color { get; set; } = Color.white;
	}
}
