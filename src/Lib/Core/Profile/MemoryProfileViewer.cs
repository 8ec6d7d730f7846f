/*
 * Declares an empty MonoBehaviour with no fields or methods, so attaching it to a GameObject has
 * no effect.
 */
namespace Lib.Core.Profile
{
    using UnityEngine;
    using Lib.Core.Math;
    using Lib.Core;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    
    public class MemoryProfileViewer : MonoBehaviour
    {
        
    }

}
