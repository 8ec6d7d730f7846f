/*
 * A selectable grid object that reacts to taps, state changes and controller messages with sounds,
 * a context menu and a call-to-action effect. Taps reach it through OnInputChanged only while the
 * current view is a BaseView. A select that was not a drag makes it the view's context-menu target
 * and plays a positioned select sound. Entering the depleted state plays a sound when coming from
 * low and spawns a marker effect. That effect is replaced on the next SetCTAfx call and cleared on
 * dispose.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using Game.Controllers;
using Lib.Engine.Audio;
using Lib.Engine.Event;
namespace Game.Entity.Base {
    public class BonusNode : BaseObject {
		

		/// <summary>
		/// Fetched on the first selection and reused afterwards; its position is reset before every
		/// play.
		/// </summary>
		SoundInitParams mSoundInitParams_Select = null;
		private FxObject mCTAfx = null;

		/// <summary>
		/// Set by the first SetState call. Until then SetCTAfx does nothing, so no effect is
		/// created before a state has been applied.
		/// </summary>
		private bool mIsDisplayLoaded = false;

		public BonusNode() : base() { }
		
		protected override void RegisterForControllerEvents ()
		{
			base.RegisterForControllerEvents ();
			
			if (mController != null) {
				mController.OnMessageForView += OnMessageFromController;
			}
		}
		
		protected override void ClearControllerEvents ()
		{
			base.ClearControllerEvents ();
			
			if (mController != null) {
				mController.OnMessageForView -= OnMessageFromController;
			}
		}
		
		public override bool OnEnter ()
		{
			return false;
		}
		
		public override bool OnLeave ()
		{
			return false;
		}

        public override void SetState(string label)
        {
            // mCurrentState still holds the previous state here because the base call comes last,
            // which is what lets the low-to-depleted transition be detected.
            if (label == "depleted" && mCurrentState == "low")
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiasteroiddepleted", null));
            }
            mIsDisplayLoaded = true;
            base.SetState(label);
        }

		protected override void OnStateChanged (string label)
		{
			base.OnStateChanged (label);
			Controller.TriggerContextMenuStateChange();

			if (label == "depleted") {
				SetCTAfx("cta_emptyasteroid_01");
			}
		}
		
		public void OnMessageFromController(ObjectController.MessageForView message, ObjectController obj)
        {
            if (message == ObjectController.MessageForView.AsteroidDisposed)
            {
                AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiasteroiddispose", null));
            }


		}

        public override bool OnInputChanged(int action)
        {
            if (RootView.Inst.CurrentView != null)
            {
                if (RootView.Inst.CurrentView is BaseView)
                {

                    return BaseInput(action);
                }
            }
            return false;
        }

        public bool BaseInput(int action) {
            if (IsBonusNodeSelect(action))
            {
                return BonusNodeSelect();

            }
            else
            {
                return false;
            }
        }

        private bool IsBonusNodeSelect(int action)
        {
            // The select action is treated as a tap only when the pointer was not dragged, so panning the
            // map never selects a node.
            return action == (int)InputManager.GameInputAction.Select && !InputManager.Inst.HasBeenDragged();
        }

		/// <summary>
		/// Returns true even when mView is null and nothing else happens, so the select action
		/// still counts as handled.
		/// </summary>
		private bool BonusNodeSelect()
        {
            InputManager.Inst.LastProcessedAction = "BonusNodeSelect";
			
			if(mView != null) {
				if( mView is BaseView )
				{
					((BaseView)mView).SetContextMenuTarget( this );
				}
				
				if (mSoundInitParams_Select == null)
				{
					mSoundInitParams_Select = AudioEngine.Inst.GetSoundFromBankName("uiselectmodule",this);
				}
    			PlaySoundWithPosition(mSoundInitParams_Select);
			}

			return true;
		}
		
		
		private void PlaySoundWithPosition(SoundInitParams sip)
		{
			sip.SetPos(Pos.ToVector3());
			AudioEngine.Inst.Play(sip);
		}

        /// <summary>
        /// For the name attribute, it compares value with the context's type.friendlyName entry and
        /// returns false when there is no context or no such entry. Every other key is handled by
        /// the base.
        /// </summary>
        public override bool HasAudioProperty(string key, string value)
        {
            switch (key)
            {
                case GameConstants.Attributes.NAME:
                    string val;
                    if (CurrentContext != null && CurrentContext.TryGetValue("type.friendlyName", out val)) {
                        return val == value;
                    }
                    break;
                default:
                    return base.HasAudioProperty(key, value);
            }

            return false;
        }


		public void SetCTAfx(string effect)
		{
			if (IsDisposed) {
				return;
			}
			if (!mIsDisplayLoaded) {
				return;
			}
			ClearCTAfx ();
			
			// The effect is placed at the node's current Pos and does not follow later moves. It
			// is kept only if the manager returns an object for the new id.
			float x = Pos.x;
			float y = Pos.y;
			
			Vector2 loc = new Vector2(x,y);
			uint fxId = Gfx.Inst.FxManager.CreateFxObjectInternal(effect, loc.x, loc.y, FxObject.Flag.None);
			FxObject fxObj = Gfx.Inst.FxManager.GetFxObjectInternalId(fxId);	
			if (fxObj != null) {
				mCTAfx = fxObj;
			}
		}
		
		public void ClearCTAfx()
		{
			if (mCTAfx != null) {
				mCTAfx.Dispose ( Gfx.Inst.FxManager );
			}
			mCTAfx = null;
		}

		public override void Dispose ()
		{
			// The effect is released before base disposal; SetCTAfx checks IsDisposed, so none is
			// created afterwards.
			ClearCTAfx ();
			base.Dispose ();
		}
		
 
		
	}
}
