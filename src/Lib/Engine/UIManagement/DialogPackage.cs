namespace Lib.Engine.UIManagement
{
	using UnityEngine;

	using Lib.Core;
	using Lib.Core.Logging;
	using Lib.Core.Process;
	using Lib.Core.Utils;
	using Game.Controllers.Managers;
	using Logger = Lib.Core.Logging.Logger;

	/// <summary>
	/// Full encapsulation of the state of the dialog. This includes the dialog, its
	/// callback and whether it is loaded yet, and if it's been opened. This state
	/// must be maintained by the UIManager.
	/// </summary>
	public class DialogPackage : Disposable
	{
		private static readonly Logger log = Log.GetLoggerForClass(typeof(DialogPackage));

		public DialogPackage(string path, int subPriority, string tag, Call<GameObject> callback, int depthModifier)
		{
			mOnLoad = callback;
			mPath = path;
			mDialogController = null;
			mSubPriority = subPriority;
			mTag = tag;
			mDepthModifier = depthModifier;
		}

		private const string BACKGROUND_PATH = "UIAssets/Prefabs/GenericComponents/NonFullScreenBackGround.prefab";
		private const string BACKGROUND_SCRIPTID = "NonFullscreenBackground";

		/// <summary>
		/// Our base component for a dialog.
		/// </summary>
		private DialogController mDialogController;

		public bool IsOpen
		{
			get { return mIsOpen; }
		}

		private bool mIsOpen;

		/// <summary>
		/// This subpriority is used to order dialogs of same priority in the queue.
		/// </summary>
		private int mSubPriority;

		public int SubPriority
		{
			get { return mSubPriority; }
		}

		private string mTag;

		public string Tag
		{
			get { return mTag; }
		}

		public DialogController Dialog
		{
			get { return mDialogController; }
		}

		/// <summary>
		/// A reference to the top transform of this dialog.
		/// </summary>
		private GameObject mDialog;

		public GameObject DialogObj
		{
			get { return mDialog; }
		}

		private int mDepthModifier;

		public string Path
		{
			get { return mPath; }
		}

		public Call<GameObject> OnLoad
		{
			get { return mOnLoad; }
		}

		/// <summary>
		/// While the queue is processing we lock in the current dialog while its finishing.
		/// This is only gaurenteed to work for dialogs loaded from prefabs.
		/// </summary>
		private bool mLockQueue;

		/// <summary>
		/// The path we are trying to load for the dialog.
		/// </summary>
		private string mPath;

		public void OnOpenDialog()
		{
			mIsOpen = true;
		}

		/// <summary>
		/// Call which called our thing to be open
		/// </summary>
		private Call<GameObject> mOnLoad;

		/// <summary>
		/// Set if we need to destroy the returned dialog immediately, because we hav been disposed
		/// before the dialog has been able to finish creation.
		/// </summary>
		private bool mCancelLoad;

		/// <summary>
		/// We are ready when our delegate is able to give us a Dialog to process.
		/// </summary>
		private bool mHasBeenLoaded;

		public bool HasBeenLoaded
		{
			get { return mHasBeenLoaded; }
		}

		public void OnLoadDialog(GameObject dialog, DialogController dialogController)
		{
			// A second load result is ignored, so the callback and background run at most once.
			if (mHasBeenLoaded)
			{
				return;
			}
			mDialog = dialog;
			
			// Any full-screen dialog stops map drags by clearing the followed fleet, even if this
			// load is going to be cancelled below.
			if (dialogController.IsFullscreen)
			{
				// We don't want map drags after we have a dialog up
				FleetManager.Inst.FollowFleet(null); 
			}
			
			mDialogController = dialogController;
			mHasBeenLoaded = true;

			// Is the dialog still prefered to be open?
			if (mCancelLoad || mOnLoad == null || mOnLoad.IsCallbackTargetDisposed())
			{
				Dialog.Close();
			}
			else
			{
				if (mOnLoad != null)
				{
					mOnLoad.Process(dialog);
				}

				if (mDialogController != null && mDialogController.IsFullscreen)
				{
					// The backdrop loads asynchronously and becomes a child of the dialog, so it
					// is destroyed along with the dialog.
					LoadFullscreenBackground();
				}
			}

			if (mDialogController != null)
			{
				mDialogController.SetChildDepthMod(mDepthModifier);

				// A hide that was requested before loading finished is applied now.
				if (mHidden)
				{
					mDialogController.UIManagerHide(true);
				}
			}
		}

		private void LoadFullscreenBackground()
		{
			var man = Singleton<UIManager>.Inst;
			man.LoadCachedCommonPrefab(BACKGROUND_PATH, Call<GameObject>.Make(OnBackgroundLoaded));
		}

		private void OnBackgroundLoaded(GameObject obj)
		{
			if (obj != null)
			{
				var gobj = NGUITools.AddChild(mDialogController.gameObject, obj);
				gobj.SetScriptId(BACKGROUND_SCRIPTID);
			}
		}

		/// <summary>
		/// Keep a member of whether we were hidden so that if this dialog is hidden before
		/// the dialog is loaded, we'll continue hiding for a better UX.
		/// </summary>
		private bool mHidden;

		public void HideDialog(bool hide)
		{
			// The request is stored first, so a hide asked for before loading is still applied in
			// OnLoadDialog.
			mHidden = hide;
			if (mDialogController == null)
				return;
			bool changed = mDialogController.UIManagerHide(hide);
			// Depth is only adjusted again when an unhide really showed the dialog.
			if (changed && !hide)
			{
				AdjustDepth();
			}
		}

		public bool IsHidden
		{
			get
			{
				if (mDialog == null || mDialogController == null)
				{
					return mHidden;
				}
				return !mDialog.activeInHierarchy && mDialogController.HiddenByUIManager;
			}
		}

		public void AdjustDepth()
		{
			// Check to see if we need to adjust the depth of any dialogs.
			NGUITools.AdjustDepth(mDialog, mDepthModifier);
			if (mDialog != null && mDialogController != null)
			{
				int newDepth = NGUITools.CalculateNextDepth(mDialog);
				mDialogController.OnDepthLayerChanged(newDepth);
				// The modifier is used only once. Later calls to AdjustDepth add zero.
				mDepthModifier = 0;
			}
		}

		/// <summary>
		/// This is the mechanism for which the popup manager releases ownership of this dialog.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			log.Info("Disposing dialog package: ", Tag);
			if (mDialogController != null)
			{
				// Listeners are told before the controller and object are destroyed.
				mDialogController.OnClosedByUIManager();

				// We need to force the controller to close immediately.
				NGUITools.Destroy(mDialogController);
				mDialogController = null;
			}
			if (mDialog != null)
			{
				NGUITools.Destroy(mDialog);
				mDialog = null;
			}
		}

		public void NormalizeDialogWidgetDepths(GameObject g)
		{
			UIWidget[] allWidgets = g.GetComponentsInChildren<UIWidget>(true);
			int allWidgetsLength = allWidgets.Length;
			if (allWidgetsLength > 0)
			{
				System.Array.Sort(allWidgets, UIWidget.FullCompareFunc);
				// Depths are compressed in sorted order while ties are kept. For example, depths
				// 3,3,7,12 become 0,0,1,2.
				int newDepth = 0;
				int currentDepth = allWidgets[0].depth; // We can trust that there is at least one item in the array
				for (int i = 0; i < allWidgetsLength; ++i)
				{
					UIWidget w = allWidgets[i];
					if (w.depth == currentDepth)
					{
						w.depth = newDepth;
					}
					else
					{
						currentDepth = w.depth;
						w.depth = ++newDepth;
					}
				}
			}
		}

		/// <summary>
		/// Called from UI manager to cancel load the dialog.
		/// </summary>
		public void CancelLoad()
		{
			mCancelLoad = true;
			// Clearing the tag stops a cancelled package from being found by its tag.
			mTag = string.Empty;
		}

		/// <summary>
		/// The dialog package may receive focus changes from the manager so that it can signal
		/// the dialog to respond appropriately. Focus will only change if this package is open.
		/// </summary>
		private bool mHasFocus;

		public bool HasFocus
		{
			get { return mHasFocus; }
			set
			{
				// Focus only changes while the package is open, and setting the same value again
				// does not raise an event.
				if (mIsOpen && mHasFocus != value)
				{
					mHasFocus = value;
					if (mDialogController != null)
					{
						if (mHasFocus)
						{
							mDialogController.OnGainFocus();
						}
						else
						{
							mDialogController.OnLoseFocus();
						}
					}
				}
			}
		}
	}
}
