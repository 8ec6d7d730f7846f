/*
 * Builds a list of AlienTendrils effects in which only the first entry loads its descriptor. When
 * that load reports completion, every other entry clones from the first, and then listeners are
 * told loading is done. Dispose walks the list that Init creates.
 */
using System.Collections.Generic;
using Game.Visual;

namespace Game.Controllers.Base
{
    class AlienTendrilController : ObjectController
    {
        private AlienTendrils mTendrilLoadingDescr;
        private List<AlienTendrils> mVisualFX;
        private int mTendrilCount;
        private bool mAlienTendrilLoadingComplete = false;

        #region Properties
        public List<AlienTendrils> AlienTendrilArray { get { return mVisualFX; } }
        public bool AlienTendrilLoadingComplete { get { return mAlienTendrilLoadingComplete; } }
        #endregion

        public event System.Action OnAlienTendrilLoadingComplete;

        /// <summary>
        /// With a count of zero the list stays empty and no load starts, so the completion event
        /// never fires and AlienTendrilLoadingComplete stays false.
        /// </summary>
        public void Init(int tendrilCount)
        {
            mTendrilCount = tendrilCount;

            mVisualFX = new List<AlienTendrils>();
            for (int i = 0; i < tendrilCount; i++)
            {
                mVisualFX.Add(new AlienTendrils());
            }

            if (tendrilCount > 0)
            {
                mTendrilLoadingDescr = mVisualFX[0];
                // Subscribing before Init means a load that finishes inside Init still reaches the
                // handler.
                RegisterEvents();
                mTendrilLoadingDescr.Init();
            }
        }
        public override void Dispose()
        {
            UnregisterEvents();

            for (int i = 0; i<mVisualFX.Count; i++)
            {
                mVisualFX[i].Dispose();
            }

            base.Dispose();
        }

        void RegisterEvents()
        {

            // Detaching first keeps a repeated call from attaching the handler twice.
            UnregisterEvents();

            if (mTendrilLoadingDescr != null)
            {
                mTendrilLoadingDescr.OnDescriptorLoaded += HandleOnDescriptorLoaded;
            }
        }

        void UnregisterEvents()
        {

            if (mTendrilLoadingDescr != null)
            {
                mTendrilLoadingDescr.OnDescriptorLoaded -= HandleOnDescriptorLoaded;
            }

        }

        /// <summary>
        /// Entry 0 is the loaded source, so cloning starts at 1; for example, a count of 3 clones
        /// into entries 1 and 2.
        /// </summary>
        void HandleOnDescriptorLoaded()
        {
            // create clones of tendrils
            for (int i = 1; i < mTendrilCount; ++i)
            {
                mVisualFX[i].CloneTendrils(mVisualFX[0]);
            }

            if (OnAlienTendrilLoadingComplete != null)
            {
                OnAlienTendrilLoadingComplete();
            }

            // The flag is set only after listeners run, so a listener that reads
            // AlienTendrilLoadingComplete still sees false.
            mAlienTendrilLoadingComplete = true;
        }

        /// <summary>
        /// Disposes the effect before dropping it, and later entries shift down one index.
        /// </summary>
        public void RemoveTendrilAtIndex(int index)
        {
            mVisualFX[index].Dispose();
            mVisualFX.RemoveAt(index);
        }
    }
}
