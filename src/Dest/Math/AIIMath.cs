/*
 * Shared declarations for a geometry and numerics library: a callback delegate typed OdeFunction,
 * a logger interface, enums naming orientations, planes, spline kinds and intersection outcomes,
 * and plain structs holding the results of intersection, distance and root-finding queries plus
 * per-edge data. None of these types holds logic or shared state; each struct is a bundle of
 * public fields. Both intersection-outcome enums start with Empty at 0, so a default-constructed
 * result that carries one reads as Empty, with zero counts and zero vectors.
 */
using System;
using UnityEngine;

namespace Dest.Math
{
/// <summary>
/// Nothing is returned, so an implementation hands back its output by writing into the caller's F
/// array; because y and F are array references, a callee can also change y in place.
/// </summary>
public delegate void OdeFunction(float t, float[] y, float[] F);

/// <summary>
/// Each severity level takes an object rather than a string, so the implementation decides how the
/// value becomes text.
/// </summary>
public interface ILogger
{
    void LogInfo(object value);
    void LogWarning(object value);
    void LogError(object value);
}

/// <summary>
/// None is the third outcome beside the two turning directions; as the last member it has value 2,
/// so a default Orientations reads as CW, not None.
/// </summary>
public enum Orientations
{
    CW,
    CCW,
    None
};

public enum ProjectionPlanes
{
    XY,
    XZ,
    YZ
};

internal enum QueryTypes
{
    Int64,
    Integer,
    Rational,
    Real,
    Filtered
};

/// <summary>
/// These are the same three planes as ProjectionPlanes in a different order, so the numbers differ:
/// ProjectionPlanes.XY is 0 and XZ is 1, while here XZ is 0 and XY is 1; casting one enum to the
/// other through int would swap XY and XZ, and only YZ (2) matches.
/// </summary>
public enum SplinePlaneTypes
{
    XZ,
    XY,
    YZ
};

public enum SplineTypes
{
    Open,
    Closed
};

// Point and normal vector on the curve.
public struct CurveFrame
{
    /// <summary>
    /// Four independent vectors; nothing here keeps them unit-length or perpendicular, so whoever
    /// fills a frame must set every field.
    /// </summary>
    public Vector3 Position, Tangent, Normal, Binormal;
}

// Cartesian position and tangent vector on the curve.
public struct PositionTangent
{
    public Vector3 Position, Tangent;
}

///////////////////////////////////////////////////////////////////////////
//
// structures to store intersection results
public enum IntersectionTypes
{
    /// <summary>
    /// Empty is 0, so every zero-initialised result struct that carries this enum reports no
    /// intersection until its type is set.
    /// </summary>
    Empty,
    Point,
    Segment,
    Ray,
    Line,
    Polygon,
    Plane,
    Polyhedron,
    Other
};

/// <summary>
/// Sphere pairs get a separate outcome list with cases such as Sphere0Point, Sphere1Point and Same
/// that IntersectionTypes lacks; Empty is again 0, so a default value means no contact.
/// </summary>
public enum Sphere3Sphere3IntrTypes
{
    Empty,
    Point,
    Circle,
    Sphere0,
    Sphere0Point,
    Sphere1,
    Sphere1Point,
    Same
};

public struct Line2AAB2Intr
{
    public IntersectionTypes IntersectionType;
    /// <summary>
    /// Quantity sits beside the numbered points; a default value has Quantity 0.
    /// </summary>
    public int Quantity;
    public Vector2 Point0, Point1;
}

public struct Line2Box2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

/// <summary>
/// Unlike the Line2AAB2Intr and Line2Box2Intr results, this one has no Quantity field, so
/// IntersectionType is the only field that tells which points apply.
/// </summary>
public struct Line2Circle2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point0, Point1;
}

public struct Line2ConvexPolygon2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
    public float Parameter0, Parameter1;
}

public struct Line2Line2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point;
    public float Parameter;
}

public struct Line2Ray2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point;
    public float Parameter;
}

public struct Line2Segment2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point;
    public float Parameter;
}

public struct Line2Triangle2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

public struct Line3AAB3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
}

/// <summary>
/// A distance result rather than an intersection result, so it has no IntersectionType or Quantity
/// field.
/// </summary>
public struct Line3Box3Dist
{
    // The closest point on the box and the closest point on the line.
    public Vector3 ClosestPoint0, ClosestPoint1;

    // The parameter corresponding to the closest point on the line.
    public float LineParameter;
}

public struct Line3Box3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
}

public struct Line3Circle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Line3Plane3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
    public float LineParameter;
}

public struct Line3Polygon3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Line3Rectangle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Line3Sphere3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
    public float LineParameter0, LineParameter1;
}

public struct Line3Triangle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
    public float LineParameter;
    /// <summary>
    /// The same three TriBary fields appear in the Line3, Ray3 and Segment3 triangle results, each
    /// alongside a single Point and one parameter.
    /// </summary>
    public float TriBary0, TriBary1, TriBary2;
}

public struct Plane3Plane3Intr
{
    public IntersectionTypes IntersectionType;
    /// <summary>
    /// Reports its result as a whole Line3 value, with no Point or Quantity field.
    /// </summary>
    public Line3 Line;
}

public struct Plane3Sphere3Intr
{
    public IntersectionTypes IntersectionType;
    public Circle3 Circle;
}


public struct Plane3Triangle3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    /// <summary>
    /// The only result here with three points, Point0 to Point2, next to its Quantity.
    /// </summary>
    public Vector3 Point0, Point1, Point2;
}

public struct Ray2AAB2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

public struct Ray2Box2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

public struct Ray2Circle2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point0, Point1;
}

public struct Ray2ConvexPolygon2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
    public float Parameter0, Parameter1;
}

public struct Ray2Polygon2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point0, Point1;
    public float Parameter0, Parameter1;
}

public struct Ray2Ray2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point;
    public float Parameter;
}

public struct Ray2Segment2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point0, Point1;
    public float Parameter0, Parameter1;
}

public struct Ray2Triangle2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

public struct Ray3AAB3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
}

public struct Ray3Box3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
}

public struct Ray3Circle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Ray3Plane3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
    /// <summary>
    /// Parameter names follow the primitive: Line3 results use LineParameter, Ray3 results
    /// RayParameter, Segment3 results SegmentParameter, and the 2D results plain Parameter.
    /// </summary>
    public float RayParameter;
}

public struct Ray3Polygon3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Ray3Rectangle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Ray3Sphere3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
    public float RayParameter0, RayParameter1;
}

public struct Ray3Triangle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
    public float RayParameter;
    public float TriBary0, TriBary1, TriBary2;
}

public struct Segment2AAB2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

public struct Segment2Box2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

public struct Segment2Circle2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point0, Point1;
}

public struct Segment2ConvexPolygon2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
    public float Parameter0, Parameter1;
}

public struct Segment2Segment2Intr
{
    public IntersectionTypes IntersectionType;
    public Vector2 Point0, Point1;
    public float Parameter0, Parameter1;
}

public struct Segment2Triangle2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

public struct Segment3AAB3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
}

public struct Segment3Box3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
}

public struct Segment3Circle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Segment3Plane3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
    public float SegmentParameter;
}

public struct Segment3Polygon3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Segment3Rectangle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
}

public struct Segment3Sphere3Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector3 Point0, Point1;
    public float SegmentParameter0, SegmentParameter1;
}

public struct Segment3Triangle3Intr
{
    public IntersectionTypes IntersectionType;
    public Vector3 Point;
    public float SegmentParameter;
    public float TriBary0, TriBary1, TriBary2;
}

public struct Sphere3Sphere3Intr
{
    /// <summary>
    /// Uses Sphere3Sphere3IntrTypes instead of IntersectionTypes and carries both a Circle3 and a
    /// ContactPoint field.
    /// </summary>
    public Sphere3Sphere3IntrTypes IntersectionType;
    public Circle3 Circle;
    public Vector3 ContactPoint;
}

public struct Circle2Circle2Intr
{
    public IntersectionTypes IntersectionType;
    public int Quantity;
    public Vector2 Point0, Point1;
}

///////////////////////////////////////////////////////////////////////////
//
// structures to store Brent method output
public struct BrentsRoot
{
    public float X;             // root location
    public int Iterations;      // number of iterations performed
    /// <summary>
    /// A default BrentsRoot has this false, with X and Iterations both 0.
    /// </summary>
    public bool ExceededMaxIterations;
}

///////////////////////////////////////////////////////////////////////////
//
// edge structures 
public struct Edge2
{
    public Vector2 Point0;
    public Vector2 Point1;

    /// <summary>
    /// Direction, Normal and Length are plain fields next to the endpoints; nothing here recomputes
    /// them, so changing Point0 or Point1 leaves them stale until they are set again.
    /// </summary>
    public Vector2 Direction;
    public Vector2 Normal;
    public float Length;
}

public struct Edge3
{
    public Vector3 Point0;
    public Vector3 Point1;

    public Vector3 Direction;
    /// <summary>
    /// Same layout as Edge2 in three dimensions, with the same need to keep Direction, Normal and
    /// Length in step with the endpoints.
    /// </summary>
    public Vector3 Normal;
    public float Length;
}
}
