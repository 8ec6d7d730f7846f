using System;
using UnityEngine;

namespace Lib.Engine.Params
{
    /// <summary>
    /// This class has no Serializable attribute, so Unity will not serialize it as a field of a
    /// component.
    /// </summary>
    public class LightningGeneratorParams
    {
        public string Url;

        public int SubdivideLevel = 7;              // Subdivisions
        public int Variations = 13;                 // Random variations per branch

        public float Width = 0.005f;                // Width of the plasma ball in Unity units
        public float MinSegmentLength = 0.06f;      // Minimum length in Unity units
        public float SplitProbability = 0.3f;       // How often the generator creates a new branch
        public float MidSpread = 0.1f;              // Percent mid-point spread
        public float EndSpread = 0.05f;             // Percent end-point spread
    }
}
