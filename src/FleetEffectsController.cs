using Game.Entity;
using Game.Entity.Meta;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using UnityEngine;
// ReSharper disable InconsistentNaming

public class FleetEffectsController : DialogController
{
    #region Class variables

    public const int DEFAULT_SIZE = 128;

    [SerializeField]
    private UISprite SelectionRectangle;
    private bool mSelected;
    
    private MetaFleet mTargetFleet;
    #endregion

    #region Properties

    /// <summary> Sets the target fleet to the one passed in </summary>
    public MetaFleet Target
    {
        set { mTargetFleet = value; }
    }
    #endregion
    #region Inherited methods

    protected override void Awake()
    {
        // Starts hidden and with Update disabled until a fleet is selected.
        SetRectangleVisible(false);
    }
    #endregion

    /// <summary> Select a fleet, i.e. show rectangle around it </summary>
    public void Select()
    {
        mSelected = true;
        // Positions the bracket once before it is shown so it does not appear at a stale place for
        // a frame.
        Update();//Position it once before showing it
        SetRectangleVisible(true);
    }

    /// <summary> Deselect a fleet, i.e. not show rectangle around it </summary>
    public void Deselect()
    {
        mSelected = false;
        SetRectangleVisible(false);
    }

    /// <summary> Activate/deactivate the rectangle around the fleet </summary>
    /// <param name="visible"></param>
    private void SetRectangleVisible(bool visible)
    {
        // Turning the component off also stops Update, so positioning only runs while the bracket
        // is visible.
        enabled = visible;
        if (SelectionRectangle != null && SelectionRectangle.gameObject != null)
        {
            SelectionRectangle.gameObject.SetActive(visible);
        }
    }

    /// <summary> handles positioning of the bracket </summary>
    private void Update()
    {
        //selected UI
        if (mSelected && mTargetFleet != null && Singleton<RootView>.Inst.CurrentView.ScrollCamera != null)
        {
            // The bracket shrinks as zoom grows: zoom 0 gives 128 px, and zoom 1 gives 64 px.
            int size = (int) (DEFAULT_SIZE/(1 + Singleton<RootView>.Inst.CurrentView.ScrollCamera.GetZoom()));
            SelectionRectangle.height = SelectionRectangle.width = size;
            NGUIHelper.AttachToWorldPosition(SelectionRectangle.gameObject, mTargetFleet.Pos);
        }
    }
}
