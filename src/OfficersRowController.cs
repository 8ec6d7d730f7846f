/*
 * Backs one row of the officers roster, with its context found through the sibling
 * ContextPathComponent's full path. Init points every drag-scroll component at the roster's scroll
 * view. The remove and step-down buttons raise events carrying the row itself, and nothing happens
 * when no one subscribes.
 */
using UnityEngine;

using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

using Game.Controllers.Alliance;


/// Displays a single officer in the officers roster
[RequireComponent(typeof(ContextPathComponent))]
public class OfficersRowController : TaldevexBehaviour
{
	[SerializeField]
	private UIDragScrollView[] DragScrollViewComponents;

	/// <summary>
	/// Fetched lazily on the first CurrentContext read because RequireComponent guarantees it
	/// exists on the same object.
	/// </summary>
	private ContextPathComponent mPathComponent;
	private string mLastPath;
	private Context mLastContext;
	private AllianceMemberController mMemberLink;

	public event System.Action<OfficersRowController> OnRemove;

	public event System.Action<OfficersRowController> OnStepDown;

	public AllianceMemberController MemberLink
	{
		get
		{
			return mMemberLink;
		}
		set
		{
			mMemberLink = value;
		}
	}

	/// gets the current context of this row
	public Context CurrentContext
	{
		get
		{
			if (mPathComponent == null)
			{
				mPathComponent = GetComponent<ContextPathComponent>();
			}
			DebugUtils.Assert(mPathComponent != null, "OfficersRowController: Unable to find path component");

			string path = mPathComponent.FullContextPath;
			// The context is looked up in Context.Root whenever the path differs from mLastPath.
			if (mLastPath != path)
			{
				mLastContext = Context.Root.Get(path);
			}
			return mLastContext;
		}
	}

	/// wires up all the drag scrolls of this widget to the given scroll view
	public void Init(UIScrollView scrollView)
	{
		if (DragScrollViewComponents != null)
		{
			// Null entries are skipped, so unassigned inspector slots are harmless.
			int l = DragScrollViewComponents.Length;
			for (int i = 0; i < l; ++i)
			{
				UIDragScrollView drag = DragScrollViewComponents[i];
				if (drag != null)
				{
					drag.scrollView = scrollView;
				}
			}
		}
	}

	public void OnRemoveButtonClick()
	{
		if (OnRemove != null)
		{
			OnRemove(this);
		}
	}

	public void OnStepDownButtonClick()
	{
		if(OnStepDown != null)
		{
			OnStepDown(this);
		}
	}
}
