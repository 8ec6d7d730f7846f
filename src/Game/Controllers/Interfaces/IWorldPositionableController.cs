/*
 * Read-only rotation and position as Vector2 and direction as float, each paired with an update
 * event of matching type, plus IsDisposed.
 */
using Game.Data;
using UnityEngine;
using System;

namespace Game.Controllers.Interfaces
{
    public interface IWorldPositionableController : IObjectController
    {
        Vector2 Rotation { get; }
        Vector2 Position { get; }
        float Direction { get; }

        bool IsDisposed { get; }

        event Action<Vector2> OnPositionUpdated;
        event Action<Vector2> OnRotationUpdated;
        event Action<float> OnDirectionUpdated;
    }
}
