/*
 * A field-only property attribute holding a key list, which the constructor fills with three fixed
 * strings, plus a per-instance button width.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

[AttributeUsage(AttributeTargets.Field)]
public class FxObjectNameAttribute : PropertyAttribute
{
    public List<string> keys = new List<string>();


    public FxObjectNameAttribute()
    {
        keys.Add("crap");
        keys.Add("crap2");
        keys.Add("crap3");
    }

    public static float kDefaultButtonWidth = 80;
    /// <summary>
    /// Each instance copies the static default when it is built, so a later change to
    /// kDefaultButtonWidth affects only attributes created afterwards.
    /// </summary>
    private float _buttonWidth = kDefaultButtonWidth;

    public float ButtonWidth
    {
        get { return _buttonWidth; }
        set { _buttonWidth = value; }
    }
}
