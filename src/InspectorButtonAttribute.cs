/*
 * A field-only property attribute storing a method name and a button width.
 */
using System;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class InspectorButtonAttribute : PropertyAttribute
{
    public readonly string MethodName;
    public static float kDefaultButtonWidth = 80;

    /// <summary>
    /// Starts at the static kDefaultButtonWidth of 80; ButtonWidth then reads and writes this
    /// per-instance copy.
    /// </summary>
    private float _buttonWidth = kDefaultButtonWidth;

    public InspectorButtonAttribute(string MethodName)
    {
        this.MethodName = MethodName;
    }

    public float ButtonWidth
    {
        get { return _buttonWidth; }
        set { _buttonWidth = value; }
    }
}
