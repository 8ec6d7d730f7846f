/*
 * Handles scroll page flips for the officers view without doing anything: a flip in either
 * direction tells the scroll view to return to normal, and Init and OnFlipComplete are empty.
 */
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common;
using Lib.Core;
using Lib.Engine.Components;
using UnityEngine;

[RequireComponent (typeof(ContextPathComponent))]
public class OfficersViewController : ContextComponent, IScrollViewPageFlipController
{
    #region Variables

    [SerializeField]
    private GameObject RowPrefab;

    [SerializeField]
    private UITable Table;

    #endregion

    public void Init()
    {
    }

    public ScrollViewFlipPageResponse OnFlipPage(bool forward)
    {
        return ScrollViewFlipPageResponse.ReturnToNormal;
    }

    public void OnFlipComplete()
    {
    }
}
