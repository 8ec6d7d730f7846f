/*
 * Serializable mesh records: a named mesh with its skins, and an entry mapping a state label to a
 * mesh name.
 */
using System;
using System.Collections.Generic;

namespace Lib.Engine.Params
{
    [Serializable]
    public class MeshParams
    {
        public string Name;
        public List<SkinParams> Skins;
    }

    [Serializable]
    public class MeshStateParams
    {
        public string State;
        public string MeshName;
    }
}
