/*
 * Stands in for a hull slot until that slot's prefab is loaded. Init runs once, from Start or an
 * explicit call; it maps the serialized slot type to a prefab name under the hull slot folder,
 * hides this object and requests the asset. When the load returns, the object is shown again and
 * the prefab is added under the group widget or the container. The new slot gets this
 * placeholder's position, depth, slot number and internal flag, plus a script id, and then the
 * placeholder asks the container to remove it.
 */
using Game.UIControllers.Common.TBar;
using Game.UIControllers.TBar.Components;
using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.ShipFactory.Components
{

    public sealed class PlaceHolderSlot : TaldevexBehaviour
    {
        /// <summary>
        /// Prefab names are appended to this folder with a .prefab extension, e.g. mArmor gives
        /// "UIAssets/Prefabs/HullSlots/ArmorSlot.prefab".
        /// </summary>
        private string mSlotPath = "UIAssets/Prefabs/HullSlots/";
        private string mArmor = "ArmorSlot";
        private string mShield = "ShieldSlot";
        private string mSpecial = "SpecialSlot";
        private string mResistance = "ResistanceSlot";
        private string mMega = "MegaSlot";

        private string mAR = "WeaponSlot _AR";
        private string mBW = "WeaponSlot _BW";
        private string mDP = "WeaponSlot _DP";
        private string mFL = "WeaponSlot _FL";
        private string mRU = "WeaponSlot _RU";
        private string mLB = "WeaponSlot _LB";
        private string mDC = "WeaponSlot _DC";
        private string mSC = "WeaponSlot _SC";
        private string mHA = "WeaponSlot _HA";

        /// <summary>
        /// Copied onto the spawned HullSlot and used in its script id.
        /// </summary>
        [SerializeField]
        private int mSlotNumber = 0;

        [SerializeField]
        private TBarHelper.SLOT_TYPE mType;

        [SerializeField]
        private DynamicSlotGroup mContainer;

        /// <summary>
        /// Copied onto the spawned HullSlot.
        /// </summary>
        [SerializeField]
        private bool mSlotInternal = false;

        /// <summary>
        /// Optional parent for the spawned slot; when null, the container's object is used instead.
        /// </summary>
        [SerializeField]
        private UIWidget mGroup;

        private string mCachedPrefabID = string.Empty;

        /// <summary>
        /// Makes Init idempotent, so an explicit call and Start do not both load the prefab.
        /// </summary>
        private bool mInitialised = false;

        private void Start()
        {
            // Init may already have been called from outside before Start runs.
            if (!mInitialised)
            {
                Init();
            }
        }

        public void Init()
        {
            if (mInitialised) return;

            mInitialised = true;

            // AM, HI, SP, EX and MG map to named slot prefabs; the other listed types map to
            // weapon-slot prefabs that carry their code in the name.
            switch (mType)
            {
                case TBarHelper.SLOT_TYPE.AM:
                    {
                        mCachedPrefabID = mArmor;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.AR:
                    {
                        mCachedPrefabID = mAR;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.BW:
                    {
                        mCachedPrefabID = mBW;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.DP:
                    {
                        mCachedPrefabID = mDP;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.FL:
                    {
                        mCachedPrefabID = mFL;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.RU:
                    {
                        mCachedPrefabID = mRU;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.HI:
                    {
                        mCachedPrefabID = mShield;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.LB:
                    {
                        mCachedPrefabID = mLB;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.SP:
                    {
                        mCachedPrefabID = mSpecial;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.DC:
                    {
                        mCachedPrefabID = mDC;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.SC:
                    {
                        mCachedPrefabID = mSC;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.HA:
                    {
                        mCachedPrefabID = mHA;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.EX:
                    {
                        mCachedPrefabID = mResistance;
                        break;
                    }
                case TBarHelper.SLOT_TYPE.MG:
                    {
                        mCachedPrefabID = mMega;
                        break;
                    }
                default:
                    {
                        // Unlisted types get no prefab, so nothing is loaded and the placeholder
                        // is neither hidden nor removed.
                        mCachedPrefabID = string.Empty;
                        break;
                    }
            }

            if (!string.IsNullOrEmpty(mCachedPrefabID))
            {
                // Hidden while the asset loads; OnSlotLoaded shows it again.
                gameObject.SetActive(false);

                // OnSlotLoaded receives the loaded asset; the prefab name picked above decides
                // which asset is requested.
                Singleton<DataManager>.Inst.Load(mSlotPath + mCachedPrefabID + ".prefab", OnSlotLoaded);
            }
        }

        void OnSlotLoaded(object obj)
        {
            // If this is called, it means the slot is occupied,
            // Slot resources are unloaded when the item is removed
            // so we can tell that the slot is empty anytime the slot activates
            gameObject.SetActive(true);

            GameObject prefab = obj as GameObject;
            DebugUtils.Assert(obj != null, "OnSlotLoaded: obj is null");

            GameObject child;

            if (mGroup == null)
            {
                // The spawned slot becomes a child of the group or the container, not of this
                // placeholder.
                child = NGUITools.AddChild(mContainer.gameObject, prefab);
            }
            else
            {
                child = NGUITools.AddChild(mGroup.gameObject, prefab);
            }
            
            Vector3 v = transform.localPosition;
            // Copies this placeholder's local x and y and sets z to 0.
            child.transform.localPosition = new Vector3(v.x, v.y, 0);
            // Depth is adjusted relative to this placeholder's own UIWidget, which the object has
            // to carry.
            NGUITools.AdjustDepth(child.gameObject, GetComponent<UIWidget>().depth);
            
            HullSlot hullSlot = child.GetComponent<HullSlot>();

            if (hullSlot != null)
            {
                // Prefabs without a HullSlot still get the script id below, but no slot number or
                // internal flag.
                hullSlot.mSlotNumber = mSlotNumber;                
                hullSlot.mSlotInternal = mSlotInternal;                
            }

            // The script id is the type name plus a two-digit slot number, e.g. type AR with slot
            // 3 gives "AR_03".
            child.SetScriptId(string.Format("{0}_{1:D2}", mType, mSlotNumber));
            // The container is told to drop this placeholder once the real slot exists.
            mContainer.RemovePlaceHolder(this);
        }
    }
}
