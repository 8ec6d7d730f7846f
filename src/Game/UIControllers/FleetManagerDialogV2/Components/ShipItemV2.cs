/*
 * Represents one ship in the fleet manager list. Init binds the item to the ship's context and
 * subscribes to three ship events. Fleet membership changes tint the icon, disposal of the ship
 * removes the item and frees its slot, and an upgrade plays a pulse animation with a sound that a
 * scheduled call later hides. On destroy the handlers are removed and the pending call is
 * disposed.
 */
using UnityEngine;
using Game.Entity;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.Components;
using Lib.Engine.Audio;
using Game.Controllers.Base;
using Game.Controllers;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    /// <summary>
    /// This class is based on UIControllers.TBar.Components.ShipItem.cs
    /// </summary>
    public class ShipItemV2 : TaldevexBehaviour
    {
        /// <summary>
        /// Pointed at the ship's full context path in Init, so bound widgets show that ship's data.
        /// </summary>
        public ContextPathComponent mContextPath;
        public UISprite mIcon;

        public Color mAcceptableSlotColor;
        public Color mNegativeSlotColor;
        public Color mProcessingItemColor;
        public Color mDisabledItemColor;
        public Color mDisabledLabelColor;
        public ContextAtlasAndSprite mContextIcon;
        public GameObject mHealthBar;
        public GameObject mFleetLabel;
        public ContextConditionalStringComponent mFleetBind;


        [SerializeField]
        private Animator m_PulseAnimation;

        /// <summary>
        /// Cached in Awake and exposed through CachedTrans.
        /// </summary>
        private Transform mTrans;
        private Vector3 mLastViewSpacePosition;

        /// <summary>
        /// Icon colour captured in Awake and restored when the item is enabled.
        /// </summary>
        private Color mDefaultColor;
        private Color mDefaultLabelColor;

        private bool mEnabled = true;

        private BaseShipController mShipController;
        private FleetSlotV2 mSlot;

        /// <summary>
        /// The ship's "type.name" value after it is processed through the ship's context.
        /// </summary>
        private string mCurrentCategory = string.Empty;

        /// <summary>
        /// Pending call that hides the pulse animation, kept so that it can be replaced or
        /// disposed.
        /// </summary>
        private ScheduledCall mAnimationSchedule;

        public BaseShipController Controller
        {
            get
            {
                return mShipController;
            }
            set
            {
                mShipController = value;
            }
        }

        public string CurrentCategory
        {
            get
            {
                return mCurrentCategory;
            }
            set
            {
                mCurrentCategory = value;
            }
        }

        public Transform CachedTrans
        {
            get
            {
                return mTrans;
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if ( mShipController != null )
            {
                mShipController.OnSetInFleet -= SetEnabled;
                mShipController.OnDisposing -= HandleOnDisposing;
                mShipController.OnShipUpgraded -= HandleOnShipUpgrade;
            }

            Scheduler.Inst.SafeUnregisterAndDispose(ref mAnimationSchedule);
        }

        /// <summary>
        /// mSlot is set before InitShipController because that method reads it to decide whether to
        /// hide the fleet label.
        /// </summary>
        public void Init( BaseShipController item, FleetSlotV2 fromSlot )
        {
            mShipController = item;
            mSlot = fromSlot;

            mContextPath.Path = "/" + item.FullContextStr;

            InitShipController( item );
        }

        private void InitShipController( BaseShipController item )
        {
            // Items placed in a slot hide their fleet label.
            if ( mSlot != null && mFleetLabel != null )
            {
                mFleetLabel.SetActive( false );
            }

            mShipController = item;

            //hook up health and shortage contexts
            if ( mShipController != null )
            {
                string refstate;
                mShipController.CurrentContext.TryGetValue( "type.name", out refstate );

                mShipController.OnSetInFleet += SetEnabled;
                mShipController.OnDisposing += HandleOnDisposing;
                mShipController.OnShipUpgraded += HandleOnShipUpgrade;

                mCurrentCategory = mShipController.CurrentContext.Process( refstate );

                // Ships already in a fleet start in the disabled colour.
                SetEnabled( !mShipController.IsInFleet );
            }
        }

        private void ReloadFleetId()
        {
            mFleetBind.RefreshContext();
        }

        /// <summary>
        /// When the ship is disposed, its list item disposes with it.
        /// </summary>
        private void HandleOnDisposing( ObjectController obj )
        {
            Dispose();
        }

        /// <summary>
        /// be sure to update NullItem if you make any changes to this
        /// </summary>
        public virtual void Dispose()
        {
            gameObject.SetActive( false );

            // Clears the slot only while it still points to this item, so an item that has since
            // taken the slot stays.
            if ( mSlot != null && mSlot.Occupied == this )
            {
                mSlot.Occupied = null;
            }

            NGUITools.Destroy( gameObject );
        }

        private void Awake()
        {
            mTrans = gameObject.transform;
            if ( mIcon != null )
            {
                mDefaultColor = mIcon.color;
            }
        }

        public virtual void UpdateState( bool forceState )
        {

        }

        public virtual void OnSelectItemSelected()
        {
        }

        /// <summary>
        /// Also the OnSetInFleet handler. It stores the flag and tints the icon with the default or
        /// the disabled colour.
        /// </summary>
        public void SetEnabled( bool enabled )
        {
            mEnabled = enabled;

            if ( mEnabled )
            {
                SetColour( mDefaultColor );
            }
            else
            {
                SetColour( mDisabledItemColor );
            }
        }

        protected void SetColour( Color c )
        {
            if ( mIcon != null )
            {
                mIcon.color = c;
            }
        }

        private void HandleOnShipUpgrade( string id )
        {
            PlayPulseAnimation();
        }

        /// <summary>
        /// Runs on OnShipUpgraded. Any pending hide call is disposed first, so repeated upgrades
        /// restart the timer instead of letting an older call hide the new pulse.
        /// </summary>
        public void PlayPulseAnimation()
        {
            if (m_PulseAnimation != null)
            {
                m_PulseAnimation.gameObject.SetActive(true);
                m_PulseAnimation.enabled = true;
                m_PulseAnimation.Play( "SinglePulseAnimation" );

                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uishipupgrade", null));

                Scheduler.Inst.SafeUnregisterAndDispose(ref mAnimationSchedule);
                mAnimationSchedule = new ScheduledCall(Call.Make(DisableAnimation), 2);
                Scheduler.Inst.Register(mAnimationSchedule);
            }
        }

        /// <summary>
        /// The field is cleared before hiding, so destroy finds no pending call to dispose.
        /// </summary>
        private void DisableAnimation()
        {
            mAnimationSchedule = null;
            if (m_PulseAnimation != null)
            {
                m_PulseAnimation.gameObject.SetActive(false);
                m_PulseAnimation.enabled = false;
            }
        }
    }
}
