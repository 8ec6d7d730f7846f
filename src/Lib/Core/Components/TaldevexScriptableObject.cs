/*
 * A ScriptableObject subclass that adds only an empty public constructor.
 */
using UnityEngine;

namespace Lib.Core.Components
{
    public class TaldevexScriptableObject : ScriptableObject
    {
        public TaldevexScriptableObject()
        {
        }
    }
}
