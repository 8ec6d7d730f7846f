// Stands in for NGUI: UILabel, a widget that shows text. Nothing is drawn; the text is laid out
// with a fixed advance of half the font size per printed character and one font size per line, so
// that wrapping, resizing and character positions work out.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class UILabel : UIWidget
{
	public enum Overflow
	{
		ShrinkContent,
		ClampContent,
		ResizeFreely,
		ResizeHeight,
	}

	public delegate void OnResizableTextChange();

	/// <summary>Called when a label that sizes itself to its text has been laid out again.</summary>
	[System.NonSerialized] public OnResizableTextChange onResizableTextChange;

	/// <summary>When set, the text is a key that the label looks up in Localization.</summary>
	public bool Localise = false;

	[SerializeField] private string mText = string.Empty;
	[SerializeField] private int mFontSize = 16;
	[SerializeField] private Overflow mOverflow = Overflow.ShrinkContent;
	[SerializeField] private int mMaxLineCount = 0;

	private string mProcessedText = string.Empty;
	private List<string> mLines = new List<string>();
	private bool mTextChanged = true;

	// NGUI markup: colours, alpha, styles and links.
	private static readonly Regex sMarkup = new Regex(@"\[(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8}|[0-9a-fA-F]{2}|-|/?[bius]|/?sub|/?sup|/?c|url=[^\]]*|/url)\]");

	public string text
	{
		get { return mText; }
		set
		{
			if (value == null) value = string.Empty;
			if (mText == value) return;
			mText = value;
			mTextChanged = true;
			ProcessText();
		}
	}

	public int fontSize
	{
		get { return mFontSize; }
		set
		{
			value = Mathf.Clamp(value, 0, 256);
			if (mFontSize == value) return;
			mFontSize = value;
			mTextChanged = true;
			ProcessText();
		}
	}

	public Overflow overflowMethod
	{
		get { return mOverflow; }
		set
		{
			if (mOverflow == value) return;
			mOverflow = value;
			mTextChanged = true;
			ProcessText();
		}
	}

	/// <summary>The most lines the label shows; 0 for no limit.</summary>
	public int maxLineCount
	{
		get { return mMaxLineCount; }
		set
		{
			if (mMaxLineCount == value) return;
			mMaxLineCount = Mathf.Max(value, 0);
			mTextChanged = true;
			ProcessText();
		}
	}

	/// <summary>The text as laid out: wrapped, clamped and with the HTML codes turned into characters.</summary>
	public string processedText
	{
		get
		{
			if (mTextChanged) ProcessText();
			return mProcessedText;
		}
	}

	private float Advance { get { return mFontSize * 0.5f; } }
	private float LineHeight { get { return mFontSize; } }

	public override void SetDimensions(int w, int h)
	{
		if (w == mWidth && h == mHeight) return;
		base.SetDimensions(w, h);
		if (mOverflow != Overflow.ResizeFreely) mTextChanged = true;
	}

	public override void MarkAsChanged()
	{
		mTextChanged = true;
		base.MarkAsChanged();
	}

	public void ProcessTextImmediately()
	{
		mTextChanged = true;
		ProcessText();
	}

	/// <summary>Lays the text out again and, for a label that sizes itself, fits the size to it.</summary>
	public void ProcessText()
	{
		mTextChanged = false;
		string source = mText;
		if (Localise && !string.IsNullOrEmpty(source)) source = Localization.instance.Get(source);
		source = ConvertHTMLEncoding(source);

		bool wrap = mOverflow != Overflow.ResizeFreely;
		mLines.Clear();
		foreach (string para in source.Split('\n'))
		{
			if (!wrap) mLines.Add(para);
			else WrapLine(para, mWidth, mLines);
		}

		if (mOverflow == Overflow.ClampContent || mMaxLineCount > 0)
		{
			int fit = mOverflow == Overflow.ClampContent ? Mathf.Max(1, Mathf.FloorToInt(mHeight / Mathf.Max(1f, LineHeight))) : int.MaxValue;
			if (mMaxLineCount > 0) fit = Mathf.Min(fit, mMaxLineCount);
			if (mLines.Count > fit) mLines.RemoveRange(fit, mLines.Count - fit);
		}
		mProcessedText = string.Join("\n", mLines);

		if (mOverflow == Overflow.ResizeFreely || mOverflow == Overflow.ResizeHeight)
		{
			int w = mWidth;
			if (mOverflow == Overflow.ResizeFreely)
			{
				float longest = 0f;
				foreach (string line in mLines) longest = Mathf.Max(longest, PrintedLength(line) * Advance);
				w = Mathf.CeilToInt(longest);
			}
			int h = Mathf.CeilToInt(mLines.Count * LineHeight);
			if (w != mWidth || h != mHeight)
			{
				// The size follows the text and keeps the rectangle's pivot where it is.
				mWidth = Mathf.Max(w, minWidth);
				mHeight = Mathf.Max(h, minHeight);
				if (autoResizeBoxCollider) ResizeCollider();
				base.MarkAsChanged();
			}
			if (onResizableTextChange != null) onResizableTextChange();
		}
	}

	/// <summary>Breaks a line between words so that each part fits the width.</summary>
	private void WrapLine(string line, int width, List<string> into)
	{
		int perLine = Mathf.Max(1, Mathf.FloorToInt(width / Mathf.Max(0.01f, Advance)));
		while (PrintedLength(line) > perLine)
		{
			int cut = IndexAfterPrinted(line, perLine);
			int from = Mathf.Min(cut, line.Length - 1);
			int space = line.LastIndexOf(' ', from, from + 1);
			if (space > 0)
			{
				into.Add(line.Substring(0, space));
				line = line.Substring(space + 1);
			}
			else
			{
				into.Add(line.Substring(0, cut));
				line = line.Substring(cut);
			}
		}
		into.Add(line);
	}

	/// <summary>The number of characters that print: markup takes no room.</summary>
	private int PrintedLength(string line)
	{
		return sMarkup.Replace(line, string.Empty).Length;
	}

	/// <summary>The index in line just after the given count of printed characters.</summary>
	private int IndexAfterPrinted(string line, int printed)
	{
		int count = 0;
		int i = 0;
		while (i < line.Length && count < printed)
		{
			int skip = MarkupLength(line, i);
			if (skip > 0) { i += skip; continue; }
			++count;
			++i;
		}
		return i;
	}

	private int MarkupLength(string s, int index)
	{
		if (s[index] != '[') return 0;
		Match m = sMarkup.Match(s, index);
		return m.Success && m.Index == index ? m.Length : 0;
	}

	/// <summary>The local position of the character at index of the processed text: left edge, middle of its line.</summary>
	private Vector3 LocalCharPosition(int index)
	{
		string processed = processedText;
		index = Mathf.Clamp(index, 0, processed.Length);
		Vector3[] c = localCorners;
		int lineStart = 0;
		int line = 0;
		for (int i = 0; i < index; ++i)
		{
			if (processed[i] == '\n')
			{
				++line;
				lineStart = i + 1;
			}
		}
		int lineEnd = processed.IndexOf('\n', lineStart);
		string lineText = lineEnd < 0 ? processed.Substring(lineStart) : processed.Substring(lineStart, lineEnd - lineStart);
		float x = LineStartX(lineText, c) + PrintedLength(processed.Substring(lineStart, index - lineStart)) * Advance;
		float y = c[1].y - line * LineHeight - mFontSize * 0.5f;
		return new Vector3(x, y, 0f);
	}

	private float LineStartX(string line, Vector3[] corners)
	{
		float w = PrintedLength(line) * Advance;
		float left = corners[0].x;
		float right = corners[2].x;
		switch (mPivot)
		{
			case Pivot.Top:
			case Pivot.Center:
			case Pivot.Bottom:
				return left + (right - left - w) * 0.5f;
			case Pivot.TopRight:
			case Pivot.Right:
			case Pivot.BottomRight:
				return right - w;
		}
		return left;
	}

	public Vector3 GetWorldPositionFromCharacterIndex(int index)
	{
		return cachedTransform.TransformPoint(LocalCharPosition(index));
	}

	/// <summary>The index in the processed text of the character nearest to the world point.</summary>
	public int GetCharacterIndex(Vector3 worldPos)
	{
		string processed = processedText;
		if (processed.Length == 0) return 0;
		Vector3 local = cachedTransform.InverseTransformPoint(worldPos);
		int best = 0;
		float bestDistance = float.MaxValue;
		for (int i = 0; i < processed.Length; ++i)
		{
			if (processed[i] == '\n' || MarkupLength(processed, i) > 0) continue;
			Vector3 p = LocalCharPosition(i);
			p.x += Advance * 0.5f;
			float dx = p.x - local.x;
			float dy = p.y - local.y;
			float d = dx * dx + dy * dy;
			if (d < bestDistance)
			{
				bestDistance = d;
				best = i;
			}
		}
		return best;
	}

	/// <summary>Turns the HTML codes that stand for characters (see NGUIText.htmlCodeReplacements) into those characters.</summary>
	public static string ConvertHTMLEncoding(string text)
	{
		if (string.IsNullOrEmpty(text)) return text;
		foreach (NGUIText.CharCode code in NGUIText.htmlCodeReplacements)
			text = text.Replace(code.html, code.replacementStr);
		return text;
	}

	/// <summary>Removes the label markup and turns the HTML codes into characters: plain text for outside the labels.</summary>
	public static string StripHTMLEncoding(string text)
	{
		if (string.IsNullOrEmpty(text)) return text;
		return ConvertHTMLEncoding(sMarkup.Replace(text, string.Empty));
	}

	protected override void Start()
	{
		base.Start();
		if (mTextChanged) ProcessText();
	}
}
