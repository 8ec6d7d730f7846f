/*
 * Slot group that finds its slots among its children and runs a placeholder handshake before
 * reporting itself ready. Awake collects PlaceHolderSlot children and initialises each; Start
 * collects the item slots, points each at this group, adjusts their depth and applies the enable
 * flag. RemovePlaceHolder destroys placeholders one at a time and, when none remain, sets
 * Initialised and raises OnInitComplete. Depth comes from mNextAvailDepth, which Init or
 * NextAvailDepth must set before InitSlots runs for it to reach the slots.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Game.UIControllers.TBar.Components;
using Game.UIControllers.ShipFactory.Components;

using Lib.Engine.Components;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Engine.Graphics;

namespace Game.UIControllers.Common.TBar
{
    public class DynamicSlotGroup : global::Game.UIControllers.TBar.Components.SlotGroup
    {
        
        #region fields

        protected ItemScrollerManager                             mItemScroller;
        public GameObject                                         mItemPrefab;
        protected PlaceHolderSlot[]                               mPlaceholder;
        public ContextPathComponent                               mMassBar;
        protected int                                             mNextAvailDepth;
        /// <summary>
        /// Applied when InitSlots collects slots; InitPaperDollWithEmptySlots clears it so any
        /// later slot collection leaves slots disabled.
        /// </summary>
        protected bool                                            mEnableSlots = true;
        
        /// <summary>
        /// Set by RemovePlaceHolder once the last placeholder is gone.
        /// </summary>
        public bool                                               Initialised;
        #endregion

        #region events
        public event Action                                       OnInitComplete;
        #endregion

        #region properties
        public int NextAvailDepth
        {
            set { mNextAvailDepth = value; }
        }
        #endregion

        #region Lifecycle
        protected override void Awake()
        {
            InitPlaceholders();
        }

        protected override void Start()
        {            
            InitSlots();
        }
        #endregion

        #region methods
        protected void InitPlaceholders()
        {
            // Placeholders assigned beforehand are kept; only a null or empty array triggers a
            // search of the children.
            if (mPlaceholder == null || mPlaceholder.Length < 1)
            {
                mPlaceholder = GetComponentsInChildren<PlaceHolderSlot>();
            }

            if (mPlaceholder != null)
            {
                foreach (var ph in mPlaceholder)
                {
                    ph.Init();
                }
            }
        }

        public void InitSlots()
        {
            // Runs only when no placeholders are recorded or no slots are held yet; inactive
            // children are included in the search.
            if (mPlaceholder == null || mSlots.Length < 1)
            {
                mSlots = GetComponentsInChildren<ItemSlot>(true);
                foreach (var slot in mSlots)
                {
                    slot.AssignedSlotGroup = this;
                }
                AdjustSlotDepth();
                EnableSlots(mEnableSlots);
            }
        }

        /// <summary>
        /// Stores the scroller and depth only; slots already collected keep their depth until
        /// AdjustSlotDepth runs again.
        /// </summary>
        public virtual void Init( ItemScrollerManager itS, int nextDepth )
        {
            mNextAvailDepth = nextDepth;
            mItemScroller = itS;
        }

        /// <summary>
        /// On iPhone only slots below mNextAvailDepth are passed to NGUITools.AdjustDepth; on any
        /// other device all slots are. Each slot must carry a UIWidget.
        /// </summary>
        protected void AdjustSlotDepth()
        {
            for (int i = 0; i < mSlots.Length; i++)
            {
                var widget = mSlots[i].GetComponent<UIWidget>();
                if (widget.depth < mNextAvailDepth || Singleton<Lib.Engine.Graphics.Gfx>.Inst.QualitySettings.CurrentDevice != com.belvora.net.proto.DeviceTypes.IPHONE)
                {
                    NGUITools.AdjustDepth(widget.gameObject, mNextAvailDepth);
                }
            }
        }

        /// <summary>
        /// The matching placeholder is nulled and destroyed, and the same pass checks whether any
        /// entry is still set. When none are, the array is dropped, Initialised becomes true and
        /// OnInitComplete fires; mPlaceholder is null afterwards, so further calls need the array
        /// rebuilt first.
        /// </summary>
        public void RemovePlaceHolder( PlaceHolderSlot ph )
        {
            bool initComplete = true;

            for( int i=0; i<mPlaceholder.Length; ++i )
            {
                if ( mPlaceholder[i] == ph )
                {
                    mPlaceholder[i] = null;
                    NGUITools.Destroy( ph.gameObject );
                }

                if ( mPlaceholder[i] != null )
                {
                    initComplete = false;
                }
            }

            if ( initComplete )
            {
                mPlaceholder = null;
                Initialised = true;

                if ( OnInitComplete != null )
                {
                    OnInitComplete();
                }
            }
        }

        /// <summary>
        /// Every slot is cast to HullSlot, so all slots must be HullSlot instances; returns the
        /// first with a matching id, or null.
        /// </summary>
        protected HullSlot GetSlotById(string id)
        {
            for (int i = 0; i < mSlots.Length; i++)
            {
                var Slot = (HullSlot)mSlots[i];
                if (Slot.SlotId == id)
                {
                    return Slot;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects active HullSlot children only, passes every one to NGUITools.AdjustDepth
        /// without the device check, and turns off mEnableSlots for later InitSlots passes.
        /// </summary>
        public void InitPaperDollWithEmptySlots()
        {
            if (mPlaceholder == null || mSlots.Length < 1)
            {
                mSlots = GetComponentsInChildren<HullSlot>();

                foreach (var slot in mSlots)
                {
                    slot.AssignedSlotGroup = this;
                }
                for (int i = 0; i < mSlots.Length; i++)
                {
                    NGUITools.AdjustDepth(mSlots[i].gameObject, mNextAvailDepth);
                }
            }
            mEnableSlots = false;
        }

        /// <summary>
        /// Returns null here; callers must handle null when a subclass supplies no items.
        /// </summary>
        public virtual List<string> GetStartingItems()
        {
            //Only apply per hullclass;
            return null;
        }
        #endregion
    }
}
