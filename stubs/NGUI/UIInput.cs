// Stands in for NGUI: UIInput, a text field. It keeps its value (within the character limit),
// shows it (or the default text) on its label, and runs its delegates when the value changes or
// editing ends. No keyboard is read, so nothing is typed: text comes in through value, and the
// validator and insert delegates are only kept.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class UIInput : MonoBehaviour
{
	/// <summary>Checks one typed character: the character to add, or 0 to refuse it.</summary>
	public delegate char Validator(StringBuilder text, int charIndex, char addedChar);

	/// <summary>The field whose delegates are running.</summary>
	private static UIInput current;

	/// <summary>The field being edited, or null.</summary>
	public static UIInput selection;

	/// <summary>Called when any field is clicked.</summary>
	public static event UIEventListener.VoidDelegate OnAnyInputClick;

	public UILabel label;
	public int characterLimit = 0;
	public bool readOnly = false;

	public List<EventDelegate> onChange = new List<EventDelegate>();
	/// <summary>Run when text has been inserted.</summary>
	public List<EventDelegate> onInsert = new List<EventDelegate>();
	/// <summary>Run when editing ends.</summary>
	public List<EventDelegate> onDone = new List<EventDelegate>();

	[NonSerialized] public Validator onValidate;

	/// <summary>Called when the field is selected for editing.</summary>
	public event Action OnSelected;

	[SerializeField] private string mValue = string.Empty;
	[SerializeField] private string mDefaultText = string.Empty;

	private bool isSelected { get { return selection == this; } }

	public string value
	{
		get { return mValue; }
		set
		{
			if (value == null) value = string.Empty;
			if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
			if (mValue == value) return;
			mValue = value;
			UpdateLabel();
			Run(onChange);
		}
	}

	/// <summary>The text the label shows while the field is empty.</summary>
	public string defaultText
	{
		get { return mDefaultText; }
		set
		{
			mDefaultText = value ?? string.Empty;
			UpdateLabel();
		}
	}

	void Awake()
	{
		if (label == null) label = GetComponentInChildren<UILabel>();
		if (label != null && string.IsNullOrEmpty(mDefaultText)) mDefaultText = label.text;
	}

	void Start()
	{
		UpdateLabel();
	}

	void OnSelect(bool selected)
	{
		if (selected)
		{
			if (readOnly) return;
			selection = this;
			UpdateLabel();
			if (OnSelected != null) OnSelected();
		}
		else if (isSelected)
		{
			selection = null;
			UpdateLabel();
			Run(onDone);
		}
	}

	void OnClick()
	{
		if (OnAnyInputClick != null) OnAnyInputClick(gameObject);
	}

	void OnDisable()
	{
		if (isSelected) OnSelect(false);
	}

	private void UpdateLabel()
	{
		if (label == null) return;
		label.text = string.IsNullOrEmpty(mValue) && !isSelected ? mDefaultText : mValue;
	}

	private void Run(List<EventDelegate> list)
	{
		UIInput before = current;
		current = this;
		try
		{
			EventDelegate.Execute(list);
		}
		finally
		{
			current = before;
		}
	}
}
