/*
 * Empty subclass of Visual that adds no members and behaves as its base.
 */
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Event;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Game.Entity.Meta
{
    public class ChildVisual : Lib.Engine.Entity.Visual
    {
    }
}
