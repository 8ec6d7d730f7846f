/*
 * Page-flip controller for the roster scroll view. Init and flip completion do nothing, and every
 * flip request returns ReturnToNormal.
 */
using UnityEngine;
using Lib.Engine.Components;
using Game.Entity;
using Game.UIControllers.Common;

[RequireComponent(typeof(ContextPathComponent))]
public class RosterViewController : ContextComponent, IScrollViewPageFlipController
{
    public void Init() {
    }

    public ScrollViewFlipPageResponse OnFlipPage( bool forward)
    {
        return ScrollViewFlipPageResponse.ReturnToNormal;
    }

    public void OnFlipComplete()
    {
    }
}
