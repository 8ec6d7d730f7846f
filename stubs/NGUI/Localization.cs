// Stands in for NGUI: Localization, the table of texts of the current language. A language is a
// text asset named after it (Resources), one "key = value" a line; "//" starts a comment line and
// "\n" in a value is a line break.
using System.Collections.Generic;
using UnityEngine;

public class Localization : MonoBehaviour
{
	private static Localization sInstance;

	/// <summary>The language to load at start when none is loaded.</summary>
	public string startingLanguage;

	private Dictionary<string, string> mDictionary = new Dictionary<string, string>();
	private string mLanguage;

	/// <summary>The table in use; made on an object of its own when there is none.</summary>
	public static Localization instance
	{
		get
		{
			if (sInstance == null)
			{
				GameObject go = new GameObject("_Localization");
				DontDestroyOnLoad(go);
				sInstance = go.AddComponent<Localization>();
			}
			return sInstance;
		}
	}

	public string currentLanguage
	{
		get { return mLanguage; }
		set
		{
			if (string.IsNullOrEmpty(value) || mLanguage == value) return;
			TextAsset asset = Resources.Load(value, typeof(TextAsset)) as TextAsset;
			if (asset == null)
			{
				Debug.LogWarning("Localization: no text asset for language " + value);
				return;
			}
			Load(asset.text);
			mLanguage = value;
			UILocalize.LocalizeAll();
		}
	}

	private void Load(string text)
	{
		mDictionary.Clear();
		foreach (string raw in text.Split('\n'))
		{
			string line = raw.Trim();
			if (line.Length == 0 || line.StartsWith("//")) continue;
			int eq = line.IndexOf('=');
			if (eq <= 0) continue;
			mDictionary[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
		}
	}

	/// <summary>The text of key in the current language; the key itself when there is none.</summary>
	public string Get(string key)
	{
		string val;
		if (key != null && mDictionary.TryGetValue(key, out val)) return val;
		return key;
	}

	void Awake()
	{
		if (sInstance == null) sInstance = this;
		else if (sInstance != this) Destroy(gameObject);
	}

	void Start()
	{
		if (mLanguage == null && !string.IsNullOrEmpty(startingLanguage)) currentLanguage = startingLanguage;
	}

	void OnDestroy()
	{
		if (sInstance == this) sInstance = null;
	}
}
