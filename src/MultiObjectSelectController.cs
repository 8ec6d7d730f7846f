/*
 * A pop-up menu that lists several map objects as buttons so the player can pick one. PopulateList
 * asks for one button prefab per live entity. Each OnButtonLoaded adds a labelled button named
 * after the entity Id, bound to the entity's context, and subscribes to its controller's disposal
 * so the button is disabled if the object goes away. ShowMenu places the menu at a world position
 * and nudges it inside the camera. A click selects the matching object and hides the menu.
 * ClearList destroys the buttons and unhooks the handlers.
 */
using Game;
using Game.UIControllers.Common;
using Lib.Engine.UIManagement;
using Game.Utils;
using Lib.Engine.Event;
using Lib.Core.Utils;
using Game.Entity.Meta;
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.Entity;
using Lib.Core.Data;
using Lib.Core.Process;
using Game.Entity;
using Game.Controllers.Meta.Planet;
using Game.Controllers;


public class MultiObjectSelectController : DialogController, IKeyboardEvent, IEvent
{
    [SerializeField]
    private UIGrid mButtonGrid;

    [SerializeField]
    private UIStretch mBackgroundStretch;

    /// <summary>
    /// Horizontal margin ShowMenu uses when the menu is too close to the camera's left or right
    /// side.
    /// </summary>
    private static int HALF_WIDTH = 115;

    private bool mVisible = false;

    /// <summary>
    /// Buttons built by OnButtonLoaded; each button object is named after its entity Id, which
    /// ClearList and OnButtonClicked use to find the controller again.
    /// </summary>
    private List<SimpleButton> mButtons = new List<SimpleButton>();

    #region IEvent implementation
    /// <summary>
    /// Every IEvent callback does nothing and reports the event as not handled.
    /// </summary>
    bool Lib.Engine.Event.IEvent.OnInputChanged(int action) { return false; }
    void Lib.Engine.Event.IEvent.OnNGUIPress(Collider collider) { }
    void Lib.Engine.Event.IEvent.OnNGUIEnd() { }
    bool Lib.Engine.Event.IEvent.OnResize() { return false; }
    bool Lib.Engine.Event.IEvent.OnDelay() { return false; }
    bool Lib.Engine.Event.IEvent.OnEnter() { return false; }
    bool Lib.Engine.Event.IEvent.OnLeave() { return false; }
    void Lib.Engine.Event.IEvent.OnLockedUpdate() { }
    bool Lib.Engine.Event.IEvent.OnLockRemoved() { return false; }
    void Lib.Engine.Event.IEvent.OnDown() { }
    void Lib.Engine.Event.IEvent.OnMove() { }
    void Lib.Engine.Event.IEvent.OnUp() { }

    #endregion

    /// <summary>
    /// True between ShowMenu and HideMenu.
    /// </summary>
    public bool Visible
    {
        get { return mVisible; }
    }

    /// <summary>
    /// Registers for NGUI input; OnTaldevexDestroy removes this registration.
    /// </summary>
    public void Init()
    {
        Singleton<InputManager>.Inst.RegisterNGUIForActions(this);
    }

    /// <summary>
    /// A hidden menu holds no buttons and no disposal subscriptions, so PopulateList must run again
    /// before the next show.
    /// </summary>
    public void HideMenu()
    {
        NGUITools.SetActive(gameObject, false);
        ClearList();
        mVisible = false;
    }

    /// <summary>
    /// Attaches to the world position, then shifts the local position by the camera's side
    /// positions relative to this transform. For example, with the left side at x = -50, -50 &gt; 1
    /// - 115 holds, so the menu moves right by -50 + 115 = 65.
    /// </summary>
    public void ShowMenu(Vector2 worldPosition, Vector2 screenPosition)
    {
        NGUIHelper.AttachToWorldPosition(gameObject, worldPosition);

        // Shift in relation to camera 
        var aCamSides = NGUITools.GetSides(UICamera.currentCamera, transform);
        // Bounds come from this object's UIWidget; only their height is used, in the vertical
        // check.
        var aBounds = GetComponent<UIWidget>().CalculateBounds();

        var aCurrentPos = transform.localPosition;
        if (aCamSides[0].x > 1 - HALF_WIDTH)
        {
            aCurrentPos.x += aCamSides[0].x + HALF_WIDTH;
        }
        else if (aCamSides[2].x < HALF_WIDTH)
        {
            aCurrentPos.x += aCamSides[2].x - HALF_WIDTH;
        }
        // GetSides lists left, top, right, bottom, so this checks the bottom side. With a height
        // of 100 and the bottom at y = -50, -50 > -99 holds, so the menu moves up by 50.
        if (aCamSides[3].y > 1 - aBounds.size.y)
        {
            aCurrentPos.y += aCamSides[3].y + aBounds.size.y;
        }
        transform.localPosition = aCurrentPos;
        
        // Activated only after positioning; the grid is then laid out again for the now-active
        // buttons.
        NGUITools.SetActive(gameObject, true);
        mVisible = true;

        mButtonGrid.Reposition();
    }

    /// <summary>
    /// Undoes Init's input registration and OnButtonLoaded's disposal subscriptions before base
    /// teardown.
    /// </summary>
    protected override void OnTaldevexDestroy()
    {
        Singleton<InputManager>.Inst.UnregisterNGUIForActions(this);
        ClearList();
        base.OnTaldevexDestroy();
    }

    /// <summary>
    /// For each button, looks up the controller by button name, first in the current MetaView's
    /// controller and then, for names without a colon, in the base control. It removes
    /// HandleOnDisposing from whichever controller it finds, destroys the button either way and
    /// empties the list.
    /// </summary>
    private void ClearList()
    {
        MetaView aMetaView = null;
        if (Singleton<RootView>.Inst.CurrentView is MetaView)
        {
            aMetaView = (MetaView)Singleton<RootView>.Inst.CurrentView;
        }
        for (int i = 0; i < mButtons.Count; ++i)
	    {
            Game.Controllers.ObjectController aController = null;

            if(aMetaView != null && aMetaView.Controller != null)
            {
                aController = aMetaView.Controller.FindObj(mButtons[i].Button.name);
            }

            if(aController != null)
            {
                aController.OnDisposing -= HandleOnDisposing;
            }
            else if (!mButtons[i].Button.name.Contains(":") && Singleton<RootView>.Inst.BaseControl != null)
            {
                aController = Singleton<RootView>.Inst.BaseControl.FindObj(mButtons[i].Button.name);
                if(aController != null)
                {
                    aController.OnDisposing -= HandleOnDisposing;
                }
            }

            Destroy(mButtons[i].gameObject);
	    }

        mButtons.Clear();
    }

    /// <summary>
    /// Every entry must be a MetaObject, or the cast throws. Each entity whose entity and
    /// controller are live triggers one prefab load with the entity as its argument; buttons appear
    /// later, as OnButtonLoaded runs for each load.
    /// </summary>
    public void PopulateList( List<Lib.Engine.Entity.Entity> Entities)
    {
        ClearList();
        for (int i = 0; i < Entities.Count; ++i)
        {
            var aEntity = (MetaObject)Entities[i];
            if (!aEntity.IsNullOrDisposed() && !aEntity.Controller.IsNullOrDisposed())
            {
                Singleton<DataManager>.Inst.Load<Lib.Engine.Entity.Entity>(
                    "UIAssets/Prefabs/GenericComponents/GenericBlueButtonThin.prefab",
                    OnButtonLoaded,
                    Entities[i]);
            }
        }
    }


    /// <summary>
    /// Checks the dialog, the entity and its controller again, since any of them may have been
    /// disposed while the prefab loaded.
    /// </summary>
    private void OnButtonLoaded(object obj, Lib.Engine.Entity.Entity e)
    {
        if (IsDisposed)
        {
            return;
        }
        if (e.IsNullOrDisposed())
        {
            return;
        }

        var aEntity = (MetaObject)e;

        if (aEntity.Controller.IsNullOrDisposed())
        {
            return;
        }


       
        GameObject aGameObject = obj as GameObject;
        DebugUtils.Assert(obj != null, "OnButtonLoaded: obj is null");

        GameObject aButton = NGUITools.AddChild(mButtonGrid.gameObject, aGameObject);
        // Gives the new button a depth above everything already under this menu, inactive children
        // included.
        NGUITools.AdjustDepth(aButton, NGUITools.CalculateNextDepthIncludeInactive(gameObject));
        SimpleButton aSimpleButton = aButton.GetComponent<SimpleButton>();
        // Subscribed here and removed in ClearList, which finds the controller again through the
        // Id stored in the button name.
        aEntity.Controller.OnDisposing += HandleOnDisposing;
        aSimpleButton.LabelComponent.SetText(GetNameForObject((MetaObject)e));
        aSimpleButton.PathComponent.Path = e.FullContextStr;
        // ClearList and OnButtonClicked resolve the object from this name and look in the base
        // control only when the name has no colon.
        aSimpleButton.Button.name = e.Id;
        UIEventListener.Get(aSimpleButton.Button.gameObject).onClick += OnButtonClicked;
        mButtons.Add(aSimpleButton);

        mButtonGrid.Reposition();

        // The background stretch is enabled once at least one button has loaded.
        mBackgroundStretch.enabled = true;
    }

    /// <summary>
    /// Expects the current view to be a MetaView, or the casts throw. Resolves the clicked object
    /// by name, first from the MetaView controller and then, for names without a colon, from the
    /// base control, and selects its entity. A miss only logs, and the menu is hidden in every
    /// case.
    /// </summary>
    private void OnButtonClicked(GameObject gObject)
    {
        
        var aController = ((MetaView)Singleton<RootView>.Inst.CurrentView).Controller.FindObj(gObject.name);

        if (aController != null)
        {
            MetaObject aObject = ((MetaView)Singleton<RootView>.Inst.CurrentView).GetEntityFromController(aController) as MetaObject;
            if (aObject != null)
            {
                aObject.MetaObjectSelect();
            }
        }
        else if (!gObject.name.Contains(":"))
        {
            aController = Singleton<RootView>.Inst.BaseControl.FindObj(gObject.name);
            // Try to load from the base
            if (aController != null)
            {
                MetaObject aObject = ((MetaView)Singleton<RootView>.Inst.CurrentView).GetEntityFromController(aController) as MetaObject;
                if (aObject != null)
                {
                    aObject.MetaObjectSelect();
                }
                else
                {
                    Debug.Log("Error, can't find bookmark entity");
                }
            }
            else
            {
                Debug.Log("Error, can't find base entity");
            }
        }

        HideMenu();
    }

    /// <summary>
    /// Disables, rather than removes, each button whose context path matches the disposing
    /// controller's context string.
    /// </summary>
    private void HandleOnDisposing(ObjectController obj)
    {
        for (int i = 0, iMax = mButtons.Count; i < iMax; ++i)
        {
            if (obj.FullContextStr == mButtons[i].PathComponent.FullContextPath)
            {
                mButtons[i].SetEnabled(false);
            }
        }
    }

    /// <summary>
    /// Maps the object's type to a title string, checked in order so the first matching test wins.
    /// Fleets use their player name when set, asteroid-controlled objects format the field bookmark
    /// string with their type.name, and unmatched objects get an empty string.
    /// </summary>
    private string GetNameForObject(MetaObject obj)
    {
        if (obj is MetaPlanet)
        {
            return "[/s.sectorui_contextmenu_planetcontextmenu_title_value]";
        }
        if (obj is WarpGate)
        {
            return "[/s.sectorui_contextmenu_warpgatecontextmenu_title_value]";
        }
        if (obj is AlienWarpGate)
        {
            return "[/s.sectorui_contextmenu_warpgatecontextmenu_title_value]";
        }
        if (obj is MetaFleet)
        {
            string aName = null;
            if (obj.CurrentContext.TryGetValue("player", out aName))
            {
                return aName;
            }
            else
            {
                return "[/s.sectorui_contextmenu_fleetattackcontextmenu_title_value]";
            }
        }
        if (obj is MetaBookmark)
        {
            return "[/s.sectorui_contextmenu_bookmarkcontextmenu_title_value]";
        }
        if (obj is MetaBase)
        {
            return "[/s.sectorui_contextmenu_basecontextmenu_title_value]";
        }
        if (obj is PlanetComplex)
        {
            return "[/s.sectorui_contextmenu_complexcontextmenu_title_value]";
        }
        if (obj is PlanetArtifact)
        {
            return "[/s.sectorui_contextmenu_artifactcontextmenu_title_value]";
        }
        if (obj.Controller is PlanetAsteroidController)
        {
            string aName;
            if (obj.CurrentContext.TryGetValue("type.name", out aName))
            {
                // The name is placed in the scratch context under s0 before the bracketed string
                // is processed against that scratch context.
                Lib.Engine.GameData.Context.Scratch["s0"] = aName;
                return Lib.Engine.GameData.Context.Scratch.Process("[/s.field_bookmark]");
            }
            return string.Empty;
        }
        if (obj is PlanetBlackMarket)
        {
            return "[/s.black_market]";
        }
        if (obj is MetaComet)
        {
            return "[/s.blood_amber_comet]";
        }
        if (obj is MetaGeneralStore)
        {
            return "[/s.general_store]";
        }
        if (obj is MetaStar)
        {
            return "[/s.generic_star_title]";
        }
        return string.Empty;
    }


    /// <summary>
    /// Keyboard events are never handled here.
    /// </summary>
    public bool OnKeyDown(KeyboardEvent k) { return false; }
    public bool OnKeyUp(KeyboardEvent k) { return false; }
}
