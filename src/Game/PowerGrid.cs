using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Math;
using Lib.Core.Process;

using Game.Entity.Base;

namespace Game
{
    /// <summary>
    /// The power lines of a base. A powered module reaches every cell within the powered distance of
    /// its own cells, counted along the grid (a distance of 2 reaches two cells straight and one
    /// diagonally, as the base grid spreads power); a line joins it to each module and bonus node
    /// with a cell in that reach. The lines, as pairs of iso points between footprint centres, are
    /// rebuilt on the first Update after RequestRefresh or a new distance.
    /// </summary>
    public class PowerGrid : Disposable
    {
        private IsoCartXForms mIso;
        private int mPoweredDistance = 2;
        private bool mRefreshRequested = true;
        private List<Vector2> mLines = new List<Vector2>();

        public PowerGrid(float tileSize, float viewAngle)
        {
            mIso = new IsoCartXForms(tileSize, viewAngle);
        }

        public void SetPoweredDistance(int distance)
        {
            mPoweredDistance = distance;
            mRefreshRequested = true;
        }

        public void RequestRefresh()
        {
            mRefreshRequested = true;
        }

        public void Update(List<Module> modules, List<BonusNode> bonusNodes, float dt)
        {
            if (!mRefreshRequested || IsDisposed || modules == null)
            {
                return;
            }
            mRefreshRequested = false;
            mLines.Clear();
            for (int i = 0; i < modules.Count; ++i)
            {
                Module module = modules[i];
                if (IsNullOrDisposed(module))
                {
                    continue;
                }
                for (int j = i + 1; j < modules.Count; ++j)
                {
                    Module other = modules[j];
                    if (!IsNullOrDisposed(other) && (module.IsPowered || other.IsPowered))
                    {
                        AddLineIfInReach(module, other);
                    }
                }
                if (bonusNodes != null && module.IsPowered)
                {
                    for (int j = 0; j < bonusNodes.Count; ++j)
                    {
                        if (!IsNullOrDisposed(bonusNodes[j]))
                        {
                            AddLineIfInReach(module, bonusNodes[j]);
                        }
                    }
                }
            }
        }

        private void AddLineIfInReach(BaseObject a, BaseObject b)
        {
            float gapX = Mathf.Max(0.0f, Mathf.Max(a.GridPos.x - (b.GridPos.x + b.GridSize.x), b.GridPos.x - (a.GridPos.x + a.GridSize.x)) + 1.0f);
            float gapY = Mathf.Max(0.0f, Mathf.Max(a.GridPos.y - (b.GridPos.y + b.GridSize.y), b.GridPos.y - (a.GridPos.y + a.GridSize.y)) + 1.0f);
            if (gapX + gapY <= mPoweredDistance)
            {
                mLines.Add(Centre(a));
                mLines.Add(Centre(b));
            }
        }

        private Vector2 Centre(BaseObject obj)
        {
            return mIso.cartToIsoCoords(obj.GridPos.x + obj.GridSize.x * 0.5f, obj.GridPos.y + obj.GridSize.y * 0.5f);
        }

        public override void Dispose()
        {
            mLines.Clear();
            base.Dispose();
        }
    }
}
