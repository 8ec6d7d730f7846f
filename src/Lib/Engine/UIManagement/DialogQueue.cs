using UnityEngine;
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Engine;

namespace Lib.Engine.UIManagement
{
	/// <summary>
	/// An entity that represents a group of dialogs that are treated as a cohesive unit. By default, only the highest priority dialog which is
	/// open will be displayed, and queues will close when showing a dialog from another queue that has higher priority.
	/// </summary>
	public class DialogQueue : SyviTia
	{
		/// <summary>
		/// This dialog queue creation can be modified to alter some of this given queue's default behaviors.
		/// </summary>
		[Flags]
		public enum	Settings
		{
			None 									= 0,		/// basic dialog settings, no additional flags or settings.
			HUDLayer 								= 1 << 1,	/// forces the dialog layer to always be at the very bottom of the depth chain, always behind all other dialogs.
			UserSpawnedDialogLayer 					= 1 << 2,	/// sets this queue up to handle user focus for all dialogs, such as change meat scene types.
			ClosesLowerPriorityUserSpawnedDialogs 	= 1 << 3,	/// sets up the dialog queue so that higher level queues can and will close user dialogs.
			IsFullscreen 							= 1 << 4,	/// sets up the dialog queue so that it is considered full-screen and can close and cause lower level dialogs to be hidden.
			IsDebugLayer 							= 1 << 5,
			IgnoreSubPriorities 					= 1 << 6,	/// allows queues with sub-priorities (multiple dialogs) to show all dialogs at the same time.
			DialogsHideLowerPriorityDialogs 		= 1 << 7,	/// only allows hiding within sub-priority group
			CanBeDisabled 							= 1 << 8,	/// ability to hide all dialogs in this queue via a call to "UIManager.DisableQueues()", which takes a settings mask also supported by this list
			ImmuneToViewSwitchClosure				= 1 << 9,
			IsModalDialogTutorialLayer				= 1 << 10,	/// sets this queue up as a layer for tutorials that require an open dialog (allows for dependencies between tutorials and dialogs)
			IsHideableHUDLayer						= 1 << 11,	/// for hideable HUD elements, controls may be temporarily turned off for cut-scenes, etc.
			HideLowerPriorityOnlyWithinSameQueue	= 1 << 12	/// support for only-one-at-a-time different queues, ex: YouWin dialog and DailySpin dialog
		};

		/// <summary>
		/// Results of RestoreNextDialog: the queue is empty, its first package is closed, or its
		/// first package is open and has been shown again.
		/// </summary>
		public const int QUEUESTATE_EMPTY = 0;
		public  const int QUEUESTATE_CLOSEDNEXT = 1;
		public  const int QUEUESTATE_OPENNEXT = 2;

		private int		mPriority		= 0;
		private GameObject	mLayer			= null;
		private Settings	mSettings		= Settings.None;

		/// <summary>
		/// Kept sorted by ascending SubPriority after every add, so index 0 is always the package
		/// with the lowest sub-priority value. RestoreNextDialog, HideLowerPriorityDialogs and
		/// IsPackageHighestPriorityInQueue all rely on this order.
		/// </summary>
		List<DialogPackage>	mDialogPackages	= new List<DialogPackage>();

		public DialogQueue( int priority, GameObject layer, Settings settings ) 
		{
			mPriority	= priority;
			mLayer		= layer;
			mSettings	= settings;
		}

		public int Priority				{ get { return mPriority; } }
		public GameObject Layer			{ get { return mLayer; } }

		public Settings QueueSettings	{ get { return mSettings; } }

		public bool IsHUDLayer							{ get { return ( mSettings & Settings.HUDLayer ) != 0; } }
		public bool IsFullScreen						{ get { return ( mSettings & Settings.IsFullscreen ) != 0; } }
		public bool IsUserSpawnedDialogLayer			{ get { return ( mSettings & Settings.UserSpawnedDialogLayer ) != 0; } }
		public bool CloseLowerPriorityUserSpawnedDialogs	{ get { return ( mSettings & Settings.ClosesLowerPriorityUserSpawnedDialogs ) != 0; } }
		public bool IsDebugLayer						{ get { return ( mSettings & Settings.IsDebugLayer ) != 0; } }
		public bool IgnoreSubPriorities					{ get { return ( mSettings & Settings.IgnoreSubPriorities ) != 0; } }
		public bool DialogsHideLowerPriorityDialogs		{ get { return ( mSettings & Settings.DialogsHideLowerPriorityDialogs ) != 0; } }
		public bool DisableAllowed						{ get { return ( mSettings & Settings.CanBeDisabled ) != 0; } }
		public bool ImmuneToViewSwitchClosure			{ get { return ( mSettings & Settings.ImmuneToViewSwitchClosure ) != 0; } }
		public bool IsModalDialogTutorialLayer			{ get { return ( mSettings & Settings.IsModalDialogTutorialLayer ) != 0; } }
		public bool IsHideableHUDLayer					{ get { return ( mSettings & Settings.IsHideableHUDLayer ) != 0; } }
		public bool HideLowerPriorityOnlyWithinSameQueue { get { return ( mSettings & Settings.HideLowerPriorityOnlyWithinSameQueue ) != 0; } }
	
		/// <summary>
		/// Returns the first package that is open, not hidden and has a dismissable dialog.
		/// Scanning goes in sub-priority order, so a lower sub-priority value wins.
		/// </summary>
		public DialogPackage GetCurrentOpenFullscreenPackage()
		{
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				if( mDialogPackages[ i ].IsOpen && ( mDialogPackages[ i ].IsHidden == false ) && ( mDialogPackages[ i ].Dialog != null ) && ( mDialogPackages[ i ].Dialog.IsDismissable == true ) )
					return mDialogPackages[ i ];
			}
				
			return null;
		}
				
		/// <summary>
		/// Input goes to each visible open dialog in sub-priority order, and stops at the first
		/// dialog that reports it handled the action.
		/// </summary>
		public bool ProcessInput( int action )
		{
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				if( mDialogPackages[ i ].IsOpen && ( mDialogPackages[ i ].IsHidden == false ) && ( mDialogPackages[ i ].Dialog != null ) )
					if( mDialogPackages[ i ].Dialog.ProcessInput( action ) == true )
						return true;
			}

			return false;
		}

		public DialogPackage GetFirstOpenDialogInQueue()
		{
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				if( mDialogPackages[ i ].IsOpen && ( false == mDialogPackages[ i ].IsHidden ) )
					return mDialogPackages[ i ];
			}

			return null;
		}

		/// <summary>
		/// Gets the first instance of a dialog matching the requested type, returns null if no dialog is found. This will only
		/// return if the dialog is open and not hidden.
		/// </summary>
		public T GetOpenDialogOfType<T>() where T : DialogController
		{
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				if( mDialogPackages[ i ].IsOpen && ( false == mDialogPackages[ i ].IsHidden ) && ( mDialogPackages[ i ].Dialog is T ) )
					return (T)mDialogPackages[ i ].Dialog;
			}
			
			return default(T);
		}

		/// <summary>
		/// Re-sorts the whole list on every add. List.Sort is not stable, so two packages with
		/// equal SubPriority may swap places.
		/// </summary>
		public void AddDialogPackage( DialogPackage package )
		{
			mDialogPackages.Add( package );

			SortPackagesByPriority();
		}

		void SortPackagesByPriority()
		{
			mDialogPackages.Sort( delegate( DialogPackage d1, DialogPackage d2 ) { return d1.SubPriority.CompareTo( d2.SubPriority ); } );
		}

		public void CloseAllDialogs()
		{
			// Always takes index 0 and removes it before disposing, so the loop keeps working
			// while the list shrinks. Focus is dropped before Dispose so a user-spawned layer
			// never disposes a package that still holds focus.
			while( mDialogPackages.Count > 0 )
			{
				DialogPackage temp = mDialogPackages[ 0 ];
				mDialogPackages.Remove( temp );
				if( IsUserSpawnedDialogLayer && temp.HasFocus )
				{
					temp.HasFocus = false;
				}

				temp.Dispose();
				temp = null;
			}
		}

		public DialogPackage GetNextDialogInQueue()
		{
			if( 0 < mDialogPackages.Count )
				return mDialogPackages[ 0 ];

			return null;
		}

		/// <summary>
		/// Hides the open dialogs. Called before eBackground moves to the next state
		/// </summary>
		public void HideOpenDialogs() {
			
			// Only queues created with CanBeDisabled can be hidden this way. For all other queues
			// this call does nothing.
			if( DisableAllowed == false )
				return;

			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				DialogPackage package = mDialogPackages[ i ];
				if( package.IsOpen )
				{
					package.HideDialog( true );
					if( IsUserSpawnedDialogLayer && package.HasFocus )
					{
						package.HasFocus = false;
					}
				}
			}
		}

		/// <summary>
		/// Hides all dialogs behind the topmost dialog. This is for instances where a sub priority of -1 is needed to be showing above another
		/// dialog temporarily that should not be disabled.
		/// </summary>
		public void HideLowerPriorityDialogs()
		{
			// Runs if either CanBeDisabled or DialogsHideLowerPriorityDialogs is set. The loop
			// starts at 1 so the topmost package stays visible.
			if( ( DisableAllowed == false ) && ( DialogsHideLowerPriorityDialogs == false ) )
				return;

			for( int i = 1; i < mDialogPackages.Count; ++i )
			{
				DialogPackage package = mDialogPackages[ i ];
				if( package.IsOpen )
				{
					// Dialogs already hidden externally are left alone, so their own hidden state
					// is not overwritten. A package with no dialog yet is still hidden.
					if( ( package.Dialog == null ) || ( false == package.Dialog.HiddenExternally ) )
					{
						package.HideDialog( true );

						if( IsUserSpawnedDialogLayer && package.HasFocus )
						{
							package.HasFocus = false;
						}
					}
				}
			}
		}

		public void UpdateSingleOpenDialogQueue()
		{
			// this might be called when we open a dialog queue which has this setting...
			if( HideLowerPriorityOnlyWithinSameQueue == false )
				return;

			// if we have something open, hide it, since we want the added/selected dialog in this queue to appear.
			if( mDialogPackages.Count > 0 )
				mDialogPackages[0].HideDialog( false );

			// hide all lower priority dialogs!
			HideLowerPriorityDialogs();
		}

		public int RestoreNextDialog()
		{
			// HUD layers and queues that ignore sub-priorities show every dialog together, so they
			// always report OPENNEXT.
			if( IsHUDLayer || IgnoreSubPriorities )
			{
				UnhideAllDialogs();
				return QUEUESTATE_OPENNEXT;
			}

			if( mDialogPackages.Count > 0 )
			{
				DialogPackage package = mDialogPackages[0];
				if( package.IsOpen )
				{
					if( package.IsHidden )
						package.HideDialog( false );

					// Only the first package of a user-spawned layer takes focus back. The other
					// layers never touch focus.
					if( IsUserSpawnedDialogLayer && ( package.HasFocus == false ) )
					{
						package.HasFocus = true;
					}


					return QUEUESTATE_OPENNEXT;
				}
				else
				{
					return QUEUESTATE_CLOSEDNEXT;
				}
			}
			
			return QUEUESTATE_EMPTY;
		}

		public int DialogCount { get { return mDialogPackages.Count; } }

		public DialogPackage GetDialogPackageByTag( string tag )
		{
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				if( mDialogPackages[ i ].Tag == tag )
					return mDialogPackages[ i ];
			}
			
			return null;
		}

		/// <summary>
		/// Matches by reference. Only the first matching package is removed, and the method returns
		/// at once, so changing the list during the loop is harmless.
		/// </summary>
		public bool CloseDialog( DialogController dialog )
		{
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				DialogPackage package = mDialogPackages[ i ];
				if( package.Dialog == dialog )
				{
					if( IsUserSpawnedDialogLayer && package.HasFocus )
					{
						package.HasFocus = false;
					}
										
					mDialogPackages.Remove( package );
					package.Dispose();
					return true;
				}
			}
			
			return false;
		}

		/// <summary>
		/// With sub-priorities in use this reads index 0 without checking the count, so it must not
		/// be called on an empty queue. A smaller or equal value counts as highest. For example, 2
		/// against a front of 3 returns true.
		/// </summary>
		public bool IsPackageHighestPriorityInQueue( int subPriority )
		{
			// no-op on this...
			if( IgnoreSubPriorities == true )
				return true;

			return subPriority <= mDialogPackages[ 0 ].SubPriority;
		}

		public bool CloseDialogByTag( string tag )
		{
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				DialogPackage package = mDialogPackages[ i ];
				if( package.Tag == tag )
				{
					// Removing a package may leave a different one at index 0. Queues that show
					// one dialog at a time re-run the show/hide pass so the new front becomes
					// visible.
					mDialogPackages.Remove( package );
					package.Dispose();
					
					if( HideLowerPriorityOnlyWithinSameQueue == true )
						UpdateSingleOpenDialogQueue();

					return true;
				}
			}
			
			return false;
		}

		public void UnhideAllDialogs()
		{
			// Queues that show one dialog at a time only show the front package. All other queues
			// show every package.
			if( HideLowerPriorityOnlyWithinSameQueue == true )
				UpdateSingleOpenDialogQueue();
			else
				for( int i = 0; i < mDialogPackages.Count; ++i )
					mDialogPackages[ i ].HideDialog( false );
		}

		public List<string> DialogTagList()
		{
			List<string> dialogList = new List<string>();
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				// Debug listing. Each entry has the form "Tag [SubPriority]", for example "Shop
				// [2]".
				dialogList.Add( mDialogPackages[ i ].Tag + " [" + mDialogPackages[ i ].SubPriority + "]" );
			}
			return dialogList;
		}
		
		public List<string> OpenDialogTagList()
		{
			List<string> dialogList = new List<string>();
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				if( mDialogPackages[ i ].IsOpen )
					dialogList.Add( mDialogPackages[ i ].Tag );
			}
			return dialogList;
		}
		
		public List<string> HiddenDialogTagList()
		{
			List<string> dialogList = new List<string>();
			for( int i = 0; i < mDialogPackages.Count; ++i )
			{
				if( mDialogPackages[ i ].IsHidden )
					dialogList.Add( mDialogPackages[ i ].Tag );
			}
			return dialogList;
		}

		public void BringFirstToFront()
		{
			if( mDialogPackages.Count > 0 )
				mDialogPackages[ 0 ].AdjustDepth();
		}
	}
}
