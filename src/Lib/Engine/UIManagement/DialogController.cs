using System;
using Lib.Core.Components;

namespace Lib.Engine.UIManagement
{
	using Lib.Core;
	using Lib.Core.Logging;
	using Lib.Core.Utils;
	using UnityEngine;
	using Logger = Lib.Core.Logging.Logger;

	/// <summary>
	/// All 'displays' in the game should be derived off this class. DialogControllers
	/// are centrally managed by the UIManager, so this class must implement just
	/// enough so that the manager can handle normal functions such as Open / Closed.
	/// </summary>
	[AddComponentMenu("")]
	public class DialogController : DisposeRootTaldevexBehaviour
	{
		/// <summary>
		/// This listener gets called after the dialog is closed. Only used for
		/// weak order dependencies. This call comes from the managing UIManager.
		/// It is necessary to delete both the UIManager ptrs to the controller
		/// and the controller if necessary to unhook dependancies if that is
		/// the case.
		/// 
		/// If you only want one target to know about the destruction of the dialog,
		/// then you should talk to the manager directly.
		/// </summary>
		public event System.Action OnDialogClosed;
		
		public event System.Action OnDialogGainFocus;
		public event System.Action OnDialogLoseFocus;

		private static readonly Logger log = Log.GetLoggerForClass(typeof(DialogController));

		public bool IsDismissable;

		/// <summary>
		/// If fullscreen, the dialog is sized to the fixed size of the manager.
		/// </summary>
		public bool IsFullscreen;

		public UIStretch FullScreenStretch;

		public bool CanCloseOnBackgroundClick = true;

		private UIManager mUIManager;

		private string mDialogScriptName = string.Empty;

		/// <summary>
		/// Whether this dialog has been hidden by the UIManager. This is done
		/// to hide dialogs that are part of another higher priority dialog, and
		/// is different from 'HiddenExternally', which is initiated by a user
		/// of this dialog specifically
		/// </summary>
		private bool mHiddenByUIManager;

		/// <summary>
		/// Whether this dialog has been hidden by an external dialog. This is used
		/// to prevent dialogs from hiding and showing other dialogs at seemingly
		/// inappropriate times.
		/// </summary>
		private bool mHiddenExternally;

		/// <summary>
		/// Temporary layer modifier for this dialog that is set during gameplay.
		/// </summary>
		private int mLayerDepth;
		
		/// <summary>
		/// For Dialogs being disposed of, this allows us to encapsulate a state
		/// that the dialog is now unavailable without using SetActive.
		/// </summary>
		private bool mIsDisposed;
		
		public override bool IsDisposed
		{
			get { return base.IsDisposed || mIsDisposed; }
		}
		
		protected virtual void Awake()
		{
			// A full-screen dialog turns off its stretch and uses the fixed manager size instead
			// of following the screen.
			if (IsFullscreen && FullScreenStretch != null)
			{
				FullScreenStretch.enabled = false;
				UIWidget w = FullScreenStretch.gameObject.GetComponent<UIWidget>();
				if (w != null)
				{
					w.width = UIManager.DIALOG_WIDTH;
					w.height = UIManager.DIALOG_HEIGHT;
				}
			}
		}

		public virtual void InitFromDebugConsole(string[] args)
		{
		}

		public virtual void InitScriptDialog()
		{
		}

		#region Event Propagation

		public string DialogScriptName
		{
			get { return mDialogScriptName; }
			set { mDialogScriptName = value; }
		}

		/// <summary>
		/// The manager pointer is cleared before listeners run, so a Close call from a listener
		/// returns early and does not call back into the manager.
		/// </summary>
		public void OnClosedByUIManager()
		{
			mUIManager = null;
			if (OnDialogClosed != null)
			{
				OnDialogClosed();
			}
		}

		/// <summary>
		/// Being handed to a manager resets any earlier manager-hidden state, so a later unhide
		/// does not call Show.
		/// </summary>
		public void SetUIManager(UIManager manager)
		{
			mUIManager = manager;
			mHiddenByUIManager = false;
		}

		public void SetChildDepthMod(int depth)
		{
			mLayerDepth = depth;
			OnChildDepthLayerChanged();
		}

		#endregion

		#region Base Class functionality

		protected virtual void OnAcceptClick()
		{
			Close();
		}

		protected void OnCloseClick()
		{
			Close();
		}

		protected void OnCancelClick()
		{
			Close();
		}

		public virtual bool ProcessInput(int action)
		{
			return false;
		}

		public virtual void BackButtonClose()
		{
			Close();
		}

		/// <summary>
		/// This method is empowered to destroy the object! Watch out for your pointers!
		/// </summary>
		[ContextMenu("Force Close Event")]
		public virtual void Close()
		{
			mIsDisposed = true;
			if (mUIManager == null)
			{
				return;
			}
			mUIManager.CloseDialog(this);
			mUIManager = null;
			if (OnDialogClosed != null)
			{
				OnDialogClosed();
			}
		}

		/// <summary>
		/// CloseAll goes through this dialog's manager, so it does nothing when the dialog has no
		/// manager.
		/// </summary>
		public virtual void CloseAll()
		{
			mIsDisposed = true;
			if (mUIManager == null)
			{
				return;
			}
			mUIManager.CloseAll(false);
			mUIManager = null;
			if (OnDialogClosed != null)
			{
				OnDialogClosed();
			}
		}

		/// <summary>
		/// Activates the dialog's game object so the dialog's content is shown on the screen.
		/// Derived dialogs may override this to show UI elements as necessary.
		/// </summary>
		public virtual void Show()
		{
			NGUITools.SetActive(gameObject, true);
			mHiddenByUIManager = false;
			mHiddenExternally = false;
			// OnShow runs only after both hidden flags are cleared, so overrides see the dialog as
			// visible.
			OnShow();
		}

		/// <summary>
		/// Deactivates the dialog's game object. Derived dialogs may override this
		/// to hide UI elements as necessary.
		/// </summary>
		public virtual void Hide()
		{
			NGUITools.SetActive(gameObject, false);
			mHiddenByUIManager = false;
			// An explicit Hide counts as external, so the manager will not unhide it.
			// UIManagerHide only shows dialogs that it hid itself.
			mHiddenExternally = true;
		}

		/// <summary>
		/// This returns true only when the visibility really changed. A dialog that is already
		/// inactive, or was hidden externally, is left alone.
		/// </summary>
		public virtual bool UIManagerHide(bool hide)
		{
			if (hide && gameObject.activeInHierarchy)
			{
				NGUITools.SetActive(gameObject, false);
				mHiddenByUIManager = true;
				return true;
			}
			else if (!hide && mHiddenByUIManager)
			{
				mHiddenByUIManager = false;
				Show();
				return true;
			}
			return false;
		}

		public bool HiddenByUIManager
		{
			get { return mHiddenByUIManager; }
		}

		public bool HiddenExternally
		{
			get { return mHiddenExternally; }
		}

		protected virtual void OnShow()
		{
		}


		/// <summary>
		/// Destroying the game object also closes the dialog, so the manager drops its pointer.
		/// </summary>
		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
			Close();
		}

		public int GetChildDepthModifier
		{
			get { return mLayerDepth; }
		}

		protected virtual void OnChildDepthLayerChanged()
		{
			
		}

		#endregion
		
		public virtual void OnDepthLayerChanged(int depth)
		{
			
		}

		public virtual void OnGainFocus()
		{
			if (OnDialogGainFocus != null)
			{
				OnDialogGainFocus();
			}
		}

		public virtual void OnLoseFocus()
		{
			if (OnDialogLoseFocus != null)
			{
				OnDialogLoseFocus();
			}
		}
	}
}
