/*
 * Loads the assets named in m_PreloadList through DataManager one at a time, requesting the next
 * one only when the previous load's callback arrives, and destroys the component once the list is
 * exhausted.
 */
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Lib.Engine.Components
{
    public sealed class BackgroundSequentialPreloaderComponent : TaldevexBehaviour
    {
        // SERIALIZE FIELDS

        [SerializeField] string[] m_PreloadList;

        // INSTANCE DATA

        int m_NextIndex;

        // INITIALIZATION

        static readonly Logger log = Log.GetLoggerForClass(typeof(BackgroundSequentialPreloaderComponent));

        void OnEnable()
        {
            ContinueLoad();
        }

        // LOADING

        void ContinueLoad()
        {
            // An empty list destroys the component on its first enable.
            if (m_NextIndex >= m_PreloadList.Length)
            {
                log.Info("Background preload completed. Deleting component.");
                Object.Destroy(this);
                return;
            }
            // The index advances before the load is requested, so the completion callback's
            // ContinueLoad moves on to the following entry.
            string assetFilename = m_PreloadList[m_NextIndex++];
            log.Info("Requesting background preload of asset: ", assetFilename);
            DataManager.Inst.Load<string>(assetFilename, new Delegate<object, string>(PreloadCompleted), assetFilename);
        }

        void PreloadCompleted(object data, string url)
        {
            log.Info("Background preload completed: ", url);
            ContinueLoad();
        }
    }
}
