/*
 * Easing signature that takes time, min, max and targetTime and returns a float.
 */
using System;

namespace Lib.Core.Math
{
    public delegate float EaseFunc(float time, float min, float max, float targetTime);
}
