/*
 * Internal per-cell flags plus a position; a default cell has every flag false.
 */
using Lib.Core.Math;

namespace Game
{
  internal struct GridCell
  {
    public bool empty;
    public bool asteroid;
    public bool powered;
    public bool asteroidNeighbour;
    public bool unpoweredModuleNeighbour;
    public Vec2 pos;
  }
}
