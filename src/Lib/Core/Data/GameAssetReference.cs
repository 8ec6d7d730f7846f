/*
 * ScriptableObject that stores one serialized reference to any Unity object.
 */
using UnityEngine;
using System;


namespace Lib.Core.Data
{
    public class GameAssetReference : ScriptableObject {
        public UnityEngine.Object Asset;
    }
}
