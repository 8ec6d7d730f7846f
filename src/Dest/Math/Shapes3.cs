using UnityEngine;

namespace Dest.Math
{
/// <summary>
/// A line through Center along Direction (unit length).
/// </summary>
public struct Line3
{
    public Vector3 Center;
    public Vector3 Direction;
}

/// <summary>
/// A circle in 3D: its center, the normal of its plane (unit length) and its radius.
/// </summary>
public struct Circle3
{
    public Vector3 Center;
    public Vector3 Normal;
    public float Radius;
}

/// <summary>
/// A sphere: its center and radius.
/// </summary>
public struct Sphere3
{
    public Vector3 Center;
    public float Radius;

    public Sphere3(Vector3 center, float radius)
    {
        Center = center;
        Radius = radius;
    }
}
}
