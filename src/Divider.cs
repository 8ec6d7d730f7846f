/*
 * A property attribute that holds divider settings: a color name, a thickness, a width fraction
 * and a space value. Each overload sets only the arguments it takes, and the rest keep their field
 * initializers. For example, Divider(0.5f) leaves col "white", thickness 1 and space 45.
 */
using UnityEngine;

public class Divider : PropertyAttribute
{
    public readonly float space  = 45f;
    public readonly string col = "white";
    public readonly float thickness = 1f;
    /// <summary>
    /// Unlike the other three settings, widthPct is not readonly, so it can still be changed after
    /// construction.
    /// </summary>
    public float widthPct = 0.85f;
    public Divider(string col, float thickness, float widthPct, float space)
    {
        this.col = col;
        this.thickness = thickness;
        this.widthPct = widthPct;
        this.space = space;
    }

    public Divider(string col, float thickness, float widthPct)
    {
        this.col = col;
        this.thickness = thickness;
        this.widthPct = widthPct;
    }
    public Divider(string col, float thickness)
    {
        this.col = col;
        this.thickness = thickness;
    }
    public Divider(string col)
    {
        this.col = col;
    }

    /// <summary>
    /// The float-first overloads take widthPct before thickness, the reverse of the string
    /// overloads, which take thickness before widthPct.
    /// </summary>
    public Divider(float widthPct, float thickness, float space)
    {
        this.widthPct = widthPct;
        this.thickness = thickness;
        this.space = space;
    }

    public Divider(float widthPct, float thickness)
    {
        this.widthPct = widthPct;
        this.thickness = thickness;
    }
    public Divider(float widthPct)
    {
        this.widthPct = widthPct;
    }


    public Divider()
    { }
}
