// Stands in for NGUI: UILocalize, which shows the text of its key (from Localization) on the label
// on its object, or names the sprite after it.
using System.Collections.Generic;
using UnityEngine;

public class UILocalize : MonoBehaviour
{
	private static readonly List<UILocalize> sEnabled = new List<UILocalize>();

	public string key;

	private bool mStarted;

	/// <summary>Shows the key's text in the current language.</summary>
	public void Localize()
	{
		if (string.IsNullOrEmpty(key)) return;
		string val = Localization.instance.Get(key);
		UILabel lbl = GetComponent<UILabel>();
		if (lbl != null)
		{
			UIInput input = NGUITools.FindInParents<UIInput>(gameObject);
			if (input != null && input.label == lbl) input.defaultText = val;
			else lbl.text = val;
			return;
		}
		UISprite sprite = GetComponent<UISprite>();
		if (sprite != null) sprite.spriteName = val;
	}

	/// <summary>Localizes every enabled UILocalize: the language changed.</summary>
	public static void LocalizeAll()
	{
		foreach (UILocalize loc in sEnabled.ToArray()) loc.Localize();
	}

	void OnEnable()
	{
		sEnabled.Add(this);
		if (mStarted) Localize();
	}

	void OnDisable()
	{
		sEnabled.Remove(this);
	}

	void Start()
	{
		mStarted = true;
		Localize();
	}
}
