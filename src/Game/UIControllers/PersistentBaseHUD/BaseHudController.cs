/*
 * Builds the persistent base HUD. It picks the desktop, mobile or tablet anchor set from the
 * current device, creates each configured prefab under its anchor, and keeps the resulting
 * BaseHUDComponent list as the one list that all later calls go through. Init must run first: it
 * seeds shared Context.Root keys under "hud.", creates the components, subscribes to fullscreen
 * and mystery box events, and on tablets shrinks the top and bottom corners. The public methods
 * then pass combat state, view switches, scale changes and flyout requests on to the components.
 * The desktop top-right component also supplies the location and coordinate labels, and the
 * mystery box events keep "hud.mysteryBoxTally" equal to a fresh count of boxes in the base.
 */
using System;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.PersistentBaseHUD.Components;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;
using UIControllers.PersistentBaseHUD.Components.Desktop;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers.PersistentBaseHUD
{
    /// <summary>
    /// Handles the HUD new framework
    /// </summary>
    public class BaseHudController : DialogController
    {
        #region Nested

        /// <summary>
        /// Prefab references for each anchor point
        /// - Used in the inspector
        /// </summary>
        [Serializable]
        public class HUDAnchorPoint : SyviTia
        {
            public string Label;
            /// <summary>
            /// This object's name is parsed with Enum.Parse into AnchorPoint when its component is
            /// created, so it must spell a member exactly and in the same case, such as "TopRight";
            /// any other name makes Enum.Parse throw.
            /// </summary>
            public GameObject Anchor;
            /// <summary>
            /// Null is allowed: an entry without a prefab is skipped and produces no component.
            /// </summary>
            public GameObject Prefab;
        }

        /// <summary>
        /// Anchor position reference
        /// -Used by components
        /// </summary>
        public enum AnchorPoint
        {
            TopLeft,
            TopCentre,
            TopRight,
            BottomRight,
            BottomLeft
        }

        #endregion

        #region Static Members
        private static Logger log = Log.GetLoggerForClass(typeof(BaseHudController));
        /// <summary>
        /// Init applies these on tablets only, so top corners are drawn at 75% and bottom corners
        /// at 90% of their normal size.
        /// </summary>
        private const float TABLET_SCALE_TOP = 0.75f;
        private const float TABLET_SCALE_BOTTOM = 0.9f;
        private const string HUD_TOP_LEFT = "topleft";
        private const string HUD_TOP_RIGHT = "topright";
        private const string HUD_BOTTOM_LEFT = "bottomleft";
        private const string HUD_BOTTOM_RIGHT = "bottomright";
        private const string HUD_TOP = "top";
        private const string HUD_BOTTOM = "bottom";
        private const string HUD_LEFT = "left";
        private const string HUD_RIGHT = "right";
        private const string HUD_CORNERS = HUD_LEFT + HUD_RIGHT + HUD_TOP + HUD_BOTTOM;
        #endregion Static Members

        #region Inspector Members

        /// <summary>
        /// Desktop Anchors (editor config)
        /// </summary>
        [SerializeField]
        private HUDAnchorPoint[] DesktopAnchorPoints;

        /// <summary>
        /// Mobile Anchors (editor config) 
        /// </summary>
        [SerializeField]
        private HUDAnchorPoint[] MobileAnchorPoints;

        /// <summary>
        /// Tablet Anchors (editor config) 
        /// </summary>
        [SerializeField]
        private HUDAnchorPoint[] TabletAnchorPoints;

        #endregion Inspector Members

        #region Runtime Members

        /// <summary>
        /// Coordinates label taken from the top right component
        /// </summary>
        [HideInInspector]
        public UILabel CoordinatesLabel;

        /// <summary>
        /// Base location component
        /// </summary>
        [HideInInspector]
        public UILabel LocationLabel;

        /// <summary>
        /// All components
        /// </summary>
        private List<BaseHUDComponent> mComponents = new List<BaseHUDComponent>();


        /// <summary>
        /// These hold the last requested scale for each corner. SetScale changes only the corners
        /// its filter names and then reapplies all four, so earlier settings for the other corners
        /// are kept.
        /// </summary>
        private float mTopLeftScale = 1f;
        private float mTopRightScale = 1f;
        private float mBottomLeftScale = 1f;
        private float mBottomRightScale = 1f;

        #endregion Runtime Members

        #region Public Methods

        /// <summary>
        /// Init everything required
        /// </summary>
        public void Init()
        {
            // This runs before any component is created, so the "hud." keys are already in
            // Context.Root when the components are initialised.
            InitContext(); // Set up any required contexts that aren't automatically provided

            LoadComponentsFromPrefabs(); // Load all HUD components and put them into the right parents

            RegisterToGlobalEvents(); // Register to events

            // Scaling comes last because SetScale only resizes components already in mComponents;
            // called before loading, it would just store the values.
            if(Gfx.Inst.QualitySettings.CurrentDevice == com.belvora.net.proto.DeviceTypes.DEVICE_TYPE_TABLET)
            {
                SetScale(HUD_TOP, TABLET_SCALE_TOP);
                SetScale(HUD_BOTTOM, TABLET_SCALE_BOTTOM);
            }
        }

        #endregion Public Methods

        #region Taldevex Life Cycle

        /// <summary>
        /// We are leaving
        /// </summary>
        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            UnregisterFromGlobalEvents(); // Stop listening to events
        }

        #endregion Taldevex Life Cycle

        #region Global Events

        /// <summary>
        /// Register for events
        /// </summary>
        void RegisterToGlobalEvents()
        {
            // Removing the handlers first makes repeated calls harmless. Removing a handler that
            // isn't attached does nothing in C#, and without this step a second Init would
            // subscribe every handler twice.
            UnregisterFromGlobalEvents();

            // Register for fullscreen events
            RootView.Inst.OnFullscreenStateChanged += ResponseOnFullscreenStateChanged;

            // The received event is hooked only if BaseControl exists at this moment. If
            // BaseControl is null here, new boxes don't update the tally until registration runs
            // again.
            if(RootView.Inst.BaseControl != null)
            {
                RootView.Inst.BaseControl.OnMysteryBoxReceived += ResponseOnMysteryBoxReceived;
            }
            // This is a static event, so it holds a reference to this controller until
            // UnregisterFromGlobalEvents removes it in OnTaldevexDestroy.
            MysteryBoxController.OnMysteryBoxRemoved += ResponseOnMysteryBoxRemoved;
        }

        /// <summary>
        /// Stop listening to events
        /// </summary>
        private void UnregisterFromGlobalEvents()
        {
            // stop fullscreen events
            RootView.Inst.OnFullscreenStateChanged -= ResponseOnFullscreenStateChanged;
            if(RootView.Inst.BaseControl != null)
            {
                RootView.Inst.BaseControl.OnMysteryBoxReceived -= ResponseOnMysteryBoxReceived;
            }
            MysteryBoxController.OnMysteryBoxRemoved -= ResponseOnMysteryBoxRemoved;
        }

        #endregion Global Events

        #region Init Methods

        /// <summary>
        /// Seeds the HUD keys in the shared root context only when they are absent, so values
        /// already present are kept; Exists returning null means the key is missing. The module
        /// count request is sent only together with the first seeding of "hud.availabletobuild".
        /// </summary>
        private void InitContext()
        {
            // Initialise our available to build context
            if (Context.Root.Exists("hud.availabletobuild") == null)
            {
                Context.Root["hud.availabletobuild"] = 0;
                RootView.Inst.BaseControl.RequestModuleCount();
            }

            // Initialise our acceleration queue context
            if (Context.Root.Exists("hud.accelQueue") == null)
            {
                // The presence check is on "hud.accelQueue", while the value written is its
                // "count" child.
                Context.Root["hud.accelQueue.count"] = 0;
            }

            // Initialise the finding fleet context
            if (Context.Root.Exists("hud.findingFleet") == null)
            {
                Context.Root["hud.findingFleet"] = 0;
            }

            // Initialise mystery box tally
            if (Context.Root.Exists("hud.mysteryBoxTally") == null)
            {
                // The tally starts from the current number of mystery boxes in the base, or 0 when
                // there is no BaseControl.
                Context.Root["hud.mysteryBoxTally"] = CalculateMysteryBoxTally();
            }

        }

        /// <summary>
        /// Fullscreen state has changed
        /// </summary>
        /// <param name="fullscreen"></param>
        void ResponseOnFullscreenStateChanged(bool fullscreen)
        {
            RefreshFullscreenButtonState();
        }

        /// <summary>
        /// This runs on every fullscreen change and lets each component update its own button; null
        /// entries in the list are skipped.
        /// </summary>
        void RefreshFullscreenButtonState()
        {
            if (mComponents == null) return;

            // Iterate through the components, and call the fullscreen state function
            foreach (var component in mComponents)
            {
                if (component == null) continue;
                component.RefreshFullscreenButtonState();
            }
        }

        /// <summary>
        /// Load in HUD prefabs
        /// </summary>
        void LoadComponentsFromPrefabs()
        {
            // Default anchors to desktop for now, until proven otherwise
            HUDAnchorPoint[] hudAnchorPoints = DesktopAnchorPoints;

            // Identify device type
            if(Gfx.Inst.QualitySettings.CurrentDevice == com.belvora.net.proto.DeviceTypes.DEVICE_TYPE_MOBILE)
            {
                // Mobile HUD
                hudAnchorPoints = MobileAnchorPoints;
            }
            else if(Gfx.Inst.QualitySettings.CurrentDevice == com.belvora.net.proto.DeviceTypes.DEVICE_TYPE_TABLET)
            {
                // Tablet HUD
                hudAnchorPoints = TabletAnchorPoints;
            }

            // Loop through the anchor points
            for (int i = 0; i < hudAnchorPoints.Length; i++)
            {
                // Add child and ensure BaseHUDComponent is attached
                if (hudAnchorPoints[i].Prefab != null)
                {
                    // NGUITools.AddChild creates the prefab under the anchor. GetComponent
                    // searches only the new root object, so a prefab whose BaseHUDComponent sits
                    // on a child object is reported as an error below.
                    BaseHUDComponent newComponent = NGUITools.AddChild(hudAnchorPoints[i].Anchor, hudAnchorPoints[i].Prefab).GetComponent<BaseHUDComponent>();

                    // The component is added and initialised before its Point is set, so during
                    // its Init, Point still holds the enum default, TopLeft. Point comes from the
                    // anchor object's name, not from Label.
                    if (newComponent != null)
                    {
                        // Add created component to mComponents
                        mComponents.Add(newComponent);

                        // Init new component
                        newComponent.Init();

                        // Set the anchor
                        newComponent.Point = (AnchorPoint)Enum.Parse(typeof(AnchorPoint), hudAnchorPoints[i].Anchor.name.ToString());

                        if (newComponent.Point == AnchorPoint.TopRight)
                        {
                            ProcessTopRight(newComponent);
                        }


                    }
                    else
                    {
                        // Label is used only to identify the entry in this error.
                        log.Error("Item created on '", hudAnchorPoints[i].Label, "' is not a BaseHUDComponent.  Check the Prefab.");
                    }
                }
            }
        }

        /// <summary>
        /// Get useful information about the TopRight Controller
        /// </summary>
        /// <param name="component"></param>
        void ProcessTopRight(BaseHUDComponent component)
        {
            // Only a DesktopTopRightController supplies labels. With any other top-right component
            // the labels stay null, and SetLocation and SetCoordinates do nothing. If several
            // components qualify, the last one created wins.
            if (component is DesktopTopRightController)
            {
                CoordinatesLabel = ((DesktopTopRightController)component).CoordinatesLabel;
                LocationLabel = ((DesktopTopRightController)component).LocationLabel;
            }
        }

        #endregion Init Methods

        #region Public Methods

        /// <summary>
        /// Passes the combat state to each component, in the order the components were created.
        /// </summary>
        public void OnBaseCombat(bool isInCombat)
        {
            for (int i = 0; i < mComponents.Count; i++)
            {
                mComponents[i].OnBaseCombat(isInCombat);
            }
        }

        /// <summary>
        /// Passes the new view type to every component, and each component decides how to react.
        /// </summary>
        public void OnViewSwitch(RootView.ViewType viewType)
        {
            for (int i = 0; i < mComponents.Count; i++)
            {
                mComponents[i].OnViewSwitch(viewType);
            }
        }

        /// <summary>
        /// Builds a new list on each call, in creation order; an anchor with no components gives an
        /// empty list, never null.
        /// </summary>
        public List<BaseHUDComponent> GetComponentsByAnchor(AnchorPoint point)
        {
            List<BaseHUDComponent> componentsAtThisPoint = new List<BaseHUDComponent>();

            for (int i = 0; i < mComponents.Count; i++)
            {
                if (mComponents[i].Point == point)
                {
                    componentsAtThisPoint.Add(mComponents[i]);
                }
            }

            return componentsAtThisPoint;
        }

        /// <summary>
        /// This does nothing until ProcessTopRight has found a desktop top-right label;
        /// SetCoordinates behaves the same way.
        /// </summary>
        public void SetLocation(string value)
        {
            if (LocationLabel != null) LocationLabel.text = value;
        }

        public void SetCoordinates(string value)
        {
            if (CoordinatesLabel != null) CoordinatesLabel.text = value;
        }

        /// <summary>
        /// Acts on every DesktopTopRightController, closing its sector activity expansion before
        /// forcing its grid to refresh.
        /// </summary>
        public void UpdateTopRight()
        {
            foreach (BaseHUDComponent component in mComponents)
            {
                // Process the TopRight components
                if (component is DesktopTopRightController)
                {
                    DesktopTopRightController topRightController = component as DesktopTopRightController;
                    if (topRightController != null)
                    {
                        topRightController.ForceCloseSectorActivityExpansion();
                        topRightController.ForceGridRefresh();
                    }
                }
            }
        }

        /// <summary>
        /// The filter is lowercased and matched by substring: "left", "right", "top" and "bottom"
        /// pick corners, and an empty filter picks all four. For example, "TopLeft" becomes
        /// "topleft", contains both "left" and "top", and sets only mTopLeftScale; "top" sets both
        /// top corners and "left" sets both left corners. A zero or negative scale is ignored
        /// entirely.
        /// </summary>
        public void SetScale(string filter, float scale)
        {
            // Ignore if scale is bogus
            if (scale <= 0f)
            {
                return;
            }

            filter = filter.ToLower();

            // Any filters?
            if (string.IsNullOrEmpty(filter))
            {
                // nope. apply to all of them
                mTopLeftScale = scale;
                mBottomLeftScale = scale;
                mTopRightScale = scale;
                mBottomRightScale = scale;
            }

            // LEFT
            if (filter.Contains(HUD_LEFT))
            {
                // Left is tested before right, so a filter naming both, such as "leftright",
                // changes only the left corners. A filter that matches none of the words changes
                // no stored scale, but the loop below still reapplies the current ones.
                if (filter.Contains(HUD_TOP))
                {
                    mTopLeftScale = scale;
                }
                else if(filter.Contains(HUD_BOTTOM))
                {
                    mBottomLeftScale = scale;
                }
                else
                {
                    mBottomLeftScale = scale;
                    mTopLeftScale = scale;
                }
                
            }

            // RIGHT
            else if (filter.Contains(HUD_RIGHT))
            {
                if (filter.Contains(HUD_TOP))
                {
                    mTopRightScale = scale;
                }
                else if (filter.Contains(HUD_BOTTOM))
                {
                    mBottomRightScale = scale;
                }
                else
                {
                    mBottomRightScale = scale;
                    mTopRightScale = scale;
                }
            }
            //TOP
            else if (filter.Contains(HUD_TOP))
            {
                mTopLeftScale = scale;
                mTopRightScale = scale;
            }
            //BOTOM
            else if (filter.Contains(HUD_BOTTOM))
            {
                mBottomRightScale = scale;
                mBottomLeftScale = scale;
            }

            // loop through and find the components with the correct controllers
            foreach (var component in mComponents)
            {
                // Each corner is identified by its desktop controller type and scaled equally in x
                // and y, with z kept at 1; components of other types are never resized.
                if(component is DesktopTopLeftController)
                {
                    component.transform.localScale = new Vector3(mTopLeftScale, mTopLeftScale, 1);
                }
                if (component is DesktopTopRightController)
                {
                    component.gameObject.transform.localScale = new Vector3(mTopRightScale, mTopRightScale, 1);
                }
                if(component is DesktopBottomLeftController)
                {
                    component.gameObject.transform.localScale = new Vector3(mBottomLeftScale, mBottomLeftScale, 1);
                }
                if (component is DesktopBottomRightController)
                {
                    component.gameObject.transform.localScale = new Vector3(mBottomRightScale, mBottomRightScale, 1);
                }

            }
        }
        /// <summary>
        /// Passes the flyout name to every DesktopTopRightController; if none is present, the call
        /// does nothing.
        /// </summary>
        public void OpenFlyout(string name)
        {
            foreach (var component in mComponents)
            {
                if (component is DesktopTopRightController)
                {
                    DesktopTopRightController topRightController = component as DesktopTopRightController;
                    if (topRightController != null)
                    {
                        topRightController.OpenFlyout(name);
                    }
                }
            }
        }
        #endregion Public Methods

        /// <summary>
        /// Calculate how many mystery boxes are available to be opened
        /// </summary>
        /// <returns></returns>
        int CalculateMysteryBoxTally()
        {
            // Counts the boxes afresh on each call instead of adjusting a running number, so the
            // tally matches the boxes currently found in the base. The result is 0 when there is
            // no BaseControl.
            int count = 0;

            if (RootView.Inst.BaseControl != null)
            {
                var mysteryBoxes = RootView.Inst.BaseControl.FindAllObjectsOfAsList<MysteryBoxController>();
                count = mysteryBoxes.Count;
            }

            return count;
        }

        /// <summary>
        /// Update the mystery box tally
        /// </summary>
        void ResponseOnMysteryBoxReceived()
        {
            // The received and removed handlers both recompute in the same way, so the order in
            // which the events arrive doesn't affect the result.
            Context.Root["hud.mysteryBoxTally"] = CalculateMysteryBoxTally();
        }

        /// <summary>
        /// Update the mystery box tally
        /// </summary>
        void ResponseOnMysteryBoxRemoved()
        {
            Context.Root["hud.mysteryBoxTally"] = CalculateMysteryBoxTally();
        }
    }
}
