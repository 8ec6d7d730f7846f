/*
 * Drives one row of the player picker. Its pick button raises OnPick with the row itself.
 * CurrentContext gives the game-data context at the row's context path, and the picker reads the
 * player id from it.
 */
using Lib.Core.Components;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System;
using UnityEngine;

[RequireComponent(typeof(ContextPathComponent))]
public class PlayerItemRowController : TaldevexBehaviour
{
    #region Variables

    [SerializeField]
    private UIDragScrollView[] DragScrollViewComponents;

    [SerializeField]
    private UIButton PickButton;

    #endregion
    private ContextPathComponent mPathComponent;

    private string mLastPath;
    private Context mLastContext;
    /// <summary>
    /// Finds the path component on first use, then looks the context up from the root by the row's
    /// full path whenever that path differs from mLastPath.
    /// </summary>
    public Context CurrentContext
    {
        get
        {
            if (mPathComponent == null)
            {
                mPathComponent = GetComponent<ContextPathComponent>();
            }

            Lib.Core.Utils.DebugUtils.Assert(mPathComponent != null, "PlayerItemRowController: Unable to find path component");

            string path = mPathComponent.FullContextPath;
            if (mLastPath != path)
            {
                mLastContext = Context.Root.Get(path);
            }

            return mLastContext;
        }
    }

    public event Action<PlayerItemRowController> OnPick;

    public void Init(UIScrollView scrollView)
    {
        if (DragScrollViewComponents != null)
        {
            // Points each drag component at the given scroll view so that dragging a row scrolls
            // the list; null entries are skipped.
            for (int i = 0, imax = DragScrollViewComponents.Length; i < imax; ++i)
            {
                UIDragScrollView sv = DragScrollViewComponents[i];
                if (sv != null)
                {
                    sv.scrollView = scrollView;
                }
            }
        }
    }

    public void OnPickButtonClick()
    {
        if (OnPick != null)
        {
            this.OnPick(this);
        }
    }

    
}
