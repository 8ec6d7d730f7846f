/*
 * Holds a list of shapes and initializes each in turn; Shapes must be non-null when Init runs.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Lib.Engine.Params
{
    public class ShapesParams : ParamsBase
    {
        public List<ShapeParams> Shapes;

        public void Init()
        {
            foreach (ShapeParams shape in Shapes)
            {
                shape.Init();
            }
        }
    }
}
