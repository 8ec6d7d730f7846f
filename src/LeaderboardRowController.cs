/*
 * Drives one leaderboard row. The row resolves its game-data context through the
 * ContextPathComponent on the same object and re-raises its button clicks as events that carry the
 * row itself. Init gives the row's drag components the list's scroll view.
 */
using System;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

[RequireComponent(typeof(ContextPathComponent))]
public class LeaderboardRowController : TaldevexBehaviour
{
	#region Variables
	//--------------------------------------------------------------------------

	[SerializeField]
	private UIDragScrollView[] DragScrollViewComponents = null;

	private ContextPathComponent mPathComponent = null;
	private Context mLastContext = null;
	private string mLastPath = null;

	//--------------------------------------------------------------------------
	#endregion Variables

	#region Callbacks
	//--------------------------------------------------------------------------

	public event Action<LeaderboardRowController> OnLocate;
	public event Action<LeaderboardRowController> OnBrag;
	public event Action<LeaderboardRowController> OnInfo;
	public event Action<LeaderboardRowController> OnPlayerInfo;

	//--------------------------------------------------------------------------
	#endregion Callbacks

	#region Properties
	//--------------------------------------------------------------------------

	public ContextPathComponent PathComponent
	{
		// The path component is looked up once and cached, and the lookup is asserted to succeed.
		get
		{
			if (mPathComponent == null)
			{
				mPathComponent = GetComponent<ContextPathComponent>();
			}

			DebugUtils.Assert(mPathComponent != null, "RosterRowController: Unable to find path component");

			return mPathComponent;
		}
	}

	public Context CurrentContext
	{
		get
		{
			if (mPathComponent == null)
			{
				mPathComponent = GetComponent<ContextPathComponent>();
			}

			DebugUtils.Assert(mPathComponent != null, "LeaderboardRowController: Unable to find path component");

			string path = mPathComponent.FullContextPath;
			// The context is looked up again only when the path differs from mLastPath; otherwise
			// the cached mLastContext is returned.
			if (mLastPath != path)
			{
				// The explicit cast throws if the node at the path exists but is not a Context.
				mLastContext = (Context)Context.Root.Get(path);
			}

			return mLastContext;
		}
	}

	//--------------------------------------------------------------------------
	#endregion Properties

	#region Methods
	//--------------------------------------------------------------------------

	public void Init(UIScrollView scrollView)
	{
		// With no array nothing happens, and null entries are skipped.
		if (DragScrollViewComponents != null)
		{
			int length = DragScrollViewComponents.Length;
			for (int i=0; i<length; ++i)
			{
				UIDragScrollView dragView = DragScrollViewComponents[i];

				if (dragView != null)
				{
					dragView.scrollView = scrollView;
				}
			}
		}
	}

	/// <summary>
	/// Each click handler raises its event only when it has a subscriber and passes this row, so
	/// one listener can tell which of many rows was pressed.
	/// </summary>
	public void OnLocateButtonClick()
	{
		if (OnLocate != null)
		{
			OnLocate(this);
		}
    }

	public void OnBragButtonClick()
	{
		if (OnBrag != null)
		{
			OnBrag(this);
		}
	}

	public void OnInfoButtonClick()
	{
		if (OnInfo != null)
		{
			OnInfo(this);
		}
	}

    public void OnPlayerInfoButtonClick()
    {
        if (OnPlayerInfo != null)
        {
            OnPlayerInfo(this);
        }
    }

	//--------------------------------------------------------------------------
	#endregion Methods
}
