/*
 * Contract for a controller placed on a grid: an int rotation plus a Vector2 size and position,
 * each settable and paired with an update event of matching type.
 */
using Game.Data;
using UnityEngine;
using System;

namespace Game.Controllers.Interfaces
{
    public interface IGridPositionableController : IObjectController
    {
        int GridRot { get; set; }
        Vector2 GridSize { get; set; }
        Vector2 GridPos { get; set; }

        bool IsDisposed { get; }

        event Action<Vector2> OnPositionUpdated;
        event Action<Vector2> OnGridSizeUpdated;
		event Action<int> OnRotationUpdated;
    }
}
